/*
 * Draws a button from textures picked by Variant and press state, with a centered label styled to
 * match. It raises Pressed when a left mouse button or a touch is pressed and then released inside
 * it. _GuiInput feeds HandlePointer, which tracks the press, redraws and debounces activations.
 */
using Godot;
using static BeldeVex.UI.LoginDesign;

namespace BeldeVex.UI;

/// <summary>
/// Wallet flow button: iron (connect/back/X) or gold «Идти» on the new assets.
/// </summary>
public partial class WalletActionButton : Control
{
    public enum Kind { Iron, Go }

    public event System.Action Pressed;

    private Label _label;
    private string _text = string.Empty;
    private bool _hovered;
    private bool _pressedInside;
    private bool _enabled = true;
    private ulong _lastActivateMsec;
    private int _fontSize = 16;
    private float _buttonHeight = 48f;

    public Kind Variant { get; set; }
    /// <summary>
    /// Before _Ready the label does not exist yet, so the text is only stored here and copied in
    /// when _Ready creates the label. Null becomes an empty string.
    /// </summary>
    public string Text { get => _text; set { _text = value ?? string.Empty; if (IsInstanceValid(_label)) _label.Text = _text; } }
    public int FontSize { get => _fontSize; set { _fontSize = Mathf.Max(1, value); ApplyLabel(); } }
    /// <summary>
    /// Only the minimum height changes; the current minimum width is kept.
    /// </summary>
    public float ButtonHeight { get => _buttonHeight; set { _buttonHeight = Mathf.Max(1f, value); CustomMinimumSize = new Vector2(CustomMinimumSize.X, _buttonHeight); } }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        ClipContents = false;
        _label = new Label { Text = _text, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _label.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The label fills the control but sits 8 pixels in from each side, so word wrapping breaks
        // long text inside that inset.
        _label.OffsetLeft = 8f; _label.OffsetRight = -8f;
        AddChild(_label);
        ApplyLabel();
    }

    public override void _Draw()
    {
        Texture2D tex; int o; float extra;
        if (Variant == Kind.Go)
        {
            tex = !_enabled ? V6Ui.GoDisabled : _pressedInside ? V6Ui.GoPressed : _hovered ? V6Ui.GoHover : V6Ui.GoNormal;
            // o is passed to DrawPatch as the margin for all four sides, and extra is its last
            // argument. Go uses larger values than Iron.
            o = 32; extra = 18f;
        }
        else
        {
            tex = !_enabled ? V6Ui.IronDisabled : _pressedInside ? V6Ui.IronPressed : _hovered ? V6Ui.IronHover : V6Ui.IronNormal;
            o = 18; extra = 8f;
        }
        DrawPatch(this, tex, Size, o, o, o, o, extra);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (!_enabled) return;
        if (@event is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex != MouseButton.Left) return;
            HandlePointer(mb.Pressed, mb.Position);
            AcceptEvent();
        }
        else if (@event is InputEventScreenTouch touch)
        {
            // Touch events carry no button index, so every touch press or release is handled.
            HandlePointer(touch.Pressed, touch.Position);
            AcceptEvent();
        }
    }

    private void HandlePointer(bool pressed, Vector2 localPosition)
    {
        if (pressed) { _pressedInside = true; QueueRedraw(); return; }
        // Activation needs a press that started on this control and a release inside its bounds.
        // Releasing outside only clears the pressed look.
        bool inside = _pressedInside && new Rect2(Vector2.Zero, Size).HasPoint(localPosition);
        _pressedInside = false; QueueRedraw();
        if (!inside) return;
        ulong now = Time.GetTicksMsec();
        // A release less than 120 ms after the last activation is dropped. For example, releases
        // at 1000 and 1080 ms fire Pressed once. Since _lastActivateMsec starts at 0, a release in
        // the first 120 ms of engine time is also dropped.
        if (now - _lastActivateMsec < 120) return;
        _lastActivateMsec = now;
        Pressed?.Invoke();
    }

    private void ApplyLabel()
    {
        if (!IsInstanceValid(_label)) return;
        // ApplyLabel runs only from _Ready and the FontSize setter, so the label's font and colors
        // follow Variant as it was at that call.
        bool go = Variant == Kind.Go;
        _label.AddThemeFontOverride("font", go ? ScExtraBold : ScBold);
        _label.AddThemeFontSizeOverride("font_size", _fontSize);
        _label.AddThemeColorOverride("font_color", go ? GoText : IronText);
        _label.AddThemeColorOverride("font_shadow_color", go ? GoShadow : new Color(0, 0, 0, 0.65f));
        _label.AddThemeConstantOverride("shadow_offset_x", 0);
        _label.AddThemeConstantOverride("shadow_offset_y", go ? 2 : 1);
    }

    private static readonly Color IronText = new Color("e8d4b0");
    private static readonly Color GoText = new Color("fff0c8");
    private static readonly Color GoShadow = new Color("4a1a08");
}
