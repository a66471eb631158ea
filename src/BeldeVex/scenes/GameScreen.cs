/*
 * Part of the main game screen control. In _Ready it looks up the scene's nodes, wires their
 * signals to handlers and calls the many Bind and Configure helpers before the first refresh and a
 * fade-in. _Input decides in a fixed order which handler gets each event: action-button and skill
 * drags, the smile-panel outside click, Escape closing a window, then hotkeys. Hotkeys from popup
 * windows reach TryHandleHotkey through a forwarder node attached to each non-root window. Chat is
 * drawn into one RichTextLabel, either incrementally or by full rebuild, tracked by the rendered
 * count, revision and channel fields, and Say sends typed text.
 */
using System.Collections.Generic;
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Protocol;
using BeldeVex.UI;
using BeldeVex.UI.Hotkeys;

namespace BeldeVex.Scenes;

public partial class GameScreen : Control
{
    /// <summary>
    /// Set in _EnterTree, so it refers to the screen that most recently entered the tree.
    /// </summary>
    public static GameScreen? Instance { get; private set; }
    public MainScreenLayout MainLayout => _mainLayout;
    public SlidePanelController? SlidePanels => _slidePanels;
    public QuickAccessPanel? QuickAccess => _quickAccessPanel;

    /// <summary>
    /// These panel-state queries return false until _Ready has created the slide panel controller.
    /// </summary>
    public bool IsInventoryOpen => _slidePanels?.IsOpen("panel.inventory") ?? false;
    public bool IsSkillsOpen => _slidePanels?.IsOpen("panel.skills") ?? false;
    public bool IsShopOpen => _slidePanels?.IsOpen("panel.shop") ?? false;
    public bool IsInnOpen => _slidePanels?.IsOpen("panel.inn") ?? false;

    public bool IsGuildTreeOpen => _slidePanels?.IsOpen("panel.guild_tree") ?? false;

