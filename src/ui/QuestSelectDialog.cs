using System.Collections.Generic;
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using BeldeVex.Scenes;

namespace BeldeVex.UI;

/// <summary>
/// World-click overlap picker. A single qualifying quest offer starts immediately,
/// while several offers are listed so the player can pick which quest to start.
/// </summary>
public partial class QuestSelectDialog : Control, IConsumesPanelClose, IUiResizeAware
{
	private const int DialogWidth = 460;
	private const int DialogHeight = 520;
	private const int ContentPadding = 16;
	private const int RowGap = 8;
	private const int BodyFontSize = 15;
	private const float RowButtonHeight = 48f;
	private const float RowButtonWidthSlack = 12f;
	private static readonly Color PromptColor = new(0.93f, 0.9f, 0.82f, 1f);
	private static QuestSelectDialog? _instance;

	private bool _embedded;
	private QuestPopupWindow? _popup;
	private PopupFrameShell? _frameShell;
	private DragPanScroll _scroll = null!;
	private CenterContainer _center = null!;
	private VBoxContainer _rows = null!;
	private Label _prompt = null!;
	private GameClient _client = null!;
	private int _rowLayoutAttempts;

	public static void Show(
		IReadOnlyList<QuestOfferChoice> choices,
		GameClient client,
		Node host
	)
	{
		if (choices.Count == 0)
		{
			CloseSilently();
			return;
		}
		if (choices.Count == 1)
		{
			CloseSilently();
			client.RequestQuestStart(choices[0].Id);
			return;
		}
		Ensure(host).Present(choices, client);
	}

	/// Hides any open picker and frees it once it is no longer in the tree.
	/// Used when a single offer starts directly, when no offers remain, or
	/// when the session resets.
	public static void CloseSilently()
	{
		if (_instance == null || !GodotObject.IsInstanceValid(_instance))
		{
			return;
		}
		QuestSelectDialog dialog = _instance;
		dialog.HideDialog();
		if (GodotObject.IsInstanceValid(dialog) && !dialog.IsInsideTree())
		{
			dialog.QueueFree();
		}
	}

	private static QuestSelectDialog Ensure(Node host)
	{
		if (_instance != null && GodotObject.IsInstanceValid(_instance))
		{
			return _instance;
		}
		var dialog = new QuestSelectDialog();
		_instance = dialog;
		dialog.Initialize(host);
		return dialog;
	}

	public override void _ExitTree()
	{
		if (_instance == this)
		{
			_instance = null;
		}
		if (GameSession.Instance?.World is { } world)
		{
			world.SessionReset -= OnSessionReset;
		}
		base._ExitTree();
	}

	public override void _Input(InputEvent @event)
	{
		if (_embedded || !IsInsideTree())
		{
			return;
		}
		if (@event is not InputEventKey { Pressed: true, Echo: false } key
			|| key.Keycode != Key.Escape)
		{
			return;
		}
		HideDialog();
		GetViewport().SetInputAsHandled();
	}

	public void OnUiResize()
	{
		if (!IsInsideTree() || _rows.GetChildCount() == 0)
		{
			return;
		}
		_rowLayoutAttempts = 0;
		Callable.From(ApplyRowMetrics).CallDeferred();
	}

	public bool TryConsumeClose()
	{
		HideDialog();
		return true;
	}

	private void Initialize(Node host)
	{
		_embedded = UiMetrics.IsMobilePlatform();
		MouseFilter = MouseFilterEnum.Ignore;
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		SizeFlagsVertical = SizeFlags.ExpandFill;

		var margin = new MarginContainer();
		margin.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		margin.SizeFlagsVertical = SizeFlags.ExpandFill;
		margin.AddThemeConstantOverride("margin_left", ContentPadding);
		margin.AddThemeConstantOverride("margin_top", ContentPadding);
		margin.AddThemeConstantOverride("margin_right", ContentPadding);
		margin.AddThemeConstantOverride("margin_bottom", ContentPadding);
		margin.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(margin);

		_scroll = new DragPanScroll
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
			PanOverChildContent = true,
			ShowScrollbar = true,
			FitParentWidth = true,
		};
		margin.AddChild(_scroll);

		_center = new CenterContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_scroll.AddChild(_center);

