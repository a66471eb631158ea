/*
 * Apply sizes the control from the first image, which is the static texture or frame 0 of the
 * animation. It then adds a stretched TextureRect or a scaled AnimatedSprite2D as its only child,
 * and the stored link makes left-button releases open it.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>One news image: scaled to the column width, animated GIFs played, a link opened on click.</summary>
public partial class LoginNewsImageView : Control
{
	private const string AnimationName = "default";

	private string _linkUrl = "";

	public void Apply(LoginNewsImagePayload payload, int maxWidth, string? linkUrl, float scale)
	{
		foreach (Node child in GetChildren())
		{
			// Children are detached immediately, since QueueFree only frees them later.
			RemoveChild(child);
			child.QueueFree();
		}

		Texture2D? first = payload.StaticTexture;
		if (first == null && payload.AnimatedFrames != null &&
			payload.AnimatedFrames.GetFrameCount(AnimationName) > 0)
		{
			first = payload.AnimatedFrames.GetFrameTexture(AnimationName, 0);
		}

		Vector2 source = first?.GetSize() ?? Vector2.Zero;
		if (source.X < 1f || source.Y < 1f)
		{
			CustomMinimumSize = Vector2.Zero;
			return;
		}

		// A non-positive scale counts as 1. For example, source 600x300 with maxWidth 400 and
		// scale 1 gives width 400, factor 2/3 and size 400x200.
		float width = Mathf.Min(Mathf.Max(1, maxWidth), source.X * (scale > 0f ? scale : 1f));
		float factor = width / source.X;
		Vector2 size = new(Mathf.Round(width), Mathf.Round(source.Y * factor));
		CustomMinimumSize = size;

		if (payload.StaticTexture != null)
		{
			TextureRect rect = new()
			{
				Texture = payload.StaticTexture,
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
				MouseFilter = MouseFilterEnum.Ignore,
			};
			rect.SetAnchorsPreset(LayoutPreset.FullRect);
			AddChild(rect);
		}
		else
		{
			// The sprite does not follow the control size, so it gets the same factor and draws
			// from the top-left corner.
			AnimatedSprite2D sprite = new()
			{
				SpriteFrames = payload.AnimatedFrames,
				Centered = false,
				Scale = new Vector2(factor, factor),
			};
			AddChild(sprite);
			sprite.Play(AnimationName);
		}

		_linkUrl = linkUrl ?? "";
		bool hasLink = _linkUrl.Length > 0;
		MouseFilter = hasLink ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
		MouseDefaultCursorShape = hasLink ? CursorShape.PointingHand : CursorShape.Arrow;
	}

	public override void _GuiInput(InputEvent @event)
	{
		if (_linkUrl.Length == 0 ||
			@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false })
		{
			return;
		}

		// Only absolute http or https links are opened; others leave the event unhandled.
		if (Uri.TryCreate(_linkUrl, UriKind.Absolute, out Uri? uri) &&
			(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
		{
			OS.ShellOpen(_linkUrl);
			AcceptEvent();
		}
	}
}
