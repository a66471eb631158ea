/*
 * Builds a non-resizable modal window where a shop owner moves gold, picks and pays rent, sets the
 * shop greeting and an ally, turning each button press into a server command. The constructor lays
 * out a scrolling column of captions, numeric fields and buttons. Each handler reads one field and
 * checks it, then either calls the ShopCommands gold helpers or sends a "say" line through the
 * session's client. RefreshCash keeps the unformatted cash text so that a left click on the shown
 * amount can copy it into the sum field. A close from the frame or from the window runs Dismiss,
 * which raises Dismissed before the window frees itself.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Network;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Окно владельца лавки: движения золота, аренда, приветствие лавки и союзник.
/// </summary>
public partial class ShopOwnerPanel : Window
{
    public const int DialogWidth = 420;

    public const int DialogHeight = 640;

    /// <summary>
    /// Unformatted cash text from the last RefreshCash call. The label shows a grouped form, so
    /// this copy is what the click handler pastes.
    /// </summary>
    private string _rawCash = string.Empty;
    private Label _cashValue = null!;
    private FormTextInput _sumInput = null!;
    private FormTextInput _rentDaysInput = null!;
    private LineEdit _motdInput = null!;
    private FormTextInput _allyInput = null!;
    /// <summary>
    /// Set by the first Dismiss call, so a later close request returns early instead of raising
    /// Dismissed again.
    /// </summary>
    private bool _closing;

    public event Action? Dismissed;

    public ShopOwnerPanel()
    {
        Unresizable = true;
        FramedPopupWindow.ApplyModal(this, false);
        PopupFrameShell frame = FramedPopupWindow.Mount(this, GameLocale.Tr("SHOP_OWNER_TITLE"));
        frame.CloseRequested += Dismiss;
        // Both close paths lead to Dismiss, and the _closing flag turns every call after the first
        // into a no-op.
        CloseRequested += Dismiss;

        ScrollContainer scroll = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        frame.SetContent(scroll);

        VBoxContainer column = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        column.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(column);

        column.AddChild(MakeCaption(GameLocale.Tr("SHOP_OWNER_CASH_LABEL")));
        _cashValue = MakeValue(string.Empty);
        // The label receives clicks because MakeValue sets its MouseFilter to Stop.
        _cashValue.GuiInput += OnCashPressed;
        column.AddChild(_cashValue);

        column.AddChild(MakeCaption(GameLocale.Tr("SHOP_OWNER_SUM")));
        _sumInput = MakeDigits();
        column.AddChild(_sumInput);
        HBoxContainer moveButtons = new();
        moveButtons.AddThemeConstantOverride("separation", 8);
        column.AddChild(moveButtons);
        moveButtons.AddChild(MakeButton(GameLocale.Tr("SHOP_OWNER_PUT"), () => SendSum(putInShop: true)));
        moveButtons.AddChild(MakeButton(GameLocale.Tr("SHOP_OWNER_TAKE"), () => SendSum(putInShop: false)));

        column.AddChild(MakeCaption(GameLocale.Tr("SHOP_OWNER_RENT")));
        HBoxContainer rentPicks = new();
        rentPicks.AddThemeConstantOverride("separation", 8);
        column.AddChild(rentPicks);
        rentPicks.AddChild(MakeButton(
            GameLocale.Tr("SHOP_RENT_GOLD"), () => Say(@"\shop_tax ""gold"""))
        );
        rentPicks.AddChild(MakeButton(
            GameLocale.Tr("SHOP_RENT_PLATINUM"), () => Say(@"\shop_tax ""platinum"""))
        );

        column.AddChild(MakeCaption(GameLocale.Tr("SHOP_OWNER_PAY_LABEL")));
        _rentDaysInput = MakeDigits();
        column.AddChild(_rentDaysInput);
        column.AddChild(MakeButton(GameLocale.Tr("SHOP_OWNER_PAY"), PayRent));

        column.AddChild(MakeCaption(GameLocale.Tr("SHOP_OWNER_MOTD")));
        _motdInput = new LineEdit
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        column.AddChild(_motdInput);
        column.AddChild(MakeButton(GameLocale.Tr("SHOP_OWNER_SET"), SendMotd));

        column.AddChild(MakeCaption(GameLocale.Tr("SHOP_OWNER_ALLY")));
        _allyInput = MakeDigits();
        column.AddChild(_allyInput);
        column.AddChild(MakeButton(GameLocale.Tr("SHOP_OWNER_SET"), SendAlly));
    }

    public void RefreshCash(string shopGold)
    {
        // A null becomes empty text so OnCashPressed can call Trim without a null check.
        _rawCash = shopGold ?? string.Empty;
        // Skips the label update if the label has already been freed, for example after Dismiss
        // queued the window for deletion.
        if (GodotObject.IsInstanceValid(_cashValue))
        {
            _cashValue.Text = ShopMoneyFormat.FormatGroupedText(_rawCash);
        }
    }

    private void Dismiss()
    {
        if (_closing || !GodotObject.IsInstanceValid(this))
        {
            return;
        }

        _closing = true;
        // Listeners hear Dismissed while the window is still valid, before it is hidden and queued
        // for freeing.
        Dismissed?.Invoke();
        Hide();
        QueueFree();
    }

    private void OnCashPressed(InputEvent @event)
    {
        if (@event is not InputEventMouseButton mouse || !mouse.Pressed || mouse.ButtonIndex != MouseButton.Left)
        {
            return;
        }

        if (GodotObject.IsInstanceValid(_sumInput))
        {
            // For example, a raw value of " 1 250 000" becomes "1250000", which long.TryParse in
            // SendSum accepts.
            _sumInput.Text = _rawCash.Trim().Replace(" ", string.Empty);
        }
    }

    private void SendSum(bool putInShop)
    {
        // Empty, non-numeric or out-of-range text and zero send nothing, and the field keeps its
        // text.
        if (!long.TryParse(_sumInput.Text, out long sum) || sum == 0)
        {
            return;
        }

        // A value such as -500 becomes 500, because the direction of the move comes only from
        // putInShop.
        if (sum < 0)
        {
            sum = -sum;
        }

        // The client is passed on without the login check that Say makes.
        GameClient? connect = GameSession.Instance.ConnectDialog;
        if (putInShop)
        {
            ShopCommands.DepositGold(connect, sum);
        }
        else
        {
            ShopCommands.WithdrawGold(connect, sum);
        }

        // The field is cleared only after a send, so rejected input stays visible for correction.
        _sumInput.Text = string.Empty;
    }

    private void PayRent()
    {
        // Only 1 to 90 days pass. For example, "30" sends \pay_rent "30", while "0" or "91" sends
        // nothing and leaves the field as it is.
        if (!int.TryParse(_rentDaysInput.Text, out int days) || days is < 1 or > 90)
        {
            return;
        }

        Say("\\pay_rent \"" + days + "\"");
        _rentDaysInput.Text = string.Empty;
    }

    private void SendMotd()
    {
        // Surrounding spaces are trimmed, and a blank or whitespace-only message is ignored.
        string motd = _motdInput.Text?.Trim() ?? string.Empty;
        if (motd.Length == 0)
        {
            return;
        }

        // Double quotes become single quotes so the text cannot close the quoted argument early;
        // for example, Hi "all" becomes Hi 'all'.
        Say("\\shop_motd \"" + QuoteArg(motd) + "\"");
    }

    private void SendAlly()
    {
        // The ally value must be between 0 and 95 inclusive. Unlike the rent field, this field is
        // not cleared after sending.
        if (!int.TryParse(_allyInput.Text, out int ally) || ally is < 0 or > 95)
        {
            return;
        }

        Say("\\shop_ally \"" + ally + "\"");
    }

    private static void Say(string command)
    {
        // The command is dropped silently when there is no session or client, or when the client
        // is not logged in.
        GameClient? connect = GameSession.Instance?.ConnectDialog;
        if (connect is not { IsLoggedIn: true })
        {
            return;
        }

        // Every text command from this panel goes out as a "say" whose argument is the backslash
        // command string.
        connect.AddCommand("say", command);
    }

    private static string QuoteArg(string text)
    {
        return text.Replace('"', '\'');
    }

    private static Label MakeCaption(string text)
    {
        Label label = new()
        {
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        label.AddThemeFontSizeOverride("font_size", 14);
        return label;
    }

    private static Label MakeValue(string text)
    {
        Label label = new()
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        label.AddThemeFontSizeOverride("font_size", 16);
        return label;
    }

    /// <summary>
    /// Shared by the sum, rent-day and ally fields, whose handlers still parse and range-check the
    /// text themselves.
    /// </summary>
    private static FormTextInput MakeDigits()
    {
        return new FormTextInput
        {
            DigitsOnly = true,
            FieldHeight = 36,
            FontSize = 15,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
    }

    private static StandardButton MakeButton(string text, Action action)
    {
        StandardButton button = new()
        {
            Text = text,
            FontSize = 14,
            ButtonHeight = 48,
        };
        button.Pressed += action;
        return button;
    }
}
