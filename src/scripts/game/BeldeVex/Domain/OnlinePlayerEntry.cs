namespace BeldeVex.Domain;

/// <summary>
/// One connected player row as sent by the server's player list.
/// </summary>
public sealed class OnlinePlayerEntry
{
    public uint Id { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public int Religion { get; set; }
    public int ReligionLevel { get; set; }
    public int ReligionStatus { get; set; }
    public bool GroupLeader { get; set; }
    public bool Dopel { get; set; }
    public bool Hidden { get; set; }
    public int ClanId { get; set; }
    public int ClanRange { get; set; }
    public bool ClanWar { get; set; }
    /// <summary>gm_type bits; staff rows are rendered bold.</summary>
    public int Special { get; set; }
    public OnlinePlayerUserMode Mode { get; set; }
    public int LangFlag { get; set; }
    /// <summary>Optional custom/nick title. Empty for ordinary rows.</summary>
    public string TitleName { get; set; } = "";
    /// <summary>B,G,R title color.</summary>
    public uint TitleColorBgr { get; set; }
    /// <summary>Location the server reported for this player.</summary>
    public uint CurrentLocation { get; set; }
    /// <summary>Visible-state flag reported by the server.</summary>
    public bool Visible { get; set; }

    /// <summary>True for staff special bits (name bold).</summary>
    public bool IsStaff => (Special & 8183) != 0;

    /// <summary>One display line for the player list.</summary>
    public string FormatLineText()
    {
        if (string.IsNullOrEmpty(Name))
            return Level > 0 ? $"#{Id} [{Level}]" : $"#{Id}";
        if (Religion == 0)
            return $"{Name} [{Level}]";
        return $"{Name} [{Level}/{ReligionLevel}]";
    }
}
