/*
 * Shows a modal options window built in code over a frame shell, with a graphics-server selector
 * and buttons to clear data, delete the player and close. Open loads the scene, attaches it to a
 * host and centres it, and _Ready then builds the controls, wires their events and fills in
 * localized text. Choosing a list entry turns its position into a mode and stores it through
 * GraphicsServerSettings. Clearing data asks for confirmation first, then clears the cache and
 * reports the result. Every child dialog is parented to this window and frees itself however it is
 * closed.
 */
using BeldeVex.Autoload;
using BeldeVex.Images;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Scenes;

public partial class LoginOptionsDialog : Window
{
    private const string ScenePath = "res://scenes/login_options_dialog.tscn";
    private const int DialogWidth = 500;
    private const int DialogHeight = 400;
    private const int LayoutContentWidth = 360;
    /// <summary>
    /// These are assigned in _Ready and BuildContent, so they stay null until _Ready runs.
    /// </summary>
    private PopupFrameShell _frameShell = null!;
    private Label _graphicsLabel = null!;
    private FormSelect _graphicsServerOption = null!;
    private StandardButton _clearDataButton = null!;
    private StandardButton _deletePlayerButton = null!;
    private StandardButton _closeButton = null!;
    /// <summary>
    /// Stays true while the list is rebuilt, so ItemSelected events caused by Clear or by setting
    /// Selected in code are ignored and do not write the setting back.
    /// </summary>
    private bool _suppressGraphicsSelection;

    public static void Open(Godot.Node host)
    {
        LoginOptionsDialog dialog = GD.Load<PackedScene>(ScenePath).Instantiate<LoginOptionsDialog>();
        // The dialog joins the tree before the popup call, so if host is in the tree, _Ready has
        // already built the content by the time the window is sized.
        host.AddChild(dialog);
        FramedPopupWindow.PopupCenteredClamped(dialog, DialogWidth, DialogHeight);
    }

    public override void _Ready()
    {
        Exclusive = true;
        Unresizable = true;
        Size = new Vector2I(DialogWidth, DialogHeight);
        MinSize = Size;
        // The window's own close request and the frame shell's close button both free the dialog.
        CloseRequested += () => QueueFree();

        _frameShell = FramedPopupWindow.Mount(this, "");
        _frameShell.CloseRequested += () => QueueFree();
        _frameShell.SetContent(BuildContent());

        // Event wiring has to come after BuildContent, because that method creates these controls.
        _clearDataButton.Pressed += OnClearDataPressed;
        _deletePlayerButton.Pressed += OnDeletePlayerPressed;
        _closeButton.Pressed += () => QueueFree();
        _graphicsServerOption.ItemSelected += OnGraphicsServerSelected;

        RefreshLocalizedUi();
        // CallDeferred runs the layout refresh at idle time, after the content added above is in
        // the tree.
        Callable.From(_frameShell.RefreshLayout).CallDeferred();
    }