    public override void _Ready()
    {
        GameButtonTheme.Install(this);
        ApplyV6Backdrop();
        _mainLayout = GetNode<MainScreenLayout>("%MainScreenLayout");
        // The controller must exist before the BlockGestures lambda below runs, because that
        // lambda reads _slidePanels without a null check.
        _slidePanels = new SlidePanelController(_mainLayout);
        _slidePanels.OpenStateChanged += OnSlidePanelOpenStateChanged;
        _mainLayout.Resized += OnMainLayoutResized;
        _bottomContent = GetNode<Control>(
            "Margin/MainScreenLayout/LeftColumn/BottomBlock/BottomContent");
        _chatHeaderBackground = GetNode<Control>(
            "Margin/MainScreenLayout/LeftColumn/BottomBlock/BottomContent/ChatHeaderBackground");
        _chatBackground = GetNode<ColorRect>(
            "Margin/MainScreenLayout/LeftColumn/BottomBlock/BottomContent/ChatBackground");
        // The plain background is made transparent and the patch panel is drawn as its child
        // instead; MouseFilter Ignore keeps the patch from taking clicks meant for the chat.
        _chatBackground.Color = Colors.Transparent;
        var chatBodyPatch = new V6PatchPanel { Kind = V6PatchKind.ChatBody, MouseFilter = MouseFilterEnum.Ignore };
        chatBodyPatch.SetAnchorsPreset(LayoutPreset.FullRect);
        _chatBackground.AddChild(chatBodyPatch);
        _chatRow = _mainLayout.GetNode<Control>("ChatRow");
        _chatTabs = GetNode<ChatTabBar>("%ChatTabs");
        _mainLayout.BottomBlock.Resized += OnBottomBlockResized;

        _locationImagePanel = GetNode<Control>("%LocationImagePanel");
        _locationImageSwipe = GetNode<LocationImagePanel>("%LocationImagePanel");
        _locationImageSwipe.SwipeMove += OnLocationSwipeMove;
        _locationImageSwipe.BackgroundTapped += OnLocationBackgroundTapped;
        _locationTransition = _locationImagePanel.GetNode<LocationImageTransition>("LocationTransitionClip");
        _locationMinimapFrame = GetNode<TextureRect>("%LocationMinimapFrame");
        _locationMinimapDecorOverlay = GetNode<TextureRect>("%LocationMinimapDecorOverlay");
        ConfigureMinimapDecorLayers();
        _locationMapOverlay = GetNode<LocationMapOverlay>("%LocationMapOverlay");
        _swipeArrow = GetNode<LocationSwipeArrowOverlay>("%LocationSwipeArrow");
        _locationBackgroundFallback = GetNode<ColorRect>("%LocationBackgroundFallback");
        _locationInfoPanel = GetNode<LocationInfoPanel>("%LocationInfoPanel");
        _locationInfoPanel.LocationIdClicked += OnLocationInfoLocationIdClicked;
        _locationEnterButton = GetNode<LocationEnterButton>("%LocationEnterButton");
        _locationEnterButton.Pressed += OnLocationEnterPressed;
        _entityStripPanel = GetNode<EntityStripPanel>("%EntityStripPanel");
        _chatView = GetNode<RichTextLabel>("%ChatView");
        _chatView.BbcodeEnabled = true;
        _chatView.MetaUnderlined = false;
        _chatView.ContextMenuEnabled = false;
        _chatView.MetaClicked += OnChatMetaClicked;
        _chatView.MetaHoverStarted += OnChatMetaHoverStarted;
        _chatView.MetaHoverEnded += OnChatMetaHoverEnded;
        _chatView.GuiInput += OnChatViewGuiInput;
        var chatStyleEmpty = new StyleBoxEmpty();
        // One empty style box for both normal and focus removes the label's default frame in
        // either state.
        _chatView.AddThemeStyleboxOverride("normal", chatStyleEmpty);
        _chatView.AddThemeStyleboxOverride("focus", chatStyleEmpty);
        _chatInput = GetNode<ChatTextInput>("%ChatInput");
        ConfigureChatTypography();
        _debugToggle = GetNode<Button>("%DebugToggle");
        _debugPanel = GetNode<Control>("%DebugPanel");
        _debugTitle = GetNode<Label>(
            "Margin/MainScreenLayout/LeftColumn/TopBlock/DebugOverlay/DebugPanel/DebugVBox/DebugTitle");
        _debugPanel.Visible = false;
        _debugLogView = GetNode<RichTextLabel>("%DebugLog");
        ConfigureDebugLogUi();
        _debugToggle.Toggled += OnDebugToggleToggled;
        _sendChatButton = GetNode<ChatSendButton>("Margin/MainScreenLayout/ChatRow/SendChat");
        _smileChatButton = GetNode<ChatSmileButton>("Margin/MainScreenLayout/ChatRow/SmileChat");
        EnsureChatChannelButton();
        _moveOverlay = GetNode<Control>("%MoveOverlay");
        _locationSwipeTrail = _locationImagePanel.GetNode<LocationSwipeTrail>("LocationSwipeTrail");
        _btnUp = GetNode<SmallStateButton>("%BtnUp");
        _btnDown = GetNode<SmallStateButton>("%BtnDown");
        _btnForward = GetNode<SmallStateButton>("%BtnForward");
        _btnBack = GetNode<SmallStateButton>("%BtnBack");
        _btnLeft = GetNode<SmallStateButton>("%BtnLeft");
        _btnRight = GetNode<SmallStateButton>("%BtnRight");
        _quickAccessPanel = GetNode<QuickAccessPanel>("%QuickAccessPanel");
        _actionButtonRow = GetNode<Control>("%ActionButtonRow");
        _btnInv = GetNode<Button>("%BtnInv");
        _btnSkills = GetNode<Button>("%BtnSkills");
        _btnQuests = GetNode<Button>("%BtnQuests");
        BindBottomActionButtons();
        ConfigureActionButtonsAppearance();
        BindActionLaunchMenu();
        BindActionLaunchMenuDrag();

        _btnUp.Pressed += () => MoveTo(MoveDirection.Up, false);
        _btnDown.Pressed += () => MoveTo(MoveDirection.Down, false);
        _btnForward.Pressed += () => MoveTo(MoveDirection.Forward, false);
        _btnBack.Pressed += () => MoveTo(MoveDirection.Back, false);
        _btnLeft.Pressed += () => MoveTo(MoveDirection.Left, false);
        _btnRight.Pressed += () => MoveTo(MoveDirection.Right, false);
        ConfigureMoveButtons();
        BindWorldMapUi();
        BindGroundUi();

        var inputLineEdit = (Control)_chatInput.Input;
        _chatInput.MessageSubmitted += HandleChatSubmitted;
        _chatInput.TabShortcutPressed += OnChatTabShortcut;
        _chatInput.SendShortcutPressed += OnChatSendShortcut;
        inputLineEdit.FocusEntered += OnChatInputFocusEntered;
        inputLineEdit.FocusExited += OnChatInputFocusExited;
        _chatInput.TextEdited += HideSmilePanel;
        _sendChatButton.Pressed += HandleSendChatPressed;
        _smileChatButton.Pressed += HandleSmileButtonPressed;
        ConfigureSmilePanel();
        _entityStripPanel.SelectionChanged += OnNearbyEntitySelected;
        _entityStripPanel.EntityTapped += OnNearbyEntityTapped;
        _entityStripPanel.EntityContextMenuRequested += OnNearbyEntityContextMenu;
        _entityStripPanel.EntityDoubleTapped += OnNearbyEntityDoubleTapped;
        _entityStripPanel.ViewChanged += OnEntityStripViewChanged;
        // Gestures on the entity strip are suppressed while any action menu is still alive or a
        // slide panel covers the top block; IsInstanceValid treats already freed menus as closed.
        _entityStripPanel.BlockGestures = () =>
            (_entityActionMenu != null && IsInstanceValid(_entityActionMenu))
            || (_contextActionMenu != null && IsInstanceValid(_contextActionMenu))
            || (_inventoryItemActionMenu != null && IsInstanceValid(_inventoryItemActionMenu))
            || _slidePanels.CoversTopBlock;
        _entityActionMenuScene = GD.Load<PackedScene>("res://scenes/entity_radial_menu.tscn");
        _contextActionMenuScene = GD.Load<PackedScene>("res://scenes/actionmenu/action_menu.tscn");

        var viewport = GetViewport();
        if (viewport != null)
        {
            // The flag records that this handler was attached, so it is only detached if it was
            // actually attached.
            viewport.SizeChanged += OnViewportSizeChanged;
            _viewportSizeChangedHooked = true;
        }

        // Per-frame processing starts disabled.
        SetProcess(false);
        ConfigureGameHotkeys();
        SubscribeToWorld();
        BindBornCityUi();
        BindQuestDialogs();
        BindShopUi();
        BindInnUi();
        BindBulletinUi();
        BindBankUi();
        BindGuildTreeUi();
        BindReconnectUi();
        SubscribeToImageService();
        GameLocale.Instance.LocaleChanged += RefreshLocalizedUi;
        // Layout and chat sizing are deferred so they run after node sizes from this frame are
        // known.
        CallDeferred(MethodName.QueueRefreshMainScreenLayout);
        CallDeferred(MethodName.ConfigureBottomChatLayout);
        RefreshLocalizedUi();
        RefreshAll();
        if (UiMetrics.ShouldShowDebugLogButton())
            AppendDebugLine(GameLocale.Tr("GAME_SCREEN_READY"));
        PrepareEntranceAnimation();
    }

