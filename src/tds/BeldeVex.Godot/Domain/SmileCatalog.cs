/*
 * Looks up chat smiles by code or by catalog index and maps each index to a .gif resource path.
 * Codes and FileNames are parallel arrays of 215 entries. The static constructor checks their
 * lengths and builds a code-to-index dictionary that TryGetIndex and TryParseCode read. The picker
 * shows the leading part of the catalog, and the hidden tail can only be typed as a code.
 * TryApplyShortcut turns a two-character emoticon just before the caret into its code, so the
 * later code lookup can find it.
 */
namespace BeldeVex.Domain;

/// <summary>
/// Каталог смайлов чата (<see cref="MaxSmiles"/> = 215): коды *001*, *sun*, *i01*, …; в панели — первые
/// <see cref="VisibleOnPanelCount"/>; индекс = порядковый номер в каталоге. Остальные
/// (<see cref="HiddenSmiles"/>) вводятся только кодом.
/// </summary>
public static class SmileCatalog
{
    public const int MaxImagesPerMessage = 10;
    /// <summary>
    /// Every entry in Codes is five characters including both asterisks. The span overload of
    /// TryGetIndex and TryParseCode reject any other length before the lookup.
    /// </summary>
    public const int CodeLength          = 5;
    public const string ResourceFolder   = "res://assets/chat/smiles/";

    /// <summary>
    /// Maps each code to its catalog index with case-sensitive ordinal comparison. It is filled in
    /// the static constructor, which runs after all static field initializers, so Codes is already
    /// populated by then.
    /// </summary>
    private static readonly Dictionary<string, int> IndexByCode = new(StringComparer.Ordinal);

    /// <summary>Текстовые замены до конвертации в коды <c>*XXX*</c>.</summary>
    public static readonly (string Trigger, string Code)[] Shortcuts =
    [
        (":)", "*001*"),
        (";)", "*002*"),
        (":(", "*003*"),
        (":D", "*011*"),
        ("%)", "*015*")
    ];

    /// <summary>Полный размер каталога (индекс = порядковый номер).</summary>
    /// <remarks>
    /// Первые 140 кодов (<c>*001*</c> … <c>*126*</c>, блок <c>*146*</c>–<c>*159*</c>),
    /// затем <c>*i01*</c>–, <c>*s01*</c>–, затем <see cref="HiddenSmiles"/> скрытых.
    /// </remarks>
    public const int MaxSmiles      = 215;
    /// <summary>
    /// The hidden smiles are counted from the end of the catalog. With 215 entries and 23 hidden,
    /// indices 192–214 (*trf* through *ksn*) are hidden and indices 0–191 appear on the panel.
    /// </summary>
    public const int HiddenSmiles   = 23;
    public const int MainVisSmiles  = 52;

