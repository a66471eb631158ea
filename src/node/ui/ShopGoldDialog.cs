/*
 * Modal window for putting gold into or taking it out of the guild treasury. Show adds the dialog
 * to the host, and Initialize then parses the displayed balance string into a non-negative
 * snapshot and builds the layout: a balance label, an amount field with a Max button, and deposit
 * and withdraw buttons. Both action buttons pass through Apply, which sends a ShopCommands request
 * through the session's client and closes the window. The window close button, the frame's close
 * request, Escape and a successful Apply all end in the same guarded Close, which hides and frees
 * the node.
 */
using System;
using System.Globalization;
using Godot;
using GameClient = BeldeVex.Network.GameClient;
using GameSession = BeldeVex.Autoload.GameSession;
using GameLocale = BeldeVex.Autoload.GameLocale;
using ShopCommands = BeldeVex.Network.ShopCommands;

namespace BeldeVex.UI;

/// <summary>Диалог внесения или снятия денег в казне гильдии.</summary>
public partial class ShopGoldDialog : Window
{
    private const int DialogWidth = 460;
    private const int DialogHeight = 260;

    // прямоугольный диалог с полями
    private const int ContentPadding = 16;
    private const int SectionGap = 12;
    private const int FieldRowGap = 6;
    private const int ButtonRowGap = 12;

    // кнопки действий «Положить» / «Взять»
    private const float ActionButtonHeight = 48f;
    private const int ActionButtonFontSize = 15;

    // текст над строкой ввода (текущая казна)
    private const int LabelFontSize = 16;
    private static readonly Color LabelColor = new(0.93f, 0.9f, 0.82f, 1f);

    // кнопки на один ряд с полем ввода (как «Макс»)
    private const float PresetButtonHeight = 48f;
    private const float PresetButtonMinWidth = 52f;
    private const int PresetButtonFontSize = 16;

    /// <summary>
    /// Created by FramedPopupWindow.Mount in BuildUi, which runs before anything in Initialize
    /// touches it.
    /// </summary>
    private PopupFrameShell _frameShell = null!;
    private FormTextInput _amountInput = null!;
    /// <summary>
    /// Balance snapshot taken once when the dialog opens, clamped to zero or more and never
    /// refreshed, so Max fills in the value seen at opening.
    /// </summary>
    private long _currentCashAmount;

    /// <summary>Открывает диалог по центру viewport: текущая казна и поле суммы.</summary>
    public static void Show(Node host, string currentGoldRaw, bool platinum)
    {
        // The dialog is added to the host before Initialize builds its content, and it pops up
        // only after that, centered and clamped at the fixed 460x260 size.
        ShopGoldDialog dialog = new();
        host.AddChild(dialog);
        dialog.Initialize(currentGoldRaw, platinum);
        FramedPopupWindow.PopupCenteredClamped(dialog, DialogWidth, DialogHeight);
    }

