using BeldeVex.Network;

namespace BeldeVex.Domain
{
    /// <summary>Client-side group recruitment filters.</summary>
    public sealed class GroupSettings
    {
        public int MinLevel { get; set; }

        public int MaxLevel { get; set; }

        public bool AllowNeutral { get; set; }

        public bool AllowSun { get; set; }

        public bool AllowMoon { get; set; }

        public bool AllowOrder { get; set; }

        public bool AllowChaos { get; set; }

        public int ClanType { get; set; }

        public bool IsOpen { get; set; }

        public void Reset()
        {
            MinLevel = 0;
            MaxLevel = 0;
            AllowNeutral = false;
            AllowSun = false;
            AllowMoon = false;
            AllowOrder = false;
            AllowChaos = false;
            ClanType = 0;
            IsOpen = false;
        }
    }
}
