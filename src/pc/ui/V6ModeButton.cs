/*
 * A button that paints its own frame texture for each state, with a centred icon and an optional
 * caption placed on top. _Ready builds the two child nodes and hooks resize and mouse signals.
 * SetFace sets the content and relays out through LayoutFace. SetActive and ApplyEnabled change
 * the state, and _Draw chooses the frame through TextureForState and draws it as a nine-patch.
 */
using Godot;

namespace BeldeVex.UI;

public partial class V6ModeButton : Button
{
    private const float IconSize = 22f;
    private const float IconOnlySize = 28f;
    private const int IronMargin = 18;

    private TextureRect _icon = null!;
    private Label _caption = null!;
    /// <summary>
    /// Used only when the caption is empty; with a caption the icon is always IconSize.
    /// </summary>
    private float _iconExtent = IconOnlySize;
    private bool _active;

    public override void _Ready()
    {
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        ClipContents = false;

        // One empty style box covers every state, so the stock button background never draws and
        // only _Draw paints the frame.
        var empty = new StyleBoxEmpty();
        AddThemeStyleboxOverride("normal", empty);
        AddThemeStyleboxOverride("hover", empty);
        AddThemeStyleboxOverride("pressed", empty);
        AddThemeStyleboxOverride("focus", empty);
        AddThemeStyleboxOverride("disabled", empty);

        // Both children ignore the mouse so hover and clicks still reach the button.
        _icon = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        AddChild(_icon);

        _caption = new Label
        {
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _caption.AddThemeFontOverride("font", V6Ui.TitleMediumFont);
        _caption.AddThemeFontSizeOverride("font_size", 13);
        _caption.AddThemeColorOverride("font_color", V6Ui.HeadingColor);
        AddChild(_caption);

        // Positions come from Size, so every resize reruns LayoutFace.
        Resized += LayoutFace;

        // The frame texture depends on GetDrawMode, so hover and press changes must trigger a
        // redraw.
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
        ButtonDown += QueueRedraw;
        ButtonUp += QueueRedraw;
    }

    /// <summary>
    /// Extent example: with iconExtent 0, an empty caption gives 28 and any text gives 22, while an
    /// explicit 30 is stored as 30.
    /// </summary>
    public void SetFace(Texture2D icon, string caption, float iconExtent = 0f)
    {
        _iconExtent = iconExtent > 0f ? iconExtent
            : string.IsNullOrEmpty(caption) ? IconOnlySize : IconSize;
        _icon.Texture = icon;
        _caption.Text = caption;
        // LayoutFace reads Size, so it runs here only after the node is ready; later size changes
        // relay out through Resized.
        if (IsNodeReady())
        {
            LayoutFace();
        }
    }

    public void ApplyEnabled(bool enabled)
    {
        Disabled = !enabled;
        MouseDefaultCursorShape = enabled ? CursorShape.PointingHand : CursorShape.Arrow;
        QueueRedraw();
    }

    public void SetActive(bool active)
    {
        // Skips the redraw when the state doesn't change.
        if (_active == active)
        {
            return;
        }

        _active = active;
        QueueRedraw();
    }

    public override void _Draw()
    {
        Texture2D iron = TextureForState();
        V6NinePatch.Draw(this, iron, new Rect2(Vector2.Zero, Size),
            IronMargin, IronMargin, IronMargin, IronMargin, tileCenter: false);
    }

    /// <summary>
    /// Priority is disabled, then pressed, then active, then hover. An active button therefore
    /// shows no hover change, but it still shows a press.
    /// </summary>
    private Texture2D TextureForState()
    {
        if (Disabled)
        {
            return V6Ui.IronDisabled;
        }

        DrawMode mode = GetDrawMode();
        if (mode == DrawMode.Pressed)
        {
            return V6Ui.IronPressed;
        }
        if (_active)
        {
            return V6Ui.IronActive;
        }
        if (mode == DrawMode.Hover)
        {
            return V6Ui.IronHover;
        }

        return V6Ui.IronNormal;
    }

    private void LayoutFace()
    {
        bool iconOnly = string.IsNullOrEmpty(_caption.Text);
        _caption.Visible = !iconOnly;

        float extent = iconOnly ? _iconExtent : IconSize;
        // Example with Size.Y 60: icon only with extent 28 puts the icon at y 16. With a caption
        // the icon is at y 10 and 22 high, and the caption band starts at 34 and is 18 high.
        float iconY = iconOnly ? (Size.Y - extent) * 0.5f : 10f;
        float captionY = Size.Y - 26f;

        _icon.Position = new Vector2((Size.X - extent) * 0.5f, iconY);
        _icon.Size = new Vector2(extent, extent);
        _caption.Position = new Vector2(4f, captionY);
        // Max keeps the width from going negative on buttons narrower than 8px.
        _caption.Size = new Vector2(Mathf.Max(0f, Size.X - 8f), 18f);
    }
}