    private void PrepareEntranceAnimation()
    {
        // The layout starts fully transparent so nothing shows before the deferred fade-in begins.
        _mainLayout.Modulate = new Color(1f, 1f, 1f, 0f);
        CallDeferred(MethodName.PlayEntranceAnimation);
    }

    private void PlayEntranceAnimation()
    {
        // The deferred call can arrive after the layout was freed.
        if (!IsInstanceValid(_mainLayout))
            return;
        // Fades the layout in over 0.38 seconds.
        UiAnimations.PlayFadeIn(_mainLayout, 0.38f, null);
    }

    public override void _Input(InputEvent @event)
    {
        // Drag handling comes first so a drag in progress is never taken as a hotkey or an Escape.
        if (TryHandleActionButtonDragInput(@event))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        SkillsPanel? skillsDragHost = SkillsPanel.ActiveDragHost;
        if (skillsDragHost != null && skillsDragHost.TryHandleDragInput(@event))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        // Only mouse events while a slide panel is open update the chat row's hit filter, using
        // the pointer's global position.
        if (_slidePanels?.HasOpenPanel == true && @event is InputEventMouse mouseEvent
            && IsInstanceValid(_mainLayout))
            UpdateChatRowOverlayHitFilter(mouseEvent.GlobalPosition);
        // Does not consume the event, so the click still reaches its own target after the panel
        // hides.
        TryHideSmilePanelOnOutsideClick(@event);
        // Echo presses are ignored so holding Escape closes one window, and Escape is left to text
        // fields while one has focus.
        if (@event is InputEventKey backKey && backKey.Pressed && !backKey.Echo
            && backKey.Keycode == Key.Escape && !IsAnyTextInputFocused() && TryCloseForegroundWindow())
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        // Any non-key event, a missing window or an unhandled hotkey returns without marking the
        // input handled.
        if (@event is not InputEventKey hotkeyEvent
            || GetWindow() is not { } hotkeyWindow
            || !TryHandleHotkey(hotkeyEvent, hotkeyWindow))
        {
            return;
        }
        GetViewport().SetInputAsHandled();
    }

