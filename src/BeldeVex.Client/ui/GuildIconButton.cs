/*
 * Draws one guild as a round, clickable icon inside a circular bordered frame, and raises Pressed
 * with the guild id on a left click. The root control takes mouse input while the frame and icon
 * ignore it, so clicks land in _GuiInput. ApplyState stores a border color derived from GuildInfo,
 * SetSelected toggles a highlight that overrides it, and each change rebuilds the frame's style
 * box in UpdateChrome.
 */
using System;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

public partial class GuildIconButton : Control
{
    /// <summary>
    /// Loaded on first use by CreateCircleMaterial and shared by every button, while each button
    /// gets its own ShaderMaterial that wraps it.
    /// </summary>
    private static Shader? _circleShader;

    private static readonly Color LearnedBorder = new(0.1f, 0.1f, 0.1f);
    private static readonly Color AvailableBorder = new(0.1f, 0.55f, 0.1f);
    private static readonly Color LockedBorder = new(0.45f, 0.1f, 0.1f);
    private static readonly Color SelectedGlow = new(0.95f, 0.85f, 0.2f);
    private static readonly Color NormalModulate = Colors.White;
    private static readonly Color DimModulate = new(0.55f, 0.55f, 0.55f);

    private readonly PanelContainer _frame;
    private readonly TextureRect _icon;
    private readonly uint _guildId;
    private readonly int _iconSize;
    private readonly int _outerSize;
    private bool _selected;
    /// <summary>
    /// Starts at LearnedBorder so the UpdateChrome call in the constructor has a color before any
    /// GuildInfo is applied.
    /// </summary>
    private Color _stateBorder = LearnedBorder;

    public uint GuildId => _guildId;

    public event Action<uint>? Pressed;

    public GuildIconButton(uint guildId, GuildInfo info, int iconSize)
        : this(guildId, info.Name, GuildIconCatalog.GetIcon(guildId), iconSize)
    {
        // Runs after the chained constructor has built _frame and _icon, so the UpdateChrome call
        // inside ApplyState has a frame to style.
        ApplyState(info);
    }

    public GuildIconButton(uint guildId, string tooltip, Texture2D texture, int iconSize)
    {
        _guildId = guildId;
        _iconSize = iconSize;
        // Outer size comes from the shared layout, not from iconSize: with the layout defaults it
        // is 56 + 4*2 + 2*2 = 68.
        _outerSize = GuildTreeLayout.IconOuterSize;

        CustomMinimumSize = new Vector2(_outerSize, _outerSize);
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        TooltipText = tooltip;

        _frame = new PanelContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(_outerSize, _outerSize),
        };
        _frame.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_frame);

        _icon = new TextureRect
        {
            CustomMinimumSize = new Vector2(_iconSize, _iconSize),
            Texture = texture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
            Material = CreateCircleMaterial(),
        };
        _icon.SetAnchorsPreset(LayoutPreset.Center);
        // Center anchors plus half-size offsets on each side place an iconSize square at the
        // frame's center, so for 56 the offsets are -28 and 28.
        _icon.OffsetLeft = -_iconSize * 0.5f;
        _icon.OffsetTop = -_iconSize * 0.5f;
        _icon.OffsetRight = _iconSize * 0.5f;
        _icon.OffsetBottom = _iconSize * 0.5f;
        _frame.AddChild(_icon);

        UpdateChrome();
    }

    public void SetSelected(bool selected)
    {
        // Returning on an unchanged value avoids building a new style box on every call.
        if (_selected == selected)
        {
            return;
        }

        _selected = selected;
        UpdateChrome();
    }

    public void ApplyState(GuildInfo info)
    {
        Modulate = info.CanUpgrade ? NormalModulate : DimModulate;
        _stateBorder = StateBorderColor(info);
        UpdateChrome();
    }

    private static Color StateBorderColor(GuildInfo info)
    {
        if (!info.CanUpgrade)
        {
            return LockedBorder;
        }

        // An upgradable guild with Knows below 15 gets the available border, and 15 or more gets
        // the learned border.
        return info.Knows < 15 ? AvailableBorder : LearnedBorder;
    }

    private void UpdateChrome()
    {
        // Selection overrides the state color, and clearing it restores whatever ApplyState last
        // stored.
        Color border = _selected ? SelectedGlow : _stateBorder;
        // Half the outer size rounds the corners into a circle, so an outer size of 68 gives a
        // radius of 34.
        float radius = _outerSize * 0.5f;

        StyleBoxFlat style = new()
        {
            BgColor = Colors.Transparent,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderColor = border,
            CornerRadiusTopLeft = (int)radius,
            CornerRadiusTopRight = (int)radius,
            CornerRadiusBottomLeft = (int)radius,
            CornerRadiusBottomRight = (int)radius,
        };
        _frame.AddThemeStyleboxOverride("panel", style);
    }

    private static ShaderMaterial CreateCircleMaterial()
    {
        _circleShader ??= GD.Load<Shader>("res://shaders/guild_icon_circle.gdshader");
        return new ShaderMaterial
        {
            Shader = _circleShader,
        };
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only a left-button press fires, while releases and other buttons fall through;
        // AcceptEvent keeps the press from reaching controls behind.
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            Pressed?.Invoke(_guildId);
            AcceptEvent();
        }
    }
}
