/*
 * Part of the game screen control that ties the scene to the shared GameSession and its
 * WorldState. SubscribeToWorld attaches handlers to world, image-service and tag-cache events, and
 * UnsubscribeFromSession and _ExitTree detach them, so each += here needs a matching -= kept in
 * step. _ExitTree tears down in order: hotkey router and tree hooks, UI signal handlers, open
 * menus and panels, session subscriptions, and finally the session connection. The ground panel
 * keeps a local _groundPanelOpen flag that is copied into LocationGround and decides whether the
 * location enter button is blocked. _UnhandledInput tries hint dismissal, ground panel closing and
 * action menu dismissal in turn and consumes the event at the first that succeeds.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Protocol;
using BeldeVex.UI;
using BeldeVex.UI.Hotkeys;
using Godot;

namespace BeldeVex.Scenes;

public partial class GameScreen : Control
{
    public override void _ExitTree()
    {
        // A new delegate over the same instance method compares equal by target and method, so the
        // router handler is cleared only while this screen still owns it; a handler set by another
        // screen stays.
        if (GameHotkeyRouter.Handler == new Func<InputEventKey, Window, bool>(TryHandleHotkey))
        {
            GameHotkeyRouter.Handler = null;
        }

        // The pattern match skips the unhook when no tree is returned.
        if (GetTree() is { } tree)
        {
            tree.NodeAdded -= OnHotkeyWindowAdded;
        }

        // The static Instance is cleared only if it still points at this screen, so a screen that
        // has already replaced it keeps its slot.
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }

        // The flag records whether SizeChanged was hooked, so -= runs only for a real
        // subscription; it is reset even when no viewport is returned.
        if (_viewportSizeChangedHooked)
        {
            if (GetViewport() is { } vp)
            {
                vp.SizeChanged -= OnViewportSizeChanged;
            }
            _viewportSizeChangedHooked = false;
        }

        if (_slidePanels != null)
        {
            _slidePanels.OpenStateChanged -= OnSlidePanelOpenStateChanged;
        }

        // BottomBlock gets its own validity check because a valid layout does not make its child
        // node valid.
        if (GodotObject.IsInstanceValid(_mainLayout))
        {
            _mainLayout.Resized -= OnMainLayoutResized;
            if (GodotObject.IsInstanceValid(_mainLayout.BottomBlock))
            {
                _mainLayout.BottomBlock.Resized -= OnBottomBlockResized;
            }
        }

        if (GodotObject.IsInstanceValid(_chatView))
        {
            _chatView.MetaClicked -= OnChatMetaClicked;
            _chatView.MetaHoverStarted -= OnChatMetaHoverStarted;
            _chatView.MetaHoverEnded -= OnChatMetaHoverEnded;
            _chatView.GuiInput -= OnChatViewGuiInput;
        }

        if (GodotObject.IsInstanceValid(_locationInfoPanel))
        {
            _locationInfoPanel.LocationIdClicked -= OnLocationInfoLocationIdClicked;
        }

        if (GodotObject.IsInstanceValid(_locationEnterButton))
        {
            _locationEnterButton.Pressed -= OnLocationEnterPressed;
        }

        if (GodotObject.IsInstanceValid(_chatInput))
        {
            // Focus signals live on Control, so Input is cast; the cast throws if Input is not a
            // Control.
            var chatInput = (Control)_chatInput.Input;
            chatInput.FocusEntered -= OnChatInputFocusEntered;
            chatInput.FocusExited -= OnChatInputFocusExited;
            _chatInput.TextEdited -= HideSmilePanel;
        }

        if (GodotObject.IsInstanceValid(_smileChatButton))
        {
            _smileChatButton.Pressed -= HandleSmileButtonPressed;
        }

        if (GodotObject.IsInstanceValid(_smilePanel))
        {
            _smilePanel.SmilePicked -= OnSmilePicked;
        }

        // Clearing the keyboard-tracking flag and disabling processing stops per-frame work once
        // the node leaves the tree.
        _trackVirtualKeyboardForChat = false;
        SetProcess(false);

        if (GodotObject.IsInstanceValid(_locationImageSwipe))
        {
            _locationImageSwipe.SwipeMove -= OnLocationSwipeMove;
            _locationImageSwipe.BackgroundTapped -= OnLocationBackgroundTapped;
        }

        if (GodotObject.IsInstanceValid(_entityStripPanel))
        {
            _entityStripPanel.SelectionChanged -= OnNearbyEntitySelected;
            _entityStripPanel.EntityTapped -= OnNearbyEntityTapped;
            _entityStripPanel.EntityContextMenuRequested -= OnNearbyEntityContextMenu;
            _entityStripPanel.EntityDoubleTapped -= OnNearbyEntityDoubleTapped;
            _entityStripPanel.ViewChanged -= OnEntityStripViewChanged;
        }

        if (_playerListView != null && GodotObject.IsInstanceValid(_playerListView))
        {
            _playerListView.RowActivated -= OnPlayerListRowActivated;
            _playerListView.NickPressed -= OnPlayerListNickPressed;
        }

        // Slide panels, radial menus and the other feature bindings are closed or unbound before
        // the world subscriptions are dropped.
        _slidePanels?.Hide(immediate: true, notifyStateChanged: true);
        CloseInventoryItemRadialMenu();
        CloseEntityRadialMenu();
        CloseChatRadialMenu();
        UnsubscribeFromImageService();
        UnbindGroundUi();
        UnbindReconnectUi();
        UnsubscribeFromSession();
        if (GameLocale.Instance != null)
        {
            GameLocale.Instance.LocaleChanged -= RefreshLocalizedUi;
        }

        // Leaving the game screen disconnects the session; this runs last, after every world
        // handler above has been removed.
        GameSession.Instance.Disconnect();
    }

    private void RefreshLocalizedUi()
    {
        // This method is a LocaleChanged handler, so the check turns a late event on a freed
        // screen into a no-op.
        if (!GodotObject.IsInstanceValid(this))
            return;

        if (GodotObject.IsInstanceValid(_debugTitle))
            _debugTitle.Text = GameLocale.Tr("DEBUG_LOG_TITLE");
        if (GodotObject.IsInstanceValid(_debugToggle))
            _debugToggle.TooltipText = GameLocale.Tr("DEBUG_LOG_TOGGLE");
        if (GodotObject.IsInstanceValid(_chatInput))
            RefreshChatInputPlaceholder();
        if (GodotObject.IsInstanceValid(_sendChatButton))
            _sendChatButton.TooltipText = GameLocale.Tr("CHAT_SEND");
        if (GodotObject.IsInstanceValid(_smileChatButton))
            _smileChatButton.TooltipText = GameLocale.Tr("CHAT_SMILES_TOGGLE");
        if (GodotObject.IsInstanceValid(_smilePanel))
            _smilePanel.RefreshLocalizedCaptions();
        RefreshWorldMapLocalizedUi();
        RefreshGroundLocalizedUi();
        RefreshBottomActionButtonLabels();
        RefreshActionLaunchMenuLocalizedUi();

        // Chat tabs are built on the first call and only retitled on later ones.
        if (_chatTabsConfigured)
            RefreshChatTabTitles();
        else
            ConfigureChatTabs();

        RefreshPlayerListToggleButton();
        RefreshChatExpandToggleButton();
        RefreshPlayerListSortButton();
        RefreshPlayerListSearchBar();
        RebuildPlayerListSortPopup();
        // OnChangeLocation is rerun so location-dependent UI is rebuilt with the new strings.
        OnChangeLocation();
        _reconnectOverlay?.RefreshLocalizedUi();
    }

    private void ConfigureGameHotkeys()
    {
        // Clearing first means a repeated call starts from the default bindings instead of adding
        // to the previous set.
        _hotkeys.Clear();
        _hotkeys.LoadDefaultBindings();

        // Each movement hotkey calls MoveTo with a fixed direction; the lambdas capture this
        // screen.
        _hotkeys.RegisterHandler(GameHotkeyId.MoveUp, () => MoveTo(MoveDirection.Up));
        _hotkeys.RegisterHandler(GameHotkeyId.MoveDown, () => MoveTo(MoveDirection.Down));
        _hotkeys.RegisterHandler(GameHotkeyId.MoveForward, () => MoveTo(MoveDirection.Forward));
        _hotkeys.RegisterHandler(GameHotkeyId.MoveBack, () => MoveTo(MoveDirection.Back));
        _hotkeys.RegisterHandler(GameHotkeyId.MoveLeft, () => MoveTo(MoveDirection.Left));
        _hotkeys.RegisterHandler(GameHotkeyId.MoveRight, () => MoveTo(MoveDirection.Right));
        _hotkeys.RegisterHandler(GameHotkeyId.NextTarget, OnNextTargetHotkey);
        RegisterEnterBuildingHotkey();
        RegisterQuickAccessHotkeys();
        RegisterAttackHotkey();
        RegisterScreenHotkeys();
    }

    private void OnNextTargetHotkey()
    {
        if (GodotObject.IsInstanceValid(_entityStripPanel))
            _entityStripPanel.SelectNextTarget();
    }

    private void SubscribeToWorld()
    {
        var session = GameSession.Instance;
        WorldState world = session.World;
        // The cache is seeded from the current player so the first PlayerChanged rebuilds entities
        // only if group status really differs from now.
        _cachedGroupLeaderId = world.Player.GroupLeaderId;
        _cachedIsGroupLeader = world.Player.IsGroupLeader;
        world.LocationChanged += OnChangeLocation;
        world.EntitiesChanged += RefreshEntities;
        world.PlayerChanged += OnPlayerChanged;
        world.AvatarMarksChanged += RefreshAvatarMarks;
        // RefreshAvatarMarks serves three sources: avatar marks, the player's own affects and
        // entity affects.
        world.ActiveAffects.Changed += RefreshAvatarMarks;
        world.EntityAffects.Changed += RefreshAvatarMarks;
        // One combat change drives both card highlights and portrait combat chrome; selection
        // changes also refresh highlights.
        world.CombatStateChanged += RefreshEntityCardHighlights;
        world.CombatStateChanged += RefreshPortraitCombatChrome;
        world.SelectedEntityChanged += RefreshEntityCardHighlights;
        world.MovementStateChanged += RefreshMovementControls;
        world.ChatChanged += OnChatChanged;
        world.Clans.Changed += OnChatComposeContextChanged;
        world.Clans.ClanImageChanged += OnClanImageChangedForChat;
        world.Compose.Changed += OnChatComposeChanged;
        world.Items.InfoChanged += OnChatItemInfoChanged;
        world.Items.ImageChanged += OnChatItemImageChanged;
        // ImageService and the two tag caches are not part of WorldState, so
        // UnsubscribeFromSession has to remove these handlers separately; an event keeps a
        // reference to the screen until its handler is removed.
        ImageService.Instance.TextureAvailable += OnChatItemTextureAvailable;
        ChatClanTagCache.TagReady += OnChatClanTagReady;
        ChatItemTagCache.TagReady += OnChatItemTagReady;
        world.OnlinePlayers.Changed += OnOnlinePlayersChanged;
        world.Relations.Changed += OnPlayerRelationsChanged;
        SyncChatLineCursor();
        world.TickReceived += HandleTickReceived;
        // The same ShouldShowDebugLogButton test guards the unsubscribe, so both must give the
        // same answer for the handler to be removed.
        if (UiMetrics.ShouldShowDebugLogButton())
        {
            session.DebugLogged += AppendDebugLine;
        }
    }

    private void UnsubscribeFromSession()
    {
        // Feature-specific bindings are released first, then every handler attached in
        // SubscribeToWorld is removed one by one.
        UnbindBornCityUi();
        UnbindQuestDialogs();
        UnbindShopUi();
        UnbindInnUi();
        UnbindBulletinUi();
        UnbindGuildTreeUi();
        UnbindBankUi();
        UnbindBottomActionButtons();
        UnbindPlayerListSortPrefs();
        var session = GameSession.Instance;
        WorldState world = session.World;
        world.LocationChanged -= OnChangeLocation;
        world.EntitiesChanged -= RefreshEntities;
        world.PlayerChanged -= OnPlayerChanged;
        world.AvatarMarksChanged -= RefreshAvatarMarks;
        world.ActiveAffects.Changed -= RefreshAvatarMarks;
        world.EntityAffects.Changed -= RefreshAvatarMarks;
        world.CombatStateChanged -= RefreshEntityCardHighlights;
        world.CombatStateChanged -= RefreshPortraitCombatChrome;
        world.SelectedEntityChanged -= RefreshEntityCardHighlights;
        world.MovementStateChanged -= RefreshMovementControls;
        world.ChatChanged -= OnChatChanged;
        world.Clans.Changed -= OnChatComposeContextChanged;
        world.Clans.ClanImageChanged -= OnClanImageChangedForChat;
        world.Compose.Changed -= OnChatComposeChanged;
        world.Items.InfoChanged -= OnChatItemInfoChanged;
        world.Items.ImageChanged -= OnChatItemImageChanged;
        // TryGetInstance lets teardown run when no image service is available, whereas
        // SubscribeToWorld reads Instance directly.
        if (ImageService.TryGetInstance(out var imageService))
            imageService.TextureAvailable -= OnChatItemTextureAvailable;
        ChatClanTagCache.TagReady -= OnChatClanTagReady;
        ChatItemTagCache.TagReady -= OnChatItemTagReady;
        world.OnlinePlayers.Changed -= OnOnlinePlayersChanged;
        world.Relations.Changed -= OnPlayerRelationsChanged;
        world.TickReceived -= HandleTickReceived;
        if (UiMetrics.ShouldShowDebugLogButton())
        {
            session.DebugLogged -= AppendDebugLine;
        }
    }

    /// <summary>
    /// Replaces the background with a tiled stone texture and lays a full-rect vignette over it.
    /// </summary>
    private void ApplyV6Backdrop()
    {
        var bg = GetNode<TextureRect>("Background");
        bg.Texture = V6Ui.StoneTile;
        bg.StretchMode = TextureRect.StretchModeEnum.Tile;
        bg.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        bg.TextureRepeat = TextureRepeatEnum.Enabled;
        // MouseFilter Ignore lets clicks pass through the vignette to controls beneath it.
        TextureRect vignette = new()
        {
            Name = "Vignette",
            Texture = V6Ui.Vignette,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        vignette.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(vignette);
        // Godot draws later children on top, so placing the vignette right after Background draws
        // it over the backdrop but under every later sibling.
        MoveChild(vignette, bg.GetIndex() + 1);
    }

    private void RefreshAll()
    {
        // Rebuilds location, entity strip, chat and online list from the current world state in
        // one pass.
        OnChangeLocation();
        RefreshEntities();
        SyncChatLineCursor();
        RefreshChat();
        OnOnlinePlayersChanged();
    }

    private void OnPlayerChanged()
    {
        // Compose context is refreshed on every player change; the entity strip is rebuilt only
        // when GroupLeaderId or IsGroupLeader differs from the cached pair, which is then updated.
        OnChatComposeContextChanged();
        TPlayerInfo info = GameSession.Instance.World.Player;
        if (info.GroupLeaderId == _cachedGroupLeaderId &&
            info.IsGroupLeader == _cachedIsGroupLeader)
        {
            RefreshLocationInfoEnter();
            return;
        }

        _cachedGroupLeaderId = info.GroupLeaderId;
        _cachedIsGroupLeader = info.IsGroupLeader;
        RefreshEntities();
        RefreshLocationInfoEnter();
    }

    private void ConfigureDebugLogUi()
    {
        // With the debug button allowed nothing is touched; otherwise the toggle and panel are
        // both hidden.
        if (UiMetrics.ShouldShowDebugLogButton())
            return;

        if (GodotObject.IsInstanceValid(_debugToggle))
            _debugToggle.Visible = false;
        if (GodotObject.IsInstanceValid(_debugPanel))
            _debugPanel.Visible = false;
    }

    private void OnDebugToggleToggled(bool pressed)
    {
        // A toggle while debug logging is disabled still forces the panel hidden.
        if (!UiMetrics.ShouldShowDebugLogButton() || !GodotObject.IsInstanceValid(_debugPanel))
        {
            if (GodotObject.IsInstanceValid(_debugPanel))
                _debugPanel.Visible = false;
            return;
        }

        // Killing the running tween first keeps a fade-in and fade-out from fighting over the
        // panel.
        UiAnimations.KillTween(ref _debugPanelTween);
        if (pressed)
        {
            // Visible must be true before the fade-in starts; on fade-out it is cleared only in
            // the completion callback, after checking the panel still exists.
            _debugPanel.Visible = true;
            _debugPanelTween = UiAnimations.PlayFadeSlideIn(
                _debugPanel,
                new Vector2(0, -16),
                0.24f);
        }
        else
        {
            _debugPanelTween = UiAnimations.PlayFadeSlideOut(
                _debugPanel,
                new Vector2(0, -12),
                () =>
                {
                    if (GodotObject.IsInstanceValid(_debugPanel))
                        _debugPanel.Visible = false;
                },
                0.18f);
        }
    }

    private void AppendDebugLine(string line)
    {
        if (!UiMetrics.ShouldShowDebugLogButton() || !GodotObject.IsInstanceValid(_debugLogView))
            return;

        // Oldest lines are dropped first, so once the list holds MaxDebugLineCount lines each
        // append removes exactly one; the view is then rebuilt from the whole list.
        _debugLines.Add(line);
        while (_debugLines.Count > MaxDebugLineCount)
            _debugLines.RemoveAt(0);

        _debugLogView.Clear();
        foreach (var debugLine in _debugLines)
            _debugLogView.AppendText(debugLine + "\n");
    }

    private void RefreshEntities()
    {
        if (GodotObject.IsInstanceValid(_entityStripPanel))
            _entityStripPanel.RefreshStrip();
    }

    private void RefreshAvatarMarks()
    {
        if (GodotObject.IsInstanceValid(_entityStripPanel))
            _entityStripPanel.RefreshAvatarMarks();
    }

    private void RefreshEntityCardHighlights()
    {
        if (GodotObject.IsInstanceValid(_entityStripPanel))
            _entityStripPanel.RefreshCardHighlights();
    }

    private void OnNearbyEntitySelected(EntityBrief entity)
    {
        // The selection is stored in the world state rather than on this screen.
        GameSession.Instance.World.SetSelectedEntity(entity);
    }

    private void RequestExitGame()
    {
        // Open menus are closed before the confirm dialog appears; the Cancel choice has no
        // action.
        CloseActionLaunchMenu();
        CloseEntityRadialMenu();
        CloseChatRadialMenu();
        CloseInventoryItemRadialMenu();
        FramedConfirmDialog.ShowChoices(
            this,
            GameLocale.Tr("INV_MENU_CONFIRM_TITLE"),
            GameLocale.Tr("ACTION_EXIT_GAME_CONFIRM"),
            new[]
            {
                new FramedConfirmDialog.Choice(
                    GameLocale.Tr("ACTION_EXIT_CLOSE_GAME"),
                    StandardButtonVariant.Red,
                    ConfirmCloseGame),
                new FramedConfirmDialog.Choice(
                    GameLocale.Tr("ACTION_EXIT_CHANGE_CHARACTER"),
                    StandardButtonVariant.Gray,
                    ConfirmChangeCharacter),
                new FramedConfirmDialog.Choice(GameLocale.Tr("UI_CANCEL"), StandardButtonVariant.Green, null),
            });
    }

    private void ConfirmCloseGame()
    {
        // Quit follows Disconnect, so the session is closed before the tree shuts down.
        GameSession.Instance?.Disconnect();
        GetTree().Quit();
    }

    private void ConfirmChangeCharacter()
    {
        GameSession.Instance?.ReturnToLogin();
    }

    private void BindGroundUi()
    {
        // The % prefix looks the nodes up by scene-unique name.
        _groundOpenButton = GetNode<LocationGroundOpenButton>("%GroundOpenButton");
        _groundPanel = GetNode<LocationGroundPanel>("%GroundPanel");
        // Reparenting happens before the handlers are hooked and the panel is hidden.
        EnsureGroundUiParent();
        _groundOpenButton.Pressed += OnGroundOpenPressed;
        // The button starts hidden; the RefreshGroundUi call at the end shows it when the ground
        // has entries.
        _groundOpenButton.Visible = false;
        _groundPanel.Hide();

        var world = GameSession.Instance.World;
        world.GroundChanged += RefreshGroundUi;
        world.ItemInfoChanged += OnGroundItemInfoChanged;
        world.ItemImageChanged += OnGroundItemImageChanged;
        RefreshGroundLocalizedUi();
        RefreshGroundUi();
    }

    private void UnbindGroundUi()
    {
        // The button handler is detached even when the session is gone; the world handlers need a
        // valid session.
        if (!GodotObject.IsInstanceValid(this))
            return;
        if (GodotObject.IsInstanceValid(_groundOpenButton))
            _groundOpenButton.Pressed -= OnGroundOpenPressed;
        if (!GodotObject.IsInstanceValid(GameSession.Instance))
            return;
        var world = GameSession.Instance.World;
        world.GroundChanged -= RefreshGroundUi;
        world.ItemInfoChanged -= OnGroundItemInfoChanged;
        world.ItemImageChanged -= OnGroundItemImageChanged;
    }

    private void RefreshGroundLocalizedUi()
    {
        if (GodotObject.IsInstanceValid(_groundOpenButton))
            _groundOpenButton.TooltipText = GameLocale.Tr("GROUND_OPEN_HINT");
        if (GodotObject.IsInstanceValid(_groundPanel))
            _groundPanel.RefreshLocalizedChrome();
    }

    private void EnsureGroundUiParent()
    {
        if (!GodotObject.IsInstanceValid(_locationImagePanel) ||
            !GodotObject.IsInstanceValid(_mainLayout))
            return;

        // In portrait the button may sit in the combat dock host and is then left there; otherwise
        // it is moved onto the location image panel with relative z-index 5.
        var portraitButtonInCombatDock =
            _mainLayout.CurrentMode == MainScreenLayoutMode.Portrait &&
            GodotObject.IsInstanceValid(_mainLayout.CombatDockHost) &&
            _groundOpenButton.GetParent() == _mainLayout.CombatDockHost;

        if (!portraitButtonInCombatDock && _groundOpenButton.GetParent() != _locationImagePanel)
        {
            _groundOpenButton.Reparent(_locationImagePanel);
            _groundOpenButton.ZAsRelative = true;
            _groundOpenButton.ZIndex = 5;
        }

        // The panel always ends up under the main layout with absolute z-index 48, so it draws
        // above siblings with a lower absolute z; passing false does not keep its global
        // transform.
        if (_groundPanel.GetParent() != _mainLayout)
            _groundPanel.Reparent(_mainLayout, false);
        _groundPanel.ZAsRelative = false;
        _groundPanel.ZIndex = 48;
    }

    private void SyncGroundPanelOpenToWorld()
    {
        GameSession.Instance.World.LocationGround.SetPanelOpen(_groundPanelOpen);
    }

    private static bool IsPointerPress(InputEvent @event)
    {
        // && binds tighter than ||, so this is a left mouse press or a touch press; releases and
        // other buttons give false.
        return @event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left ||
               @event is InputEventScreenTouch touch && touch.Pressed;
    }

    public bool DismissGroundHintIfVisible()
    {
        if (!GodotObject.IsInstanceValid(_groundPanel))
            return false;
        // The dismissal result tells the caller whether to consume the event.
        return _groundPanel.TryDismissHint();
    }

    private void RefreshGroundUi()
    {
        if (!GodotObject.IsInstanceValid(_groundOpenButton) ||
            !GodotObject.IsInstanceValid(_groundPanel))
            return;

        // The world flag and enter button are synced before the entries check, using the current
        // open flag.
        SyncGroundPanelOpenToWorld();
        SyncEnterButtonBlockedByGround();
        RefreshQuickAccessEnterOverlay();

        LocationGround ground = GameSession.Instance.World.LocationGround;
        // The button shows only when the ground has entries, with the unread marker following
        // HasUnread.
        _groundOpenButton.Visible = ground.HasEntries;
        _groundOpenButton.SetUnreadVisible(ground.HasUnread);

        // An empty ground forces the panel closed and clears the open flag.
        if (!ground.HasEntries)
        {
            _groundPanelOpen = false;
            _groundPanel.Hide();
            return;
        }

        if (_groundPanelOpen)
        {
            ApplyGroundPanelLayout();
            _groundPanel.Refresh(ground);
            _groundPanel.Show();
        }
        else if (GodotObject.IsInstanceValid(_groundPanel))
        {
            _groundPanel.Hide();
        }
    }

    private void OnGroundOpenPressed()
    {
        CloseEntityRadialMenu();
        CloseChatRadialMenu();
        CloseInventoryItemRadialMenu();
        LocationGround ground = GameSession.Instance.World.LocationGround;
        if (!ground.HasEntries)
            return;

        // Each press toggles the panel; MarkSeen runs only when opening, and the RefreshGroundUi
        // call below then reapplies visibility and unread state, refreshing the open panel a
        // second time.
        _groundPanelOpen = !_groundPanelOpen;
        SyncGroundPanelOpenToWorld();
        if (_groundPanelOpen)
        {
            ApplyGroundPanelLayout();
            _groundPanel.Refresh(ground);
            _groundPanel.Show();
            ground.MarkSeen();
        }
        else
        {
            _groundPanel.Hide();
        }

        RefreshGroundUi();
    }

    private void ApplyGroundPanelLayout()
    {
        if (!GodotObject.IsInstanceValid(_groundPanel) ||
            !GodotObject.IsInstanceValid(_groundOpenButton) ||
            !GodotObject.IsInstanceValid(_mainLayout))
            return;

        EnsureGroundUiParent();
        bool portrait = _mainLayout.CurrentMode == MainScreenLayoutMode.Portrait;
        // The panel is placed above the open button, with the layout mode passed as the portrait
        // flag.
        _groundPanel.LayoutAboveButton(_mainLayout, _locationImagePanel, _groundOpenButton, portrait);
    }

    private void OnGroundItemInfoChanged(uint itemId, int modif)
    {
        RefreshGroundItemVisual(itemId, modif);
    }

    /// <summary>
    /// The image id is ignored; both events share one refresh keyed by item id and modifier.
    /// </summary>
    private void OnGroundItemImageChanged(uint itemId, int modif, uint _)
    {
        RefreshGroundItemVisual(itemId, modif);
    }

    private void RefreshGroundItemVisual(uint itemId, int modif)
    {
        // Updates are dropped while the panel is closed; opening calls Refresh with the whole
        // ground.
        if (!_groundPanelOpen || !GodotObject.IsInstanceValid(_groundPanel))
            return;
        _groundPanel.OnItemVisualChanged(itemId, modif);
    }

    private void CloseGroundPanel()
    {
        // The early return makes repeat calls no-ops, so the world sync and enter button update
        // run once per close.
        if (!_groundPanelOpen)
            return;

        _groundPanelOpen = false;
        SyncGroundPanelOpenToWorld();
        if (GodotObject.IsInstanceValid(_groundPanel))
            _groundPanel.Hide();
        SyncEnterButtonBlockedByGround();
        RefreshQuickAccessEnterOverlay();
    }

    private void SyncEnterButtonBlockedByGround()
    {
        if (!GodotObject.IsInstanceValid(_locationEnterButton))
            return;
        // The enter button is blocked only when the flag is set and the panel is actually visible.
        bool blocked = _groundPanelOpen &&
                       GodotObject.IsInstanceValid(_groundPanel) &&
                       _groundPanel.Visible;
        _locationEnterButton.SetBlockedByOverlay(blocked);
    }

    private bool TryCloseGroundPanelAtPoint(Vector2 canvasGlobal)
    {
        // Returns true only when it actually closed the panel, so the caller knows to consume the
        // event.
        if (!_groundPanelOpen)
            return false;

        if (GodotObject.IsInstanceValid(_groundPanel) &&
            _groundPanel.GetGlobalRect().HasPoint(canvasGlobal))
            return false;

        // A point on the open button is left alone so its own press handler does the toggling.
        if (GodotObject.IsInstanceValid(_groundOpenButton) &&
            _groundOpenButton.GetGlobalRect().HasPoint(canvasGlobal))
            return false;

        CloseGroundPanel();
        return true;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Events without a canvas position are ignored entirely.
        if (!TryGetCanvasGlobal(@event, out var canvasGlobal))
            return;

        // Hint dismissal applies to pointer presses only; each step that succeeds marks the input
        // handled and stops the later ones.
        if (IsPointerPress(@event) && DismissGroundHintIfVisible())
        {
            GetViewport()?.SetInputAsHandled();
            return;
        }

        if (TryCloseGroundPanelAtPoint(canvasGlobal))
        {
            GetViewport()?.SetInputAsHandled();
            return;
        }

        if (TryDismissActionLaunchMenuInput(@event))
        {
            GetViewport()?.SetInputAsHandled();
        }
    }
}