    private static bool IsTextInputFocused(Window window)
    {
        if (window == null || !IsInstanceValid(window))
            return false;
        // True only when the focus owner is a LineEdit or TextEdit.
        return window.GuiGetFocusOwner() is LineEdit or TextEdit;
    }

    private void OnHotkeyWindowAdded(Node node)
    {
        if (node is not Window window)
            return;
        SceneTree? tree = GetTree();
        // The root window is skipped because its keys already arrive through this control's
        // _Input.
        if (tree == null || window == tree.Root)
            return;
        // The forwarder is added deferred rather than during the NodeAdded callback itself.
        Callable.From(() => AttachHotkeyForwarder(window)).CallDeferred();
    }

    private void WatchHotkeyWindows(Node node)
    {
        // Recursive walk from the root catches windows that existed before NodeAdded was
        // subscribed.
        if (node is Window window)
            AttachHotkeyForwarder(window);
        for (int i = 0, count = node.GetChildCount(); i < count; i++)
            WatchHotkeyWindows(node.GetChild(i));
    }

    private void AttachHotkeyForwarder(Window window)
    {
        SceneTree? tree = GetTree();
        if (tree == null || window == tree.Root || !IsInstanceValid(window))
            return;
        // The name check makes attaching repeatable, since both the tree walk and NodeAdded can
        // reach the same window.
        if (window.GetNodeOrNull("GameHotkeyForwarder") != null)
            return;
        window.AddChild(new GameHotkeyForwarder { Name = "GameHotkeyForwarder" });
    }

    public bool TryHandleHotkey(InputEventKey keyEvent, Window source)
    {
        // _hotkeyWindow holds the source window only for this call; finally clears it even if a
        // handler throws.
        _hotkeyWindow = source;
        try
        {
            // The focus check runs against the window that sent the key, so a text field focused
            // in a popup is detected there.
            return _hotkeys.TryHandle(keyEvent, () => IsTextInputFocused(source));
        }
        finally
        {
            _hotkeyWindow = null;
        }
    }