    /// <summary>Код смайла для каждого индекса.</summary>
    public static readonly string[] Codes =
    [
        // 0–125: *001*–*126* (38–41: sun, moo, ord, cha)
        "*001*", "*002*", "*003*", "*004*", "*005*", "*006*", "*007*", "*008*", "*009*", "*010*", "*011*", "*012*",
        "*013*", "*014*", "*015*", "*016*", "*017*", "*018*", "*019*", "*020*", "*021*", "*022*", "*023*", "*024*",
        "*025*", "*026*", "*027*", "*028*", "*029*", "*030*", "*031*", "*032*", "*033*", "*034*", "*035*", "*036*",
        "*037*", "*038*", "*sun*", "*moo*", "*ord*", "*cha*", "*043*", "*044*", "*045*", "*046*", "*047*", "*048*",
        "*049*", "*050*", "*051*", "*052*", "*053*", "*054*", "*055*", "*056*", "*057*", "*058*", "*059*", "*060*",
        "*061*", "*062*", "*063*", "*064*", "*065*", "*066*", "*067*", "*068*", "*069*", "*070*", "*071*", "*072*",
        "*073*", "*074*", "*075*", "*076*", "*077*", "*078*", "*079*", "*080*", "*081*", "*082*", "*083*", "*084*",
        "*085*", "*086*", "*087*", "*088*", "*089*", "*090*", "*091*", "*092*", "*093*", "*094*", "*095*", "*096*",
        "*097*", "*098*", "*099*", "*100*", "*101*", "*102*", "*103*", "*104*", "*105*", "*106*", "*107*", "*108*",
        "*109*", "*110*", "*111*", "*112*", "*113*", "*114*", "*115*", "*116*", "*117*", "*118*", "*119*", "*120*",
        "*121*", "*122*", "*123*", "*124*", "*125*", "*126*",
        // 126–139: *146*–*159*
        "*146*", "*147*", "*148*", "*149*", "*150*", "*151*", "*152*", "*153*", "*154*", "*155*", "*156*", "*157*",
        "*158*", "*159*",
        // 140–173: *i01*–*i34*
        "*i01*", "*i02*", "*i03*", "*i04*", "*i05*", "*i06*", "*i07*", "*i08*", "*i09*", "*i10*", "*i11*", "*i12*",
        "*i13*", "*i14*", "*i15*", "*i16*", "*i17*", "*i18*", "*i19*", "*i20*", "*i21*", "*i22*", "*i23*", "*i24*",
        "*i25*", "*i26*", "*i27*", "*i28*", "*i29*", "*i30*", "*i31*", "*i32*", "*i33*", "*i34*",
        // 174–191: s-блок
        "*s01*", "*s02*", "*s03*", "*s04*", "*s05*", "*s06*", "*s07*", "*s08*", "*s09*", "*s10*", "*s11*", "*s12*",
        "*s13*", "*s14*", "*s15*", "*s16*", "*s17*", "*s18*",
        // 192–198: trf, ban, jil, dnc, lol, slw, fra
        "*trf*", "*ban*", "*jil*", "*dnc*", "*lol*", "*slw*", "*fra*",
        // 199–214: coo, pic, byn, bee, ukr, god, mis, rus, bra, med, old, doc, flw, flr, crb, ksn
        "*coo*", "*pic*", "*byn*", "*bee*", "*ukr*", "*god*", "*mis*", "*rus*", "*bra*", "*med*", "*old*", "*doc*",
        "*flw*", "*flr*", "*crb*", "*ksn*"
    ];

    /// <summary>Имена <c>.gif</c> в порядке индекса каталога.</summary>
    public static readonly string[] FileNames =
    [
        // 0–118: smile000–smile118
        "smile000", "smile001", "smile002", "smile003", "smile004", "smile005", "smile006", "smile007", "smile008",
        "smile009", "smile010", "smile011", "smile012", "smile013", "smile014", "smile015", "smile016", "smile017",
        "smile018", "smile019", "smile020", "smile021", "smile022", "smile023", "smile024", "smile025", "smile026",
        "smile027", "smile028", "smile029", "smile030", "smile031", "smile032", "smile033", "smile034", "smile035",
        "smile036", "smile037", "smile038", "smile039", "smile040", "smile041", "smile042", "smile043", "smile044",
        "smile045", "smile046", "smile047", "smile048", "smile049", "smile050", "smile051", "smile052", "smile053",
        "smile054", "smile055", "smile056", "smile057", "smile058", "smile059", "smile060", "smile061", "smile062",
        "smile063", "smile064", "smile065", "smile066", "smile067", "smile068", "smile069", "smile070", "smile071",
        "smile072", "smile073", "smile074", "smile075", "smile076", "smile077", "smile078", "smile079", "smile080",
        "smile081", "smile082", "smile083", "smile084", "smile085", "smile086", "smile087", "smile088", "smile089",
        "smile090", "smile091", "smile092", "smile093", "smile094", "smile095", "smile096", "smile097", "smile098",
        "smile099", "smile100", "smile101", "smile102", "smile103", "smile104", "smile105", "smile106", "smile107",
        "smile108", "smile109", "smile110", "smile111", "smile112", "smile113", "smile114", "smile115", "smile116",
        "smile117", "smile118",
        // 119–138: smile140–smile159
        "smile140", "smile141", "smile142", "smile143", "smile144", "smile145", "smile146", "smile147", "smile148",
        "smile149", "smile150", "smile151", "smile152", "smile153", "smile154", "smile155", "smile156", "smile157",
        "smile158", "smile159",
        // 139–173: JC_ghey, sm01–sm33, blood
        "JC_ghey", "sm01", "sm02", "sm03", "sm04", "sm05", "sm06", "sm07", "sm08", "sm09", "sm10", "sm11", "sm12",
        "sm13", "sm14", "sm28", "sm15", "sm16", "sm17", "sm18", "sm19", "sm20", "sm21", "sm33", "sm22", "sm23", "sm24",
        "sm25", "sm32", "sm26", "sm27", "sm29", "sm30", "sm31", "blood",
        // 174–191: h01–h16, h18, h19
        "h01", "h02", "h03", "h04", "h05", "h06", "h07", "h08", "h09", "h10", "h11", "h12", "h13", "h14", "h15", "h16",
        "h18", "h19",
        // 192–205: smile126–smile139
        "smile126", "smile127", "smile128", "smile129", "smile130", "smile131", "smile132", "smile133", "smile134",
        "smile135", "smile136", "smile137", "smile138", "smile139",
        // 206–214
        "secret1", "secret2", "secret3", "secret4", "secret5", "secret01", "secret02", "secret03", "ksin"
    ];

