/*
 * Chat handling of the game screen. It turns chat log changes into unread tab badges and redraws
 * of the log view, and it resolves clicks on links in the log into item menus, command or route
 * actions and line menus. It also lays out the input row and the online player list. The unread
 * logic depends on a cursor (log instance, line count, revision) that SyncChatLineCursor moves to
 * the end after each change. Redraws go through RefreshChat, either directly or through a
 * coalesced deferred call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Scenes;

public partial class GameScreen
{
	/// <summary>
	/// Length limit of a snippet, including its trailing ellipsis.
	/// </summary>
	private const int ChatLineSnippetMaxLength = 32;
	/// <summary>
	/// Popup width at the landscape row height; ChatPopupWidth scales it with the row.
	/// </summary>
	private const float ChatPopupDesignWidth = 224f;

	/// <summary>
	/// The log instance the read cursor belongs to; a different log object restarts the count from
	/// zero.
	/// </summary>
	private ChatLog? _chatProcessedLog;
	private int _chatLinesProcessedRevision;
	private int _chatTypographyFontSize;

	// --- chat log --------------------------------------------------------

	private void OnChatChanged()
	{
		// Unread marking runs first and moves the read cursor before the redraw.
		MarkUnreadChatTabs();
		RefreshChat();
	}

	/// <summary>Unread badges for the tabs of lines that arrived since the cursor.</summary>
	private void MarkUnreadChatTabs()
	{
		ChatLog chat = GameSession.Instance.World.Chat;
		// A replaced log resets the cursor to zero, so all the lines it holds count as new.
		if (!ReferenceEquals(chat, _chatProcessedLog))
		{
			_chatProcessedLog = chat;
			_chatLinesProcessed = 0;
			_chatLinesProcessedRevision = 0;
		}

		IReadOnlyList<ChatLine> lines = chat.Lines;
		// Every append bumps the revision once and every trimmed head line once more.
		int appended = (chat.Revision - _chatLinesProcessedRevision + lines.Count - _chatLinesProcessed) / 2;
		// With a appended and t trimmed lines, the revision grows by a+t and the count by a-t, so
		// their sum halves to a: three appends and one trim give (4+2)/2 = 3. The cursor moves
		// here, before any early return, so lines count as read even without tab controls.
		SyncChatLineCursor();
		if (appended <= 0 || !GodotObject.IsInstanceValid(_chatTabs))
			return;

		// Clamped at 0 in case more lines were appended than the log still holds.
		for (int i = Math.Max(0, lines.Count - appended); i < lines.Count; i++)
		{
			ChatChannel channel = ChatChannelFilter.ChannelForKind(lines[i].Kind);
			int tabIndex = (int)channel;
			// No badge is set for the open channel, for channels without a tab, or for channels
			// that do not support one.
			if (channel == _activeChatChannel || tabIndex >= ChatTabKeys.Length
				|| !ChatChannelFilter.SupportsUnreadBadge(channel))
				continue;
			_chatTabs.SetTabUnread(tabIndex, true);
		}
	}

	/// <summary>Lines already in the log count as read.</summary>
	private void SyncChatLineCursor()
	{
		ChatLog chat = GameSession.Instance.World.Chat;
		_chatProcessedLog = chat;
		_chatLinesProcessed = chat.Lines.Count;
		_chatLinesProcessedRevision = chat.Revision;
	}

	private void RefreshChat()
	{
		if (!GodotObject.IsInstanceValid(_chatView))
			return;

		WorldState world = GameSession.Instance.World;
		ChatLog chat = world.Chat;
		IReadOnlyList<ChatLine> lines = chat.Lines;
		string playerName = world.Player.Name;
		int inlineScaleStamp = PortraitUi.PxI(ChatItemTagCache.IconSize);
		// A new nick colour revision or a new inline icon pixel size restyles every line, so
		// incremental appending is bypassed.
		bool restyled = _chatNickColorRevision != world.NickColorRevision || _chatInlineScaleStamp != inlineScaleStamp;
		_chatNickColorRevision = world.NickColorRevision;
		_chatInlineScaleStamp = inlineScaleStamp;

		if (!restyled && TryAppendChatIncrementally(chat, lines, playerName))
		{
			// Lines still unrendered after an incremental pass continue in a deferred refresh.
			if (_chatRenderedLineCount < lines.Count)
				QueueChatRefresh();
			return;
		}

		RebuildChatView(lines, playerName);
		MarkChatRenderSynced(chat, lines.Count);
	}

	private void QueueChatRefresh()
	{
		// At most one deferred refresh is pending; repeated requests share it until it runs.
		if (_chatContinueQueued)
			return;
		_chatContinueQueued = true;
		CallDeferred(MethodName.FlushQueuedChatRefresh);
	}

	private void FlushQueuedChatRefresh()
	{
		// Cleared before refreshing so the refresh itself can queue a further pass.
		_chatContinueQueued = false;
		RefreshChat();
	}

	private void SelectChatLine(int lineGlobalIndex)
	{
		_chatSelectedGlobalLineIndex = lineGlobalIndex;
		RefreshChat();
	}

	private static string BuildChatLineSnippet(ChatLine line)
	{
		string plain = ChatRichTextFormatter.GetPlainTextLine(line, showTime: false, stripSpeaker: true);
		// Runs of whitespace, including line breaks, collapse to single spaces.
		plain = string.Join(' ', plain.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
		if (plain.Length <= ChatLineSnippetMaxLength)
			return plain;
		// Longer text keeps its first 31 characters, minus trailing spaces, plus an ellipsis, for
		// at most 32 in all.
		return plain[..(ChatLineSnippetMaxLength - 1)].TrimEnd() + "\u2026";
	}

	private void OnChatItemTagReady() => QueueChatRefresh();

	private void OnChatClanTagReady(uint clanId) => QueueChatRefresh();

	private void OnChatItemInfoChanged(uint itemId, int modif) =>
		ChatItemTagCache.RetryForItem(itemId, modif, GameSession.Instance.World.Items);

	private void OnChatItemImageChanged(uint itemId, int modif, uint imageId) =>
		ChatItemTagCache.RetryForImage(imageId, GameSession.Instance.World.Items);

	private void OnChatItemTextureAvailable(ImageCategory category, uint imageId)
	{
		// Item images retry the item tags and clan images notify the clan tag cache; other
		// categories are ignored.
		if (category == ImageCategory.Items)
			ChatItemTagCache.RetryForImage(imageId, GameSession.Instance.World.Items);
		else if (category == ImageCategory.Clans)
			ChatClanTagCache.NotifyClanImageReady(imageId);
	}

	private void OnClanImageChangedForChat(uint clanId)
	{
		ChatClanTagCache.NotifyClanImageReady(clanId);
		QueueChatRefresh();
	}

	private void OnPlayerRelationsChanged() => RefreshChat();

	// --- clicks in the log -----------------------------------------------

	private void OnChatMetaHoverStarted(Variant meta)
	{
		_hoveredChatMeta = meta.AsString();
		_chatMetaHoverActive = true;
		// Line links keep the arrow cursor; every other link shows a pointing hand.
		_chatView.MouseDefaultCursorShape = _hoveredChatMeta.StartsWith(ChatRichTextFormatter.ChatLineUrlPrefix, StringComparison.Ordinal)
			? CursorShape.Arrow
			: CursorShape.PointingHand;
	}

	private void OnChatMetaHoverEnded(Variant meta)
	{
		// Only the end of the meta currently hovered clears the hover state.
		if (meta.AsString() != _hoveredChatMeta)
			return;
		_hoveredChatMeta = "";
		_chatMetaHoverActive = false;
		_chatView.MouseDefaultCursorShape = CursorShape.Arrow;
	}

	/// <summary>Remembers where the pointer was for the menu of the next meta click; a right click opens it at once.</summary>
	private void OnChatViewGuiInput(InputEvent @event)
	{
		if (@event is not InputEventMouseButton mouseButton)
			return;
		// Any button event, pressed or released, overwrites the stored position.
		_pendingChatMenuCenterCanvasGlobal = mouseButton.GlobalPosition;
		_hasPendingChatMenuCenterCanvasGlobal = true;
		if (!mouseButton.Pressed || mouseButton.ButtonIndex != MouseButton.Right
			|| !_chatMetaHoverActive || string.IsNullOrEmpty(_hoveredChatMeta))
			return;
		// The stored position is cleared so a later meta click does not reuse it, and AcceptEvent
		// stops further handling of the right click.
		_hasPendingChatMenuCenterCanvasGlobal = false;
		HandleChatMeta(_hoveredChatMeta, mouseButton.GlobalPosition);
		_chatView.AcceptEvent();
	}

	private void OnChatMetaClicked(Variant meta)
	{
		// Without a stored position, the current mouse position centres the menu.
		Vector2 menuCenter = _hasPendingChatMenuCenterCanvasGlobal
			? _pendingChatMenuCenterCanvasGlobal
			: _chatView.GetGlobalMousePosition();
		// Cleared after each use, so a stored position serves one click only.
		_hasPendingChatMenuCenterCanvasGlobal = false;
		HandleChatMeta(meta.AsString(), menuCenter);
	}

	private void HandleChatMeta(string meta, Vector2 menuCenterCanvasGlobal)
	{
		if (string.IsNullOrEmpty(meta))
			return;
		// Meta kinds are tried in order: item tag, token, nick, then plain line.
		if (ChatItemTagCache.TryParseMetaUrl(meta, out uint itemId, out int modif, out uint durability))
		{
			OpenChatItemActionMenu(itemId, modif, durability, menuCenterCanvasGlobal);
			return;
		}
		if (TryParseChatTokenMeta(meta, out _, out string payload))
		{
			ActivateChatToken(payload, WriteChatCommand);
			return;
		}

		// A nick meta yields its line index and nick; a line meta yields the index and leaves nick
		// null.
		if (!TryParseChatNickMeta(meta, out int lineIndex, out string? nick) && !TryParseChatLineMeta(meta, out lineIndex))
			return;
		WorldState world = GameSession.Instance.World;
		IReadOnlyList<ChatLine> lines = world.Chat.Lines;
		// Indices outside the current log are ignored.
		if (lineIndex < 0 || lineIndex >= lines.Count)
			return;
		SelectChatLine(lineIndex);
		ShowChatLineActionMenu(lineIndex, lines[lineIndex], nick, menuCenterCanvasGlobal, world.Player.Name);
	}

	private void WriteChatCommand(string command)
	{
		// Nothing is written when the input is gone or not editable.
		if (!GodotObject.IsInstanceValid(_chatInput) || !_chatInput.Editable)
			return;
		_chatInput.Text = command;
		_chatInput.FocusForTyping();
	}

	/// <summary>A command token goes to the input, a location shows the route, anything else opens as a link.</summary>
	internal static void ActivateChatToken(string payload, Action<string> writeCommand)
	{
		// Command links take precedence over location links; anything that matches neither goes to
		// the browser helper.
		if (ChatCommandLinks.TryParseMetaUrl(payload, out string command))
		{
			writeCommand(command);
			return;
		}
		if (ChatLocationLinks.TryParseMetaUrl(payload, out int locationId))
		{
			GameSession.Instance.TryShowMapRouteTo(locationId, true);
			return;
		}
		ChatUrlHelper.TryOpenInBrowser(payload);
	}

	/// <summary><c>chatLine:{line}</c>.</summary>
	internal static bool TryParseChatLineMeta(string meta, out int lineIndex)
	{
		lineIndex = -1;
		// NumberStyles.None accepts digits only, so chatLine:-1 or chatLine: 5 fail.
		return meta.StartsWith(ChatRichTextFormatter.ChatLineUrlPrefix, StringComparison.Ordinal)
			&& int.TryParse(meta.AsSpan(ChatRichTextFormatter.ChatLineUrlPrefix.Length), NumberStyles.None,
				CultureInfo.InvariantCulture, out lineIndex);
	}

	/// <summary><c>chatNick:{line}:{role}:{base64url nick}</c>.</summary>
	internal static bool TryParseChatNickMeta(string meta, out int lineIndex, out string? nick)
	{
		lineIndex = -1;
		nick = null;
		if (!meta.StartsWith(ChatRichTextFormatter.ChatNickUrlPrefix, StringComparison.Ordinal))
			return false;
		// At most three parts: the line index, the role (unused here) and the encoded nick.
		string[] parts = meta[ChatRichTextFormatter.ChatNickUrlPrefix.Length..].Split(':', 3);
		if (parts.Length != 3 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out lineIndex))
			return false;
		nick = DecodeChatMetaText(parts[2]);
		// A nick that decodes to empty, including invalid base64, rejects the meta.
		return nick.Length > 0;
	}

	/// <summary><c>chatToken:{line}:{base64url payload}</c>.</summary>
	internal static bool TryParseChatTokenMeta(string meta, out int lineIndex, out string payload)
	{
		lineIndex = -1;
		payload = "";
		if (!meta.StartsWith(ChatRichTextFormatter.ChatTokenUrlPrefix, StringComparison.Ordinal))
			return false;
		// Two parts: the line index and the encoded payload; an empty decoded payload fails.
		string[] parts = meta[ChatRichTextFormatter.ChatTokenUrlPrefix.Length..].Split(':', 2);
		if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out lineIndex))
			return false;
		payload = DecodeChatMetaText(parts[1]);
		return payload.Length > 0;
	}

	private static string DecodeChatMetaText(string base64Url)
	{
		// Converts base64url to standard base64, then pads to a multiple of four: a 6-character
		// text gets two '=' and an 8-character text gets none.
		string base64 = base64Url.Replace('-', '+').Replace('_', '/');
		base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
		try
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
		}
		catch (FormatException)
		{
			// Invalid input decodes to an empty string, which the parsers treat as failure.
			return "";
		}
	}

	// --- typography and the input row --------------------------------------

	private float MeasureChatRowHeight() =>
		_mainLayout != null && _mainLayout.CurrentMode == MainScreenLayoutMode.Portrait
			? PortraitChatLayout.ChatInputRowHeight
			: ChatInputRowHeight;

	/// <summary>The channel menu keeps the dropdown's width at the landscape row height.</summary>
	private static float ChatPopupWidth(float rowHeight) =>
		Mathf.Round(ChatPopupDesignWidth * rowHeight / ChatInputRowHeight);

	private void ConfigureChatTypography()
	{
		// Zeroing the size makes the next ApplyChatTypography run as a first application, which
		// sets the fonts without the follow-up refreshes.
		_chatTypographyFontSize = 0;
		RestoreLandscapeChatTypography();
	}

	private void ApplyPortraitChatTypography() =>
		ApplyChatTypography(PortraitChatLayout.ChatFontSize, PortraitChatLayout.ChatInputFontSize);

	private void RestoreLandscapeChatTypography() =>
		ApplyChatTypography(ChatFontSize, ChatInputFontSize);

	private void ApplyChatTypography(int chatFontSize, int inputFontSize)
	{
		// Repeated calls with the size already applied do nothing.
		if (_chatTypographyFontSize == chatFontSize)
			return;
		// Only a change from an earlier size refreshes the placeholder, smile panel and log; the
		// first application sets fonts only.
		bool restyle = _chatTypographyFontSize != 0;
		_chatTypographyFontSize = chatFontSize;

		if (GodotObject.IsInstanceValid(_chatView))
		{
			_chatView.AddThemeFontSizeOverride("normal_font_size", chatFontSize);
			_chatView.AddThemeFontSizeOverride("bold_font_size", chatFontSize);
			_chatView.AddThemeFontSizeOverride("italics_font_size", chatFontSize);
		}
		if (GodotObject.IsInstanceValid(_chatInput) && GodotObject.IsInstanceValid(_chatInput.Input))
			_chatInput.Input.AddThemeFontSizeOverride("font_size", inputFontSize);
		if (!restyle)
			return;

		RefreshChatInputPlaceholder();
		RefreshSmilePanelLayout();
		RefreshChat();
	}

	private void ConfigureChatInputRowLayout()
	{
		if (_mainLayout != null && _mainLayout.CurrentMode == MainScreenLayoutMode.Portrait)
		{
			ConfigurePortraitChatInputRowLayout();
			return;
		}
		LayoutChatInputRow(ChatInputRowHeight);
	}

	private void ConfigurePortraitChatInputRowLayout() =>
		LayoutChatInputRow(PortraitChatLayout.ChatInputRowHeight);

	/// <summary>
	/// The input row sits in the message window that <see cref="ConfigureBottomChatLayout"/> leaves under the log:
	/// <see cref="ChatInputBottomInset"/> above the bottom of the chat content, lifted over a virtual keyboard.
	/// </summary>
	private void LayoutChatInputRow(float rowHeight)
	{
		// The row is placed in its parent's coordinates, so it needs a Control parent as well as
		// the chat content.
		if (!GodotObject.IsInstanceValid(_chatRow) || !GodotObject.IsInstanceValid(_bottomContent)
			|| _chatRow.GetParent() is not Control host)
			return;

		Rect2 content = _bottomContent.GetGlobalRect();
		Vector2 origin = host.GetGlobalRect().Position;
		// Global rectangles become host-local positions by subtracting the host's origin; left and
		// right take the chat insets.
		float left = content.Position.X - origin.X + ChatContentLeftInset;
		float right = content.End.X - origin.X - ChatMetrics.ChatRowRightInset;
		float bottom = content.End.Y - origin.Y - ChatInputBottomInset;
		// With a virtual keyboard, the row sits above whichever is higher: the content's bottom or
		// the keyboard top, each minus the bottom inset.
		if (_virtualKeyboardBottomInset > 0f)
			bottom = Mathf.Min(bottom, host.Size.Y - _virtualKeyboardBottomInset - ChatInputBottomInset);

		_chatRow.SetAnchorsPreset(LayoutPreset.TopLeft);
		_chatRow.Position = new Vector2(left, bottom - rowHeight);
		// The width never goes negative when the insets exceed the content.
		_chatRow.Size = new Vector2(Mathf.Max(0f, right - left), rowHeight);
		LayoutChatRowChildren(rowHeight);
	}

	/// <summary>Channel button, input field, smile and send buttons from left to right.</summary>
	private void LayoutChatRowChildren(float rowHeight)
	{
		RefreshChatInputPlaceholder();
		// The gap scales with the row: at twice the landscape row height, it doubles.
		float gap = ChatMetrics.SendButtonGap * (rowHeight / ChatInputRowHeight);
		// Buttons are placed from both ends inward, and the input takes whatever width remains,
		// never below zero.
		float x = 0f;
		float right = _chatRow.Size.X;

		if (GodotObject.IsInstanceValid(_chatChannelButton))
		{
			float width = _chatChannelButton.GetCombinedMinimumSize().X;
			_chatChannelButton.Position = new Vector2(x, 0f);
			_chatChannelButton.Size = new Vector2(width, rowHeight);
			x += width + gap;
		}
		if (GodotObject.IsInstanceValid(_sendChatButton))
		{
			_sendChatButton.ButtonHeight = rowHeight;
			float width = _sendChatButton.GetCombinedMinimumSize().X;
			_sendChatButton.Position = new Vector2(right - width, 0f);
			_sendChatButton.Size = new Vector2(width, rowHeight);
			right -= width + gap;
		}
		if (GodotObject.IsInstanceValid(_smileChatButton))
		{
			_smileChatButton.ButtonHeight = rowHeight;
			float width = _smileChatButton.GetCombinedMinimumSize().X;
			_smileChatButton.Position = new Vector2(right - width, 0f);
			_smileChatButton.Size = new Vector2(width, rowHeight);
			right -= width + gap;
		}
		if (GodotObject.IsInstanceValid(_chatInput))
		{
			_chatInput.FieldHeight = rowHeight;
			_chatInput.Position = new Vector2(x, 0f);
			_chatInput.Size = new Vector2(Mathf.Max(0f, right - x), rowHeight);
		}
	}

	private void OnChatInputFocusEntered()
	{
		// Keyboard tracking runs only on mobile platforms.
		if (!UiMetrics.IsMobilePlatform())
			return;
		_trackVirtualKeyboardForChat = true;
		// Per-frame processing is switched on for the tracking.
		SetProcess(true);
	}

	private void OnChatInputFocusExited()
	{
		// One last update runs after focus loss, which ends tracking once the keyboard has gone.
		if (_trackVirtualKeyboardForChat)
			UpdateVirtualKeyboardBottomInset();
	}

	/// <summary>Follows the virtual keyboard while the chat input has it; stops once it is gone.</summary>
	private void UpdateVirtualKeyboardBottomInset()
	{
		float inset = GodotObject.IsInstanceValid(_chatInput)
			? VirtualKeyboardInsets.GetBottomCanvasInset(_chatInput)
			: 0f;
		// Relayout happens only when the inset actually changed.
		if (!Mathf.IsEqualApprox(inset, _virtualKeyboardBottomInset))
		{
			_virtualKeyboardBottomInset = inset;
			ConfigureChatInputRowLayout();
			RefreshSmilePanelLayout();
		}

		// Tracking continues while the keyboard covers part of the screen or the input still has
		// focus.
		if (inset > 0f || (GodotObject.IsInstanceValid(_chatInput) && _chatInput.HasInputFocus()))
			return;
		_trackVirtualKeyboardForChat = false;
		// Processing stays on while an action button drag is running.
		if (!_actionButtonDragActive)
			SetProcess(false);
	}

	// --- online player list ------------------------------------------------

	private void OnOnlinePlayersChanged() => RefreshPlayerListToggleButton();

	private void RefreshPlayerListToggleButton()
	{
		if (_playerListToggleButton == null || !GodotObject.IsInstanceValid(_playerListToggleButton))
			return;
		_playerListToggleButton.TextureNormal = ChatTextures.ToolbarPlayerList;
		_playerListToggleButton.TooltipText = GameLocale.TrFormat("CHAT_PLAYER_LIST_TOGGLE",
			GameSession.Instance.World.OnlinePlayers.Count);
		_playerListToggleButton.ButtonPressed = _playerListPanelVisible;
	}

	private void OnPlayerListToggleToggled(bool pressed)
	{
		// Returns early for a repeated state, which also stops a loop when
		// RefreshPlayerListToggleButton sets the pressed state of the button.
		if (_playerListPanelVisible == pressed)
			return;
		_playerListPanelVisible = pressed;
		// The view is created lazily on first show; hiding clears the search.
		if (pressed)
			EnsurePlayerListView();
		else
			ClearPlayerListSearch();
		if (_playerListView != null && GodotObject.IsInstanceValid(_playerListView))
		{
			_playerListView.Visible = pressed;
			_playerListView.SetActive(pressed);
		}

		RefreshPlayerListToggleButton();
		RefreshPlayerListSortButton();
		RefreshPlayerListSearchBar();
		// The chat layout is rebuilt so the overlay follows the new state.
		ConfigureBottomChatLayout();
	}

	private void EnsurePlayerListView()
	{
		// Created only once, and only when the bottom content exists to host it.
		if (_playerListView != null && GodotObject.IsInstanceValid(_playerListView))
			return;
		if (!GodotObject.IsInstanceValid(_bottomContent))
			return;

		_playerListView = new ChatPlayerListView { Name = "PlayerList", Visible = false };
		// Handlers are attached before the view joins the tree; binding to the world comes last.
		_playerListView.RowActivated += OnPlayerListRowActivated;
		_playerListView.NickPressed += OnPlayerListNickPressed;
		_bottomContent.AddChild(_playerListView);
		_playerListView.Bind(GameSession.Instance.World);
	}

	/// <summary>The list covers the right part of the chat log, from <paramref name="top"/> down to the input row.</summary>
	private void LayoutPlayerListOverlay(float top, float bottomInset)
	{
		if (_playerListView == null || !GodotObject.IsInstanceValid(_playerListView))
			return;
		_playerListView.Visible = _playerListPanelVisible;
		if (!_playerListPanelVisible)
			return;

		float width = ComputePlayerListOverlayWidth();
		_playerListView.SetAnchorsPreset(LayoutPreset.RightWide);
		// Anchored to the right edge: the negative left offset gives the overlay its width, and
		// the bottom offset keeps it above the input row.
		_playerListView.OffsetLeft = -width;
		_playerListView.OffsetRight = 0f;
		_playerListView.OffsetTop = top;
		_playerListView.OffsetBottom = -bottomInset;
		// Moved to the last child so it draws over the log; the toolbar is then raised over the
		// tabs.
		_bottomContent.MoveChild(_playerListView, -1);
		RaiseChatToolbarAboveTabs();
		_playerListView.RefreshLayout();
	}
}