    public override void _Notification(int what)
    {
        // Any resize of this control queues a main layout refresh.
        if (what == NotificationResized)
            QueueRefreshMainScreenLayout();
    }

    public override void _EnterTree()
    {
        Instance = this;
        // Registers TryHandleHotkey as the router's handler, which later-entered screens
        // overwrite.
        GameHotkeyRouter.Handler = TryHandleHotkey;
        SceneTree? tree = GetTree();
        if (tree == null)
            return;
        tree.NodeAdded += OnHotkeyWindowAdded;
        WatchHotkeyWindows(tree.Root);
    }

    /// <summary>Incremental render when <see cref="ChatLog"/> grew by a tail append.</summary>
    private bool TryAppendChatIncrementally(ChatLog chat, IReadOnlyList<ChatLine> lines, string playerName)
    {
        // A highlighted selected line needs a full rebuild to redraw its highlight.
        if (_chatSelectedGlobalLineIndex >= 0)
            return false;
        // A channel switch changes which lines pass the filter, so already rendered text can't be
        // reused.
        if (_chatRenderedChannel != _activeChatChannel)
            return false;
        int newCount = lines.Count;
        // No growth, or a shorter list, can't be a tail append.
        if (newCount <= _chatRenderedLineCount)
            return false;
        int delta = newCount - _chatRenderedLineCount;
        // If the revision moved by anything other than the number of new lines, some change
        // besides appending happened and the caller must rebuild.
        if (chat.Revision != _chatRenderedRevision + delta)
            return false;

        int batch = System.Math.Min(delta, MaxChatLinesPerFlush);
        int renderTo = _chatRenderedLineCount + batch;
        AppendChatLines(lines, playerName, _chatRenderedLineCount, renderTo);
        // Stores the partial revision, not chat.Revision, so the remaining lines still pass the
        // revision check next time.
        MarkChatRenderSynced(chat, renderTo, _chatRenderedRevision + batch);
        return true;
    }

    /// <summary>
    /// For full rebuilds, where every line is rendered and the current revision applies.
    /// </summary>
    private void MarkChatRenderSynced(ChatLog chat, int lineCount) =>
        MarkChatRenderSynced(chat, lineCount, chat.Revision);

    private void MarkChatRenderSynced(ChatLog chat, int lineCount, int revision)
    {
        _chatRenderedRevision = revision;
        _chatRenderedLineCount = lineCount;
        _chatRenderedChannel = _activeChatChannel;
    }

    private void RebuildChatView(IReadOnlyList<ChatLine> lines, string playerName)
    {
        // Clears and redraws all lines; the caller still has to mark the render as synced.
        _chatView.Clear();
        AppendChatLines(lines, playerName, 0, lines.Count);
    }

    private void AppendChatLines(IReadOnlyList<ChatLine> lines, string playerName,
        int fromGlobalIndex, int toExclusive)
    {
        // Indices stay global ChatLog positions even when lines are filtered out, so selection and
        // link indices match the log.
        for (int i = fromGlobalIndex; i < toExclusive; i++)
        {
            ChatLine line = lines[i];
            if (!ChatChannelFilter.Matches(line.Kind, _activeChatChannel))
                continue;
            // Lines with neither text nor a source nick produce nothing.
            if (string.IsNullOrEmpty(line.Text) && string.IsNullOrEmpty(line.SourceNick))
                continue;
            // Item tags in the message body are prefetched before the line is formatted.
            ChatItemTagCache.PrefetchFromText(ChatRichTextFormatter.GetMessageBodyText(line), GameSession.Instance.World.Items);
            bool isSelectedLine = i == _chatSelectedGlobalLineIndex;
            ChatRichTextFormatter.AppendFormattedLine(_chatView, line, playerName, i, isSelectedLine, showPmDirectionPrefix: true, GameSession.Instance.World.Clans);
            _chatView.AppendText("\n");
        }
    }

