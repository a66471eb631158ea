/*
 * Shows a modal Godot window after death that offers a search party or a map route to the corpse,
 * with one shared instance kept in _openInstance. Show either refreshes and re-pops that instance
 * or creates one, adds it to the host, builds its layout once and pops it centered. UpdateContent
 * rewrites the free-use and cost labels and stores both strings for the confirmation text.
 * Closing, Escape and both buttons only hide the window, so it stays in the tree for reuse. The
 * search-party button hands off to a confirm dialog whose callbacks either queue the "wd" command
 * or re-show this window.
 */
namespace BeldeVex.UI;

using System;
using System.Diagnostics.CodeAnalysis;
using BeldeVex.Autoload;
using Godot;
using Godot.Collections;

public partial class DeathSearchPartyDialog : Window
{
    private const int DialogWidth = 560;
    private const int DialogHeight = 580;
    private const int ContentPadding = 16;
    private const int SectionGap = 12;
    private const int ButtonFontSize = 16;

    private static readonly Color RedStatColor = Colors.Red;
    /// <summary>
    /// The one live dialog; reset to null in _ExitTree so the next Show builds a new window instead
    /// of touching a freed one.
    /// </summary>
    private static DeathSearchPartyDialog? _openInstance;

    /// <summary>
    /// Kept alongside the labels because OnSearchPartyPressed formats the confirm text from the
    /// values most recently passed to Show.
    /// </summary>
    private string _freeUses = "";
    private string _cost = "";
    private PopupFrameShell _frameShell = null!;
    private Label _introLabel = null!;
    private Label _routeHintLabel = null!;
    private Label _optionsHintLabel = null!;
    private Label _freeUsesLabel = null!;
    private Label _costLabel = null!;
    private StandardButton _searchPartyButton = null!;
    private StandardButton _routeButton = null!;

    private const int ConfirmDialogHeight = 320;

    public static void Show(string freeUses, string cost, Node host)
    {
        // IsInstanceValid also covers a stale reference to a freed object, which then falls
        // through to creating a new dialog.
        if (_openInstance != null && GodotObject.IsInstanceValid(_openInstance))
        {
            _openInstance.UpdateContent(freeUses, cost);
            // A visible dialog only gets new text; re-popping happens only when it was hidden, so
            // an open window is not re-centered.
            if (!_openInstance.Visible)
            {
                FramedPopupWindow.PopupCenteredClamped(_openInstance, DialogWidth, DialogHeight);
            }

            return;
        }

        var dialog = new DeathSearchPartyDialog();
        // The dialog is added to the host before its UI is built, so it is in the tree when
        // Initialize and the popup call run.
        host.AddChild(dialog);
        _openInstance = dialog;
        dialog.Initialize(freeUses, cost);
        FramedPopupWindow.PopupCenteredClamped(dialog, DialogWidth, DialogHeight);
    }

    private void Initialize(string freeUses, string cost)
    {
        _freeUses = freeUses;
        _cost = cost;
        BuildUi();
        _frameShell.SetTitle(GameLocale.Tr("BORN_SEARCH_PARTY"));
        UpdateContent(freeUses, cost);
        // The window's own close request and the frame shell's close button both go to Hide, so
        // closing never frees the dialog.
        CloseRequested += OnCloseRequested;
        _frameShell.CloseRequested += OnCloseRequested;
    }

