/*
 * Minimap round button with the loot icon and a small red round dot in its upper-right corner.
 * SetUnreadVisible may run before or after _Ready, because the flag is kept in a field and copied
 * into the dot when the dot is created.
 */
#nullable enable

using Godot;

namespace BeldeVex.UI;

/// <summary>Круглая кнопка открытия вещей на земле; точка в углу — есть непросмотренные.</summary>
public partial class LocationGroundOpenButton : MinimapRoundButton
{
	private static readonly Color UnreadColor = new(0.86f, 0.16f, 0.12f, 1f);

	private Panel? _unreadDot;
	private bool _unreadVisible;

	protected override Texture2D? IconTexture => LocationMinimapTextures.IconLoot;

	public override void _Ready()
	{
		base._Ready();
		_unreadDot = new Panel
		{
			MouseFilter = MouseFilterEnum.Ignore,
			ZIndex = 4,
			AnchorLeft = 0.7f,
			AnchorTop = 0.04f,
			AnchorRight = 0.94f,
			AnchorBottom = 0.28f,
			Visible = _unreadVisible,
		};
		_unreadDot.AddThemeStyleboxOverride("panel", new StyleBoxFlat
		{
			BgColor = UnreadColor,
			CornerRadiusTopLeft = 64,
			CornerRadiusTopRight = 64,
			CornerRadiusBottomLeft = 64,
			CornerRadiusBottomRight = 64,
		});
		AddChild(_unreadDot, false, InternalMode.Disabled);
	}

	public void SetUnreadVisible(bool visible)
	{
		_unreadVisible = visible;
		// The dot exists only after _Ready, so earlier calls just store the flag.
		if (GodotObject.IsInstanceValid(_unreadDot))
			_unreadDot!.Visible = visible;
	}
}