    private void Initialize(string currentGoldRaw, bool platinum)
    {
        _currentCashAmount = ParseCashAmount(currentGoldRaw);
        BuildUi(platinum);
        // The window's own close button and the frame shell's close request both go to Close.
        CloseRequested += Close;
        _frameShell.CloseRequested += Close;
        // после входа в дерево: пересчёт рамки и начальное значение поля
        Callable.From(() =>
        {
            _frameShell.RefreshLayout();
            SetupAmountField();
        }).CallDeferred();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Only a pressed Escape key closes the dialog, and marking the event handled keeps other
        // nodes from also reacting to it.
        if (@event is InputEventKey keyEvent
            && keyEvent.Pressed
            && keyEvent.Keycode == Key.Escape)
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    private void BuildUi(bool platinum)
    {
        // The size is fixed because MinSize and Size are both set to the 460x260 constants.
        Unresizable = true;
        FramedPopupWindow.ApplyModal(this);
        MinSize = new Vector2I(DialogWidth, DialogHeight);
        Size = MinSize;

        _frameShell = FramedPopupWindow.Mount(this, GameLocale.Tr("SHOP_MANAGE_GOLD"));
        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", ContentPadding);
        margin.AddThemeConstantOverride("margin_top", ContentPadding);
        margin.AddThemeConstantOverride("margin_right", ContentPadding);
        margin.AddThemeConstantOverride("margin_bottom", ContentPadding);
        _frameShell.SetContent(margin);

        VBoxContainer root = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        root.AddThemeConstantOverride("separation", SectionGap);
        margin.AddChild(root);

        Label balanceLabel = new()
        {
            Text = GameLocale.TrFormat("SHOP_CURRENT_GOLD", ShopMoneyFormat.FormatAmount(_currentCashAmount, platinum)),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        balanceLabel.AddThemeFontSizeOverride("font_size", LabelFontSize);
        balanceLabel.AddThemeColorOverride("font_color", LabelColor);
        balanceLabel.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.45f));
        balanceLabel.AddThemeConstantOverride("shadow_offset_x", 1);
        balanceLabel.AddThemeConstantOverride("shadow_offset_y", 1);
        root.AddChild(balanceLabel);

        HBoxContainer amountRow = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        amountRow.AddThemeConstantOverride("separation", FieldRowGap);
        root.AddChild(amountRow);

        _amountInput = new FormTextInput
        {
            DigitsOnly = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        amountRow.AddChild(_amountInput);

        SmallTextButton maxButton = new()
        {
            Text = GameLocale.Tr("SHOP_QUICK_MAX"),
            ButtonHeight = PresetButtonHeight,
            FontSize = PresetButtonFontSize
        };
        // Max copies the opening balance snapshot into the amount field.
        maxButton.Pressed += SetAmountToCurrentCash;
        amountRow.AddChild(maxButton);

        // минимальная ширина по содержимому, но не меньше PresetButtonMinWidth
        Callable.From(() =>
        {
            // This callback runs later, so if the dialog was freed in the meantime the button is
            // gone and nothing is done.
            if (!GodotObject.IsInstanceValid(maxButton))
            {
                return;
            }

            // The width becomes at least 52 px (a 40 px button grows to 52, a 70 px one stays 70),
            // and the height is set to the action button height.
            Vector2 cm = maxButton.CustomMinimumSize;
            maxButton.CustomMinimumSize = new Vector2(
                Mathf.Max(PresetButtonMinWidth, cm.X), ActionButtonHeight);
        }).CallDeferred();

        // The expanding spacer pushes the action row to the bottom of the content area.
        Control spacer = new()
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        root.AddChild(spacer);

        HBoxContainer actionRow = new()
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        actionRow.AddThemeConstantOverride("separation", ButtonRowGap);
        root.AddChild(actionRow);

        StandardButton depositButton = new()
        {
            Text = GameLocale.Tr("SHOP_DEPOSIT"),
            Variant = StandardButtonVariant.Green,
            FontSize = ActionButtonFontSize,
            ButtonHeight = ActionButtonHeight
        };
        // Both buttons share Apply, and only the flag chooses between the deposit and withdraw
        // commands.
        depositButton.Pressed += () => Apply(deposit: true);
        actionRow.AddChild(depositButton);

        StandardButton withdrawButton = new()
        {
            Text = GameLocale.Tr("SHOP_WITHDRAW"),
            Variant = StandardButtonVariant.Orange,
            FontSize = ActionButtonFontSize,
            ButtonHeight = ActionButtonHeight
        };
        withdrawButton.Pressed += () => Apply(deposit: false);
        actionRow.AddChild(withdrawButton);
    }

    private void SetupAmountField()
    {
        // Text and placeholder both start at "0", which Apply treats as nothing to send.
        _amountInput.Text = "0";
        _amountInput.Input.PlaceholderText = "0";
    }

    /// <summary>Подставляет в поле текущий размер казны гильдии (клиентский снимок).</summary>
    private void SetAmountToCurrentCash()
    {
        if (!GodotObject.IsInstanceValid(_amountInput))
        {
            return;
        }

        // The snapshot is already non-negative from ParseCashAmount, and invariant formatting
        // writes plain digits with no group separators, so Apply can parse the value back.
        long value = Math.Max(0L, _currentCashAmount);
        _amountInput.Text = value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Числовое значение из поля казны (цифры, возможные пробелы-разделители).</summary>
    private static long ParseCashAmount(string raw)
    {
        // Null, empty or blank input counts as zero.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0L;
        }

        // Only ordinary spaces are removed, so " 1 250 " becomes "1250" and parses to 1250. Any
        // other text that is not an integer, or that is too large for long, returns 0, and a
        // negative value such as "-5" is clamped to 0.
        string digits = raw.Trim().Replace(" ", "", StringComparison.Ordinal);
        return !long.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)
            ? 0L
            : Math.Max(0L, value);
    }

    private void Apply(bool deposit)
    {
        // Empty, unparsable, zero or negative text leaves the dialog open without sending
        // anything.
        if (!long.TryParse(_amountInput.Text, out long amount) || amount <= 0L)
        {
            return;
        }

        // Commands go out through the session's ConnectDialog client, and the window closes right
        // after sending without waiting for a reply.
        GameClient client = GameSession.Instance.ConnectDialog;
        if (deposit)
        {
            ShopCommands.DepositGold(client, amount);
        }
        else
        {
            ShopCommands.WithdrawGold(client, amount);
        }

        Close();
    }

    private void Close()
    {
        // Close can be reached from several signals and from Escape, so a repeat call on a freed
        // node returns early.
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }

        // Hide takes the window off screen at once, and QueueFree frees it at the end of the
        // frame.
        Hide();
        QueueFree();
    }
}
