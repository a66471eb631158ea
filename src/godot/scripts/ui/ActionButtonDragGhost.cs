/*
 * Shows a circular drag preview that follows the cursor. ShowAt sizes it, looks up the icon for a
 * panel id and centres it on a global point, MoveTo keeps it centred as the pointer moves, and
 * Hide clears it. _Draw paints the round button texture, and a lazily created, masked icon child
 * sits on top.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Circular cursor-following preview during action-button reorder drag — 72px circle with a centered, <c>.circle</c>-masked icon.
/// </summary>
public partial class ActionButtonDragGhost : Control
{
	private const float CircleSize = 72f;

	private bool _visible;
	private Texture2D? _icon;
	private TextureRect? _iconRect;

	public override void _Ready()
	{
		// TopLevel positions the ghost globally, free of parent layout; ignoring the mouse lets
		// controls underneath still receive hover and release.
		TopLevel = true;
		ZIndex = 500;
		MouseFilter = MouseFilterEnum.Ignore;
		SetCircleSize(CircleSize);
		Visible = false;
	}

	public void SetCircleSize(float diameter)
	{
		// Clamped to at least 1 pixel so the control never collapses to zero or negative size.
		float size = Mathf.Max(1f, diameter);
		CustomMinimumSize = new Vector2(size, size);
		Size = CustomMinimumSize;
		LayoutIcon();
		QueueRedraw();
	}

	public void ShowAt(Vector2 globalCenter, float? diameter = null, string panelId = "")
	{
		// Only diameters above 1 replace the size; null or smaller values keep the last one.
		if (diameter is > 1f)
		{
			SetCircleSize(diameter.Value);
		}

		_icon = RoundActionButtonIcons.TryGet(panelId);
		_visible = true;
		Visible = true;
		// Subtracting half the size puts the circle's centre on the point; at 72px that is 36px up
		// and left.
		GlobalPosition = globalCenter - Size * 0.5f;
		LayoutIcon();
		QueueRedraw();
	}

	public void MoveTo(Vector2 globalCenter)
	{
		GlobalPosition = globalCenter - Size * 0.5f;
	}

	public new void Hide()
	{
		_visible = false;
		Visible = false;
	}

	public override void _Draw()
	{
		// Mirrors Visible so nothing is painted between Hide and the next ShowAt.
		if (!_visible)
		{
			return;
		}

		DrawTextureRect(RoundActionButtonTextures.Normal, new Rect2(Vector2.Zero, Size), false);
	}

	private void LayoutIcon()
	{
		_iconRect ??= new TextureRect
		{
			MouseFilter = MouseFilterEnum.Ignore,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			Material = RoundActionButtonStyle.IconMask,
		};

		if (_iconRect.GetParent() != this)
		{
			AddChild(_iconRect);
		}

		// The icon is 62% of the shorter side and centred: at 72px it is 44.64px square, offset
		// 13.68px.
		float iconSize = Mathf.Min(Size.X, Size.Y) * 0.62f;
		_iconRect.Position = (Size - new Vector2(iconSize, iconSize)) * 0.5f;
		_iconRect.Size = new Vector2(iconSize, iconSize);
		_iconRect.Texture = _icon;
		// The icon stays hidden before the first ShowAt and whenever the panel id has no icon.
		_iconRect.Visible = _visible && _icon != null;
	}
}
