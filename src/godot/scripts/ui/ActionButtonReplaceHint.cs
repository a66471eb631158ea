using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Top-right ⇄ corner badge (35_action_buttons.md) — 20px, 4px inset, raw mockup art.
/// Mouse filter is ignore for both texture and fallback so hover forwards to the parent host.
/// </summary>
public partial class ActionButtonReplaceHint : Control
{
	private const float HintSize = 20f;
	private const float Inset = 4f;

	private TextureRect? _icon;
	private Label? _fallback;

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		ZIndex = 3;

		SetAnchorsPreset(LayoutPreset.TopRight);
		OffsetLeft = -(Inset + HintSize);
		OffsetTop = Inset;
		OffsetRight = -Inset;
		OffsetBottom = Inset + HintSize;
		CustomMinimumSize = new Vector2(HintSize, HintSize);

		_icon = new TextureRect
		{
			MouseFilter = MouseFilterEnum.Ignore,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			Visible = false,
		};
		_icon.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(_icon);

		_fallback = new Label
		{
			Text = "⇄",
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_fallback.SetAnchorsPreset(LayoutPreset.FullRect);
		_fallback.AddThemeFontSizeOverride("font_size", 14);
		_fallback.AddThemeColorOverride("font_color", new Color(1f, 0.92f, 0.55f, 0.95f));
		AddChild(_fallback);

		ApplyTexture();
		Visible = false;
	}

	/// <summary>Re-resolves the hint art after runtime asset refresh.</summary>
	public void RefreshTexture() => ApplyTexture();

	private void ApplyTexture()
	{
		Texture2D? tex = ActionButtonReplaceHintTextures.ReplaceHint;
		if (tex != null)
		{
			_icon!.Texture = tex;
			_icon.Visible = true;
			_fallback!.Visible = false;
		}
		else
		{
			_icon!.Texture = null;
			_icon.Visible = false;
			_fallback!.Visible = true;
		}
	}

	public void SetHintVisible(bool visible) => Visible = visible;
}

/// <summary>Replace-mode hint texture — raw from the mockup (35_action_buttons.md / FEATURES R2).</summary>
public static class ActionButtonReplaceHintTextures
{
	public const string ReplaceHintPath = "res://assets/ui/action_buttons/replace_hint.png";

	private static Texture2D? _replaceHint;

	public static Texture2D? ReplaceHint =>
		_replaceHint
		?? (ResourceLoader.Exists(ReplaceHintPath)
			? _replaceHint = ResourceLoader.Load<Texture2D>(ReplaceHintPath)
			: null);
}