    private Control BuildContent()
    {
        var root = new Control();
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.MouseFilter = Control.MouseFilterEnum.Pass;

        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        center.MouseFilter = Control.MouseFilterEnum.Pass;
        root.AddChild(center);

        // The column is 360 wide inside a 500-wide window, and the CenterContainer keeps it
        // centred.
        var vbox = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(LayoutContentWidth, 0f),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        vbox.AddThemeConstantOverride("separation", 12);
        center.AddChild(vbox);

        _graphicsLabel = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        vbox.AddChild(_graphicsLabel);

        _graphicsServerOption = new FormSelect
        {
            CustomMinimumSize = new Vector2(LayoutContentWidth, 46f),
            FieldHeight = 46f,
            FontSize = 18,
        };
        vbox.AddChild(_graphicsServerOption);

        _clearDataButton = new StandardButton { SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
        vbox.AddChild(_clearDataButton);

        _deletePlayerButton = new StandardButton
        {
            Variant = StandardButtonVariant.Orange,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        vbox.AddChild(_deletePlayerButton);

        _closeButton = new StandardButton
        {
            Variant = StandardButtonVariant.Orange,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        vbox.AddChild(_closeButton);

        return root;
    }

    private void RefreshLocalizedUi()
    {
        _frameShell.SetTitle(GameLocale.Tr("OPTIONS_TITLE"));

        _graphicsLabel.Text = GameLocale.Tr("OPTIONS_GRAPHICS_SERVER");
        _clearDataButton.Text = GameLocale.Tr("OPTIONS_CLEAR_DATA");
        _deletePlayerButton.Text = GameLocale.Tr("OPTIONS_DELETE_PLAYER");
        _closeButton.Text = GameLocale.Tr("OPTIONS_CLOSE");

        PopulateGraphicsServerOptions();
    }

    private void PopulateGraphicsServerOptions()
    {
        // The index is read before Clear, so the stored mode is kept. For example, if the current
        // mode maps to 2, the third entry is selected.
        int selectedIndex = GraphicsServerSettings.GetOptionIndex(GraphicsServerSettings.Current);
        _suppressGraphicsSelection = true;
        _graphicsServerOption.Clear();
        _graphicsServerOption.AddItem(GameLocale.Tr("OPTIONS_GRAPHICS_DEFAULT"), 0);
        _graphicsServerOption.AddItem(GameLocale.Tr("OPTIONS_GRAPHICS_RUSSIA"), 1);
        _graphicsServerOption.AddItem(GameLocale.Tr("OPTIONS_GRAPHICS_EUROPE"), 2);
        _graphicsServerOption.Selected = selectedIndex;
        _suppressGraphicsSelection = false;
    }

    /// <summary>
    /// ItemSelected passes a long, which is cast to int and mapped back to a mode.
    /// </summary>
    private void OnGraphicsServerSelected(long index)
    {
        if (_suppressGraphicsSelection)
        {
            return;
        }

        GraphicsServerSettings.SetMode(
            GraphicsServerSettings.ModeFromOptionIndex((int)index));
    }

    private void OnClearDataPressed()
    {
        var confirm = new ConfirmationDialog
        {
            Title = GameLocale.Tr("OPTIONS_CLEAR_DATA"),
            DialogText = GameLocale.Tr("OPTIONS_CLEAR_DATA_CONFIRM"),
            OkButtonText = GameLocale.Tr("UI_YES"),
            CancelButtonText = GameLocale.Tr("UI_NO"),
            Exclusive = true,
        };
        // The confirm dialog is freed on each exit: confirm, cancel or close.
        confirm.Confirmed += () =>
        {
            ClientCacheCleaner.ClearAllDownloadedData();
            // The message is a child of this window, not of confirm, so freeing confirm next does
            // not remove it.
            ShowInfo(GameLocale.Tr("OPTIONS_CLEAR_DATA_DONE"));
            confirm.QueueFree();
        };
        confirm.Canceled += () => confirm.QueueFree();
        confirm.CloseRequested += () => confirm.QueueFree();
        PopupChildDialog(confirm);
    }

    private void OnDeletePlayerPressed()
    {
        // This only shows a localized message and changes nothing else.
        ShowInfo(GameLocale.Tr("OPTIONS_DELETE_PLAYER_STUB"));
    }

    private void ShowInfo(string message)
    {
        var info = new AcceptDialog
        {
            DialogText = message,
            Title = GameLocale.Tr("OPTIONS_TITLE"),
            Exclusive = true,
        };
        info.Confirmed += () => info.QueueFree();
        info.CloseRequested += () => info.QueueFree();
        PopupChildDialog(info);
    }

    private void PopupChildDialog(Window dialog)
    {
        // Transient plus Exclusive keep the child above this window and block its input until the
        // child closes. As a child, it is also freed along with this window.
        dialog.Transient = true;
        dialog.Exclusive = true;
        AddChild(dialog);
        dialog.PopupCentered();
    }
}
