/*
 * A non-interactive control that redraws on each resize and paints the chat body only when Kind is
 * ChatBody; any other kind draws nothing.
 */
using Godot;

namespace BeldeVex.UI;

public partial class V6PatchPanel : Control
{
    public V6PatchKind Kind { get; set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Linear;
    }

    public override void _EnterTree()
    {
        // Pairing this with the disconnect in _ExitTree keeps re-entry from connecting twice.
        GodotSignalUtil.ConnectIfMissing(this, SignalName.Resized, Callable.From(QueueRedraw));
    }

    public override void _ExitTree()
    {
        GodotSignalUtil.DisconnectIfConnected(this, SignalName.Resized, Callable.From(QueueRedraw));
    }

    public override void _Draw()
    {
        if (Kind == V6PatchKind.ChatBody)
        {
            V6Ui.DrawChatBody(this, Size);
        }
    }
}