    private void HandleChatSubmitted(string text) => Say(text);

    private void OnChatTabShortcut(int tabIndex)
    {
        // Out-of-range tab indices from the shortcut are ignored.
        if (!IsInstanceValid(_chatTabs) || tabIndex < 0 || tabIndex >= ChatTabKeys.Length)
            return;
        _chatTabs.ActivateTab(tabIndex);
    }

    private void OnChatSendShortcut(ChatSendRoute route)
    {
        // A shortcut sends through its explicit route instead of the compose channel.
        Say(_chatInput.Text, route);
    }

    private void HandleSendChatPressed() => Say(_chatInput.Text);

    private void ConfigureSmilePanel()
    {
        _smilePanel = new ChatSmilePanel();
        // Added under the main layout so PositionSmilePanel can place it in layout coordinates.
        _mainLayout.AddChild(_smilePanel);
        _smilePanel.SmilePicked += OnSmilePicked;
    }

    private void HandleSmileButtonPressed()
    {
        if (IsSmilePanelVisible())
        {
            HideSmilePanel();
            return;
        }
        // Scale is refreshed before showing; the panel is positioned now and once more deferred,
        // after layout has updated.
        _smilePanel.RefreshScale();
        _smilePanel.ShowPanel();
        _smileChatButton.Checked = true;
        PositionSmilePanel();
        CallDeferred(MethodName.PositionSmilePanel);
    }

    private void OnSmilePicked(string code)
    {
        // The picked code goes in at the caret, and focus returns to the input so typing can
        // continue.
        _chatInput.InsertTextAtCaret(code);
        _chatInput.GrabFocus();
        HideSmilePanel();
    }

    private void PositionSmilePanel()
    {
        // Nothing to place when hidden or while the layout has no real size.
        if (!IsInstanceValid(_smilePanel) || !_smilePanel.Visible || !IsInstanceValid(_mainLayout))
            return;
        Vector2 layoutSize = _mainLayout.Size;
        if (layoutSize.X < 1f || layoutSize.Y < 1f)
            return;
        float chatRowTop;
        // The chat row's top in layout-local coordinates; without the row it is estimated from the
        // measured row height, a 2 pixel margin and the virtual keyboard inset.
        if (IsInstanceValid(_chatRow))
        {
            Rect2 chatRowGlobal = _chatRow.GetGlobalRect();
            Vector2 layoutGlobalPos = _mainLayout.GetGlobalRect().Position;
            chatRowTop = chatRowGlobal.Position.Y - layoutGlobalPos.Y;
        }
        else
        {
            float rowHeight = MeasureChatRowHeight();
            float bottomReserve = 2f + _virtualKeyboardBottomInset;
            chatRowTop = layoutSize.Y - bottomReserve - rowHeight;
        }
        Rect2 smileSlot = _mainLayout.GetBlockRect(MainScreenBlock.Bottom);
        float x = smileSlot.Position.X;
        float panelWidth = Mathf.Max(1f, smileSlot.Size.X);
        float panelTop;
        float panelHeight;
        // Portrait fills from the bottom slot's top down to the chat row; if the slot starts at or
        // below the row, e.g. row top 900 and slot top 950, the top becomes 650 with height 250,
        // clamped at 0.
        if (_mainLayout.CurrentMode == MainScreenLayoutMode.Portrait)
        {
            panelTop = smileSlot.Position.Y;
            if (panelTop >= chatRowTop)
                panelTop = Mathf.Max(0f, chatRowTop - 250f);
            panelHeight = Mathf.Max(1f, chatRowTop - panelTop);
            _smilePanel.ClipContents = false;
        }
        else
        {
            // Landscape caps the height at 250 and ends it at the chat row; e.g. slot top 700 and
            // row top 800 give height 100 starting at 700, clipped to that rect.
            float slotHeight = Mathf.Max(1f, chatRowTop - smileSlot.Position.Y);
            panelHeight = Mathf.Min(250f, slotHeight);
            panelTop = chatRowTop - panelHeight;
            _smilePanel.ClipContents = true;
        }
        // Z index 20 draws the panel above siblings with lower z.
        _smilePanel.ZIndex = 20;
        _smilePanel.SetPanelRect(new Vector2(x, panelTop), new Vector2(panelWidth, panelHeight));
    }

