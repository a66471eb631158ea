/*
 * Hint settings: alignment, pixel metrics, shop surfaces, and a source interface that may build a
 * hint for a local position.
 */
using Godot;

namespace BeldeVex.UI;

public enum HintAlign
{
	Left,
	Center,
}

public static class HintMetrics
{
	/// <summary>
	/// Text sizes rise by 4 px from body to nick to title. MaxOuterWidth equals ItemOuterWidth at
	/// 400.
	/// </summary>
	public const int BodyPx = 16;
	public const int NickPx = 20;
	public const int TitlePx = 24;
	public const float PadX = 16f;
	public const float PadY = 8f;
	public const float ItemOuterWidth = 400f;
	public const float StatIndent = 6f;
	public const float MaxOuterWidth = 400f;
}

public enum HintShopSurface
{
	None,
	Catalog,
	Bag,
}

public interface IHintSource
{
	bool TryBuildHint(Vector2 localPosition, out HintDocument document);
}
