/*
 * Draws a round, clickable minimap button from a full-size base texture, a hover ring, a push ring
 * and a centred icon. It scales all of them from an 82px design down to the control's actual
 * diameter. Mouse and touch input feed one press/release tracker, which toggles the overlays and
 * raises Pressed only when the release lands back on the button. Subclasses supply only
 * IconTexture.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// 小地图图标按钮的基类: 底图 + hover/push 覆盖 + 中央图标。
/// 设计尺寸以 82px 底图为基准, hover 68px、push 58px、图标 45px, 按比例缩放到实际直径。
/// </summary>
public abstract partial class MinimapRoundButton : Control
{
    /// <summary>
    /// Raised once per completed click, meaning a press that started on this control and was
    /// released inside its global rect.
    /// </summary>
    public event System.Action? Pressed;

    // 设计尺寸: 底图 82px / hover 68px / push 58px / 图标 45px; 实际默认直径 54px。
    public const float Diameter = 54.0f;
    private const float DesignDiameter = 82.0f;
    private const float DesignHoverDiameter = 68.0f;
    private const float DesignPushDiameter = 58.0f;
    private const float DesignIconSize = 45.0f;

    private TextureRect _hoverLayer = null!;
    private TextureRect _pushLayer = null!;
    private TextureRect _iconLayer = null!;
    private bool _hovered;
    /// <summary>
    /// Set on press and cleared on release or when the mouse exits, so dragging off the button
    /// cancels the click.
    /// </summary>
    private bool _pressedInside;

    /// <summary>
    /// Read once in _Ready through CreateIconLayer, so a later change to the texture is not picked
    /// up.
    /// </summary>
    protected abstract Texture2D IconTexture { get; }

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(Diameter, Diameter);
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;

        // The z-indices 0 (base), 1 (hover), 2 (push) and 3 (icon) fix the stacking order
        // regardless of child order.
        AddChild(CreateBaseLayer(LocationMinimapTextures.Button, 0), false, InternalMode.Disabled);
        _hoverLayer = CreateOverlayLayer(LocationMinimapTextures.ButtonHover, 1, DesignHoverDiameter);
        _pushLayer = CreateOverlayLayer(LocationMinimapTextures.ButtonPush, 2, DesignPushDiameter);
        AddChild(_hoverLayer, false, InternalMode.Disabled);
        AddChild(_pushLayer, false, InternalMode.Disabled);

        _iconLayer = CreateIconLayer();
        AddChild(_iconLayer, false, InternalMode.Disabled);
        // The overlays were built at the 54px default. This call rescales them to the current
        // Size, which may differ if the control was already sized.
        LayoutChrome();

        _hoverLayer.Visible = false;
        _pushLayer.Visible = false;

        MouseEntered += () =>
        {
            _hovered = true;
            UpdateVisualState();
        };
        MouseExited += () =>
        {
            _hovered = false;
            _pressedInside = false;
            UpdateVisualState();
        };
    }

    public override void _Notification(int what)
    {
        // Keeps the rings and icon proportional whenever the layout engine or ApplyDiameter
        // resizes the control.
        if (what == (int)NotificationResized)
        {
            LayoutChrome();
        }
    }

    public void ApplyDiameter(float diameter)
    {
        // The value is clamped to at least 1px. Both the minimum size and the actual size are set,
        // so a container cannot shrink the button below it.
        float clamped = Mathf.Max(1.0f, diameter);
        CustomMinimumSize = new Vector2(clamped, clamped);
        Size = new Vector2(clamped, clamped);
        LayoutChrome();
    }

    private void LayoutChrome()
    {
        // The smaller side is used, so a non-square rect still gets circular overlays that fit.
        // The early return covers the time before _Ready has built the layers and a size under
        // 1px.
        float diameter = Mathf.Min(Size.X, Size.Y);
        if (diameter < 1.0f || !GodotObject.IsInstanceValid(_iconLayer))
        {
            return;
        }

        PlaceCentered(_hoverLayer, diameter * (DesignHoverDiameter / DesignDiameter));
        PlaceCentered(_pushLayer, diameter * (DesignPushDiameter / DesignDiameter));
        PlaceCentered(_iconLayer, diameter * (DesignIconSize / DesignDiameter));
    }

    private static void PlaceCentered(Control layer, float size)
    {
        if (!GodotObject.IsInstanceValid(layer))
        {
            return;
        }

        float half = size * 0.5f;
        layer.SetAnchorsPreset(Control.LayoutPreset.Center);
        layer.OffsetLeft = -half;
        layer.OffsetTop = -half;
        layer.OffsetRight = half;
        layer.OffsetBottom = half;
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Left mouse and screen touch both go through HandlePointer. The event is accepted, so it
        // does not propagate to controls underneath.
        if (@event is InputEventMouseButton mouseButton && mouseButton.ButtonIndex == MouseButton.Left)
        {
            HandlePointer(mouseButton.Pressed, mouseButton.GlobalPosition);
            AcceptEvent();
            return;
        }

        if (@event is InputEventScreenTouch touch)
        {
            HandlePointer(touch.Pressed, touch.Position);
            AcceptEvent();
        }
    }

    private void HandlePointer(bool pressed, Vector2 globalPosition)
    {
        if (pressed)
        {
            _pressedInside = true;
            UpdateVisualState();
            return;
        }

        // The press state is read before it is cleared. A release without a prior press, or one
        // outside the rect, updates the visuals but does not raise Pressed.
        bool releaseInside = _pressedInside && GetGlobalRect().HasPoint(globalPosition);
        _pressedInside = false;
        UpdateVisualState();
        if (releaseInside)
        {
            Pressed?.Invoke();
        }
    }

    private void UpdateVisualState()
    {
        // Hover is hidden while pushed, so at most one ring shows at a time.
        _hoverLayer.Visible = _hovered && !_pressedInside;
        _pushLayer.Visible = _pressedInside;
    }

    private static TextureRect CreateBaseLayer(Texture2D texture, int zIndex)
    {
        TextureRect layer = CreateTextureLayer(texture, zIndex);
        layer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        return layer;
    }

    private static TextureRect CreateOverlayLayer(Texture2D texture, int zIndex, float designDiameter)
    {
        TextureRect layer = CreateTextureLayer(texture, zIndex);
        float diameter = Diameter * (designDiameter / DesignDiameter);
        float half = diameter * 0.5f;
        layer.SetAnchorsPreset(Control.LayoutPreset.Center);
        layer.OffsetLeft = -half;
        layer.OffsetTop = -half;
        layer.OffsetRight = half;
        layer.OffsetBottom = half;
        return layer;
    }

    /// <summary>
    /// IgnoreSize lets the texture stretch or shrink to the offsets instead of forcing its native
    /// size. Ignoring the mouse keeps all input on the button itself.
    /// </summary>
    private static TextureRect CreateTextureLayer(Texture2D texture, int zIndex) => new TextureRect
    {
        Texture = texture,
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        StretchMode = TextureRect.StretchModeEnum.Scale,
        MouseFilter = MouseFilterEnum.Ignore,
        ZIndex = zIndex
    };

    private TextureRect CreateIconLayer()
    {
        float half = Diameter * (DesignIconSize / DesignDiameter) * 0.5f;
        TextureRect icon = new TextureRect
        {
            Texture = IconTexture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 3
        };

        icon.SetAnchorsPreset(Control.LayoutPreset.Center);
        icon.OffsetLeft = -half;
        icon.OffsetTop = -half;
        icon.OffsetRight = half;
        icon.OffsetBottom = half;
        return icon;
    }
}