		_rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ShrinkCenter, SizeFlagsVertical = SizeFlags.ShrinkCenter };
		_rows.AddThemeConstantOverride("separation", RowGap);
		_center.AddChild(_rows);

		_prompt = new Label
		{
			Text = GameLocale.Tr("QUEST_SELECT_PROMPT"),
			HorizontalAlignment = HorizontalAlignment.Center,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_prompt.AddThemeFontSizeOverride("font_size", DialogFont(BodyFontSize));
		_prompt.AddThemeColorOverride("font_color", PromptColor);
		_rows.AddChild(_prompt);

		GameSession.Instance.World.SessionReset += OnSessionReset;

		if (_embedded)
		{
			// Docked variant: no popup window; it is shown through the
			// slide panels instead (see Reveal).
			return;
		}

		_popup = new QuestPopupWindow();
		host.AddChild(_popup);
		_popup.Mount(GameLocale.Tr("QUEST_SELECT_TITLE"), this, DialogWidth, DialogHeight);
		_frameShell = _popup.Shell;
		_popup.CloseRequested += HideDialog;
		_frameShell.CloseRequested += HideDialog;
	}

	private void Present(IReadOnlyList<QuestOfferChoice> choices, GameClient client)
	{
		_client = client;
		_frameShell?.SetTitle(GameLocale.Tr("QUEST_SELECT_TITLE"));
		_prompt.Text = GameLocale.Tr("QUEST_SELECT_PROMPT");

		foreach (Node child in _rows.GetChildren())
		{
			if (child != _prompt)
			{
				_rows.RemoveChild(child);
				child.Free();
			}
		}
		float rowWidth = MeasureRowWidth(choices, 0f);
		for (int i = 0; i < choices.Count; i++)
		{
			QuestOfferChoice choice = choices[i];
			var button = new StandardButton
			{
				Text = choice.Name,
				Variant = StandardButtonVariant.Gray,
				FontSize = DialogFont(BodyFontSize),
				ButtonHeight = _embedded ? RowButtonHeight * QuestsPanel.TextScaleFor(this) : RowButtonHeight,
				FixedWidth = rowWidth,
				SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
			};
			uint questId = choice.Id;
			button.Pressed += () => OnChoicePressed(questId);
			_rows.AddChild(button);
		}
		Reveal();
		_rowLayoutAttempts = 0;
		Callable.From(ApplyRowMetrics).CallDeferred();
	}

	/// Embedded mode scales fonts by the quests-panel text scale so choice
	/// labels match the rest of the panel; the floating popup keeps the
	/// fixed desktop size.
	private int DialogFont(int size)
	{
		if (!_embedded)
		{
			return size;
		}
		return Mathf.Max(1, Mathf.RoundToInt(size * QuestsPanel.TextScaleFor(this)));
	}

	/// Embedded mode presents through the slide panels in the left column;
	/// otherwise the popup opens and its frame is re-laid out next frame.
	private void Reveal()
	{
		if (_embedded)
		{
			GameScreen.Instance?.SlidePanels.ShowPrepared(
				"panel.quest_select",
				GameLocale.Tr("QUEST_SELECT_TITLE"),
				SlidePanelSize.LeftColumn,
				this
			);
			return;
		}
		_popup?.Popup();
		if (_frameShell != null && GodotObject.IsInstanceValid(_frameShell))
		{
			Callable.From(_frameShell.RefreshLayout).CallDeferred();
		}
	}

	private void ApplyRowMetrics()
	{
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || _rows.GetChildCount() == 0)
		{
			return;
		}
		if (_scroll.Size.X <= 1f)
		{
			// Freshly mounted dialog: the first deferred layout pass can land
			// before the frame has real size. Retry a bounded number of times
			// so a zero width cannot loop forever.
			if (_rowLayoutAttempts >= 2)
			{
				return;
			}
			_rowLayoutAttempts++;
			Callable.From(ApplyRowMetrics).CallDeferred();
			return;
		}
		_rowLayoutAttempts = 0;
		int fontSize = DialogFont(BodyFontSize);
		float buttonHeight = _embedded ? RowButtonHeight * QuestsPanel.TextScaleFor(this) : RowButtonHeight;
		_prompt.AddThemeFontSizeOverride("font_size", fontSize);
		_center.CustomMinimumSize = _scroll.Size;
		float frameScale = _embedded ? 1f : Mathf.Max(PortraitUi.PopupScale(this), 0.01f);
		float maxWidth = _scroll.Size.X / frameScale - (ContentPadding / 2f);
		float rowWidth = MeasureRowWidth(null, maxWidth);
		foreach (Node child in _rows.GetChildren())
		{
			if (child is StandardButton row)
			{
				row.FontSize = fontSize;
				row.ButtonHeight = buttonHeight;
				row.FixedWidth = rowWidth;
			}
		}
	}

	private float MeasureRowWidth(IReadOnlyList<QuestOfferChoice>? choices, float availableWidth)
	{
		// Content width owns desktop and embedded sizing. Availability is an
		// upper clamp only, so one long choice cannot force horizontal scrolling.
		Font font = ThemeDB.FallbackFont;
		int fontSize = DialogFont(BodyFontSize);
		float widest = 0f;
		if (choices != null)
		{
			for (int i = 0; i < choices.Count; i++)
			{
				string text = choices[i].Name;
				if (!string.IsNullOrEmpty(text))
				{
					float textWidth = font.GetStringSize(text, HorizontalAlignment.Left, -1f, fontSize).X;
					widest = Mathf.Max(widest, textWidth);
				}
			}
		}
		else
		{
			foreach (Node child in _rows.GetChildren())
			{
				if (child is StandardButton row && !string.IsNullOrEmpty(row.Text))
				{
					float textWidth = font.GetStringSize(row.Text, HorizontalAlignment.Left, -1f, fontSize).X;
					widest = Mathf.Max(widest, textWidth);
				}
			}
		}
		// Add the button's horizontal padding (both sides) back before
		// clamping against the available width.
		float contentWidth = widest + 32f + RowButtonWidthSlack;
		if (availableWidth > 1f)
		{
			contentWidth = Mathf.Min(contentWidth, availableWidth);
		}
		return Mathf.Max(1f, contentWidth);
	}

	private void OnChoicePressed(uint questId)
	{
		_client.RequestQuestStart(questId);
		HideDialog();
	}

	private void OnSessionReset()
	{
		// A reset must not let the picker survive into a fresh session.
		CloseSilently();
	}

	/// Embedded mode hands hide/close to the slide panels; the `_instance`
	/// singleton is dropped here instead of waiting for `_ExitTree`, so a
	/// reopened picker never reuses a hidden instance.
	private void HideDialog()
	{
		if (_embedded)
		{
			if (_instance == this)
			{
				_instance = null;
			}
			GameScreen.Instance?.SlidePanels.HideIfOpen("panel.quest_select");
			return;
		}
		_popup?.Dismiss();
	}
}