    private void RefreshSmilePanelLayout()
    {
        if (!IsInstanceValid(_smilePanel))
            return;
        _smilePanel.RefreshScale();
        if (!_smilePanel.Visible)
            return;
        PositionSmilePanel();
        CallDeferred(MethodName.PositionSmilePanel);
    }

    private bool IsSmilePanelVisible() =>
        IsInstanceValid(_smilePanel) && _smilePanel.Visible;

    private void HideSmilePanel()
    {
        // Drops the result so it can serve as a handler with no return value, such as TextEdited.
        TryHideSmilePanel();
    }

    private bool TryHideSmilePanel()
    {
        if (!IsSmilePanelVisible())
            return false;
        _smilePanel.HidePanel();
        if (IsInstanceValid(_smileChatButton))
            _smileChatButton.Checked = false;
        return true;
    }

    private void TryHideSmilePanelOnOutsideClick(InputEvent @event)
    {
        if (!IsSmilePanelVisible())
            return;
        // Only left-button presses close the panel.
        if (@event is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left)
            return;
        Vector2 gp = mb.GlobalPosition;
        if (_smilePanel.GetGlobalRect().HasPoint(gp))
            return;
        // Clicks on the smile button are left to its own toggle, which would otherwise reopen the
        // panel right after hiding it.
        if (IsInstanceValid(_smileChatButton) && _smileChatButton.GetGlobalRect().HasPoint(gp))
            return;
        HideSmilePanel();
    }

    private void Say(string text, ChatSendRoute? route = null)
    {
        // Whitespace-only input is ignored and left in the field.
        string message = text.Trim();
        if (string.IsNullOrEmpty(message))
            return;
        // With no explicit route and no slash command, a private-channel message needs a
        // recipient; without one it returns silently and keeps the text.
        if (!route.HasValue
            && !ChatCommands.IsSlashCommand(message)
            && GameSession.Instance.World.Compose.Channel == ChatComposeChannel.Private)
        {
            // A copy is passed because the recipient parser takes the string by ref.
            string recipientCheck = message;
            if (!ChatNickParser.TryExtractRecipient(ref recipientCheck, out _))
                return;
        }
        string? routeError;
        bool sent = route.HasValue
            ? GameSession.Instance.SendChat(route.Value, message, out routeError)
            : GameSession.Instance.SendCompose(message, out routeError);
        if (sent)
        {
            HideSmilePanel();
            // After a send, a leading recipient prefix is kept in the input so the next message
            // goes to the same recipient; otherwise the input is cleared.
            if (ChatNickParser.TryGetLeadingRecipientPrefix(message, out string? pmPrefix))
                _chatInput.Text = pmPrefix;
            else
                _chatInput.Clear();
            _chatInput.FocusForTyping();
        }
        else if (!string.IsNullOrEmpty(routeError))
            AppendDebugLine(routeError);
    }

    private void UnbindPlayerListSortPrefs()
    {
        // Preferences are saved before the bound check, so they are saved even when no handler was
        // attached.
        PersistPlayerListSortPrefs();
        if (!_playerListSortPrefsBound)
            return;
        // Unsubscribing is skipped when the session or world is gone; the flag is reset either
        // way.
        if (GameSession.Instance?.World != null)
            GameSession.Instance.World.PlayerChanged -= OnPlayerListSortPlayerChanged;
        _playerListSortPrefsBound = false;
    }
}
