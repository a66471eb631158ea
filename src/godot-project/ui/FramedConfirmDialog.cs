/*
 * Builds and shows a modal popup inside the shared frame shell in three modes: a yes/no
 * confirmation, a single-button OK notice, or a list of caller-defined choices. Each static entry
 * point creates the window, attaches it to the host, stores the callbacks or choices, builds the
 * layout, and defers the actual centered popup to a later idle call. Every way out (a button,
 * Escape, or a close request from the window or its frame) goes through Complete, which runs at
 * most one callback and then hides and frees the dialog.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Autoload;
using Godot;

namespace BeldeVex.UI;

public partial class FramedConfirmDialog : Godot.Window
{
	private const int DialogWidth = 500;
	private const int DefaultDialogHeight = 220;
	/// <summary>
	/// Default height for ShowChoices, taller than DefaultDialogHeight to leave room for stacked
	/// choice buttons.
	/// </summary>
	private const int ChoicesDialogHeight = 356;
	private const int ContentPadding = 16;
	private const int SectionGap = 14;
	private const int ButtonRowGap = 12;
	private const float ActionButtonHeight = 48f;
	private const int ActionButtonFontSize = 20;
	private const int MessageFontSize = 16;
	private static readonly Color MessageColor = new(0.93f, 0.90f, 0.82f);

	private PopupFrameShell _frameShell;
	private Action _onConfirmed;
	private Action _onCanceled;
	private bool _infoOnly;
	/// <summary>
	/// Stays null unless ShowChoices sets it; BuildUi then falls back to the Yes/No or OK buttons.
	/// </summary>
	private IReadOnlyList<Choice> _choices;
	private bool _pinButtons;

	/// <summary>
	/// Immutable description of one choice button; OnPressed may be null, in which case pressing
	/// the button only closes the dialog.
	/// </summary>
	public sealed class Choice
	{
		public string Text { get; }
		public StandardButtonVariant Variant { get; }
		public Action OnPressed { get; }

		public Choice(string text, StandardButtonVariant variant, Action onPressed)
		{
			Text = text;
			Variant = variant;
			OnPressed = onPressed;
		}
	}

	public static void Show(
		Node host,
		string title,
		string message,
		Action onConfirmed,
		Action onCanceled = null,
		int dialogHeight = DefaultDialogHeight,
		int minPanelWidth = 0)
	{
		var dialog = new FramedConfirmDialog();
		host.AddChild(dialog);
		dialog.Initialize(title, message, onConfirmed, onCanceled, dialogHeight, infoOnly: false);
		// The panel is never narrower than DialogWidth: minPanelWidth 640 gives 640, while the
		// default 0 gives 500.
		QueueCenteredPopup(dialog, dialogHeight, Math.Max(DialogWidth, minPanelWidth));
	}

	public static void ShowInfo(
		Node host,
		string title,
		string message,
		int dialogHeight = DefaultDialogHeight)
	{
		var dialog = new FramedConfirmDialog();
		host.AddChild(dialog);
		dialog.Initialize(title, message, null, null, dialogHeight, infoOnly: true);
		QueueCenteredPopup(dialog, dialogHeight);
	}

	public static void ShowChoices(
		Node host,
		string title,
		string message,
		IReadOnlyList<Choice> choices,
		int dialogHeight = ChoicesDialogHeight,
		bool pinButtons = false)
	{
		var dialog = new FramedConfirmDialog();
		host.AddChild(dialog);
		// These fields must be set before Initialize, because BuildUi reads them to pick the
		// message control and button layout.
		dialog._choices = choices;
		dialog._pinButtons = pinButtons;
		dialog.Initialize(title, message, null, null, dialogHeight, infoOnly: false);
		QueueCenteredPopup(dialog, dialogHeight);
	}

	private static Vector2I ScaledPopupSize(int dialogHeight)
	{
		// Always returns the unscaled design size; PopupCenteredClamped applies the content scale
		// and viewport fit later and overwrites Size and MinSize.
		return new Vector2I(DialogWidth, dialogHeight);
	}

	private static void QueueCenteredPopup(Godot.Window dialog, int dialogHeight, int dialogWidth = DialogWidth)
	{
		// Deferred so the popup runs after the dialog has entered the tree and finished its setup;
		// the validity check covers a dialog freed before the call runs.
		Callable.From(() =>
		{
			if (!GodotObject.IsInstanceValid(dialog))
			{
				return;
			}
			FramedPopupWindow.PopupCenteredClamped(dialog, dialogWidth, dialogHeight);
		}).CallDeferred();
	}

	private void Initialize(
		string title,
		string message,
		Action onConfirmed,
		Action onCanceled,
		int dialogHeight,
		bool infoOnly)
	{
		_onConfirmed = onConfirmed;
		_onCanceled = onCanceled;
		_infoOnly = infoOnly;

		BuildUi(title, message, dialogHeight);
		// Both the native window close and the frame's own close control count as cancelling. For
		// a choices dialog _onCanceled is null, so this only closes without running any choice.
		CloseRequested += Cancel;
		_frameShell.CloseRequested += Cancel;
		// Deferred so the shell lays itself out once the content built above is in the tree.
		Callable.From(_frameShell.RefreshLayout).CallDeferred();
	}

	public override void _UnhandledKeyInput(InputEvent @event)
	{
		if (@event is InputEventKey key && key.Pressed && key.Keycode == Key.Escape)
		{
			Cancel();
			// Marks Escape as consumed so nodes further down the input chain do not also react to
			// it.
			GetViewport().SetInputAsHandled();
		}
	}

	private void BuildUi(string title, string message, int dialogHeight)
	{
		Unresizable = true;
		FramedPopupWindow.ApplyModal(this);
		MinSize = ScaledPopupSize(dialogHeight);
		Size = MinSize;

		_frameShell = FramedPopupWindow.Mount(this, title);

		var margin = new MarginContainer();
		margin.AddThemeConstantOverride("margin_left", ContentPadding);
		margin.AddThemeConstantOverride("margin_top", ContentPadding);
		margin.AddThemeConstantOverride("margin_right", ContentPadding);
		margin.AddThemeConstantOverride("margin_bottom", ContentPadding);
		_frameShell.SetContent(margin);

		var column = new VBoxContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
		};
		column.AddThemeConstantOverride("separation", SectionGap);
		margin.AddChild(column);

		// A pinned dialog gets a scrolling message that fills the spare height, so long text
		// cannot push the buttons out of the panel.
		if (_pinButtons)
		{
			column.AddChild(CreatePinnedMessage(message));
		}
		else
		{
			var messageLabel = CreateMessageLabel(message);
			// Expanding the label and centering its text vertically places a short message in the
			// middle of the space above the buttons.
			messageLabel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
			messageLabel.VerticalAlignment = VerticalAlignment.Center;
			column.AddChild(messageLabel);
		}

		if (_choices is { Count: > 0 })
		{
			// Only a pinned dialog with one or two choices lays them side by side; three or more,
			// or any unpinned dialog, uses the vertical stack.
			var choiceRow = _pinButtons && _choices.Count <= 2 ? BuildChoiceButtonRow() : BuildChoiceButtons();
			choiceRow.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
			column.AddChild(choiceRow);
		}
		else
		{
			var buttonRow = new HBoxContainer
			{
				Alignment = BoxContainer.AlignmentMode.Center,
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			};
			buttonRow.AddThemeConstantOverride("separation", ButtonRowGap);
			column.AddChild(buttonRow);

			if (_infoOnly)
			{
				// ShowInfo passes a null confirm callback, so OK just closes the dialog.
				buttonRow.AddChild(CreateActionButton(GameLocale.Tr("UI_OK"), StandardButtonVariant.Green, Confirm));
			}
			else
			{
				buttonRow.AddChild(CreateActionButton(GameLocale.Tr("UI_YES"), StandardButtonVariant.Green, Confirm));
				buttonRow.AddChild(CreateActionButton(GameLocale.Tr("UI_NO"), StandardButtonVariant.Orange, Cancel));
			}
		}
	}

	private Label CreateMessageLabel(string message)
	{
		var label = new Label
		{
			Text = message,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Top,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
		};
		label.AddThemeFontSizeOverride("font_size", PortraitUi.Font(MessageFontSize));
		label.AddThemeColorOverride("font_color", MessageColor);
		label.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.45f));
		label.AddThemeConstantOverride("shadow_offset_x", 1);
		label.AddThemeConstantOverride("shadow_offset_y", 1);
		return label;
	}

	/// <summary>
	/// Used instead of CreateMessageLabel when buttons are pinned; bbcode, selection, context menu
	/// and shortcuts are off, so the text shows as plain and cannot be interacted with.
	/// </summary>
	private RichTextLabel CreatePinnedMessage(string message)
	{
		// A read-only, scrollable text control keeps long messages inside the panel.
		var label = new RichTextLabel
		{
			Text = message,
			BbcodeEnabled = false,
			ScrollActive = true,
			FitContent = false,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			SelectionEnabled = false,
			ContextMenuEnabled = false,
			ShortcutKeysEnabled = false,
		};
		// An empty stylebox removes the control's default background, so the text sits directly on
		// the frame like the plain label.
		label.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
		label.AddThemeFontSizeOverride("normal_font_size", PortraitUi.Font(MessageFontSize));
		label.AddThemeColorOverride("default_color", MessageColor);
		label.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.45f));
		label.AddThemeConstantOverride("shadow_offset_x", 1);
		label.AddThemeConstantOverride("shadow_offset_y", 1);
		return label;
	}

	private Control BuildChoiceButtonRow()
	{
		var row = new HBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.Center,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
		};
		row.AddThemeConstantOverride("separation", ButtonRowGap);
		// Every button in the row gets the same fixed width, so the choices match however long
		// each caption is.
		var sharedWidth = MeasureSharedChoiceButtonWidth();
		foreach (var choice in _choices)
		{
			var captured = choice;
			// Each button wraps its choice's action in Complete, so the dialog closes after the
			// callback runs.
			var button = CreateActionButton(captured.Text, captured.Variant, () => Complete(captured.OnPressed));
			button.FixedWidth = sharedWidth;
			row.AddChild(button);
		}
		return row;
	}

	private Control BuildChoiceButtons()
	{
		// Stack the choices in a centered column so every button keeps the
		// same width instead of stretching to the full content area.
		var choiceRow = new HBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.Center,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
		};
		var column = new VBoxContainer();
		column.AddThemeConstantOverride("separation", ButtonRowGap);
		choiceRow.AddChild(column);
		var sharedWidth = MeasureSharedChoiceButtonWidth();
		foreach (var choice in _choices)
		{
			var captured = choice;
			var button = CreateActionButton(captured.Text, captured.Variant, () => Complete(captured.OnPressed));
			button.FixedWidth = sharedWidth;
			column.AddChild(button);
		}
		return choiceRow;
	}

	/// <summary>The widest action label in <see cref="_choices" />, plus two
	/// 16px padding gutters, so every choice button gets the same width.</summary>
	private float MeasureSharedChoiceButtonWidth()
	{
		var widest = 0f;
		foreach (var choice in _choices)
		{
			// Empty or null captions are skipped; if every caption is empty, widest stays 0 and
			// the 96px minimum applies.
			if (string.IsNullOrEmpty(choice.Text)) continue;
			var measured = LoginDesign.ScBold.GetStringSize(
				choice.Text, HorizontalAlignment.Left, -1f, ActionButtonFontSize).X;
			// Measured with the bold login font at the button font size. For example, a widest
			// caption of 120px gives 152px, and one of 50px gives 82px, which is raised to 96px.
			widest = Mathf.Max(widest, measured);
		}
		// 2 × 16px horizontal padding, with a minimum width for short labels.
		return Mathf.Max(96f, widest + 32f);
	}

	private StandardButton CreateActionButton(string text, StandardButtonVariant variant, Action onPressed)
	{
		var button = new StandardButton
		{
			Text = text,
			Variant = variant,
			FontSize = ActionButtonFontSize,
			ButtonHeight = ActionButtonHeight,
		};
		button.Pressed += onPressed;
		return button;
	}

	private void Confirm()
	{
		Complete(_onConfirmed);
	}

	private void Cancel()
	{
		Complete(_onCanceled);
	}

	/// <summary>
	/// The callback runs before the dialog closes; if it throws, Close is not reached and the
	/// dialog stays open.
	/// </summary>
	private void Complete(Action action)
	{
		action?.Invoke();
		Close();
	}

	private void Close()
	{
		// Guards against a second completion, such as a button press and Escape in the same frame,
		// after the node was already freed.
		if (!GodotObject.IsInstanceValid(this))
		{
			return;
		}
		Hide();
		// Hide removes the window at once, and QueueFree frees the node at the end of the frame,
		// so code still running in this call can touch it safely.
		QueueFree();
	}
}