    /// <summary>
    /// Codes and FileNames are paired only by position, and the numbers need not agree (index 119
    /// pairs *120* with smile140). Both arrays must therefore hold exactly MaxSmiles entries. A
    /// mismatch throws here, which surfaces as a TypeInitializationException on the first use of
    /// the class.
    /// </summary>
    static SmileCatalog()
    {
        if (Codes.Length != MaxSmiles || FileNames.Length != MaxSmiles)
            throw new InvalidOperationException("SmileCatalog: длина Codes/FileNames не совпадает с MaxSmiles.");

        // If a code were listed twice, the later index would overwrite the earlier one.
        for (var i = 0; i < Codes.Length; i++)
            IndexByCode[Codes[i]] = i;
    }

    /// <summary>Смайлов на панели: до блока скрытых.</summary>
    public static int VisibleOnPanelCount => MaxSmiles - HiddenSmiles;

    /// <summary>
    /// Example: index 191 (*s18*) is on the picker, while index 192 (*trf*) and any negative index
    /// are not.
    /// </summary>
    public static bool IsOnPicker(int index) => index >= 0 && index < VisibleOnPanelCount;

    public static string GetResourcePath(int index) => ResourceFolder + FileNames[index] + ".gif";

    public static bool TryGetIndex(ReadOnlySpan<char> code, out int index)
    {
        // Set first so that a length mismatch reports -1. A failed dictionary lookup below leaves
        // index at 0, so callers must rely on the return value rather than the index.
        index = -1;
        if (code.Length != CodeLength)
            return false;
        // The span is copied to a string because the dictionary is keyed by string. The lookup is
        // ordinal, so *SUN* does not match *sun*.
        return IndexByCode.TryGetValue(code.ToString(), out index);
    }

    /// <summary>
    /// Unlike the span overload, this applies no length check. A null code makes the dictionary
    /// throw ArgumentNullException, and a miss sets index to 0.
    /// </summary>
    public static bool TryGetIndex(string code, out int index) =>
        IndexByCode.TryGetValue(code, out index);

    /// <summary>Разбирает код вида <c>*001*</c>.</summary>
    public static bool TryParseCode(ReadOnlySpan<char> text, out int index)
    {
        index = -1;

        // Every catalog code starts and ends with '*', so text such as abcde is rejected here
        // before a string is allocated for the lookup.
        if (text.Length != CodeLength || text[0] != '*' || text[^1] != '*')
            return false;

        return TryGetIndex(text, out index);
    }

    /// <summary>
    /// Заменяет два символа перед кареткой, если они совпадают с одной из <see cref="Shortcuts"/>.
    /// </summary>
    public static bool TryApplyShortcut(string text, int caret, out string next, out int nextCaret)
    {
        next = text;
        nextCaret = caret;

        // Needs at least two characters before the caret and a caret inside the text. For example,
        // caret 1 or a caret beyond Length returns false with next and nextCaret unchanged.
        if (string.IsNullOrEmpty(text) || caret < 2 || caret > text.Length)
            return false;

        // Only the two characters just before the caret are compared, so a trigger can only ever
        // match if it is exactly two characters long.
        var tail2 = text.AsSpan(caret - 2, 2);
        foreach (var (trigger, code) in Shortcuts)
        {
            if (!tail2.Equals(trigger.AsSpan(), StringComparison.Ordinal))
                continue;

            // Example: "hi :)" with caret 5 matches ":)" and becomes "hi *001*". The caret moves
            // to 5 - 2 + 5 = 8, right after the inserted code, and any text after the caret is
            // kept. The first matching entry in Shortcuts wins.
            next = string.Concat(text.AsSpan(0, caret - 2), code, text.AsSpan(caret));
            nextCaret = caret - 2 + code.Length;
            return true;
        }

        return false;
    }
}
