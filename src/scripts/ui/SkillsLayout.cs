/*
 * Turns the skills screen's available content size into rectangles for its spell list, sequence,
 * quick panel, macros and hint strip. Compute drops sizes under 8 pixels in either dimension, then
 * hands off to a landscape or a portrait helper. Both helpers are pure functions of the size and
 * the macro-editor flag, built on the shared constants.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Desktop skills: computed column rects.
/// </summary>
public static class SkillsLayout
{
	public const float SideColumnWidth = 297f;
	public const float QuickPanelHeight = 300f;
	public const float ColumnGap = 10f;
	/// <summary>Central gap in landscape between the spells column and the right column.</summary>
	public const float SideGap = 14f;
	/// <summary>Vertical gap between quick panel and macros.</summary>
	public const float QuickMacroGap = 12f;
	public const float HintHeight = 24f;
	public const float SpellRowHeight = 88f;
	public const float MacroRowHeight = 76f;
	public const float SequenceCardHeight = 88f;
	/// <summary>Sequence card row height + default GridContainer separation 6px.</summary>
	public const float SequenceStride = 94f;
	private const float DesignOrderWidth = 440f;
	private const float DesignAllNarrowWidth = 462f;
	private const float PortraitSpellsWidth = 350f;
	private const float PortraitSideWidth = 310f;
	private const float PortraitMacrosHeight = 316f;

	public readonly struct Rects
	{
		public Rect2 AllSpells { get; init; }
		public Rect2 Sequence { get; init; }
		public Rect2 Quick { get; init; }
		public Rect2 Macros { get; init; }
		public Rect2 Hint { get; init; }
		public bool MacroOpen { get; init; }
		public bool Portrait { get; init; }
	}

	/// <summary>
	/// Returns default, meaning all-zero rects with both flags false, when either dimension is
	/// below 8.
	/// </summary>
	public static Rects Compute(Vector2 contentSize, bool portrait, bool macroOpen)
	{
		if (contentSize.X < 8f || contentSize.Y < 8f)
			return default;

		if (!portrait)
			return ComputeLandscape(contentSize, macroOpen);

		return ComputePortrait(contentSize, macroOpen);
	}

	/// <summary>
	/// Landscape: spells column left, central gap, right column with quick panel on top and macros below.
	/// With macro editor the left column is split into spells and sequence.
	/// </summary>
	private static Rects ComputeLandscape(Vector2 size, bool macroOpen)
	{
		// The right column width is about a third of the width, kept between 180 and 297. For
		// example, a width of 500 gives 170, which is raised to 180. From a width of 657 it is
		// forced to 297, although 657 × 0.34 would only give about 223.
		float itemsW = Mathf.Min(SideColumnWidth, Mathf.Max(180f, size.X * 0.34f));
		if (size.X >= 657f)
			itemsW = SideColumnWidth;

		// gap is the x position where the right column starts, so that column is flush with the
		// right edge. The left column takes what remains minus SideGap, and is never narrower than
		// 120.
		float gap = Mathf.Max(0f, size.X - itemsW);
		float left = Mathf.Max(120f, gap - SideGap);

		float bottomPad = 4f;
		// Leaves room for the hint strip, a 6px spacing and the bottom padding, with a floor of
		// 160.
		float contentBottom = Mathf.Max(160f, size.Y - HintHeight - 6f - bottomPad);

		Rect2 hint = new Rect2(0f, contentBottom + 6f, left, HintHeight);

		Rect2 all, seq = default;
		if (!macroOpen)
		{
			all = new Rect2(0f, 0f, left, contentBottom);
		}
		else
		{
			float macroContentWidth = 912f;
			float seqW, macroW;
			if (left >= macroContentWidth)
			{
				seqW = DesignOrderWidth;
				macroW = left - ColumnGap - seqW;
			}
			else
			{
				// On narrow layouts the spell list is scaled from its design width of 462. For
				// example, left 600 gives a scale of about 0.658, so macroW is 303 and seqW is 600
				// − 10 − 303 = 287.
				float scale = left / macroContentWidth;
				macroW = Mathf.Floor(DesignAllNarrowWidth * scale);
				seqW = Mathf.Max(80f, left - ColumnGap - macroW);
			}
			all = new Rect2(0f, 0f, macroW, contentBottom);
			seq = new Rect2(macroW + ColumnGap, 0f, seqW, contentBottom);
		}

		// For example, a height of 400 gives 192. From a height of 480 the value jumps to 300,
		// although 480 × 0.48 is only 230.4.
		float quickH = Mathf.Min(QuickPanelHeight, Mathf.Max(160f, size.Y * 0.48f));
		if (size.Y >= 480f)
			quickH = QuickPanelHeight;

		float macroTop = quickH + QuickMacroGap;
		Rect2 quick = new Rect2(gap, 0f, itemsW, quickH);
		// Macros fill from below the quick panel down to the bottom edge, and are at least 80
		// tall.
		Rect2 macros = new Rect2(gap, macroTop, itemsW, Mathf.Max(80f, size.Y - macroTop));

		return new Rects
		{
			AllSpells = all,
			Sequence = seq,
			Quick = quick,
			Macros = macros,
			Hint = hint,
			MacroOpen = macroOpen,
			Portrait = false,
		};
	}

	/// <summary>
	/// Portrait: spells column left, macros right.
	/// With macro editor: sequence top-right, macros bottom-right.
	/// </summary>
	private static Rects ComputePortrait(Vector2 size, bool macroOpen)
	{
		float bottomPad = 4f;
		// Uses a 7px spacing and a floor of 200. The hint strip spans the full width.
		float contentBottom = Mathf.Max(200f, size.Y - HintHeight - 7f - bottomPad);
		Rect2 hint = new Rect2(0f, contentBottom + 7f, size.X, HintHeight);

		float left;
		float gap;
		if (size.X >= 670f)
		{
			left = PortraitSpellsWidth;
			gap = size.X - ColumnGap - left;
		}
		else
		{
			// Here gap is the right column's width, not its x position. For example, width 500
			// gives left = floor(350 × 0.746) = 261 and gap = 229.
			float scale = size.X / 670f;
			left = Mathf.Floor(PortraitSpellsWidth * scale);
			gap = Mathf.Max(80f, size.X - ColumnGap - left);
		}

		Rect2 all = new Rect2(0f, 0f, left, contentBottom);
		float rightX = left + ColumnGap;

		Rect2 seq = default, macros;
		if (!macroOpen)
		{
			macros = new Rect2(rightX, 0f, gap, contentBottom);
		}
		else
		{
			float macroH = PortraitMacrosHeight;
			float seqH = contentBottom - ColumnGap - macroH;
			// Example: contentBottom 400 gives seqH 74. Macros then take floor(400 × 0.334) = 133,
			// so seqH becomes 257.
			if (seqH < 160f)
			{
				macroH = Mathf.Max(120f, Mathf.Floor(contentBottom * 0.33439153f));
				seqH = Mathf.Max(80f, contentBottom - ColumnGap - macroH);
			}
			seq = new Rect2(rightX, 0f, gap, seqH);
			float macroTop = seqH + ColumnGap;
			macros = new Rect2(rightX, macroTop, gap, macroH);
		}

		// Portrait has no quick panel, so Quick stays a zero rect.
		return new Rects
		{
			AllSpells = all,
			Sequence = seq,
			Quick = default,
			Macros = macros,
			Hint = hint,
			MacroOpen = macroOpen,
			Portrait = true,
		};
	}
}
