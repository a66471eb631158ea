/*
 * Holds the sizes and layer orders of the bottom action row and works out the portrait button
 * size. ComputePortraitActionRow fits seven buttons across the given width. It shrinks the gap in
 * steps when buttons get too small, then caps the size at 80 px times the landscape match scale.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>底部动作区：左侧 4×80 或 66+7×80。</summary>
public static class RightBlockActionLayout {
	public const float ButtonSize = 72f;
	public const float RowGap = 6f;
	public const float BottomInset = 10f;
	/// <summary>
	/// Row height of 82 px.
	/// </summary>
	public const float RowHeight = ButtonSize + 10f;

	/// <summary>Landscape 单按钮目标高度 80px，随 viewport 匹配系数放大；由容器实际宽度决定。</summary>
	public const float PortraitButtonSizeMax = 80f;
	public const float PortraitButtonSizeMin = 56f;
	public const int PortraitWindowButtonCount = 6;
	public const int PortraitRowButtonCount = 7;

	/// <summary>世界地图「进入」悬浮按钮，画在动作行之上。</summary>
	public const int LocationEnterButtonZIndex = 4;
	/// <summary>Ground 滚动面板高于行内全部按钮（默认与行内 ZIndex 相同时新按钮在下）。</summary>
	public const int GroundPanelZIndex = 8;
	public const int PortraitMapChromeZIndex = 40;
	public const int PortraitGroundPanelZIndex = 48;

	public static float ComputePortraitButtonSize(float totalWidth) => ComputePortraitActionRow(totalWidth).ButtonSize;

	/// <summary>同窗口左 6 按钮 + 右 7 按钮是否同尺寸、行宽是否对齐窗口。</summary>
	public static PortraitActionRowMetrics ComputePortraitActionRow(float totalWidth) {
		const int count = PortraitRowButtonCount;
		float matchScale = EntityStripPortraitLayout.ComputeLandscapeMatchScale();
		// This always yields 8, because 6 times at most 1.2 rounds to at most 7.
		float gap = Mathf.Max(8f, Mathf.Round(RowGap * Mathf.Min(matchScale, 1.2f)));
		// With no width yet, the size is 80 px times the match scale, rounded.
		if (totalWidth <= 0f) {
			return new PortraitActionRowMetrics(Mathf.Round(PortraitButtonSizeMax * matchScale), gap);
		}

		// Width 600 with gap 8 gives floor((600 - 48) / 7) = 78.
		float buttonSize = FitButtonSize(totalWidth, count, gap);
		// When scaled up but below 64 px times the scale, retries with a 6 px gap.
		if (buttonSize < 64f * matchScale && matchScale > 1f) {
			gap = RowGap;
			buttonSize = FitButtonSize(totalWidth, count, gap);
		}
		// Width 400 gives 50 with gap 8, so a 4 px gap gives floor(376 / 7) = 53.
		if (buttonSize < PortraitButtonSizeMin) {
			gap = 4f;
			buttonSize = FitButtonSize(totalWidth, count, gap);
		}

		float maxSize = Mathf.Round(PortraitButtonSizeMax * Mathf.Max(1f, matchScale));
		buttonSize = Mathf.Min(buttonSize, maxSize);
		// The size never drops below 1 px.
		return new PortraitActionRowMetrics(Mathf.Max(1f, buttonSize), gap);
	}

	private static float FitButtonSize(float totalWidth, int count, float gap) =>
		Mathf.Floor((totalWidth - (count - 1) * gap) / count);

	public static float ComputePortraitRowGap(float rowWidth, float buttonSize) {
		// Space left after seven buttons is shared by six gaps; 36 px or more keeps the 6 px gap,
		// e.g. a 560 px row with 76 px buttons leaves 28 px, giving 4.67 px gaps, never under 4.
		float leftover = rowWidth - PortraitRowButtonCount * buttonSize;
		if (leftover >= 36f) return RowGap;
		return Mathf.Max(4f, (float)leftover / 6f);
	}

	public static float RowHeightFor(float buttonSize) => buttonSize + BottomInset;
}

/// <summary>竖屏底部动作行排版；与 <see cref="TopEntityStripLayout"/> 口径一致。</summary>
public readonly struct PortraitActionRowMetrics {
	public PortraitActionRowMetrics(float buttonSize, float gap) {
		ButtonSize = buttonSize;
		Gap = gap;
	}

	public float ButtonSize { get; }
	public float Gap { get; }
}
