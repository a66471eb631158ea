/*
 * Builds the tooltip text for an item from its cached description and splits such text into a
 * header name and a body. Build starts from the caption and adds one line per stat that is not
 * zero, or level and chest lines for type 12, then always ends with weight and durability. Stat
 * labels come from GameLocale through ParamNames, indexed by the ItemParam value. The helpers that
 * split text treat "\r\n", "\n" and "\r" each as a single line break.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;

namespace BeldeVex.Items;

/// <summary>Текст подсказки предмета.</summary>
public static class ItemHintBuilder
{
	/// <summary>
	/// Position i holds the locale key for the ItemParam whose value is i, so this order must match
	/// that enum.
	/// </summary>
	private static readonly string[] ParamNames =
	{
		"ITEM_PARAM_MIN_DAM",
		"ITEM_PARAM_MAX_DAM",
		"ITEM_PARAM_ABS",
		"ITEM_PARAM_AC",
		"ITEM_PARAM_CH_TH",
		"ITEM_PARAM_A_CON",
		"ITEM_PARAM_A_STR",
		"ITEM_PARAM_A_DEX",
		"ITEM_PARAM_A_INT",
		"ITEM_PARAM_A_DAM",
		"ITEM_PARAM_A_ABS",
		"ITEM_PARAM_A_CH_TH",
		"ITEM_PARAM_A_AC",
		"ITEM_PARAM_A_CH_TC",
		"ITEM_PARAM_A_MAG_DAM",
		"ITEM_PARAM_A_HP",
		"ITEM_PARAM_A_MP",
		"ITEM_PARAM_A_HP_REG",
		"ITEM_PARAM_A_MP_REG",
		"ITEM_PARAM_A_FIRE",
		"ITEM_PARAM_A_COLD",
		"ITEM_PARAM_A_LIGHT",
		"ITEM_PARAM_R_INT",
		"ITEM_PARAM_R_STR",
		"ITEM_PARAM_R_CON",
		"ITEM_PARAM_R_DEX",
		"ITEM_PARAM_R_HP_LEECH",
		"ITEM_PARAM_R_DAM_SHIELD",
		"ITEM_PARAM_R_REFLECT",
		"ITEM_PARAM_R_MP_LEECH",
		"ITEM_PARAM_R_SUPPRESS",
		"ITEM_PARAM_R_LIGHT",
	};

	public static string Build(ItemInfo info, uint durability)
	{
		if (info.IsEmpty)
			return "";
		// These items show one fixed localized hint instead of their stats.
		if (ExclusiveGeludItems.IsUseGelud(info.Id))
			return GameLocale.Tr("ITEM_HINT_GELUD");

		string hint = info.Caption;

		// Type 12 shows no stats, only its level and chest contents; every other type shows the
		// stat list.
		if (info.ItemType != 12)
		{
			if (info.ItemType == 6)
			{
				// Weapons of type 6 always show a damage range and the ChTh value, even when these
				// are zero; for example MinDam 5 and MaxDam 9 give the label followed by "5-9".
				hint = hint
					+ $"\n{TrParam(ItemParam.MinDam)}{info.Params[(int)ItemParam.MinDam]}-{info.Params[(int)ItemParam.MaxDam]}";
				hint = hint
					+ $"\n{TrParam(ItemParam.ChTh)}{info.Params[(int)ItemParam.ChTh]}";
			}

			hint = AppendParam(hint, info, ItemParam.Ac);
			hint = AppendParam(hint, info, ItemParam.Abs);
			hint = AppendParam(hint, info, ItemParam.AHp);
			hint = AppendParam(hint, info, ItemParam.AMp);
			hint = AppendParam(hint, info, ItemParam.AInt);
			hint = AppendParam(hint, info, ItemParam.ACon);
			hint = AppendParam(hint, info, ItemParam.AStr);
			hint = AppendParam(hint, info, ItemParam.ADex);
			hint = AppendParam(hint, info, ItemParam.AAc);
			hint = AppendParam(hint, info, ItemParam.AAbs);
			hint = AppendParam(hint, info, ItemParam.AChTh);
			hint = AppendParam(hint, info, ItemParam.AChTc);
			hint = AppendParam(hint, info, ItemParam.ADam);
			hint = AppendParam(hint, info, ItemParam.AMagDam);
			hint = AppendParam(hint, info, ItemParam.AFire);
			hint = AppendParam(hint, info, ItemParam.ACold);
			hint = AppendParam(hint, info, ItemParam.ALight);
			hint = AppendParam(hint, info, ItemParam.AHpReg);
			hint = AppendParam(hint, info, ItemParam.AMpReg);
			hint = AppendParam(hint, info, ItemParam.RHpLeech);
			hint = AppendParam(hint, info, ItemParam.RDamShield);
			hint = AppendParam(hint, info, ItemParam.RReflect);
			hint = AppendParam(hint, info, ItemParam.RMpLeech);
			hint = AppendParam(hint, info, ItemParam.RSuppress);
			hint = AppendParam(hint, info, ItemParam.RLight);
			// The level line sits between the effect stats and the last four R stats.
			if (info.Level != 0)
				hint = hint + "\n" + GameLocale.TrFormat("ITEM_HINT_LEVEL", info.Level);

			hint = AppendParam(hint, info, ItemParam.RInt);
			hint = AppendParam(hint, info, ItemParam.RStr);
			hint = AppendParam(hint, info, ItemParam.RCon);
			hint = AppendParam(hint, info, ItemParam.RDex);
		}
		else
		{
			if (info.Level != 0)
				hint = hint + "\n" + GameLocale.TrFormat("ITEM_HINT_LEVEL", info.Level);
			if (info.Sunduk > 0)
			{
				hint += info.Sunduk == 1
					? "\n" + GameLocale.Tr("ITEM_HINT_CHEST_OPEN") + "\n" + info.SundukItems
					: "\n" + GameLocale.Tr("ITEM_HINT_CHEST_LOCKED") + "\n" + info.SundukItems;
			}
		}

		// Weight and durability end every hint that is not empty, with durability shown as current
		// against maximum.
		hint = hint + "\n" + GameLocale.TrFormat("ITEM_HINT_WEIGHT", info.Weight);
		hint = hint + "\n" + GameLocale.TrFormat("ITEM_HINT_DURABILITY", durability, info.MaxDurability);
		return hint;
	}

	public static string GetDisplayName(ItemInfo info)
	{
		if (info.IsEmpty)
			return "";
		string caption = info.Caption ?? "";
		int lineBreak = IndexOfLineBreak(caption);
		// Only the text before the first line break is used, so "Sword\r\nRare" gives "Sword".
		return lineBreak >= 0 ? caption[..lineBreak].Trim() : caption.Trim();
	}

	/// <summary>Шапка и тело с сохранением переноса строки.</summary>
	public static (string Name, string Info) SplitForRadialHeader(
		string? fullHint,
		string? caption = null)
	{
		if (string.IsNullOrEmpty(fullHint))
			return ("", "");

		// A caption that spans several lines cannot be matched as a prefix, so the hint is simply
		// cut at its first break.
		if (!string.IsNullOrEmpty(caption) && IndexOfLineBreak(caption) >= 0)
			return SplitAtFirstLineBreak(fullHint);

		if (!string.IsNullOrEmpty(caption)
			&& fullHint.StartsWith(caption, StringComparison.Ordinal))
		{
			// With the caption "Sword" and the hint "Sword\nDamage 5", the header is "Sword" and
			// the body is "Damage 5".
			string rest = fullHint[caption.Length..];
			return (caption, SkipLeadingLineBreak(rest));
		}

		return SplitAtFirstLineBreak(fullHint);
	}

	private static (string Name, string Info) SplitAtFirstLineBreak(string text)
	{
		int lineBreak = IndexOfLineBreak(text);
		if (lineBreak < 0)
			return (text, "");

		string name = text[..lineBreak];
		int bodyStart = lineBreak + 1;
		// A "\r\n" pair is skipped as one break, so "A\r\nB" splits into "A" and "B".
		if (text[lineBreak] == '\r' && bodyStart < text.Length && text[bodyStart] == '\n')
			bodyStart++;
		return (name, text[bodyStart..]);
	}

	private static int IndexOfLineBreak(string text)
	{
		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] is '\n' or '\r')
				return i;
		}

		return -1;
	}

	private static string SkipLeadingLineBreak(string text)
	{
		if (text.StartsWith("\r\n", StringComparison.Ordinal))
			return text[2..];
		// Removes at most one break, so a blank line after the caption stays in the body.
		if (text.Length > 0 && text[0] is '\n' or '\r')
			return text[1..];
		return text;
	}

	private static string AppendParam(string hint, ItemInfo info, ItemParam param)
	{
		int value = info.Params[(int)param];
		// Zero values are left out of the hint.
		return value == 0 ? hint : $"{hint}\n{TrParam(param)}{value}";
	}

	private static string TrParam(ItemParam param)
	{
		string key = ParamNames[(int)param];
		string text = GameLocale.Tr(key);
		// When the locale has no text, Tr returns the key itself, and the enum name followed by ":
		// " is shown instead.
		return text == key ? param + ": " : text;
	}
}
