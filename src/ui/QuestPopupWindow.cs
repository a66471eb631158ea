using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Detail panel for a single quest, hosted as a native <see cref="Window"/> with a framed popup
/// shell mounted as its visual root. The window is modal, not resizable, and re-centred when the
/// root viewport changes size.
/// </summary>
public partial class QuestPopupWindow : Window
{
    private int _width;

    private int _height;

    private bool _rootSizeHooked;

    public PopupFrameShell? Shell { get; private set; }

    public override void _EnterTree()
    {
        if (GetTree()?.Root is Window root && !_rootSizeHooked)
        {
            root.SizeChanged += OnRootViewportSizeChanged;
            _rootSizeHooked = true;
        }
    }

    public override void _ExitTree()
    {
        if (GetTree()?.Root is Window root && _rootSizeHooked)
        {
            root.SizeChanged -= OnRootViewportSizeChanged;
        }

        _rootSizeHooked = false;
    }

    public void Mount(string title, Control content, int width, int height)
    {
        _width = width;
        _height = height;
        Visible = false;
        Unresizable = true;

        Shell = FramedPopupWindow.Mount(this, title);
        Shell.SetContent(content);
    }

    public void Popup()
    {
        FramedPopupWindow.ApplyModal(this, true);
        FramedPopupWindow.PopupCenteredClamped(this, _width, _height);
        Callable.From(Shell!.RefreshLayout).CallDeferred();
    }

    public void Dismiss()
    {
        Exclusive = false;
        Hide();
    }

    private void OnRootViewportSizeChanged()
    {
        if (!Visible || _width < 1 || _height < 1)
        {
            return;
        }

        FramedPopupWindow.PopupCenteredClamped(this, _width, _height);
        if (GodotObject.IsInstanceValid(Shell))
        {
            Callable.From(Shell!.RefreshLayout).CallDeferred();
        }
    }
}
