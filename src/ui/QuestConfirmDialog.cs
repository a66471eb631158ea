/*
 * Formats quest offers and notices into a heading, a BBCode body and a button choice, then queues
 * them on one shared dialog. The first entry shows at once; each confirmation from the button, a
 * window close or a panel close shows the next, and an empty queue hides the dialog. On mobile the
 * dialog is shown in a slide panel; elsewhere it is shown in its own popup window added to the
 * host. A session reset drops everything still queued.
 */
using System.Collections.Generic;
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Scenes;

namespace BeldeVex.UI;

/// <summary>
/// Quest offer and quest notice popup. Offers (sq) and notices (qft, im) that arrive while one is
/// shown wait in a queue and open one after another as the player confirms each.
/// </summary>
public partial class QuestConfirmDialog : Control, IConsumesPanelClose
{
	private const int DialogWidth = 460;
	private const int DialogHeight = 420;
	private const int ContentPadding = 16;
	private const int BodyFontSize = 15;
	private const float ButtonHeight = 48f;
	private static readonly Color HeadingColor = new(0.93f, 0.9f, 0.82f, 1f);
	/// <summary>
	/// The one shared dialog; Ensure makes a new one when it is missing or freed.
	/// </summary>
	private static QuestConfirmDialog? _instance;

	/// <summary>
	/// CompleteButton selects the finish label instead of the confirm label.
	/// </summary>
	private readonly Queue<(string Heading, string Body, bool CompleteButton)> _pending = new();
	private bool _embedded;
	/// <summary>
	/// True while an entry is on screen; Confirm does nothing while it is false.
	/// </summary>
	private bool _showing;
	private QuestPopupWindow? _popup;
	private PopupFrameShell? _frameShell;
	private Label _heading = null!;
	private RichTextLabel _body = null!;
	private StandardButton _okButton = null!;

	/// An offer reads like the quest log's detail: the quest's text, then its goal and reward.
	public static void EnqueueOffer(PlayerQuest quest, Node host)
	{
		string body = QuestDetailFormatter.BuildMainText(quest, GameSession.Instance.World.Player);
		string goal = QuestDetailFormatter.BuildGoalAndRewardText(quest);
		if (!string.IsNullOrWhiteSpace(goal))
		{
			// The goal and reward text go below the main text after a blank line.
			body += "\n\n" + goal;
		}
		Ensure(host).Enqueue((quest.Name, body, false));
	}

	public static void EnqueueNotice(QuestNotice notice, Node host)
	{
		TPlayerInfo player = GameSession.Instance.World.Player;
		Ensure(host).Enqueue((notice.Heading, QuestTextMarkup.ToBbcode(notice.Text, player.Name, player.Level), notice.CompleteButton));
	}

	private static QuestConfirmDialog Ensure(Node host)
	{
		if (_instance != null && GodotObject.IsInstanceValid(_instance))
		{
			return _instance;
		}
		var dialog = new QuestConfirmDialog();
		_instance = dialog;
		// The host is used only when the dialog is created; later calls reuse the dialog and
		// ignore their host.
		dialog.Initialize(host);
		return dialog;
	}

	public override void _ExitTree()
	{
		// Cleared only when this is the registered dialog, so a freed old dialog does not drop a
		// newer one.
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

	public bool TryConsumeClose()
	{
		// A close request counts as a confirmation, which moves on to the next queued entry.
		Confirm();
		return true;
	}

	private void Initialize(Node host)
	{
		_embedded = UiMetrics.IsMobilePlatform();
		MouseFilter = MouseFilterEnum.Ignore;
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		SizeFlagsVertical = SizeFlags.ExpandFill;

		var rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
		rows.AddThemeConstantOverride("separation", 10);
		rows.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, LayoutPresetMode.Minsize, ContentPadding);
		AddChild(rows);

		_heading = new Label
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_heading.AddThemeFontSizeOverride("font_size", BodyFontSize + 2);
		_heading.AddThemeColorOverride("font_color", HeadingColor);
		rows.AddChild(_heading);

		_body = new RichTextLabel
		{
			BbcodeEnabled = true,
			ScrollActive = true,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			SizeFlagsVertical = SizeFlags.ExpandFill,
		};
		_body.AddThemeFontSizeOverride("normal_font_size", BodyFontSize);
		_body.MetaClicked += meta => QuestTextMarkup.OpenLink(meta.AsString());
		rows.AddChild(_body);

		_okButton = new StandardButton
		{
			Variant = StandardButtonVariant.Green,
			FontSize = BodyFontSize,
			ButtonHeight = ButtonHeight,
			SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
		};
		_okButton.Pressed += Confirm;
		rows.AddChild(_okButton);

		// Subscribed on both the mobile and desktop paths, before the early return; _ExitTree
		// removes it.
		GameSession.Instance.World.SessionReset += OnSessionReset;

		if (_embedded)
		{
			return;
		}

		_popup = new QuestPopupWindow();
		host.AddChild(_popup);
		_popup.Mount(GameLocale.Tr("QUEST_CONFIRM_TITLE"), this, DialogWidth, DialogHeight);
		_frameShell = _popup.Shell;
		// The native window's close and the frame's close button both confirm.
		_popup.CloseRequested += Confirm;
		_frameShell.CloseRequested += Confirm;
	}

	private void Enqueue((string Heading, string Body, bool CompleteButton) notice)
	{
		_pending.Enqueue(notice);
		// While an entry is showing, new ones wait until it is confirmed.
		if (!_showing)
		{
			ShowNext();
		}
	}

	private void ShowNext()
	{
		if (!_pending.TryDequeue(out var notice))
		{
			_showing = false;
			HideDialog();
			return;
		}

		_showing = true;
		_heading.Text = notice.Heading;
		// Cleared first, or the new body would be appended after the old one.
		_body.Clear();
		_body.AppendText(notice.Body);
		_okButton.Text = GameLocale.Tr(notice.CompleteButton ? "QUEST_FINISH_OK" : "QUEST_CONFIRM_OK");
		if (_embedded)
		{
			GameScreen.Instance?.SlidePanels.ShowPrepared(
				SlidePanelIds.QuestConfirm,
				GameLocale.Tr("QUEST_CONFIRM_TITLE"),
				SlidePanelSize.LeftColumn,
				this
			);
			return;
		}
		_popup?.Popup();
	}

	private void Confirm()
	{
		if (_showing)
		{
			ShowNext();
		}
	}

	private void OnSessionReset()
	{
		// Queued entries from the ended session are dropped without being shown.
		_pending.Clear();
		_showing = false;
		HideDialog();
	}

	private void HideDialog()
	{
		if (_embedded)
		{
			// The slide panel frees the hidden content: the next notice gets a fresh dialog.
			if (_instance == this)
			{
				_instance = null;
			}
			GameScreen.Instance?.SlidePanels.HideIfOpen(SlidePanelIds.QuestConfirm);
			return;
		}
		_popup?.Dismiss();
	}
}
