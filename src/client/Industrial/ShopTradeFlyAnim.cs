/*
 * Plays a one-shot trade animation on a canvas layer. An item icon flies along an arc from a
 * source point to a target point, then a colored square flashes and expands at the target, and
 * finally everything is freed. ShopTradeFlyFx.Play adds the effect node to the layer before
 * calling Begin, because Begin attaches its visuals to that node's parent. Begin builds the
 * controls and chains a single tween that runs the fly, switches to the flash, runs the flash and
 * then cleans up.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Item icon travels source → target slot. Buy = green highlight, Sell = gold.
/// </summary>
internal partial class ShopTradeFlyFxNode : Node
{
	private static readonly Color BuyFlash = new(0.35f, 0.95f, 0.45f, 0.75f);
	private static readonly Color SellFlash = new(1f, 0.82f, 0.25f, 0.75f);

	private const float FlyDuration = 0.36f;
	private const float FlashDuration = 0.22f;
	private const float ArcHeight = 56f;
	private const float IconSize = 63.75f;

	private Control? _root;
	private TextureRect? _fly;
	private ColorRect? _flash;
	private Vector2 _startPos;
	private Vector2 _midPos;
	private Vector2 _endPos;
	private Color _flashBase;

	public void Begin(Texture2D icon, Vector2 fromGlobal, Vector2 toGlobal, bool isBuy)
	{
		_root = new Control
		{
			TopLevel = true,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		// The root goes under this node's parent. If the node has no parent yet, the root is never
		// added to the tree.
		GetParent()?.AddChild(_root);

		float half = IconSize * 0.5f;
		// Positions are top-left corners, so subtracting half the icon size centers the icon on
		// the given global points.
		_startPos = fromGlobal - new Vector2(half, half);
		_endPos = toGlobal - new Vector2(half, half);
		// A quadratic Bézier reaches halfway to its control point at t = 0.5. The icon therefore
		// peaks 28 pixels above the straight path.
		_midPos = (_startPos + _endPos) * 0.5f + new Vector2(0f, -ArcHeight);

		_fly = new TextureRect
		{
			Texture = icon,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			CustomMinimumSize = new Vector2(IconSize, IconSize),
			Size = new Vector2(IconSize, IconSize),
			PivotOffset = new Vector2(half, half),
			Position = _startPos,
			Scale = new Vector2(0.55f, 0.55f),
			Modulate = new Color(1.2f, 1.2f, 1.2f, 1f),
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_root.AddChild(_fly);

		// This makes a 38.25-pixel square, which is 0.6 of IconSize.
		float flashHalf = 19.125f;
		_flashBase = isBuy ? BuyFlash : SellFlash;
		_flash = new ColorRect
		{
			Visible = false,
			Color = _flashBase,
			CustomMinimumSize = new Vector2(flashHalf * 2f, flashHalf * 2f),
			Size = new Vector2(flashHalf * 2f, flashHalf * 2f),
			PivotOffset = new Vector2(flashHalf, flashHalf),
			Position = toGlobal - new Vector2(flashHalf, flashHalf),
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_root.AddChild(_flash);

		// Tween steps run one after another: the fly, the switch to the flash, the flash growth,
		// then Finish.
		var tween = _root.CreateTween();
		tween.TweenMethod(Callable.From<float>(SetFlyProgress), 0f, 1f, FlyDuration)
			.SetTrans(Tween.TransitionType.Cubic)
			.SetEase(Tween.EaseType.InOut);
		tween.TweenCallback(Callable.From(BeginFlash));
		tween.TweenMethod(Callable.From<float>(SetFlashProgress), 0f, 1f, FlashDuration)
			.SetTrans(Tween.TransitionType.Quad)
			.SetEase(Tween.EaseType.Out);
		tween.TweenCallback(Callable.From(Finish));
	}

	private void SetFlyProgress(float t)
	{
		Vector2 pos = QuadBezier(_startPos, _midPos, _endPos, t);
		_fly!.Position = pos;

		float scale;
		// Scale grows from 0.55 to 1.08 over the first 15%, holds, then shrinks to 0.72 over the
		// last 15%. For example, t = 0.075 gives 0.815.
		if (t < 0.15f)
			scale = Mathf.Lerp(0.55f, 1.08f, t / 0.15f);
		else if (t > 0.85f)
			scale = Mathf.Lerp(1.08f, 0.72f, (t - 0.85f) / 0.15f);
		else
			scale = 1.08f;
		_fly.Scale = new Vector2(scale, scale);
		_fly.Rotation = Mathf.DegToRad(Mathf.Lerp(-10f, 10f, t));

		// Fade stays at zero until t = 0.68, then alpha falls to 0.2 by t = 1. For example, t =
		// 0.84 gives alpha 0.6.
		float fade = Mathf.Max(0f, (t - 0.68f) / 0.32f);
		_fly.Modulate = new Color(1.2f, 1.2f, 1.2f, Mathf.Lerp(1f, 0.2f, fade));
	}

	private void BeginFlash()
	{
		_fly!.Visible = false;
		_flash!.Visible = true;
		_flash.Scale = new Vector2(0.45f, 0.45f);
		_flash.Color = _flashBase;
	}

	private void SetFlashProgress(float t)
	{
		float scale = Mathf.Lerp(0.45f, 1.35f, t);
		_flash!.Scale = new Vector2(scale, scale);
		Color c = _flashBase;
		// Alpha falls from the base 0.75 to 0 while the scale grows from 0.45 to 1.35.
		c.A = Mathf.Lerp(_flashBase.A, 0f, t);
		_flash.Color = c;
	}

	private void Finish()
	{
		// Freeing the root also frees the icon and the flash under it.
		if (GodotObject.IsInstanceValid(_root))
			_root!.QueueFree();
		QueueFree();
	}

	private static Vector2 QuadBezier(Vector2 a, Vector2 b, Vector2 c, float t)
	{
		float u = 1f - t;
		return u * u * a + 2f * u * t * b + t * t * c;
	}
}

internal static class ShopTradeFlyFx
{
	public static void Play(CanvasLayer layer, Texture2D icon, Vector2 fromGlobal, Vector2 toGlobal, bool isBuy)
	{
		var fx = new ShopTradeFlyFxNode();
		layer.AddChild(fx);
		fx.Begin(icon, fromGlobal, toGlobal, isBuy);
	}
}
