/*
 * Static layout math for the location sub-page image area: it turns a frame or image width into
 * sizes for the info strip, the enter button and the move buttons, and it places a texture or a
 * minimap border inside a container. The width-based helpers return a fixed fallback when the
 * width is not positive, so callers can pass an unmeasured size of zero. The methods hold no state
 * and read only the constants.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 位置子页图片区布局参数（竖版/横版共用）。
/// </summary>
public static class LocationImageLayout
{
	/// <summary>图片最大宽，高由程序按 3:2 推导。</summary>
	public const float MaxImageWidth = 300f;
	public const float MaxImageHeight = 200f;
	public const float Margin = 12f;

	public const float InfoBlockDesignWidth = 640f;
	public const float InfoBlockDesignHeight = 122f;

	public const float EnterButtonDesignWidth = 254f;
	public const float EnterButtonDesignHeight = 100f;
	public const float EnterButtonScale = 0.5f;
	public const float EnterButtonOffsetUp = 19f;
	public const float EnterButtonHitExtendBottom = 36f;

	public const float MinimapFrameScale = 1.1f;
	public const float MoveButtonForwardOffsetUp = 8f;
	public const float MoveButtonBackOffsetDown = 8f;
	public const float MoveButtonSideOffsetOut = 4f;

	/// <summary>左侧信息条高度：按设计宽高比随宽度缩放。</summary>
	public static float InfoBlockHeightForWidth(float imageWidth) =>
		!(imageWidth > 0f) ? InfoBlockDesignHeight : imageWidth * (InfoBlockDesignHeight / InfoBlockDesignWidth);

	/// <summary>
	/// The enter button is half the frame width. For example, a 300 frame gives a 150 button.
	/// </summary>
	public static float EnterButtonWidthForWidth(float frameWidth) =>
		!(frameWidth > 0f) ? 0f : frameWidth * EnterButtonScale;

	/// <summary>
	/// The height keeps the 254:100 design ratio of the scaled width. For example, frame 300 gives
	/// width 150 and height about 59.06.
	/// </summary>
	public static float EnterButtonHeightForWidth(float frameWidth) =>
		!(frameWidth > 0f) ? 0f : EnterButtonWidthForWidth(frameWidth) * (EnterButtonDesignHeight / EnterButtonDesignWidth);

	/// <summary>
	/// The 19-unit upward offset is subtracted and the result is floored at 0. Frame 300 reserves
	/// about 40.06, and frames below about 96 reserve nothing.
	/// </summary>
	public static float EnterButtonReservedHeightForWidth(float frameWidth) =>
		!(frameWidth > 0f)
			? 0f
			: Mathf.Max(0f, EnterButtonHeightForWidth(frameWidth) - EnterButtonOffsetUp);

	/// <summary>左侧信息条宽度（与图片槽对齐，不含右侧英雄/菜单列）。</summary>
	public static float LandscapeColumnWidth => Mathf.Round(330f);

	/// <summary>
	/// The hit-extend constant (36) serves as the lower clamp bound and 48 as the upper one. A
	/// non-positive width falls back to 48.
	/// </summary>
	public static float MoveButtonSizeForFrame(float frameWidth) =>
		!(frameWidth > 0f)
			? 48f
			: Mathf.Clamp(frameWidth * 0.14545454f, EnterButtonHitExtendBottom, 48f);

	/// <summary>
	/// Widths up to 1 fall back to 48. Otherwise the base size is scaled by 0.86, clamped with 36
	/// as the lower bound and a fifth of the frame as the upper bound, then rounded. For example,
	/// frame 300 gives 43.64 × 0.86 = 37.53, which rounds to 38.
	/// </summary>
	public static float PortraitEdgeButtonSize(float frameWidth)
	{
		if (frameWidth <= 1f)
			return 48f;

		float basePt = frameWidth * 0.14545454f;
		return Mathf.Round(Mathf.Clamp(basePt * 0.86f, EnterButtonHitExtendBottom, frameWidth * 0.2f));
	}

	/// <summary>兼容旧调用：右列宽度 = 视口宽 − 间距，上限 324。</summary>
	public static float ComputeRightBlockWidth(Vector2 mainScreenSize, float topBlockHeight, float blockGap)
	{
		// A non-positive viewport width or top-block height yields 0. Otherwise the result is the
		// width minus the gap, floored at 0 and capped at 324.
		if (mainScreenSize.X <= 0f || topBlockHeight <= 0f)
			return 0f;

		float usableW = Mathf.Max(0f, mainScreenSize.X - blockGap);
		return Mathf.Min(324f, usableW);
	}

	/// <summary>兼容旧调用：固定 300×200。</summary>
	public static Vector2 ComputeImageSize(float topBlockHeight, float rightBlockWidth)
	{
		// The inputs only gate the result: if either is non-positive the size is zero, and
		// otherwise it is the fixed maximum.
		if (topBlockHeight <= 0f || rightBlockWidth <= 0f)
			return Vector2.Zero;

		return new Vector2(MaxImageWidth, MaxImageHeight);
	}

	public static Rect2 ComputeMinimapFrameRect(Vector2 displaySize)
	{
		if (displaySize.X <= 0f || displaySize.Y <= 0f)
			return new Rect2(Vector2.Zero, Vector2.Zero);

		// The border is 1.1 times the display size and centred on it, so its origin is negative.
		// For example, a 200×100 display gives a 220×110 border at (-10,-5).
		Vector2 borderSize = displaySize * MinimapFrameScale;
		return new Rect2((displaySize - borderSize) * 0.5f, borderSize);
	}

	/// <summary>
	/// 图片按完整比例（fit）居中绘制在容器内，避免 COVERED 裁剪。
	/// </summary>
	public static Rect2 ComputeTextureFitRect(Vector2 containerSize, Vector2 textureSize)
	{
		// A container or texture of 1 pixel or less on either axis falls back to filling the whole
		// container.
		if (containerSize.X <= 1f || containerSize.Y <= 1f)
			return new Rect2(Vector2.Zero, containerSize);
		if (textureSize.X <= 1f || textureSize.Y <= 1f)
			return new Rect2(Vector2.Zero, containerSize);

		// The smaller ratio keeps the whole texture visible. For example, container 300×200 and
		// texture 600×300 give scale 0.5, a 300×150 draw size, and position (0,25).
		float scale = Mathf.Min(containerSize.X / textureSize.X, containerSize.Y / textureSize.Y);
		var drawSize = textureSize * scale;
		var pos = (containerSize - drawSize) * 0.5f;
		return new Rect2(pos, drawSize);
	}
}