    public override void _ExitTree()
    {
        // Only the registered instance clears the static field, so an older dialog leaving the
        // tree cannot drop a newer one.
        if (_openInstance == this)
        {
            _openInstance = null;
        }

        base._ExitTree();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey keyEvent && keyEvent.Pressed && keyEvent.Keycode == Key.Escape)
        {
            OnCloseRequested();
            // Marks Escape as handled so the press does not reach other nodes after the dialog
            // hides.
            GetViewport().SetInputAsHandled();
        }
    }

    private void OnCloseRequested()
    {
        Hide();
    }

    private void BuildUi()
    {
        Unresizable = true;
        FramedPopupWindow.ApplyModal(this, true);
        MinSize = new Vector2I(DialogWidth, DialogHeight);
        // Starting Size at MinSize gives a fixed 560 by 580 window, and Unresizable keeps it
        // there.
        Size = MinSize;

        _frameShell = FramedPopupWindow.Mount(this, "");

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", ContentPadding);
        margin.AddThemeConstantOverride("margin_top", ContentPadding);
        margin.AddThemeConstantOverride("margin_right", ContentPadding);
        margin.AddThemeConstantOverride("margin_bottom", ContentPadding);
        _frameShell.SetContent(margin);

        var layout = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        layout.AddThemeConstantOverride("separation", SectionGap);
        margin.AddChild(layout);

        _introLabel = CreateBodyLabel();
        layout.AddChild(_introLabel);

        layout.AddChild(CenterButton(out _searchPartyButton, OnSearchPartyPressed));

        _freeUsesLabel = CreateStatLabel();
        layout.AddChild(_freeUsesLabel);

        _costLabel = CreateStatLabel();
        layout.AddChild(_costLabel);

        _routeHintLabel = CreateBodyLabel();
        layout.AddChild(_routeHintLabel);

        layout.AddChild(CenterButton(out _routeButton, OnRoutePressed));

        // The expanding spacer takes the spare height, pushing the options hint to the bottom of
        // the column.
        var spacer = new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        layout.AddChild(spacer);

        _optionsHintLabel = CreateBodyLabel();
        layout.AddChild(_optionsHintLabel);

        _introLabel.Text = GameLocale.Tr("DEATH_SEARCH_INTRO");
        _routeHintLabel.Text = GameLocale.Tr("DEATH_SEARCH_ROUTE_HINT");
        _optionsHintLabel.Text = GameLocale.Tr("DEATH_SEARCH_OPTIONS_HINT");
        _searchPartyButton.Text = GameLocale.Tr("BORN_SEARCH_PARTY");
        _routeButton.Text = GameLocale.Tr("DEATH_SEARCH_ROUTE");
    }

    /// <summary>
    /// The button comes back through the out parameter so BuildUi can store it and set its text,
    /// while the wrapping CenterContainer goes into the layout.
    /// </summary>
    private static CenterContainer CenterButton(out StandardButton button, Action onPressed)
    {
        var centered = new CenterContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        button = CreateActionButton();
        button.Pressed += onPressed;
        centered.AddChild(button);
        return centered;
    }

    private static StandardButton CreateActionButton()
    {
        return new StandardButton
        {
            ButtonHeight = 48f,
            FontSize = ButtonFontSize,
            Variant = StandardButtonVariant.Gray,
        };
    }

    private static Label CreateBodyLabel()
    {
        var label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        label.AddThemeFontSizeOverride("font_size", 14);
        return label;
    }

    /// <summary>
    /// Same as a body label except the red font colour, used for the free-use and cost lines.
    /// </summary>
    private static Label CreateStatLabel()
    {
        var label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        label.AddThemeFontSizeOverride("font_size", 14);
        label.AddThemeColorOverride("font_color", RedStatColor);
        return label;
    }

    private void UpdateContent(string freeUses, string cost)
    {
        _freeUses = freeUses;
        _cost = cost;
        _freeUsesLabel.Text = GameLocale.TrFormat("DEATH_SEARCH_FREE_USES", freeUses);
        _costLabel.Text = GameLocale.TrFormat("DEATH_SEARCH_COST", cost);
    }

    private void OnRoutePressed()
    {
        int corpseLocation = GameSession.Instance.World.CorpseLocationId;
        // A corpse id of zero or below is treated as no corpse, so no route is shown, but the
        // dialog still hides.
        if (corpseLocation > 0)
        {
            GameSession.Instance.TryShowMapRouteTo(corpseLocation, true);
        }

        Hide();
    }

    private void OnSearchPartyPressed()
    {
        // Hiding first keeps this window from staying open behind the confirm dialog; restoreSize
        // is captured for re-showing it later.
        Hide();
        var restoreSize = new Vector2I(DialogWidth, DialogHeight);
        FramedConfirmDialog.Show(
            ResolveConfirmHost(this),
            GameLocale.Tr("BORN_SEARCH_PARTY"),
            GameLocale.TrFormat("DEATH_SEARCH_CONFIRM", _freeUses, _cost),
            () => GameSession.Instance.ConnectDialog.AddCommand("wd"),
            () =>
            {
                // The dialog may have been freed while the confirm dialog was open, so it is
                // re-popped only if still valid.
                if (GodotObject.IsInstanceValid(this))
                    FramedPopupWindow.PopupCenteredClamped(
                        this,
                        restoreSize.X,
                        restoreSize.Y
                    );
            },
            ConfirmDialogHeight
        );
    }

    /// <summary>
    /// The confirm dialog is parented to the scene root rather than to this hidden window.
    /// </summary>
    private static Node ResolveConfirmHost(DeathSearchPartyDialog dialog)
    {
        return dialog.GetTree().Root;
    }
}
