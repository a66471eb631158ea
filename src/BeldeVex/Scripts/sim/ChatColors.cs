namespace BeldeVex.Domain;

/// <summary>
/// Per-kind Delphi <c>TColor</c> values (BGR) from <c>cl7HCommon.pas</c> and color-code
/// meanings from <c>MTelegramFrame.pas</c>. Stored as Delphi BGR so unit tests can compare
/// against the original constants; convert at the UI layer with <see cref="ToHtmlRgb"/>.
/// </summary>
public static class ChatColors
{
    public const uint Time = 0x006666;
    public const uint Message = 0x000000;
    public const uint Trade = 0xFF0000;
    public const uint Private = 0x006600;
    public const uint Auto = 0x000000;
    public const uint Group = 0x996600;
    public const uint Clan = 0xFF6600;
    public const uint Ally = 0xFFAA00;
    public const uint Inform = 0x000000;
    public const uint SystemText = 0x0000CC;
    public const uint Tips = 0x3E3E3E;
    public const uint Social = 0x6565D8;
    public const uint Error = 0x0000FF;
    public const uint WarHand = 0x990000;
    public const uint WarMagic = 0x990099;
    public const uint WarOtherHand = 0x660000;
    public const uint WarOtherMagic = 0x660066;
    public const uint WarSkill = 0x7E8300;
    public const uint WarSpell = 0x660000;
    public const uint WarOtherSkill = 0x2F3B00;
    public const uint WarOtherSpell = 0x660066;
    public const uint DefaultNick = 0x000000;
    public const uint MyNick = 0x990000;
    public const uint FriendNick = 0x006600;
    public const uint EnemyNick = 0x000099;
    public const uint IgnoredNick = 0x808080;
    public const uint StudentNick = 0x0080FF;
    public const uint Url = 0x7F0000;
    public const uint Command = 0x800080;
    public const uint Location = 0x000080;

    /// <summary>Maps a color-code tag to its Delphi BGR color.</summary>
    public static uint MessageColorBgr(byte colorCode) => colorCode switch
    {
        48 => Message,
        49 => Auto,
        50 => Private,
        52 => SystemText,
        53 => WarHand,
        55 => WarMagic,
        56 => WarOtherHand,
        54 => WarOtherMagic,
        57 => Tips,
        58 => Inform,
        59 => Group,
        60 => Clan,
        61 => WarSkill,
        62 => WarSpell,
        63 => WarOtherSkill,
        64 => WarOtherSpell,
        65 => Social,
        66 => Error,
        67 => Trade,
        68 => Ally,
        _ => Message,
    };

    /// <summary>Maps a <see cref="MessegeType"/> wire byte to the Delphi color-code tag.</summary>
    public static byte MesTypeToColorCode(byte mesType) => mesType switch
    {
        0 => 52,
        1 => 65,
        2 => 57,
        3 => 66,
        4 => 58,
        8 => 48,
        9 => 53,
        10 => 55,
        11 => 56,
        12 => 54,
        13 => 61,
        14 => 63,
        15 => 62,
        16 => 64,
        _ => 48,
    };

    public static uint UserModeColorBgr(OnlinePlayerUserMode mode) => mode switch
    {
        OnlinePlayerUserMode.Own => MyNick,
        OnlinePlayerUserMode.Friend => FriendNick,
        OnlinePlayerUserMode.Ignored => IgnoredNick,
        OnlinePlayerUserMode.Enemy => EnemyNick,
        OnlinePlayerUserMode.Student => StudentNick,
        _ => DefaultNick,
    };

    /// <summary>
    /// <c>GetNickColor</c> — own character uses <see cref="MyNick"/> even when online mode is <c>None</c>.
    /// Pass <paramref name="mode"/> when scanning <see cref="IOnlinePlayersList.FirstUserMode"/> entries.
    /// </summary>
    public static uint NickColorBgr(string nick, string playerName, OnlinePlayerUserMode mode = OnlinePlayerUserMode.None)
    {
        if (string.IsNullOrEmpty(nick))
            return DefaultNick;
        if (!string.IsNullOrEmpty(playerName) && string.Equals(nick, playerName, StringComparison.OrdinalIgnoreCase))
            return MyNick;
        if (mode == OnlinePlayerUserMode.Own)
            return MyNick;
        return UserModeColorBgr(mode);
    }

    public static string ToHtmlRgb(uint delphiBgr)
    {
        // cl7HCommon is stored 0x00BBGGRR; RichTextLabel needs RGB.
        var r = (byte)(delphiBgr & 0xFF);
        var g = (byte)((delphiBgr >> 8) & 0xFF);
        var b = (byte)((delphiBgr >> 16) & 0xFF);
        return $"#{r:X2}{g:X2}{b:X2}";
    }
}
