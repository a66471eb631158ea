using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Host-free expedition map surface.  All projection, focus, hit testing, and
/// interaction rules live on <see cref="WorldMapPanel"/>; this node only routes
/// drawing and input for its pixel rectangle.
/// </summary>
public partial class WorldMapCanvas : Control
{
    private WorldMapPanel _owner;

    public void Bind(WorldMapPanel owner)
    {
        _owner = owner;
        MouseFilter = MouseFilterEnum.Stop;
        Resized += OnResized;
    }

    private void OnResized()
    {
        _owner.ClampScroll();
        QueueRedraw();
    }

    public override void _Draw()
    {
        _owner.PaintMap(this);
    }

    public override void _GuiInput(InputEvent @event)
    {
        _owner.HandleGuiInput(@event);
    }
}
