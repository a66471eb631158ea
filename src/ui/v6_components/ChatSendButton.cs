/*
 * Draws a chat send button as two stacked textures: a background whose texture changes between
 * normal, pressed and disabled, and a paper icon centred above it. A left mouse press or a touch
 * marks the press as started here, and the release raises Pressed only when it lands inside the
 * control's global rect. While disabled, all pointer input is ignored and the icon is dimmed.
 * UpdateVisualState and LayoutIcon return early until _Ready has created both layers, so
 * properties can be set before the node enters the tree.
 */
using BeldeVex.Autoload;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Координатно хром-только кнопка отправки из карточки 10.
/// Фон и бумажный символ разделены, чтобы состояния меняли не смешанный raster-asset.
/// </summary>
public partial class ChatSendButton : Control
{
    private TextureRect _background = null!;
    private TextureRect _icon = null!;
    private bool _enabled = true;
    private bool _hovered;
    private bool _pressedInside;
    private float _buttonHeight = 38f;

    [Export]
    public float ButtonHeight
    {
        get => _buttonHeight;
        set
        {
            // Clamped to at least 1 so the minimum size never becomes zero or negative; the width
            // is derived from this value in RefreshMinimumSize.
            _buttonHeight = Mathf.Max(1f, value);
            RefreshMinimumSize();
        }
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
                return;

            _enabled = value;
            // Input is ignored while disabled, so the release would never reach HandlePointer;
            // clearing here stops a press begun before disabling from firing after re-enabling.
            if (!_enabled)
            {
                _hovered = false;
                _pressedInside = false;
            }
            UpdateVisualState();
        }
    }

    public event System.Action? Pressed;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;

        // The background starts with no texture and UpdateVisualState picks one; its z index of 0
        // against the icon's 1 keeps the icon on top.
        _background = CreateFullRectLayer(null, 0);
        AddChild(_background);

        _icon = CreateFullRectLayer(V6Ui.SendIcon, 1);
        _icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        AddChild(_icon);

        // Resized keeps the layers placed on every size change, and the direct call covers the
        // size the control already has.
        Resized += LayoutIcon;
        RefreshMinimumSize();
        LayoutIcon();
        UpdateVisualState();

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

    public override void _GuiInput(InputEvent @event)
    {
        if (!_enabled)
            return;

        // Only the left button is handled; other buttons are not accepted and pass on.
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse)
        {
            HandlePointer(mouse.Pressed, mouse.GlobalPosition);
            AcceptEvent();
        }
        else if (@event is InputEventScreenTouch touch)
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

        // Press inside, drag out and release gives false here, so the press is cancelled; leaving
        // the control also clears _pressedInside through MouseExited.
        bool fire = _pressedInside && GetGlobalRect().HasPoint(globalPosition);
        _pressedInside = false;
        UpdateVisualState();
        // The event is raised after the visual reset, so handlers see the button already released.
        if (fire)
            Pressed?.Invoke();
    }

    private void UpdateVisualState()
    {
        // The Enabled setter can run before _Ready, when the layers do not exist yet.
        if (!GodotObject.IsInstanceValid(_background) || !GodotObject.IsInstanceValid(_icon))
            return;

        if (!_enabled)
        {
            _background.Texture = V6Ui.ChatSendDisabled;
            _icon.Modulate = new Color(1f, 1f, 1f, 0.45f);
            return;
        }

        _icon.Modulate = Colors.White;
        _background.Texture = _pressedInside
            ? V6Ui.ChatSendPressed
            : V6Ui.ChatSendNormal;
    }

    private void RefreshMinimumSize()
    {
        // Keeps a 4:3 shape; a height of 38 gives a width of about 50.67.
        float width = _buttonHeight * (4f / 3f);
        CustomMinimumSize = new Vector2(width, _buttonHeight);
    }

    private void LayoutIcon()
    {
        if (!GodotObject.IsInstanceValid(_icon) || !GodotObject.IsInstanceValid(_background))
            return;

        const float chromeVerticalOffset = 4f;
        _background.SetAnchorsPreset(LayoutPreset.TopLeft);
        // The background overhangs the control by 18 px on each side and is lifted 4 px; for a
        // 50x38 control it is 86x74 at (-18, -22).
        _background.Position = new Vector2(-18f, -18f - chromeVerticalOffset);
        _background.Size = Size + new Vector2(36f, 36f);

        _icon.SetAnchorsPreset(LayoutPreset.TopLeft);
        _icon.Size = new Vector2(30f, 30f);
        // The 30x30 icon is centred and lifted by the same 4 px; in a 50x38 control it lands at
        // (10, 0).
        _icon.Position = (Size - _icon.Size) * 0.5f - new Vector2(0f, chromeVerticalOffset);
    }

    /// <summary>
    /// FullRect anchors apply only until LayoutIcon switches each layer to TopLeft with an explicit
    /// position and size.
    /// </summary>
    private static TextureRect CreateFullRectLayer(Texture2D? texture, int zIndex)
    {
        var layer = new TextureRect
        {
            Texture = texture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        layer.ZIndex = zIndex;
        layer.SetAnchorsPreset(LayoutPreset.FullRect);
        return layer;
    }
}
