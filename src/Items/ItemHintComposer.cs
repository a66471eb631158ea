/*
 * Builds the item hint document from an ItemInfo, a modification code and the current durability.
 * Build handles two short cases first: a loading placeholder and a single centred line for Gelud
 * items. Otherwise it adds the header, the two enchant star rows, the stat blocks, the chest
 * contents for chests, and always a footer, then seals the document. Each section adds its own
 * separating rule, and flags passed down from earlier sections decide whether the next section
 * needs one. The static arrays fix which parameters share a block and in what order the rows
 * appear.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Items;

/// <summary>
/// Строит документ подсказки предмета: шапка, строки кип, параметры, сундук и нижняя строка
/// с весом и прочностью.
/// </summary>
public static class ItemHintComposer
{
    /// <summary>
    /// Requirements are not added to the block list; AddStats prints them last, after every other
    /// block. In the other arrays, element order is the row order within a block.
    /// </summary>
    private static readonly ItemParam[] Requirements =
        { ItemParam.RInt, ItemParam.RStr, ItemParam.RCon, ItemParam.RDex };
    private static readonly ItemParam[] Armor =
        { ItemParam.Ac, ItemParam.Abs };
    private static readonly ItemParam[] Attributes =
        { ItemParam.AStr, ItemParam.ADex, ItemParam.ACon, ItemParam.AInt };
    private static readonly ItemParam[] Vitals =
        { ItemParam.AHp, ItemParam.AMp, ItemParam.AHpReg, ItemParam.AMpReg };
    private static readonly ItemParam[] Combat =
        { ItemParam.ADam, ItemParam.AMagDam, ItemParam.AChTh, ItemParam.AChTc, ItemParam.AAc, ItemParam.AAbs };
    private static readonly ItemParam[] Elements =
        { ItemParam.AFire, ItemParam.ACold, ItemParam.ALight };
    private static readonly ItemParam[] Specials =
        { ItemParam.RHpLeech, ItemParam.RDamShield, ItemParam.RReflect,
          ItemParam.RMpLeech, ItemParam.RSuppress, ItemParam.RLight };

    /// <summary>
    /// Пока инфо о предмете не пришло, документ — заглушка «загрузка». Для предметов Гелюда
    /// документ — одна строка по центру, без параметров и нижней строки.
    /// </summary>
    public static HintDocument Build(ItemInfo info, int modif, uint durability)
    {
        // All three return paths share this fixed width, including the placeholder.
        var document = new HintDocument { FixedOuterWidth = 400f };

        // IsEmpty is checked first, so neither the Gelud test nor the header ever sees an empty
        // record.
        if (info.IsEmpty)
        {
            document.AddText(GameLocale.Tr("ITEM_HINT_LOADING"), HintPalette.Secondary, 16, false, false, HintAlign.Center, 0f);
            document.Seal();
            return document;
        }

        if (ExclusiveGeludItems.IsUseGelud(info.Id))
        {
            document.AddText(GameLocale.Tr("ITEM_HINT_GELUD"), HintPalette.Gold, 24, true, false, HintAlign.Center, 0f);
            document.Seal();
            return document;
        }

        // The order matters: AddStats learns from the pieces already in the document whether the
        // header produced anything, and the chest section learns from the earlier results whether
        // it needs a rule.
        AddHeader(document, info, modif);
        bool hasEnchants = AddEnchants(document, info, modif);
        // A rule goes before the stats if the enchant rows exist or the header added at least one
        // piece. With an empty header and no enchants, the stats start the document without a
        // rule.
        bool hasParams = AddStats(document, info, hasEnchants || document.Pieces.Count > 0);

        // AddStats returns false for chests, so for a chest this flag reduces to hasEnchants.
        if (info.ItemType == ItemInfo.TYPE_CHEST)
            AddChest(document, info, hasParams || hasEnchants);

        AddFooter(document, info, durability);
        document.Seal();
        return document;
    }

    // ──────────────────────────────────────────────────────────────────── кипы × 20%
    // Звёзды по 20%: от одной до пяти.
    public static int StarsFromPercent(int percent)
    {
        // Example: percent ≤0 gives 1. For 1–20, (0..19)/20+1 = 1. For 21–40 the result is 2, and
        // 81–99 gives (80..98)/20+1 = 5. Anything ≥100 is clamped to 5.
        if (percent <= 0) return 1;
        if (percent >= 100) return 5;
        return (percent - 1) / 20 + 1;
    }

    // ────────────────────────────────────────────────────────────────────── шапка

    private static void AddHeader(HintDocument document, ItemInfo info, int modif)
    {
        // A null caption is treated as empty, so every split produces empty strings and the lines
        // guarded by a length check are skipped.
        SplitCaption(info.Caption ?? "", out string firstLine, out string caption);
        SplitBound(firstLine, out string name, out string bound);

        Color title = TitleColor(info.ItemType, modif);
        if (name.Length > 0)
            document.AddText(name, title, 24, true, true, HintAlign.Center, 0f);
        if (bound.Length > 0)
            document.AddText(bound, HintPalette.Navy, 16, false, false, HintAlign.Center, 0f);
        string kind = KindName(info.ItemType);
        if (kind.Length > 0)
            document.AddText(kind, HintPalette.Secondary, 16, false, false, HintAlign.Center, 0f);
        if (ItemHintOptions.ShowIdAndModif)
        {
            // Example: id 123 with modif 5 gives "#123   +5". With modif 0 or below, only "#123"
            // is shown.
            string idLine = modif > 0 ? $"#{info.Id}   +{modif}" : $"#{info.Id}";
            document.AddText(idLine, HintPalette.Secondary, 16, false, false, HintAlign.Center, 0f);
        }
        if (caption.Length > 0)
        {
            // The description is left-aligned under a small gap, while the lines above it are
            // centred.
            document.AddGap(4);
            document.AddText(caption, HintPalette.Description, 16, false, true, HintAlign.Left, 0f);
        }
    }

    // ──────────────────────────────────────────────────────────────── оружейка

    /// <summary>
    /// Две строки со звёздами кип, разобранные из кода модификации.
    /// </summary>
    private static bool AddEnchants(HintDocument document, ItemInfo info, int modif)
    {
        // Enchants are read only for item types 1 to 11 with a positive modif. The same range and
        // check gate the title colour.
        if (modif <= 0 || info.ItemType < 1 || info.ItemType > 11)
            return false;

        // Bytes 1 and 3 are read as enchant codes and bytes 2 and 4 as their percents.
        int lower1 = ItemMagLevel.GetByte(modif, 1);
        int percent1 = ItemMagLevel.GetByte(modif, 2);
        int lower2 = ItemMagLevel.GetByte(modif, 3);
        int percent2 = ItemMagLevel.GetByte(modif, 4);
        // If neither code falls in 6..30, nothing is added and false is returned, so Build does
        // not treat the section as present.
        if (!IsEnchantCode(lower1) && !IsEnchantCode(lower2))
            return false;

        // The rule is added once. AddEnchant then silently drops whichever of the two codes is out
        // of range, so one or two rows follow.
        document.AddRule();
        AddEnchant(document, lower1, percent1);
        AddEnchant(document, lower2, percent2);
        return true;
    }

    private static void AddEnchant(HintDocument document, int code, int percent)
    {
        if (!IsEnchantCode(code))
            return;
        string name = EnchantName(code);
        // Example: percent 45 shows "+45" with (44/20)+1 = 3 stars.
        document.AddStars(name, $"+{percent}", StarsFromPercent(percent));
    }

    private static bool IsEnchantCode(int code) => code >= 6 && code <= 30;

    private static string EnchantName(int code)
    {
        string key = $"ITEM_MOD_{code}";
        string value = GameLocale.Tr(key);
        // Gettext-style lookup: a missing translation returns the key itself, so the numeric code
        // is shown instead.
        return value == key ? code.ToString() : value;
    }

    // ────────────────────────────────────────────────────────────── параметры

    /// <returns>true, если в документ что-то попало.</returns>
    private static bool AddStats(HintDocument document, ItemInfo info, bool separateFromHeader)
    {
        // Chests get their own section in AddChest.
        if (info.ItemType == ItemInfo.TYPE_CHEST)
            return false;

        // Пустые группы в блоки не попадают.
        List<ItemParam[]> groups = [];
        // An empty array reserves a slot for the weapon block. This makes groups non-empty, so the
        // early return below is skipped. The main loop skips the slot because of its zero length.
        if (info.ItemType == ItemInfo.TYPE_WEAPON
            && (Value(info, ItemParam.MinDam) > 0 || Value(info, ItemParam.MaxDam) > 0 || Value(info, ItemParam.ChTh) > 0))
            groups.Add([]); // место под оружейный блок «Урон»/«Точность»
        AddGroup(groups, info, Armor);
        AddGroup(groups, info, Attributes);
        AddGroup(groups, info, Vitals);
        AddGroup(groups, info, Combat);
        AddGroup(groups, info, Elements);
        AddGroup(groups, info, Specials);
        // A non-zero level counts even when no R* parameter is positive.
        bool hasRequirements = info.Level != 0 || HasAny(info, Requirements);

        if (groups.Count == 0 && !hasRequirements)
            return false;

        if (separateFromHeader)
            document.AddRule();

        // The first printed block has no rule before it, and each later block gets one. The weapon
        // block counts as a block.
        bool firstBlock = true;

        // Оружейный блок Урон/Точность — отдельный блок со своим делителем.
        if (info.ItemType == ItemInfo.TYPE_WEAPON
            && (Value(info, ItemParam.MinDam) > 0 || Value(info, ItemParam.MaxDam) > 0 || Value(info, ItemParam.ChTh) > 0))
        {
            firstBlock = false;
            // Min and max are printed as one row, e.g. "5-12", with the MinDam label. A row
            // appears when either value is positive, so "0-12" is possible.
            if (Value(info, ItemParam.MinDam) > 0 || Value(info, ItemParam.MaxDam) > 0)
                document.AddPair(ParamLabel(ItemParam.MinDam), $"{Value(info, ItemParam.MinDam)}-{Value(info, ItemParam.MaxDam)}",
                    ParamColor(ItemParam.MinDam), hanging: 6);
            if (Value(info, ItemParam.ChTh) > 0)
                document.AddPair(ParamLabel(ItemParam.ChTh), Value(info, ItemParam.ChTh).ToString(),
                    ParamColor(ItemParam.ChTh), hanging: 6);
        }

        foreach (ItemParam[] group in groups)
        {
            if (group.Length == 0)
                continue;
            if (!firstBlock)
                document.AddRule();
            firstBlock = false;
            foreach (ItemParam param in group)
            {
                // Only positive values are printed, which matches how HasAny decides whether a
                // group exists.
                if (Value(info, param) > 0)
                    document.AddPair(ParamLabel(param), Value(info, param).ToString(), ParamColor(param), hanging: 6);
            }
        }

        if (hasRequirements)
        {
            if (!firstBlock)
                document.AddRule();
            // The level row is coloured against the hero's level. The R* rows use the fixed
            // parameter colour.
            if (info.Level != 0)
                document.AddPair(GameLocale.Tr("ITEM_HINT_REQ_LEVEL"), info.Level.ToString(), RequirementColor(info.Level), hanging: 6);
            foreach (ItemParam param in Requirements)
            {
                if (Value(info, param) > 0)
                    document.AddPair(ParamLabel(param), Value(info, param).ToString(), ParamColor(param), hanging: 6);
            }
        }

        // Reaching this point means at least one block or the requirements were written.
        return true;
    }

    // ─────────────────────────────────────────────────────────────────── сундук

    private static void AddChest(HintDocument document, ItemInfo info, bool separateFromHeader)
    {
        bool hasContent = false;
        // A level row is emitted even when there are no chest contents.
        if (info.Level != 0)
        {
            if (separateFromHeader)
                document.AddRule();
            document.AddPair(GameLocale.Tr("ITEM_HINT_REQ_LEVEL"), info.Level.ToString(), RequirementColor(info.Level), hanging: 6);
            hasContent = true;
        }

        // With no positive chest state, the section ends after the optional level row.
        if (info.Sunduk <= 0)
            return;
        // After the level row only a small gap is needed. Otherwise the rule separates the
        // contents from the earlier sections.
        if (hasContent)
            document.AddGap(4);
        else if (separateFromHeader)
            document.AddRule();

        // State 1 selects the "open" header. Any other positive value selects the "locked" header.
        string header = info.Sunduk == 1
            ? GameLocale.Tr("ITEM_HINT_CHEST_OPEN")
            : GameLocale.Tr("ITEM_HINT_CHEST_LOCKED");
        document.AddText(header, HintPalette.Gold, 16, false, false, HintAlign.Left, 0f);

        // SundukItems holds one name per line. A null colour is passed for its text.
        if (!string.IsNullOrEmpty(info.SundukItems))
            document.AddText(info.SundukItems, null, 16, false, true, HintAlign.Left, 0f);
    }

    // ────────────────────────────────────────────────────────── нижняя строка

    /// <summary>Вес и прочность — всегда под разделителем.</summary>
    private static void AddFooter(HintDocument document, ItemInfo info, uint durability)
    {
        // The footer always starts with a rule, even right after the header.
        document.AddRule();

        // A weight of 0 is shown as the "weightless" text rather than a number.
        string weight = info.Weight > 0
            ? GameLocale.TrFormat("ITEM_HINT_WEIGHT", info.Weight)
            : GameLocale.Tr("ITEM_HINT_WEIGHTLESS");
        string durabilityLine = GameLocale.TrFormat("ITEM_HINT_DURABILITY", durability, info.MaxDurability);
        // Weight goes on the left and durability on the right. The colour reflects only the
        // durability ratio.
        document.AddPair(weight, durabilityLine, DurabilityColor(durability, info.MaxDurability));
    }

    // ─────────────────────────────────────────────────────────────── хелперы

    private static void AddGroup(List<ItemParam[]> groups, ItemInfo info, ItemParam[] group)
    {
        // Groups with no positive value are never added, so no empty block gets a rule.
        if (HasAny(info, group))
            groups.Add(group);
    }

    private static bool HasAny(ItemInfo info, ItemParam[] group)
    {
        foreach (ItemParam param in group)
        {
            if (Value(info, param) > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The enum value is used directly as an array index. The reader stores codes 0..31, so params
    /// outside the array length would throw here.
    /// </summary>
    private static int Value(ItemInfo info, ItemParam param) => info.Params[(int)param];

    private static string KindName(byte itemType)
    {
        string key = itemType switch
        {
            ItemInfo.TYPE_WEAPON => "ITEM_KIND_6",
            ItemInfo.TYPE_HELMET => "ITEM_KIND_1",
            ItemInfo.TYPE_WAIST => "ITEM_KIND_4",
            ItemInfo.TYPE_GLOVES => "ITEM_KIND_7",
            ItemInfo.TYPE_BOOTS => "ITEM_KIND_3",
            ItemInfo.TYPE_SHIELD => "ITEM_KIND_5",
            ItemInfo.TYPE_NECKLACE => "ITEM_KIND_8",
            ItemInfo.TYPE_RINGS => "ITEM_KIND_9",
            ItemInfo.TYPE_EARRINGS => "ITEM_KIND_10",
            ItemInfo.TYPE_ARMOR => "ITEM_KIND_2",
            ItemInfo.TYPE_BOOKS => "ITEM_KIND_11",
            _ => "",
        };
        if (key.Length == 0)
            return "";
        string value = GameLocale.Tr(key);
        // A missing translation yields an empty string, and AddHeader then skips the kind line.
        return value == key ? "" : value;
    }

    // ──────────────────────────────────────────────── подписи и цвета

    private static string ParamLabel(ItemParam param)
    {
        string key = param switch
        {
            ItemParam.MinDam => "ITEM_PARAM_MIN_DAM",
            ItemParam.MaxDam => "ITEM_PARAM_MAX_DAM",
            ItemParam.Abs => "ITEM_PARAM_ABS",
            ItemParam.Ac => "ITEM_PARAM_AC",
            ItemParam.ChTh => "ITEM_PARAM_CH_TH",
            ItemParam.ACon => "ITEM_PARAM_A_CON",
            ItemParam.AStr => "ITEM_PARAM_A_STR",
            ItemParam.ADex => "ITEM_PARAM_A_DEX",
            ItemParam.AInt => "ITEM_PARAM_A_INT",
            ItemParam.ADam => "ITEM_PARAM_A_DAM",
            ItemParam.AAbs => "ITEM_PARAM_A_ABS",
            ItemParam.AChTh => "ITEM_PARAM_A_CH_TH",
            ItemParam.AAc => "ITEM_PARAM_A_AC",
            ItemParam.AChTc => "ITEM_PARAM_A_CH_TC",
            ItemParam.AMagDam => "ITEM_PARAM_A_MAG_DAM",
            ItemParam.AHp => "ITEM_PARAM_A_HP",
            ItemParam.AMp => "ITEM_PARAM_A_MP",
            ItemParam.AHpReg => "ITEM_PARAM_A_HP_REG",
            ItemParam.AMpReg => "ITEM_PARAM_A_MP_REG",
            ItemParam.AFire => "ITEM_PARAM_A_FIRE",
            ItemParam.ACold => "ITEM_PARAM_A_COLD",
            ItemParam.ALight => "ITEM_PARAM_A_LIGHT",
            ItemParam.RInt => "ITEM_PARAM_R_INT",
            ItemParam.RStr => "ITEM_PARAM_R_STR",
            ItemParam.RCon => "ITEM_PARAM_R_CON",
            ItemParam.RDex => "ITEM_PARAM_R_DEX",
            ItemParam.RHpLeech => "ITEM_PARAM_R_HP_LEECH",
            ItemParam.RDamShield => "ITEM_PARAM_R_DAM_SHIELD",
            ItemParam.RReflect => "ITEM_PARAM_R_REFLECT",
            ItemParam.RMpLeech => "ITEM_PARAM_R_MP_LEECH",
            ItemParam.RSuppress => "ITEM_PARAM_R_SUPPRESS",
            ItemParam.RLight => "ITEM_PARAM_R_LIGHT",
            _ => "",
        };
        if (key.Length == 0)
            return param.ToString();
        string value = GameLocale.Tr(key);
        // A missing translation falls back to "Name: ". A found one has trailing whitespace
        // trimmed.
        return value == key ? param + ": " : value.TrimEnd();
    }

    /// <summary>
    /// Mana- and magic-related params are Magic and the elements have their own colours. R*
    /// requirements use Requirement, and all other params default to Physical.
    /// </summary>
    private static Color ParamColor(ItemParam param) => param switch
    {
        ItemParam.AInt or ItemParam.AMagDam or ItemParam.AMp or ItemParam.AMpReg or ItemParam.RMpLeech or ItemParam.RSuppress => HintPalette.Magic,
        ItemParam.AFire => HintPalette.Bad,
        ItemParam.ACold => HintPalette.Navy,
        ItemParam.ALight or ItemParam.RLight => HintPalette.Olive,
        ItemParam.RInt or ItemParam.RStr or ItemParam.RCon or ItemParam.RDex => HintPalette.Requirement,
        _ => HintPalette.Physical,
    };

    // Цвет имени по уровню магии модификации; вне экипировки или без модификации — обычный текст.
    private static Color TitleColor(byte itemType, int modif)
    {
        // Without an applicable modification the name uses plain text colour. Levels from
        // ItemMagLevel.Calculate outside 1..4 do too.
        if (itemType is < 1 or > 11 || modif <= 0)
            return HintPalette.Text;
        return ItemMagLevel.Calculate(modif) switch
        {
            1 => HintPalette.Good,
            2 => HintPalette.Magic,
            3 => HintPalette.QualityPurple,
            4 => HintPalette.QualityFour,
            _ => HintPalette.Text,
        };
    }

    /// <summary>Не меньше половины — зелёный, не меньше пятой части — золотой, остальное — красный.</summary>
    private static Color DurabilityColor(uint durability, uint max)
    {
        // A max of 0 counts as full. The ulong casts stop durability*2 or *5 from overflowing
        // uint. Example with max 100: durability 50 gives 100≥100, green; 20 gives 100≥100, gold;
        // 19 gives 95, red.
        if (max == 0 || (ulong)durability * 2 >= max) return HintPalette.Good;
        if ((ulong)durability * 5 >= max) return HintPalette.Gold;
        return HintPalette.Bad;
    }

    /// <summary>Уровень выше уровня героя — красный; без сессии — обычный цвет требования.</summary>
    private static Color RequirementColor(int itemLevel)
    {
        // A missing session yields hero level 0, which disables the red check.
        int heroLevel = GameSession.Instance?.World.Player.Level ?? 0;
        // Example: item level 30 against hero level 25 is red, and against level 30 it is not.
        return heroLevel > 0 && itemLevel > heroLevel ? HintPalette.Bad : HintPalette.Requirement;
    }

    // ────────────────────────────── имя, связка, описание («Имя[связка]\r\nОписание»)

    /// <summary>
    /// Первая строка подписи — «Имя[связка]», остальное — описание.
    /// </summary>
    private static void SplitCaption(string caption, out string firstLine, out string description)
    {
        // Only the first line break splits the caption, so later breaks stay inside the
        // description.
        int breakAt = IndexOfBreak(caption);
        if (breakAt < 0)
        {
            firstLine = caption;
            description = "";
            return;
        }

        firstLine = caption[..breakAt];
        int next = breakAt + 1;
        // A "\r\n" pair is consumed as one break, so the description does not start with '\n'.
        // Trim would remove it anyway.
        if (caption[breakAt] == '\r' && next < caption.Length && caption[next] == '\n')
            next++;
        description = caption[next..].Trim();
    }

    private static void SplitBound(string firstLine, out string name, out string bound)
    {
        int open = firstLine.IndexOf('[');
        if (open < 0)
        {
            name = firstLine.Trim();
            bound = "";
            return;
        }
        name = firstLine[..open].Trim();
        // The bracket is kept: "Sword [Bound]" gives name "Sword" and bound "[Bound]". Everything
        // after '[' goes to bound.
        bound = firstLine[open..].Trim();
    }

    private static int IndexOfBreak(string text)
    {
        // Returns the index of the first '\r' or '\n', whichever comes first, or -1 if there is
        // none.
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\n' || c == '\r')
                return i;
        }
        return -1;
    }
}
