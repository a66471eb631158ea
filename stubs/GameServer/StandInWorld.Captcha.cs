namespace BeldeVex.StandIn;

/// <summary>Feature "Captcha": what the server keeps per character for its captchas.</summary>
public sealed partial class StandInWorld
{
    public sealed partial class Character
    {
        /// <summary>sti field 43: the PersIdCrypto key material of the character's session, new at each login.</summary>
        public string PersIdKey { get; set; } = "";

        /// <summary>The x of the slide captcha's hole while one is asked, else null.</summary>
        public int? SlideCaptchaX { get; set; }

        /// <summary>The fish the fish captcha named while one is asked, else null.</summary>
        public int[]? FishCaptcha { get; set; }
    }
}
