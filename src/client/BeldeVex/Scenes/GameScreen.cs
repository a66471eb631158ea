/*
 * Runs the bottom chat panel of the game screen: the channel tabs, the compose-channel button and
 * placeholder, location tags typed into the chat input, and the toolbar of expand, player-list,
 * sort and search controls. ConfigureBottomChatLayout is the layout entry point. It sizes the tab
 * strip, message view and input row, then calls the Ensure methods, which create the toolbar
 * controls once, and the Layout methods, which place them measuring leftwards from the right edge.
 * The flag _playerListPanelVisible drives the visible button count, the space reserved for the
 * toolbar and whether the sort button and search bar show. The player-list sort mode is stored per
 * character key and reloaded whenever the world's player changes.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Storage;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Scenes;

public partial class GameScreen
{
	/// <summary>
	/// Gives the width reserved at the right of the tab strip: a 4 px margin, the visible buttons,
	/// and 4 px gaps between them. With 20 px buttons and the panel hidden that is 4 + 40 + 4 = 48.
	/// With it shown it is 4 + 60 + 8 = 72, plus another 4 px gap and the search block width. This
	/// matches the offsets used by LayoutChatToolbarButtons.
	/// </summary>
	private float ComputeChatToolbarRightInset(float buttonSize)
	{
		var rightInset = 4f + buttonSize * GetVisibleChatToolbarButtonCount()
			+ 4f * (GetVisibleChatToolbarButtonCount() - 1);
		if (!_playerListPanelVisible)
			return rightInset;
		return rightInset + 4f + ChatPlayerListSearchBlockWidth;
	}

	/// <summary>
	/// The expand and player-list toggles are always counted; the sort button only shows while the
	/// player list panel is visible.
	/// </summary>
	private int GetVisibleChatToolbarButtonCount()
	{
		if (!_playerListPanelVisible)
			return 2;
		return 3;
	}

	private void OnLocationInfoLocationIdClicked(int locationId) =>
		AppendLocationTagToChatInput(locationId);

	private void AppendLocationTagToChatInput(int locationId)
	{
		// Ids of zero or below are never inserted. The overlay hit filter is still updated before
		// the Editable check, so it runs even when no text will be added.
		if (!GodotObject.IsInstanceValid(_chatInput) || locationId <= 0)
			return;
		UpdateChatRowOverlayHitFilter(null);
		if (!_chatInput.Editable)
			return;
		var tag = $"#{locationId}";
		var text = _chatInput.Text ?? "";
		// Slash commands are left untouched so a tag does not become part of a command's
		// arguments.
		if (ChatCommands.IsSlashCommand(text))
			return;
		// Stops the same tag being appended twice in a row. With tag "#12", input "hi #12" stays
		// as it is, while "hi" becomes "hi #12", "hi " becomes "hi #12" and an empty input becomes
		// "#12".
		if (text == tag || text.EndsWith(" " + tag, StringComparison.Ordinal))
			return;
		var next = string.IsNullOrEmpty(text) ? tag : text + (text.EndsWith(' ') ? "" : " ") + tag;
		_chatInput.Text = next;
		// Clearing the selection and moving the caret to the end means the next keystroke
		// continues after the tag instead of replacing selected text.
		_chatInput.Deselect();
		_chatInput.CaretColumn = next.Length;
		_chatInput.GrabFocus();
	}

	private void ToggleChatInputFocus()
	{
		if (!GodotObject.IsInstanceValid(_chatInput))
			return;
		if (_chatInput.HasInputFocus())
			_chatInput.ReleaseFocus();
		else
			_chatInput.GrabFocus();
	}

	public override void _Process(double delta)
	{
		// The drag update runs every frame; the virtual keyboard inset is only recomputed while
		// keyboard tracking for chat is switched on.
		UpdateActionButtonDragProcess();
		if (!_trackVirtualKeyboardForChat)
			return;
		UpdateVirtualKeyboardBottomInset();
	}

	private void ConfigureChatTabs()
	{
		// The _chatTabsConfigured guard keeps TabChanged from being subscribed more than once when
		// this is called repeatedly.
		if (!GodotObject.IsInstanceValid(_chatTabs) || _chatTabsConfigured)
			return;

		_chatTabs!.ClearTabs();
		// Tabs are added in ChatTabKeys order, and OnChatTabChanged casts the tab index straight
		// to ChatChannel, so that array's order has to match the enum.
		foreach (var key in ChatTabKeys)
			_chatTabs.AddTab(GameLocale.Tr(key));
		_chatTabs.TabChanged += OnChatTabChanged;
		_chatTabs.CurrentTab = 0;
		_chatTabsConfigured = true;
		RefreshChatInputPlaceholder();
	}

	private void RefreshChatTabTitles()
	{
		if (!GodotObject.IsInstanceValid(_chatTabs))
			return;
		// Re-translates titles in place by index and assumes the tabs were built from ChatTabKeys
		// by ConfigureChatTabs.
		for (var i = 0; i < ChatTabKeys.Length; i++)
			_chatTabs!.SetTabTitle(i, GameLocale.Tr(ChatTabKeys[i]));
	}

	private void OnChatTabChanged(long tabIndex)
	{
		// Indexes outside the tab key array are ignored before the cast to ChatChannel.
		if (tabIndex < 0 || tabIndex >= ChatTabKeys.Length)
			return;
		_activeChatChannel = (ChatChannel)tabIndex;
		// The unread mark is cleared only for channels that support an unread badge.
		if (ChatChannelFilter.SupportsUnreadBadge(_activeChatChannel))
			_chatTabs!.SetTabUnread((int)tabIndex, false);
		RefreshChatInputPlaceholder();
		RefreshChat();
	}

	private void EnsureChatChannelButton()
	{
		// Created lazily; an existing live button is reused.
		if (_chatChannelButton != null && GodotObject.IsInstanceValid(_chatChannelButton))
			return;
		if (!GodotObject.IsInstanceValid(_chatRow))
			return;

		_chatChannelButton = new ChatChannelButton { Name = "ChatChannel" };
		_chatRow!.AddChild(_chatChannelButton);
		// Moved to index 0 so the channel button becomes the first child of the chat row.
		_chatRow.MoveChild(_chatChannelButton, 0);
		// Opening the channel menu closes the smile panel first.
		_chatChannelButton.MenuOpening += HideSmilePanel;
		_chatChannelButton.ChannelSelected += OnChatChannelPicked;
	}

	private void OnChatComposeContextChanged()
	{
		var world = GameSession.Instance.World;
		// Re-checks the current compose selection against the player and clan data whenever that
		// context changes.
		world.Compose.Clamp(world.Player, world.Clans);
	}

	private void OnChatComposeChanged()
	{
		RefreshChatInputPlaceholder();
	}

	private void OnChatChannelPicked(ChatComposeChannel channel)
	{
		var world = GameSession.Instance.World;
		// A picked channel that is not available for the current player and clans is ignored and
		// the selection stays as it was.
		if (!ChatComposeChannels.IsAvailable(channel, world.Player, world.Clans))
			return;
		world.Compose.Select(channel);
		if (GodotObject.IsInstanceValid(_chatInput))
			_chatInput.FocusForTyping();
	}

	private void RefreshChatInputPlaceholder()
	{
		if (!GodotObject.IsInstanceValid(_chatInput))
			return;
		var channel = GameSession.Instance.World.Compose.Channel;
		// The placeholder and typing colour always follow the compose channel; the channel button
		// further down is styled only if it exists.
		_chatInput.PlaceholderText = ChatComposeChannels.Placeholder(channel);
		_chatInput.SetTypingColor(ChatChannelButton.TypingColor(channel));
		if (!GodotObject.IsInstanceValid(_chatChannelButton))
			return;
		var fontSize = ((Control)_chatInput.Input).GetThemeFontSize("font_size");
		// A theme font size of zero or less falls back to ChatInputFontSize.
		if (fontSize <= 0)
			fontSize = ChatInputFontSize;
		// With no valid chat view the button gets a null font.
		Font? font = GodotObject.IsInstanceValid(_chatView) ? _chatView.GetThemeFont("normal_font") : null;
		var rowH = MeasureChatRowHeight();
		_chatChannelButton.Apply(channel, font, fontSize, rowH);
		_chatChannelButton.SetPopupWidth(ChatPopupWidth(rowH));
	}

	private void ConfigureBottomChatLayout()
	{
		if (!GodotObject.IsInstanceValid(_bottomContent) || !GodotObject.IsInstanceValid(_chatView) || !GodotObject.IsInstanceValid(_chatTabs))
			return;

		// Before the first layout pass the container can still have zero height. In portrait the
		// strategy's precomputed chat height is used instead; otherwise layout is skipped until a
		// real size is known.
		var totalHeight = _bottomContent!.Size.Y;
		if (totalHeight < 1f && _mainLayout!.CurrentMode == MainScreenLayoutMode.Portrait
			&& _mainLayout.PortraitStrategy != null)
		{
			totalHeight = _mainLayout.PortraitStrategy.SectionHeights.ChatHeight;
			if (totalHeight < 1f)
				return;
		}
		else if (totalHeight < 1f)
			return;

		var chatRowHeight = MeasureChatRowHeight();
		// The tab bar height is rounded up and never less than ChatTabsHeight, so the tabs are
		// never squeezed below one row.
		var tabBarLayoutHeight = Mathf.Ceil(_chatTabs!.GetCombinedMinimumSize().Y);
		if (tabBarLayoutHeight < ChatTabsHeight)
			tabBarLayoutHeight = ChatTabsHeight;
		// Space kept free under the message view for the input row: the row height plus 10 px. For
		// a 30 px row the chat view ends 40 px above the bottom.
		var messageWindowH = chatRowHeight + 8f + 2f;
		var tabStripH = tabBarLayoutHeight + 0f;
		float toolbarBtnW = ResolveChatToolbarButtonSize(tabBarLayoutHeight);
		var toolbarRight = ComputeChatToolbarRightInset(toolbarBtnW);
		LayoutChatHeaderBackground(tabBarLayoutHeight);
		_chatTabs.SetAnchorsPreset(LayoutPreset.TopWide);
		_chatTabs.OffsetTop = 0f;
		_chatTabs.OffsetBottom = tabStripH;
		// The negative right offset stops the tabs at the toolbar's reserved width, so tabs never
		// run under the toolbar buttons.
		_chatTabs.OffsetRight = -toolbarRight;
		_chatTabs.CustomMinimumSize = new Vector2(0f, tabBarLayoutHeight);

		_chatView!.SetAnchorsPreset(LayoutPreset.FullRect);
		_chatView.OffsetLeft = ChatContentLeftInset;
		_chatView.OffsetTop = tabStripH;
		_chatView.OffsetRight = 0f;
		_chatView.OffsetBottom = -messageWindowH;
		_chatView.SizeFlagsVertical = SizeFlags.Expand;
		// Buttons are ensured before they are laid out. The player list top is measured after
		// layout because it reads the search bar offsets that layout has just set.
		EnsureChatToolbarButtons();
		LayoutChatToolbarButtons(tabBarLayoutHeight, toolbarBtnW);
		var playerListTop = tabStripH + MeasurePortraitPlayerListSearchHeight(tabBarLayoutHeight);
		LayoutPlayerListOverlay(playerListTop, messageWindowH);

		ConfigureChatInputRowLayout();
	}

	private void LayoutChatHeaderBackground(float tabsHeight)
	{
		if (!GodotObject.IsInstanceValid(_chatHeaderBackground))
			return;
		// The default header height is 52 px. A taller tab bar shrinks the header by the border
		// display height scaled by the same ratio. For tabs 1.5 times ChatMetrics.TabBarHeight,
		// the header is the tab height minus 1.5 times the border height.
		var headerH = Mathf.Max(1f, 52f);
		if (tabsHeight > ChatMetrics.TabBarHeight && tabsHeight > PortraitChatLayout.TabBarHeight * 0.5f)
			headerH = Mathf.Max(1f, tabsHeight - ChatMetrics.TabBorderDisplayHeight * (tabsHeight / ChatMetrics.TabBarHeight));
		var bg = _chatHeaderBackground!;
		bg.SetAnchorsPreset(LayoutPreset.TopWide);
		bg.OffsetTop = 0f;
		bg.OffsetRight = 0f;
		bg.OffsetBottom = headerH;
		// The chat background goes to child index 0 and the header to index 1 (or 0 without a
		// background), so both are drawn behind every other child of the bottom content.
		if (GodotObject.IsInstanceValid(_chatBackground))
			_bottomContent!.MoveChild(_chatBackground!, 0);
		_bottomContent!.MoveChild(_chatHeaderBackground!, GodotObject.IsInstanceValid(_chatBackground) ? 1 : 0);
	}

	private void EnsureChatToolbarButtons()
	{
		// Sort prefs are bound first so the stored mode is already loaded when the sort popup is
		// built and its selected item is marked.
		EnsurePlayerListSortPrefsBinding();
		EnsureChatExpandToggleButton();
		EnsurePlayerListToggleButton();
		EnsurePlayerListSortButton();
		EnsurePlayerListSearchBar();
	}

	private void EnsureChatExpandToggleButton()
	{
		if (_chatExpandToggleButton != null && GodotObject.IsInstanceValid(_chatExpandToggleButton))
			return;

		_chatExpandToggleButton = CreateChatToolbarToggleButton(
			"ChatExpandToggle",
			OnChatExpandToggleToggled);
		_bottomContent!.AddChild(_chatExpandToggleButton);
		// Moving the new button to the end of the child list draws it above the tabs added
		// earlier.
		_bottomContent.MoveChild(_chatExpandToggleButton, -1);
		RefreshChatExpandToggleButton();
	}

	private void EnsurePlayerListToggleButton()
	{
		if (_playerListToggleButton != null && GodotObject.IsInstanceValid(_playerListToggleButton))
			return;

		_playerListToggleButton = CreateChatToolbarToggleButton("PlayerListToggle", OnPlayerListToggleToggled);
		_bottomContent!.AddChild(_playerListToggleButton);
		_bottomContent.MoveChild(_playerListToggleButton, -1);
		RefreshPlayerListToggleButton();
	}

	private void EnsurePlayerListSortButton()
	{
		if (_playerListSortButton == null || !GodotObject.IsInstanceValid(_playerListSortButton))
		{
			_playerListSortButton = CreateChatToolbarIconButton(
				"PlayerListSort",
				ChatTextures.ToolbarSort,
				OnPlayerListSortButtonPressed);
			_bottomContent!.AddChild(_playerListSortButton);
			_bottomContent.MoveChild(_playerListSortButton, -1);
		}

		// The popup is checked separately from the button, so either one can be recreated alone.
		if (_playerListSortPopup == null || !GodotObject.IsInstanceValid(_playerListSortPopup))
		{
			_playerListSortPopup = new PopupMenu();
			_playerListSortPopup.IdPressed += OnPlayerListSortItemSelected;
			FormPopupTheme.Apply(_playerListSortPopup, 20);
			_bottomContent!.AddChild(_playerListSortPopup);
		}

		// The popup is rebuilt on every call, which also refreshes its localized item labels.
		RebuildPlayerListSortPopup();
		RefreshPlayerListSortButton();
	}

	private void EnsurePlayerListSearchBar()
	{
		if (_playerListSearchBar != null && GodotObject.IsInstanceValid(_playerListSearchBar))
			return;

		// Created hidden; RefreshPlayerListSearchBar then sets visibility from the panel state.
		_playerListSearchBar = new ChatPlayerListSearchBar
		{
			Name = "PlayerListSearch",
			Visible = false,
			FieldHeight = ChatPlayerListSearchFieldHeight
		};
		_playerListSearchBar.TextChanged += OnPlayerListSearchTextChanged;
		_playerListSearchBar.Cleared += OnPlayerListSearchCleared;
		_bottomContent!.AddChild(_playerListSearchBar);
		_bottomContent.MoveChild(_playerListSearchBar, -1);
		RefreshPlayerListSearchBar();
	}

	private void RefreshPlayerListSearchBar()
	{
		if (_playerListSearchBar == null || !GodotObject.IsInstanceValid(_playerListSearchBar))
			return;
		// The search bar is visible only while the player list panel is.
		_playerListSearchBar.Visible = _playerListPanelVisible;
		_playerListSearchBar.SetPlaceholder(GameLocale.Tr("CHAT_PLAYER_SEARCH_PLACEHOLDER"));
		_playerListSearchBar.SetClearTooltip(GameLocale.Tr("SHOP_SEARCH_CLEAR"));
	}

	private void OnPlayerListSearchTextChanged(string text)
	{
		if (_playerListView != null && GodotObject.IsInstanceValid(_playerListView))
			_playerListView.SetNameFilter(text);
	}

	private void OnPlayerListSearchCleared()
	{
		if (_playerListView != null && GodotObject.IsInstanceValid(_playerListView))
			_playerListView.SetNameFilter(string.Empty);
	}

	private void ClearPlayerListSearch()
	{
		// The filter is reset directly as well, rather than depending on the bar raising a change
		// event when its text is set.
		if (_playerListSearchBar != null && GodotObject.IsInstanceValid(_playerListSearchBar))
			_playerListSearchBar.Text = string.Empty;
		if (_playerListView != null && GodotObject.IsInstanceValid(_playerListView))
			_playerListView.SetNameFilter(string.Empty);
	}

	private void LayoutPlayerListSearchBar(float tabsHeight, float rightEdge)
	{
		if (_playerListSearchBar == null || !GodotObject.IsInstanceValid(_playerListSearchBar))
			return;
		RefreshPlayerListSearchBar();
		// The bar's visibility and texts are refreshed even when the panel is hidden; positioning
		// happens only while it is visible.
		if (!_playerListPanelVisible)
			return;
		if (_mainLayout!.CurrentMode == MainScreenLayoutMode.Portrait)
		{
			LayoutPortraitPlayerListSearchBar(tabsHeight);
			return;
		}

		// Centres the field vertically in the tab strip, clamped at 0 when the field is taller
		// than the tabs. With 40 px tabs and a 28 px field the top is 6.
		var top = Mathf.Max(0f, (tabsHeight - ChatPlayerListSearchFieldHeight) * 0.5f);
		_playerListSearchBar.FieldHeight = ChatPlayerListSearchFieldHeight;
		_playerListSearchBar.SetSearchFontSize(13);
		_playerListSearchBar.SetLayoutWidth(ChatPlayerListSearchBlockWidth, 6f);
		_playerListSearchBar.SetAnchorsPreset(LayoutPreset.TopRight);
		_playerListSearchBar.OffsetTop = top;
		_playerListSearchBar.OffsetBottom = top + ChatPlayerListSearchFieldHeight;
		_playerListSearchBar.OffsetRight = -rightEdge;
		// Anchored top-right, the bar spans from rightEdge to rightEdge plus the block width, to
		// the left of the sort button.
		_playerListSearchBar.OffsetLeft = -(rightEdge + ChatPlayerListSearchBlockWidth);
		_playerListSearchBar.RefreshLayout();
	}

	private void LayoutPortraitPlayerListSearchBar(float tabsHeight)
	{
		if (_playerListSearchBar == null || !GodotObject.IsInstanceValid(_playerListSearchBar))
			return;
		var width = ComputePlayerListOverlayWidth();
		var fieldHeight = PortraitChatLayout.PlayerListSearchFieldHeight;
		_playerListSearchBar.FieldHeight = fieldHeight;
		_playerListSearchBar.SetSearchFontSize(PortraitUi.Font(16));
		_playerListSearchBar.SetLayoutWidth(width, 4f);
		_playerListSearchBar.SetAnchorsPreset(LayoutPreset.TopRight);
		// In portrait the bar sits below the tab strip at the right edge and is as wide as the
		// player list overlay.
		_playerListSearchBar.OffsetTop = tabsHeight;
		_playerListSearchBar.OffsetBottom = tabsHeight + fieldHeight;
		_playerListSearchBar.OffsetRight = 0f;
		_playerListSearchBar.OffsetLeft = -width;
		_playerListSearchBar.ZIndex = 0;
		_playerListSearchBar.RefreshLayout();
	}

	private float ComputePlayerListOverlayWidth()
	{
		// Before the container has a width, the fixed search block width is used.
		var available = _bottomContent!.Size.X;
		if (available < 1f)
			return ChatPlayerListSearchBlockWidth;
		// Floors a fraction of the width, then applies a 72 px minimum and a cap at the available
		// width. With a fraction of 0.3: 400 px gives 120, 200 px gives 60 raised to 72, and 50 px
		// gives 72 capped to 50.
		var width = Mathf.Floor(available * PlayerListWidthFraction);
		if (width < 72f)
			width = 72f;
		if (width > available)
			width = available;
		return width;
	}

	private float MeasurePortraitPlayerListSearchHeight(float tabsHeight)
	{
		if (!_playerListPanelVisible || _playerListSearchBar == null || !GodotObject.IsInstanceValid(_playerListSearchBar)
			|| _mainLayout!.CurrentMode != MainScreenLayoutMode.Portrait)
			return 0f;
		// Reads the offset set by the portrait search layout, so it must run after
		// LayoutChatToolbarButtons. Adds a 4 px gap: a bar ending at 80 under 40 px tabs gives 44.
		return Mathf.Max(0f, _playerListSearchBar.OffsetBottom - tabsHeight) + 4f;
	}

	private void OnPlayerListRowActivated(string playerName, Vector2 menuCenterCanvasGlobal)
	{
		// Row clicks are ignored while the panel is hidden.
		if (!_playerListPanelVisible)
			return;
		ShowPlayerNickActionMenu(playerName, menuCenterCanvasGlobal, null, null, true);
	}

	private void OnPlayerListNickPressed(string playerName)
	{
		if (!_playerListPanelVisible)
			return;
		WriteChatToNick(playerName);
	}

	private void EnsurePlayerListSortPrefsBinding()
	{
		// Subscribes to PlayerChanged only once, then loads the prefs for the current character
		// straight away.
		if (_playerListSortPrefsBound)
			return;
		GameSession.Instance.World.PlayerChanged += OnPlayerListSortPlayerChanged;
		_playerListSortPrefsBound = true;
		TryLoadPlayerListSortPrefs();
	}

	private void OnPlayerListSortPlayerChanged()
	{
		TryLoadPlayerListSortPrefs();
	}

	private void TryLoadPlayerListSortPrefs()
	{
		var world = GameSession.Instance.World;
		var characterKey = ClientDataPaths.BuildCharacterKey(world.AccountLogin, world.Player.ID);
		// The same key with a positive player id means nothing changed. With an id of zero or less
		// the load runs again on every call.
		if (characterKey == _playerListSortCharacterKey && world.Player.ID > 0)
			return;

		// Before switching character, the outgoing mode is saved under the previous key so it is
		// not lost.
		if (!string.IsNullOrEmpty(_playerListSortCharacterKey))
			PlayerListSortStore.Save(_playerListSortCharacterKey, _playerListSortMode);

		_playerListSortCharacterKey = characterKey;
		// An empty key falls back to sorting by level.
		_playerListSortMode = string.IsNullOrEmpty(characterKey)
			? PlayerListSortMode.Level
			: PlayerListSortStore.Load(characterKey);
		world.OnlinePlayers.SetSortMode(_playerListSortMode, apply: true);
		RebuildPlayerListSortPopup();
	}

	private void PersistPlayerListSortPrefs()
	{
		// Without a character key nothing is written.
		if (string.IsNullOrEmpty(_playerListSortCharacterKey))
			return;
		PlayerListSortStore.Save(_playerListSortCharacterKey, _playerListSortMode);
	}

	public void SetPlayerListSortMode(PlayerListSortMode mode) => ApplyPlayerListSortMode(mode);

	private void ApplyPlayerListSortMode(PlayerListSortMode mode)
	{
		// Choosing the current mode does nothing, which skips a re-sort, a save and a popup
		// rebuild.
		if (_playerListSortMode == mode)
			return;
		_playerListSortMode = mode;
		GameSession.Instance.World.OnlinePlayers.SetSortMode(mode, apply: true);
		PersistPlayerListSortPrefs();
		RebuildPlayerListSortPopup();
	}

	private void RebuildPlayerListSortPopup()
	{
		if (_playerListSortPopup == null || !GodotObject.IsInstanceValid(_playerListSortPopup))
			return;

		// Each item's id is the mode's integer value; indicators and selection read that id back
		// as the mode.
		_playerListSortPopup.Clear();
		AddPlayerListSortPopupItem(PlayerListSortMode.Level, "CHAT_PLAYER_SORT_LEVEL");
		AddPlayerListSortPopupItem(PlayerListSortMode.Name, "CHAT_PLAYER_SORT_NAME");
		AddPlayerListSortPopupItem(PlayerListSortMode.Religion, "CHAT_PLAYER_SORT_RELIGION");
		AddPlayerListSortPopupItem(PlayerListSortMode.ReligionLevel, "CHAT_PLAYER_SORT_RELIGION_LEVEL");
		AddPlayerListSortPopupItem(PlayerListSortMode.Clans, "CHAT_PLAYER_SORT_CLANS");
		RefreshPlayerListSortPopupIndicators();
	}

	private void AddPlayerListSortPopupItem(PlayerListSortMode mode, string localeKey)
	{
		_playerListSortPopup!.AddIconItem(FormTextures.RadioEmpty, GameLocale.Tr(localeKey), (int)mode);
	}

	/// <summary>Иконка круговой метки (как в тулбаре диалогов), не типографский «точечный» символ из шрифта.</summary>
	private void RefreshPlayerListSortPopupIndicators()
	{
		if (_playerListSortPopup == null || !GodotObject.IsInstanceValid(_playerListSortPopup))
			return;
		// Only the item whose id matches the current mode gets the selected radio icon; every
		// other item gets the empty icon.
		for (var i = 0; i < _playerListSortPopup.ItemCount; i++)
		{
			var mode = (PlayerListSortMode)_playerListSortPopup.GetItemId(i);
			var tex = mode == _playerListSortMode ? FormTextures.RadioSelected : FormTextures.RadioEmpty;
			_playerListSortPopup.SetItemIcon(i, tex);
		}
	}

	private void OnPlayerListSortButtonPressed()
	{
		if (_playerListSortButton == null || !GodotObject.IsInstanceValid(_playerListSortButton))
			return;
		// Indicators are refreshed right before the popup opens so it always shows the current
		// mode.
		RefreshPlayerListSortPopupIndicators();
		FormPopupTheme.PopupBelow(_playerListSortButton, _playerListSortPopup!);
	}

	private void OnPlayerListSortItemSelected(long id)
	{
		// Ids outside 0 to 4 are ignored.
		if (id < 0 || id > 4)
			return;
		ApplyPlayerListSortMode((PlayerListSortMode)(int)id);
	}

	private void RefreshPlayerListSortButton()
	{
		if (_playerListSortButton == null || !GodotObject.IsInstanceValid(_playerListSortButton))
			return;
		// Hidden while the player list panel is closed, which matches the button count in
		// GetVisibleChatToolbarButtonCount.
		_playerListSortButton.Visible = _playerListPanelVisible;
		_playerListSortButton.TooltipText = GameLocale.Tr("CHAT_PLAYER_SORT_TOGGLE");
	}

	private TextureButton CreateChatToolbarToggleButton(string name, BaseButton.ToggledEventHandler onToggled)
	{
		// With focus mode None, clicking the button does not take keyboard focus. The minimum size
		// here is replaced by PlaceChatToolbarButton during layout.
		var button = new TextureButton
		{
			Name = name,
			ToggleMode = true,
			ButtonPressed = false,
			FocusMode = Control.FocusModeEnum.None,
			IgnoreTextureSize = true,
			StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered,
			MouseDefaultCursorShape = Control.CursorShape.PointingHand,
			CustomMinimumSize = new Vector2(ChatToolbarButtonSize, ChatToolbarButtonSize),
			ZIndex = 0
		};
		button.Toggled += onToggled;
		return button;
	}

	private TextureButton CreateChatToolbarIconButton(string name, Texture2D icon, Action onPressed)
	{
		// Same look as the toggle buttons, but it raises Pressed and has a fixed icon.
		var button = new TextureButton
		{
			Name = name,
			FocusMode = Control.FocusModeEnum.None,
			IgnoreTextureSize = true,
			StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered,
			MouseDefaultCursorShape = Control.CursorShape.PointingHand,
			TextureNormal = icon,
			CustomMinimumSize = new Vector2(ChatToolbarButtonSize, ChatToolbarButtonSize),
			ZIndex = 0
		};
		button.Pressed += onPressed;
		return button;
	}

	private float ResolveChatTabBodyHeight(float tabsHeight)
	{
		var oneRow = ChatTabsHeight;
		// One row of tabs has a body height of PortraitChatLayout.TabDisplayHeight in portrait and
		// 56 px otherwise.
		var bodyOneRow = _mainLayout?.CurrentMode == MainScreenLayoutMode.Portrait
			? PortraitChatLayout.TabDisplayHeight
			: 56f;
		// Tabs taller than one row scale the body by the same ratio: twice ChatTabsHeight in
		// landscape gives 112. A one-row height of 1 px or less disables scaling.
		if (oneRow <= 1f || tabsHeight <= oneRow)
			return bodyOneRow;
		return bodyOneRow * (tabsHeight / oneRow);
	}

	private float ResolveChatToolbarButtonSize(float tabsHeight)
	{
		// Buttons are 64% of the tab body height: 56 px gives 35.84.
		return ResolveChatTabBodyHeight(tabsHeight) * 0.64f;
	}

	private void PlaceChatToolbarButton(TextureButton button, float right, float width, float height)
	{
		button.CustomMinimumSize = new Vector2(width, height);
		// right is the distance from the container's right edge to the button's right side; the
		// button extends width pixels further left.
		button.SetAnchorsPreset(LayoutPreset.TopRight);
		button.OffsetTop = 0f;
		button.OffsetBottom = height;
		button.OffsetRight = -right;
		button.OffsetLeft = -(right + width);
	}

	private void LayoutChatToolbarButtons(float tabsHeight, float buttonSize)
	{
		var height = ResolveChatTabBodyHeight(tabsHeight);
		// Buttons are placed right to left with 4 px gaps. With 20 px buttons, expand spans 4–24,
		// the player list toggle 28–48 and sort 52–72, and the search bar starts at 76.
		var right = 4f;
		if (_chatExpandToggleButton != null && GodotObject.IsInstanceValid(_chatExpandToggleButton))
			PlaceChatToolbarButton(_chatExpandToggleButton, right, buttonSize, height);
		if (_playerListToggleButton == null || !GodotObject.IsInstanceValid(_playerListToggleButton))
			return;

		var playerListRight = right + buttonSize + 4f;
		PlaceChatToolbarButton(_playerListToggleButton, playerListRight, buttonSize, height);

		var sortRight = playerListRight + buttonSize + 4f;
		if (_playerListSortButton != null && GodotObject.IsInstanceValid(_playerListSortButton))
		{
			PlaceChatToolbarButton(_playerListSortButton, sortRight, buttonSize, height);
			RefreshPlayerListSortButton();
		}

		if (_playerListPanelVisible)
		{
			if (_playerListSearchBar == null || !GodotObject.IsInstanceValid(_playerListSearchBar))
				EnsurePlayerListSearchBar();
			var searchRight = sortRight + buttonSize + 4f;
			LayoutPlayerListSearchBar(tabsHeight, searchRight);
		}
		else if (_playerListSearchBar != null && GodotObject.IsInstanceValid(_playerListSearchBar))
		{
			_playerListSearchBar.Visible = false;
		}

		// Re-raising runs after placement so the toolbar stays drawn above the tabs.
		RaiseChatToolbarAboveTabs();
	}

	private void RaiseChatToolbarAboveTabs()
	{
		if (!GodotObject.IsInstanceValid(_bottomContent))
			return;
		// Each control is moved to the end in turn, so the search bar ends up on top, then sort,
		// the player-list toggle and expand.
		if (_chatExpandToggleButton != null && GodotObject.IsInstanceValid(_chatExpandToggleButton))
			_bottomContent!.MoveChild(_chatExpandToggleButton, -1);
		if (_playerListToggleButton != null && GodotObject.IsInstanceValid(_playerListToggleButton))
			_bottomContent!.MoveChild(_playerListToggleButton, -1);
		if (_playerListSortButton != null && GodotObject.IsInstanceValid(_playerListSortButton))
			_bottomContent!.MoveChild(_playerListSortButton, -1);
		if (_playerListSearchBar != null && GodotObject.IsInstanceValid(_playerListSearchBar))
			_bottomContent!.MoveChild(_playerListSearchBar, -1);
	}

	private void RefreshChatExpandToggleButton()
	{
		if (_chatExpandToggleButton == null || !GodotObject.IsInstanceValid(_chatExpandToggleButton))
			return;
		// Icon, tooltip and pressed state follow _chatExpanded.
		_chatExpandToggleButton.TextureNormal = _chatExpanded
			? ChatTextures.ToolbarMinimize
			: ChatTextures.ToolbarMaximize;
		_chatExpandToggleButton.TooltipText = GameLocale.Tr(_chatExpanded ? "CHAT_COLLAPSE_TOGGLE" : "CHAT_EXPAND_TOGGLE");
		_chatExpandToggleButton.ButtonPressed = _chatExpanded;
	}

	private void OnChatExpandToggleToggled(bool pressed)
	{
		// In portrait the toggle is ignored and _chatExpanded keeps its value.
		if (_mainLayout!.CurrentMode == MainScreenLayoutMode.Portrait)
			return;
		_chatExpanded = pressed;
		if (GodotObject.IsInstanceValid(_mainLayout))
			_mainLayout.ChatExpanded = pressed;
		// The main layout refresh is queued rather than run straight away.
		QueueRefreshMainScreenLayout();
		RefreshChatExpandToggleButton();
	}
}
