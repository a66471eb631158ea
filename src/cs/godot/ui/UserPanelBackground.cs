/*
 * Draws a user panel background through V6Ui.DrawPanel and keeps a gem icon pinned to its top
 * centre. _Ready builds the gem as a plain child; _EnterTree hooks the Resized signal so every
 * size change lays out the gem again and redraws. The panel ignores the mouse and turns off
 * clipping, which lets the gem stick out past the top edge.
 */
using Godot;

namespace BeldeVex.UI;

public partial class UserPanelBackground : Control
{
    /// <summary>
    /// Changed only through SetShowRightCap, which ignores the call for any variant other than
    /// Player.
    /// </summary>
    private bool _showRightCap = true;
    private TextureRect _gem;

    [Export]
    public UserPanelVariant Variant { get; set; }

    public void SetShowRightCap(bool showRightCap)
    {
        // Returning early when nothing changes avoids a redraw that would not change anything.
        if (Variant != UserPanelVariant.Player || _showRightCap == showRightCap)
        {
            return;
        }

        _showRightCap = showRightCap;
        QueueRedraw();
    }

    public override void _Notification(int what)
    {
        // Redraws when the control turns visible, so a hidden panel that changed size or state is
        // painted again when it shows.
        if (what == NotificationVisibilityChanged && Visible)
        {
            QueueRedraw();
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = false;
        TextureFilter = TextureFilterEnum.Linear;

        _gem = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            TextureFilter = TextureFilterEnum.Linear,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
        };
        // The texture is chosen here and again in LayoutGem: Enemy gets crimson, and every other
        // variant gets gold.
        _gem.Texture = Variant == UserPanelVariant.Enemy ? V6Ui.GemCrimson : V6Ui.GemGold;
        AddChild(_gem, @internal: InternalMode.Disabled);
        LayoutGem();
    }

    public override void _EnterTree()
    {
        // _EnterTree runs before _Ready, so a resize can reach LayoutGem before _gem exists; the
        // validity check there covers that case.
        GodotSignalUtil.ConnectIfMissing(this, SignalName.Resized, Callable.From(OnResized));
    }

    public override void _ExitTree()
    {
        GodotSignalUtil.DisconnectIfConnected(this, SignalName.Resized, Callable.From(OnResized));
    }

    private void OnResized()
    {
        LayoutGem();
        QueueRedraw();
    }

    private void LayoutGem()
    {
        if (!GodotObject.IsInstanceValid(_gem))
        {
            return;
        }

        _gem.Texture = Variant == UserPanelVariant.Enemy ? V6Ui.GemCrimson : V6Ui.GemGold;
        // Centres the 24-pixel gem horizontally and lifts it 11 pixels above the top edge; for
        // example, width 200 gives X = 100 - 12 = 88.
        _gem.Position = new Vector2(Size.X * 0.5f - 12f, -11f);
        _gem.Size = new Vector2(24f, 24f);
    }

    public override void _Draw()
    {
        V6Ui.DrawPanel(this, V6Ui.PanelRed, Size, tileCenter: true);
    }
}
