/*
 * Builds a modal framed popup with one button for each available private-shop choice; pressing a
 * button passes that choice to the caller's callback and closes the dialog. Show constructs the
 * dialog, which builds its whole UI in the constructor. It then adds the dialog to the host and
 * centers it at a height derived from how many choices are available. The window's own close
 * request, the frame shell's close button, Escape and a choice press all route through Close,
 * which hides the window and queues it for freeing.
 */
using System;
using System.Linq;
using BeldeVex.Autoload;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Battle «Магазин» with several markets. Declared-list pick styled like the other popups.
/// </summary>
public partial class SelectPrivateShopDialog : Window
{
    private const int DialogWidth = 460;
    private const int DialogMinHeight = 220;
    private const int DialogMaxHeight = 520;
    private const int ContentPadding = 16;
    private const int ButtonGap = 10;
    private const float ActionButtonHeight = 48f;
    private const int ActionButtonFontSize = 19;
    /// <summary>
    /// Fixed height reserved for the frame chrome, added to the padded list height in
    /// ComputeDialogHeight.
    /// </summary>
    private const int ChromeHeight = 88; // top frame bar + close + bottom frame
    private const string ShopIconPath = "res://assets/ui/shop/private_shop.png";
    private const float ShopIconSize = 28f;

    private readonly Domain.PrivateShopChoice[] _choices;
    private readonly Action<Domain.PrivateShopChoice> _onSelected;

    private PopupFrameShell _frameShell = null!;

    /// <summary>
    /// Choices whose IsAvailable is false get no button; if none are available, the dialog still
    /// opens at minimum height with an empty list.
    /// </summary>
    public static void Show(Node host, Domain.PrivateShopChoice[] choices, Action<Domain.PrivateShopChoice> onSelected)
    {
        var dialog = new SelectPrivateShopDialog(choices, onSelected);
        host.AddChild(dialog);
        var height = dialog.ComputeDialogHeight();
        FramedPopupWindow.PopupCenteredClamped(dialog, DialogWidth, height);
    }

    private SelectPrivateShopDialog(Domain.PrivateShopChoice[] choices, Action<Domain.PrivateShopChoice> onSelected)
    {
        _choices = choices;
        _onSelected = onSelected;
        BuildUi();
        CloseRequested += Close;
        _frameShell.CloseRequested += Close;
        // Deferred so the frame shell lays out after its content is set and the window has entered
        // the tree.
        Callable.From(_frameShell.RefreshLayout).CallDeferred();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Height grows by one 58-pixel row (48 for the button plus a 10 gap) per available choice.
    /// Three choices give 88 + 32 + 174 = 294. One choice gives 178, which is clamped up to 220.
    /// Eight choices give 584, which is clamped down to 520.
    /// </summary>
    private int ComputeDialogHeight()
    {
        var visibleChoices = _choices.Count(choice => choice.IsAvailable);
        const int rowHeight = (int)(ActionButtonHeight + ButtonGap);
        var height = ChromeHeight + 2 * ContentPadding + visibleChoices * rowHeight;
        return (int)Math.Clamp(height, DialogMinHeight, DialogMaxHeight);
    }

    private void BuildUi()
    {
        Unresizable = true;
        FramedPopupWindow.ApplyModal(this, false);
        // Computed here before the dialog is in the tree, so MinSize matches the height Show later
        // passes to the centered popup.
        int dialogHeight = ComputeDialogHeight();
        MinSize = new Vector2I(DialogWidth, dialogHeight);
        Size = MinSize;

        _frameShell = FramedPopupWindow.Mount(this, GameLocale.Tr("SHOP_SELECT_TITLE"));

        var contentRoot = new MarginContainer();
        contentRoot.AddThemeConstantOverride("margin_left", ContentPadding);
        contentRoot.AddThemeConstantOverride("margin_top", ContentPadding);
        contentRoot.AddThemeConstantOverride("margin_right", ContentPadding);
        contentRoot.AddThemeConstantOverride("margin_bottom", ContentPadding);
        _frameShell.SetContent(contentRoot);

        var list = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        list.AddThemeConstantOverride("separation", ButtonGap);
        contentRoot.AddChild(list);

        // If the texture fails to load, the buttons are built without a leading icon.
        var shopIcon = GD.Load<Texture2D>(ShopIconPath);

        for (var i = 0; i < _choices.Length; i++)
        {
            var choice = _choices[i];

            if (!choice.IsAvailable)
            {
                continue;
            }

            var label = choice.Name;

            // A nonzero building type gets a localized clan suffix after the shop name.
            if (choice.BuildingType != 0)
            {
                label = $"{choice.Name} ({GameLocale.Tr("SHOP_PRIVATE_CLAN")})";
            }

            var button = new StandardButton
            {
                Text = label,
                Variant = StandardButtonVariant.Gray,
                List = true,
                FontSize = ActionButtonFontSize,
                ButtonHeight = ActionButtonHeight,
                LockWidth = true,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };

            if (shopIcon != null)
            {
                button.SetLeadingIcon(shopIcon, ShopIconSize);
            }

            var captured = choice;
            // The callback runs before Close, so the caller receives the choice while the dialog
            // is still valid.
            button.Pressed += () =>
            {
                _onSelected(captured);
                Close();
            };
            list.AddChild(button);
        }

    }

    private void Close()
    {
        // Guards against a close call that arrives after the instance has already been freed.
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }

        Hide();
        QueueFree();
    }
}
