/*
 * Shows a modal text-entry dialog and hands the entered text to a caller-supplied callback. Show
 * builds the window, attaches it to the host, has Initialize lay out the prompt, input and
 * OK/Cancel row, then on a deferred call centers the popup and focuses the input with its text
 * selected. OK or Enter in the field run Confirm. Cancel, Escape, the window close request and the
 * frame's close button all run CloseDialog, which drops the callback and frees the window, so the
 * callback runs at most once and never after a cancel.
 */
using System;
using BeldeVex.Autoload;
using Godot;
using Godot.Collections;

namespace BeldeVex.UI;

public partial class PetTextPromptDialog : Window
{
    /// <summary>
    /// Used both as the minimum window size and as the size passed when the popup is centered, so
    /// the dialog always opens at exactly 480×280.
    /// </summary>
    private const int DialogWidth = 480;
    private const int DialogHeight = 280;
    private const int ContentPadding = 16;
    private const int SectionGap = 12;
    private const int ButtonRowGap = 12;
    private const float ActionButtonHeight = 48f;
    private const int PromptFontSize = 16;

    private static readonly Color PromptColor = new(0.93f, 0.9f, 0.82f, 1f);

    private PopupFrameShell _frameShell = null!;
    private FormTextInput _input = null!;
    private Action<string>? _onConfirmed;

    public static void Show(
        Node host,
        string title,
        string prompt,
        string initialText,
        Action<string> onConfirmed)
    {
        var dialog = new PetTextPromptDialog();
        host.AddChild(dialog);
        dialog.Initialize(title, prompt, initialText, onConfirmed);

        // Deferred so centering and focusing happen once the new child is in the tree. The
        // validity check skips the step if the dialog was freed before the deferred call ran.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(dialog))
            {
                return;
            }

            FramedPopupWindow.PopupCenteredClamped(dialog, DialogWidth, DialogHeight);
            dialog._input.Input.GrabFocus();
            dialog._input.Input.SelectAll();
        }).CallDeferred();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Echo events are ignored, so holding Escape closes once rather than acting on repeated
        // key events.
        if (@event is InputEventKey ev
            && ev.Pressed
            && !ev.Echo
            && ev.Keycode == Key.Escape)
        {
            CloseDialog();
            // Marks the key as consumed so Escape does not also reach other nodes after the dialog
            // closes.
            GetViewport().SetInputAsHandled();
        }
    }

    private void Initialize(
        string title,
        string prompt,
        string initialText,
        Action<string> onConfirmed)
    {
        _onConfirmed = onConfirmed;
        Unresizable = true;
        FramedPopupWindow.ApplyModal(this);
        MinSize = new Vector2I(DialogWidth, DialogHeight);
        Size = MinSize;

        _frameShell = FramedPopupWindow.Mount(this, title);
        CloseRequested += CloseDialog;
        _frameShell.CloseRequested += CloseDialog;

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", ContentPadding);
        margin.AddThemeConstantOverride("margin_top", ContentPadding);
        margin.AddThemeConstantOverride("margin_right", ContentPadding);
        margin.AddThemeConstantOverride("margin_bottom", ContentPadding);
        _frameShell.SetContent(margin);

        var root = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        root.AddThemeConstantOverride("separation", SectionGap);
        margin.AddChild(root);

        var promptLabel = new Label
        {
            Text = prompt,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        promptLabel.AddThemeFontSizeOverride("font_size", PromptFontSize);
        promptLabel.AddThemeColorOverride("font_color", PromptColor);
        root.AddChild(promptLabel);

        _input = new FormTextInput
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        root.AddChild(_input);
        _input.Text = initialText;
        // Pressing Enter in the field confirms, just like the OK button.
        _input.Input.TextSubmitted += _ => Confirm();

        var buttons = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkEnd,
        };
        buttons.AddThemeConstantOverride("separation", ButtonRowGap);
        root.AddChild(buttons);

        buttons.AddChild(CreateButton(
            GameLocale.Tr("UI_OK"),
            StandardButtonVariant.Green,
            Confirm));
        buttons.AddChild(CreateButton(
            GameLocale.Tr("UI_CANCEL"),
            StandardButtonVariant.Orange,
            CloseDialog));

        // Deferred so the frame re-lays out after all content has been added.
        Callable.From(_frameShell.RefreshLayout).CallDeferred();
    }

    private StandardButton CreateButton(
        string text,
        StandardButtonVariant variant,
        Action action)
    {
        var button = new StandardButton
        {
            Text = text,
            Variant = variant,
            ButtonHeight = ActionButtonHeight,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        button.Pressed += action;
        return button;
    }

    private void Confirm()
    {
        // The callback and text are taken before CloseDialog clears the field. A second Confirm in
        // the same frame, such as Enter followed by OK, then finds null and invokes nothing.
        var callback = _onConfirmed;
        var text = _input.Text;
        _onConfirmed = null;
        CloseDialog();
        callback?.Invoke(text);
    }

    private void CloseDialog()
    {
        // Clearing here means any Confirm that arrives before the queued free completes has no
        // callback to run.
        _onConfirmed = null;
        QueueFree();
    }
}
