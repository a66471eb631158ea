/*
 * Runs the game screen's minimap decoration, world-map toggle, directional movement, quest dialogs
 * and the action menus opened from nearby entities, chat lines, player nicks and items. MoveTo
 * records a pending transition, sends the move and sets the world's MoveBlocked flag.
 * HandleTickReceived counts server ticks for that pending move and, after five, clears it,
 * unblocks movement and plays the failed-attempt animation. Menus use three slots:
 * _entityActionMenu, _contextActionMenu and _inventoryItemActionMenu. Each show path closes the
 * other menus before it creates a new one. A chat report is checked when the menu is built, again
 * when the dialog opens, and again at send time.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Domain;
using BeldeVex.Protocol;
using Godot;
using Godot.Collections;

namespace BeldeVex.Scenes;

/// <summary>Определение основного интерфейса игры: лог чата, активный квест, предметы NPC, нижняя полоса ввода.</summary>
public partial class GameScreen : Control
{
    /// <summary>
    /// Gives the minimap frame and the decor overlay their textures. The overlay gets z index 2 so
    /// it draws over canvas items with a lower z index, such as the frame, which keeps the default.
    /// </summary>
    private void ConfigureMinimapDecorLayers()
    {
        ConfigureMinimapFrameTextureRect(_locationMinimapFrame, BeldeVex.UI.LocationMinimapTextures.Frame);
        ConfigureMinimapOverlayTextureRect(_locationMinimapDecorOverlay, BeldeVex.UI.LocationMinimapTextures.Overlay);
        _locationMinimapDecorOverlay.ZIndex = 2;
    }

    /// <summary>
    /// With IgnoreSize the rect can be smaller than its texture, and Scale stretches the texture to
    /// fill the rect. MouseFilter Ignore lets clicks pass through to the controls beneath.
    /// </summary>
    private static void ConfigureMinimapFrameTextureRect(TextureRect layer, Texture2D texture)
    {
        layer.Texture = texture;
        layer.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        layer.StretchMode = TextureRect.StretchModeEnum.Scale;
        layer.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Sets the same four properties as the frame helper, so both decor layers scale and let clicks
    /// through in the same way.
    /// </summary>
    private static void ConfigureMinimapOverlayTextureRect(TextureRect layer, Texture2D texture)
    {
        layer.Texture = texture;
        layer.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        layer.StretchMode = TextureRect.StretchModeEnum.Scale;
        layer.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Turns a Rect2 into edge coordinates: End is Position plus Size. For example, position (10,
    /// 20) with size (100, 50) gives left 10, top 20, right 110, bottom 70.
    /// </summary>
    private static void SetControlRect(Control control, Rect2 rect)
    {
        SetControlRect(control, rect.Position.X, rect.Position.Y, rect.End.X, rect.End.Y);
    }

    /// <summary>
    /// All four anchors go to the parent's top-left and keepOffsets is false, so the four offsets
    /// become absolute edge positions inside the parent. Grow direction Begin makes a control whose
    /// minimum size exceeds the rect grow left and up instead of right and down.
    /// </summary>
    private static void SetControlRect(Control control, float left, float top, float right, float bottom)
    {
        control.SetAnchorsPreset(Control.LayoutPreset.TopLeft, keepOffsets: false);
        control.GrowHorizontal = Control.GrowDirection.Begin;
        control.GrowVertical = Control.GrowDirection.Begin;
        control.OffsetLeft = left;
        control.OffsetTop = top;
        control.OffsetRight = right;
        control.OffsetBottom = bottom;
    }

    /// <summary>
    /// The % path looks the button up by its scene-unique name. Z index 6 draws it above the
    /// minimap overlay, which sits at 2.
    /// </summary>
    private void BindWorldMapUi()
    {
        _mapOpenButton = GetNode<BeldeVex.UI.LocationMapOpenButton>("%MapOpenButton");
        _mapOpenButton.ZIndex = 6;
        _mapOpenButton.Pressed += OnMapOpenPressed;
    }

    /// <summary>
    /// Closes every radial and action menu before it toggles the map panel, so no menu is left
    /// drawn over the world map.
    /// </summary>
    private void OnMapOpenPressed()
    {
        CloseEntityRadialMenu();
        CloseChatRadialMenu(true);
        CloseInventoryItemRadialMenu();
        CloseActionLaunchMenu();
        _slidePanels.Toggle("panel.world_map");
    }

    /// <summary>
    /// IsInstanceValid is false for a null or freed button, so calling this before BindWorldMapUi
    /// or after the button is released only skips the tooltip.
    /// </summary>
    private void RefreshWorldMapLocalizedUi()
    {
        if (GodotObject.IsInstanceValid(_mapOpenButton))
        {
            _mapOpenButton.TooltipText = Autoload.GameLocale.Tr("MAP_OPEN_HINT");
        }
    }

    /// <summary>
    /// Returns true only when the map was open and is now hidden, so a caller can tell whether the
    /// close request was used up here.
    /// </summary>
    private bool TryCloseWorldMap()
    {
        if (!_slidePanels.IsOpen("panel.world_map"))
        {
            return false;
        }

        _slidePanels.Hide("panel.world_map");
        return true;
    }

    /// <summary>
    /// The location hint is hidden before the move so it does not stay on screen for the location
    /// being left.
    /// </summary>
    private void OnLocationSwipeMove(MoveDirection direction)
    {
        _locationMapOverlay.HideLocationHint();
        MoveTo(direction, fromSwipe: true);
    }

    /// <summary>
    /// Shows a hint at the tap point, if the overlay finds one there.
    /// </summary>
    private void OnLocationBackgroundTapped(Vector2 globalPosition)
    {
        _locationMapOverlay.TryShowHintAtGlobal(globalPosition);
    }

    /// <summary>
    /// Checks are made in order: movement must be controllable, the world must not be move-blocked,
    /// and the direction must be visible. A swipe shows the arrow even for a hidden direction and
    /// then plays the blocked dismissal. A button press simply returns.
    /// </summary>
    private void MoveTo(MoveDirection direct, bool fromSwipe = false)
    {
        WorldState world = Autoload.GameSession.Instance.World;
        TPlayerInfo player = world.Player;
        TDSLoc loc = world.Loc;
        if (!MovementControl.CanControlMovement(player))
        {
            return;
        }

        if (world.MoveBlocked)
        {
            return;
        }

        bool visible = MovementControl.IsDirectionVisible(loc, player, direct);

        if (fromSwipe)
        {
            _swipeArrow.Show(direct, visible);
            if (!visible)
            {
                _swipeArrow.PlayDismissBlocked();
                return;
            }
        }
        else if (!visible)
        {
            return;
        }

        // Origin coordinates and the exit target are captured before the request goes out, while
        // world.Loc still describes the location being left.
        _pendingPanOriginX = loc.X;
        _pendingPanOriginY = loc.Y;
        _pendingTransitionDirection = direct;
        _pendingTransitionLocationId = loc.GetExitId(direct);
        // Resetting the counter starts the five-tick timeout that HandleTickReceived enforces for
        // this attempt.
        _pendingMoveTickCount = 0;
        // Asks the image service to fetch the target location's image ahead of the rest, using the
        // exit id cast to uint.
        Autoload.ImageService.Instance.PriorityPrefetchMoveTarget((uint)_pendingTransitionLocationId);

        Autoload.GameSession.Instance.MoveTo(direct);
        // The block is set right after sending, so a second MoveTo returns at the MoveBlocked
        // check. RefreshMovementControls then passes the flag to IsDirectionEnabled, which can
        // disable buttons that stay visible.
        world.SetMoveBlocked(true);
        RefreshMovementControls();
    }

    /// <summary>
    /// Returns at once while the movement overlay is null or freed. When the player cannot control
    /// movement, the pending attempt is dropped, the swipe arrow is dismissed and all six buttons
    /// are hidden and disabled.
    /// </summary>
    private void RefreshMovementControls()
    {
        if (!GodotObject.IsInstanceValid(_moveOverlay))
        {
            return;
        }

        WorldState world = Autoload.GameSession.Instance.World;
        TDSLoc loc = world.Loc;
        TPlayerInfo player = world.Player;
        bool blocked = world.MoveBlocked;

        if (!MovementControl.CanControlMovement(player))
        {
            ClearPendingMoveAttempt();
            _swipeArrow.DismissImmediately();
            SetMoveButtonState(_btnUp, visible: false, enabled: false);
            SetMoveButtonState(_btnDown, visible: false, enabled: false);
            SetMoveButtonState(_btnForward, visible: false, enabled: false);
            SetMoveButtonState(_btnBack, visible: false, enabled: false);
            SetMoveButtonState(_btnLeft, visible: false, enabled: false);
            SetMoveButtonState(_btnRight, visible: false, enabled: false);
            return;
        }

        // Each direction works out visibility and enabled state on its own. A button can be
        // visible but disabled, for instance while MoveBlocked is set.
        SetMoveButtonState(
            _btnUp,
            MovementControl.IsDirectionVisible(loc, player, MoveDirection.Up),
            MovementControl.IsDirectionEnabled(loc, player, MoveDirection.Up, blocked));
        SetMoveButtonState(
            _btnDown,
            MovementControl.IsDirectionVisible(loc, player, MoveDirection.Down),
            MovementControl.IsDirectionEnabled(loc, player, MoveDirection.Down, blocked));
        SetMoveButtonState(
            _btnForward,
            MovementControl.IsDirectionVisible(loc, player, MoveDirection.Forward),
            MovementControl.IsDirectionEnabled(loc, player, MoveDirection.Forward, blocked));
        SetMoveButtonState(
            _btnBack,
            MovementControl.IsDirectionVisible(loc, player, MoveDirection.Back),
            MovementControl.IsDirectionEnabled(loc, player, MoveDirection.Back, blocked));
        SetMoveButtonState(
            _btnLeft,
            MovementControl.IsDirectionVisible(loc, player, MoveDirection.Left),
            MovementControl.IsDirectionEnabled(loc, player, MoveDirection.Left, blocked));
        SetMoveButtonState(
            _btnRight,
            MovementControl.IsDirectionVisible(loc, player, MoveDirection.Right),
            MovementControl.IsDirectionEnabled(loc, player, MoveDirection.Right, blocked));
    }

    private static void SetMoveButtonState(BeldeVex.UI.SmallStateButton button, bool visible, bool enabled)
    {
        button.Visible = visible;
        button.Enabled = enabled;
    }

    /// <summary>
    /// Clears only the pending target and the tick counter. MoveBlocked and the pan origin are left
    /// alone, so callers unblock movement themselves, as HandleTickReceived does.
    /// </summary>
    private void ClearPendingMoveAttempt()
    {
        _pendingTransitionDirection = null;
        _pendingTransitionLocationId = 0;
        _pendingMoveTickCount = 0;
    }

    /// <summary>
    /// Every button shares the one play icon with a different angle: 0 right, 180 left, -90
    /// forward, 90 back, with up and down on the diagonals at -45 and 135.
    /// </summary>
    private void ConfigureMoveButtons()
    {
        var tex = BeldeVex.UI.SmallButtonTextures.PlayIcon;
        _btnRight.SetIcon(tex, 0f);
        _btnLeft.SetIcon(tex, 180f);
        _btnForward.SetIcon(tex, -90f);
        _btnBack.SetIcon(tex, 90f);
        _btnUp.SetIcon(tex, -45f);
        _btnDown.SetIcon(tex, 135f);
    }


    /// <summary>
    /// Every tick is written to the debug log. Counting only happens while a pending move has a
    /// direction and a target id above zero.
    /// </summary>
    private void HandleTickReceived(string tickId)
    {
        AppendDebugLine(Autoload.GameLocale.TrFormat("DEBUG_TICK", tickId));

        if (!_pendingTransitionDirection.HasValue || _pendingTransitionLocationId <= 0)
        {
            return;
        }

        // Example: a move is sent and the counter is 0. Ticks 1 to 4 only increment it. On tick 5
        // it reaches 5, so the attempt is cleared, movement is unblocked, the failed animation
        // plays and the buttons refresh. If the pending state is cleared before that, counting
        // stops.
        _pendingMoveTickCount++;
        if (_pendingMoveTickCount >= 5)
        {
            ClearPendingMoveAttempt();
            Autoload.GameSession.Instance.World.SetMoveBlocked(false);
            _swipeArrow.PlayFailedAttempt();
            RefreshMovementControls();
        }
    }

    /// <summary>
    /// The bound flag makes the call idempotent, so the handlers are attached at most once between
    /// calls to UnbindQuestDialogs.
    /// </summary>
    private void BindQuestDialogs()
    {
        if (_questDialogsBound)
        {
            return;
        }

        _questDialogsBound = true;
        WorldState world = Autoload.GameSession.Instance.World;
        world.Quests.QuestOffered += OnQuestOfferDialog;
        world.Quests.NoticeReceived += OnQuestNoticeDialog;
        world.Quests.ChoicesReceived += OnQuestChoicesDialog;
    }

    /// <summary>
    /// Removes the same three handlers the bind step added, so the world's quest events stop
    /// calling into this screen. Without a matching bind it does nothing.
    /// </summary>
    private void UnbindQuestDialogs()
    {
        if (!_questDialogsBound)
        {
            return;
        }

        _questDialogsBound = false;
        WorldState world = Autoload.GameSession.Instance.World;
        world.Quests.QuestOffered -= OnQuestOfferDialog;
        world.Quests.NoticeReceived -= OnQuestNoticeDialog;
        world.Quests.ChoicesReceived -= OnQuestChoicesDialog;
    }

    /// <summary>
    /// The dialog is parented under the scene tree root, outside this screen's layout.
    /// </summary>
    private void OnQuestOfferDialog(PlayerQuest quest)
    {
        BeldeVex.UI.QuestConfirmDialog.EnqueueOffer(quest, GetTree().Root);
    }

    private void OnQuestNoticeDialog(QuestNotice notice)
    {
        BeldeVex.UI.QuestConfirmDialog.EnqueueNotice(notice, GetTree().Root);
    }

    private void OnQuestChoicesDialog(IReadOnlyList<QuestOfferChoice> choices)
    {
        // The selection dialog receives the session's ConnectDialog together with the choices.
        BeldeVex.UI.QuestSelectDialog.Show(choices, Autoload.GameSession.Instance.ConnectDialog, GetTree().Root);
    }

    /// <summary>
    /// A context-menu request always clears any tap suppression and opens the menu, whatever tap
    /// came before it.
    /// </summary>
    private void OnNearbyEntityContextMenu(EntityBrief entity, Vector2 canvasGlobal)
    {
        _suppressRadialOpenFor = default;
        ShowEntityActionMenu(entity, canvasGlobal, _entityStripPanel.LastInteractionAllowsAttack);
    }

    /// <summary>
    /// If the outside-dismiss handler just recorded this same entity, the tap is swallowed and the
    /// flag cleared, so tapping the card of the open menu closes it instead of reopening it. Any
    /// other tap clears the flag and opens the menu.
    /// </summary>
    private void OnNearbyEntityTapped(EntityBrief entity, Vector2 canvasGlobal)
    {
        EntityIdentity id = EntityIdentity.From(entity);
        if (_suppressRadialOpenFor.IsValid && id == _suppressRadialOpenFor)
        {
            _suppressRadialOpenFor = default;
            return;
        }

        _suppressRadialOpenFor = default;
        ShowEntityActionMenu(entity, canvasGlobal, _entityStripPanel.LastInteractionAllowsAttack);
    }

    /// <summary>
    /// Double-tap attacks only when the strip's last interaction allowed attacking. The entity menu
    /// is closed first.
    /// </summary>
    private void OnNearbyEntityDoubleTapped(EntityBrief entity, Vector2 canvasGlobal)
    {
        if (!_entityStripPanel.LastInteractionAllowsAttack)
        {
            return;
        }

        CloseEntityActionMenu();
        Autoload.GameSession.Instance.AttackEntity(entity);
    }

    /// <summary>
    /// Occluding slide panels and all three menu slots are closed before a new entity menu is
    /// created. Handlers are attached and the slot is filled before Open runs, so a Closed raised
    /// during opening can find the menu.
    /// </summary>
    private void ShowEntityActionMenu(EntityBrief entity, Vector2 canvasGlobal, bool allowAttack)
    {
        _slidePanels.HideIfOccluding();
        CloseInventoryItemActionMenu();
        CloseEntityActionMenu();
        CloseContextActionMenu();
        var menu = _entityActionMenuScene.Instantiate<EntityActionMenu>();
        menu.Closed += CloseEntityActionMenu;
        menu.DismissedOutside += OnEntityActionDismissedOutside;
        menu.ChatPrefixRequested += OnRadialChatPrefixRequested;
        _mainLayout.ShowOverlay(BeldeVex.UI.OverlayRegion.FullScreen, menu);
        _entityActionMenu = menu;
        menu.Open(entity, canvasGlobal, allowAttack);
    }

    /// <summary>
    /// When the menu closes from a click outside it, the click point is hit-tested against the
    /// entity strip. If it lands on the card of the menu's own target, that identity is stored in
    /// _suppressRadialOpenFor for OnNearbyEntityTapped to use.
    /// </summary>
    private void OnEntityActionDismissedOutside(Vector2 canvasGlobal)
    {
        EntityBrief? target = _entityActionMenu?.Target;
        if (target == null)
        {
            return;
        }

        NearbyEntityCard? card = _entityStripPanel.HitTestCardAtGlobal(canvasGlobal);
        if (card?.Entity == null)
        {
            return;
        }

        if (EntityIdentity.From(card.Entity) == EntityIdentity.From(target))
        {
            _suppressRadialOpenFor = EntityIdentity.From(target);
        }
    }

    private void OnRadialChatPrefixRequested(string nick)
    {
        WriteChatToNick(nick);
    }

    /// <summary>
    /// Does nothing when the chat input is null or freed, or the nick is blank. Otherwise the
    /// current text is rewritten with the recipient prefix and the input takes focus.
    /// </summary>
    private void WriteChatToNick(string nick)
    {
        if (!GodotObject.IsInstanceValid(_chatInput) || string.IsNullOrWhiteSpace(nick))
        {
            return;
        }

        _chatInput.Text = ChatNickParser.ApplyRecipientPrefix(_chatInput.Text, nick);
        _chatInput.FocusForTyping();
    }

    /// <summary>
    /// The slot is cleared before unsubscribing and freeing. A Closed event raised again during
    /// teardown then finds null and returns, so the overlay is hidden only once.
    /// </summary>
    private void CloseEntityActionMenu()
    {
        if (_entityActionMenu == null)
        {
            return;
        }

        EntityActionMenu menu = _entityActionMenu;
        _entityActionMenu = null;
        menu.Closed -= CloseEntityActionMenu;
        menu.DismissedOutside -= OnEntityActionDismissedOutside;
        menu.ChatPrefixRequested -= OnRadialChatPrefixRequested;
        if (GodotObject.IsInstanceValid(menu))
        {
            menu.QueueFree();
        }

        _mainLayout.HideOverlay(BeldeVex.UI.OverlayRegion.FullScreen);
    }

    /// <summary>
    /// The close callback is taken and cleared first, so it runs exactly once, even when no menu
    /// exists. It runs last, after the overlay is hidden and any highlight redrawn. Passing false
    /// keeps the selected chat line highlighted when one menu replaces another.
    /// </summary>
    private void CloseContextActionMenu(bool clearLineHighlight = true)
    {
        Action? closed = _chatWindowMenuClosed;
        _chatWindowMenuClosed = null;
        if (_contextActionMenu == null)
        {
            closed?.Invoke();
            return;
        }

        BeldeVex.Scenes.ContextMenu.ActionMenu menu = _contextActionMenu;
        _contextActionMenu = null;
        menu.Closed -= OnContextActionMenuClosed;
        menu.DismissedOutside -= OnContextActionDismissedOutside;
        if (GodotObject.IsInstanceValid(menu))
        {
            menu.QueueFree();
        }

        _mainLayout.HideOverlay(BeldeVex.UI.OverlayRegion.FullScreen);

        if (clearLineHighlight && _chatSelectedGlobalLineIndex >= 0)
        {
            _chatSelectedGlobalLineIndex = -1;
            RefreshChat();
        }

        closed?.Invoke();
    }

    /// <summary>Меню по строке лога под кликом ПКМ.</summary>
    private void ShowChatLineActionMenu(
        int lineGlobalIndex,
        ChatLine line,
        string? clickedNick,
        Vector2 menuCenterCanvasGlobal,
        string playerName,
        Action<string>? writeToNick = null,
        Control? menuOwner = null,
        bool hideOccludingPanels = true,
        Action? onClosed = null)
    {
        // The chat window path passes false here, so its own panel stays open under the menu.
        if (hideOccludingPanels)
        {
            _slidePanels.HideIfOccluding();
        }
        CloseInventoryItemActionMenu();
        CloseEntityActionMenu();
        CloseContextActionMenu(clearLineHighlight: false);

        // A speaker counts only when the clicked nick is not blank. isOther compares it to the
        // player's name ignoring case, so a click on your own nick gets no nick or info entries.
        bool hasSpeaker = !string.IsNullOrWhiteSpace(clickedNick);
        // The null-forgiving operator rests on hasSpeaker having already ruled out a null or blank
        // nick.
        string speaker = hasSpeaker ? clickedNick!.Trim() : string.Empty;
        bool isOther = hasSpeaker
            && !string.Equals(speaker, playerName, StringComparison.OrdinalIgnoreCase);
        // Without a speaker, the menu title is a snippet of the line itself.
        string menuTitle = hasSpeaker ? speaker : BuildChatLineSnippet(line);
        var items = new List<BeldeVex.Scenes.Radial.RadialMenuItem>();
        // Callers can pass their own write-to-nick action. Otherwise the nick goes into the main
        // chat input.
        Action<string> write = writeToNick ?? WriteChatToNick;

        if (hasSpeaker)
        {
            AppendPlayerNickMenuItems(items, speaker, playerName, () =>
            {
                CloseContextActionMenu();
                write(speaker);
            });
        }

        // The report entry appears only when CanOfferChatReport passes at the moment the menu is
        // built.
        if (CanOfferChatReport(line))
        {
            ChatLine reportLine = line;
            items.Add(new BeldeVex.Scenes.Radial.RadialMenuItem(
                "report",
                Autoload.GameLocale.Tr("CHAT_MENU_REPORT"),
                () =>
                {
                    CloseContextActionMenu();
                    PromptChatReport(reportLine);
                }));
        }

        if (isOther)
        {
            items.Add(new BeldeVex.Scenes.Radial.RadialMenuItem(
                "info",
                Autoload.GameLocale.Tr("CHAT_MENU_INFO"),
                () => GD.Print("[ChatMenu] Смотреть инфо (пока заглушка).")));
        }

        // Copy is added without conditions, so this menu never has zero items. The copied text has
        // the speaker stripped and goes to the system clipboard.
        items.Add(new BeldeVex.Scenes.Radial.RadialMenuItem(
            "copy",
            Autoload.GameLocale.Tr("CHAT_MENU_COPY"),
            () =>
            {
                string plain = BeldeVex.UI.ChatRichTextFormatter.GetPlainTextLine(line, stripSpeaker: true);
                DisplayServer.ClipboardSet(plain);
            }));

        OpenPlayerNickContextMenu(menuTitle, menuCenterCanvasGlobal, items, menuOwner, onClosed);
    }

    /// <summary>
    /// Three gates apply: the player is not silenced, the report rate limit allows sending at the
    /// current millisecond tick, and the line has plain text once the speaker is stripped.
    /// </summary>
    private bool CanOfferChatReport(ChatLine line)
    {
        WorldState world = Autoload.GameSession.Instance.World;
        if (world.IsSilenced)
        {
            return false;
        }

        ulong now = Time.GetTicksMsec();
        if (!world.ChatReports.CanSend(now))
        {
            return false;
        }

        return !string.IsNullOrEmpty(BeldeVex.UI.ChatRichTextFormatter.GetPlainTextLine(line, stripSpeaker: true));
    }

    /// <summary>
    /// Checks again because time passes between building the menu and choosing report. The silence
    /// or rate limit may have changed.
    /// </summary>
    private void PromptChatReport(ChatLine line)
    {
        WorldState world = Autoload.GameSession.Instance.World;
        ulong now = Time.GetTicksMsec();
        if (world.IsSilenced || !world.ChatReports.CanSend(now))
        {
            return;
        }

        string plain = BeldeVex.UI.ChatRichTextFormatter.GetPlainTextLine(line, stripSpeaker: true);
        if (string.IsNullOrEmpty(plain))
        {
            return;
        }

        // The server payload is built from the localized prefix, the plain text and the line's
        // color code. The quoted block below it is only the text shown in the dialog.
        string payload = ChatReport.BuildCommandText(
            Autoload.GameLocale.Tr("CHAT_REPORT_PREFIX"),
            plain,
            line.ColorCode);
        string quoted =
            Autoload.GameLocale.Tr("CHAT_REPORT_SELECTED")
            + "\n\n"
            + plain
            + "\n\n"
            + Autoload.GameLocale.Tr("CHAT_REPORT_CONFIRM")
            + "\n_______________________\n"
            + Autoload.GameLocale.Tr("CHAT_REPORT_ABUSE");

        // Only the OK choice sends the report. Cancel has a null action and just closes the
        // dialog.
        BeldeVex.UI.FramedConfirmDialog.ShowChoices(
            this,
            Autoload.GameLocale.Tr("CHAT_REPORT_TITLE"),
            quoted,
            new[]
            {
                new BeldeVex.UI.FramedConfirmDialog.Choice(
                    Autoload.GameLocale.Tr("UI_OK"),
                    BeldeVex.UI.StandardButtonVariant.Green,
                    () => SendChatReport(payload)),
                new BeldeVex.UI.FramedConfirmDialog.Choice(
                    Autoload.GameLocale.Tr("UI_CANCEL"),
                    BeldeVex.UI.StandardButtonVariant.Orange,
                    null),
            },
            460,
            true);
    }

    /// <summary>
    /// A third check at confirmation. The send is recorded against the rate limit only when
    /// ReportMessage returns true, so a failed send leaves the limit unchanged.
    /// </summary>
    private void SendChatReport(string payload)
    {
        WorldState world = Autoload.GameSession.Instance.World;
        ulong now = Time.GetTicksMsec();
        if (world.IsSilenced || !world.ChatReports.CanSend(now))
        {
            return;
        }

        if (!Autoload.GameSession.Instance.ConnectDialog.ReportMessage(payload))
        {
            return;
        }

        world.ChatReports.RegisterSent(now);
    }

    /// <summary>Контекстное меню по нику — вставка в чат и взаимодействия.</summary>
    private void ShowPlayerNickActionMenu(
        string? clickedNick,
        Vector2 menuCenterCanvasGlobal,
        Control? menuOwner = null,
        Action<string>? writeToNick = null,
        bool hideOccludingPanels = true)
    {
        // Blank nicks and the player's own nick, compared ignoring case after trimming, open
        // nothing.
        if (string.IsNullOrWhiteSpace(clickedNick))
        {
            return;
        }

        string playerName = Autoload.GameSession.Instance.World.Player.Name;
        string nick = clickedNick.Trim();
        if (string.Equals(nick, playerName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (hideOccludingPanels)
        {
            _slidePanels.HideIfOccluding();
        }

        CloseInventoryItemActionMenu();
        CloseEntityActionMenu();
        // Closing with clearLineHighlight false keeps any selected chat line highlighted while the
        // nick menu replaces the old one.
        CloseContextActionMenu(clearLineHighlight: false);

        var items = new List<BeldeVex.Scenes.Radial.RadialMenuItem>();
        Action<string> write = writeToNick ?? WriteChatToNick;
        AppendPlayerNickMenuItems(items, nick, playerName, () =>
        {
            CloseContextActionMenu();
            write(nick);
        });

        OpenPlayerNickContextMenu(nick, menuCenterCanvasGlobal, items, menuOwner);
    }

    /// <summary>Меню по нику из окна чата; панели вызывающего не скрываются.</summary>
    public void OpenChatWindowNickMenu(
        Control owner,
        string nick,
        Vector2 menuCenter,
        Action<string> writeToNick)
    {
        // Panels are not hidden, so the calling chat window stays visible under the menu.
        ShowPlayerNickActionMenu(nick, menuCenter, owner, writeToNick, hideOccludingPanels: false);
    }

    public void OpenChatWindowLineMenu(
        Control owner,
        int lineIndex,
        string? clickedNick,
        Vector2 menuCenter,
        Action<string> writeToNick,
        Action? onClosed = null)
    {
        // An index outside Chat.Lines opens nothing. For a list of 10 lines, only 0 to 9 are
        // accepted.
        IReadOnlyList<ChatLine> lines = Autoload.GameSession.Instance.World.Chat.Lines;
        if (lineIndex < 0 || lineIndex >= lines.Count)
        {
            return;
        }

        ShowChatLineActionMenu(
            lineIndex,
            lines[lineIndex],
            clickedNick,
            menuCenter,
            Autoload.GameSession.Instance.World.Player.Name,
            writeToNick,
            owner,
            hideOccludingPanels: false,
            onClosed: onClosed);
    }

    /// <summary>
    /// Forwards to the chat item menu with the window as owner, leaving occluding panels open.
    /// </summary>
    public void OpenChatWindowItemMenu(Control owner, uint itemId, int modif, uint durability, Vector2 menuCenter)
    {
        OpenChatItemActionMenu(itemId, modif, durability, menuCenter, owner, hideOccludingPanels: false);
    }

    /// <summary>
    /// The player's own nick gives no entries. Any other nick gets add-to-chat first, then whatever
    /// entries PlayerRelationActions appends.
    /// </summary>
    private static void AppendPlayerNickMenuItems(
        List<BeldeVex.Scenes.Radial.RadialMenuItem> items,
        string nick,
        string playerName,
        Action onWriteToChat)
    {
        if (string.Equals(nick, playerName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        items.Add(new BeldeVex.Scenes.Radial.RadialMenuItem(
            "add_to_chat",
            Autoload.GameLocale.Tr("CHAT_MENU_ADD_TO_CHAT"),
            () => onWriteToChat()));

        PlayerRelationActions.AppendMenuItems(items, nick);
    }

    private void OpenPlayerNickContextMenu(
        string title,
        Vector2 menuCenterCanvasGlobal,
        List<BeldeVex.Scenes.Radial.RadialMenuItem> items,
        Control? menuOwner = null,
        Action? onClosed = null)
    {
        // A list that is empty or has more than 16 items opens nothing. The check comes before
        // _chatWindowMenuClosed is set, so a rejected menu leaves no callback pending.
        if (items.Count == 0 || items.Count > 16)
        {
            return;
        }

        // CloseContextActionMenu calls this stored callback when the menu closes.
        _chatWindowMenuClosed = onClosed;
        BeldeVex.Scenes.ContextMenu.ActionMenu menu = _contextActionMenuScene.Instantiate<BeldeVex.Scenes.ContextMenu.ActionMenu>();
        menu.Closed += OnContextActionMenuClosed;
        menu.DismissedOutside += OnContextActionDismissedOutside;
        AttachContextMenu(menu, menuOwner);
        _contextActionMenu = menu;

        menu.OpenAt(
            menuCenterCanvasGlobal,
            items,
            new BeldeVex.Scenes.Radial.RadialMenuHeader { Title = title, Subtitle = null },
            headerHasCard: false);
    }

    private void OnContextActionMenuClosed()
    {
        CloseContextActionMenu();
    }

    /// <summary>
    /// The menu is attached to the owner's viewport host when there is an owner and it accepts the
    /// menu. Otherwise it falls back to the full-screen overlay.
    /// </summary>
    private void AttachContextMenu(Control menu, Control? menuOwner)
    {
        if (menuOwner == null || !BeldeVex.UI.ViewportOverlayHost.TryAttach(menuOwner, menu))
        {
            _mainLayout.ShowOverlay(BeldeVex.UI.OverlayRegion.FullScreen, menu);
        }
    }

    private void OnContextActionDismissedOutside(Vector2 canvasGlobal)
    {
        CloseContextActionMenu();
    }

    /// <summary>Меню действий для предмета из ячейки инвентаря.</summary>
    public void OpenInventoryItemActionMenu(int inventoryCell, Vector2 canvasGlobalCenter)
    {
        // Returns quietly when the cell has no stack or the stack has nothing to display.
        WorldState world = Autoload.GameSession.Instance.World;
        if (!TryGetInventoryStack(world, inventoryCell, out ItemStack stack))
        {
            return;
        }

        if (!stack.HasDisplayContent)
        {
            return;
        }

        // Ждём загрузки данных
        if (!world.Items.TryGet(stack.Id, stack.Modif, out ItemInfo? info) || info!.IsEmpty)
        {
            // Item info is requested and the menu is not opened. The player has to open it again
            // once the info has arrived.
            world.Items.GetOrRequest(stack.Id, stack.Modif);
            return;
        }

        // All three menu slots are closed, including the chat line highlight, before the inventory
        // menu is built.
        CloseInventoryItemActionMenu();
        CloseEntityActionMenu();
        CloseContextActionMenu();

        string characterKey = Storage.ClientDataPaths.BuildCharacterKey(world.AccountLogin, world.Player.ID);
        var actions = new BeldeVex.UI.InventoryItemMenuActions(
            this,
            world,
            characterKey,
            CloseInventoryItemActionMenu);

        // The builder gets the world, cell, stack, info, character key and action handlers. When
        // it reports failure, no menu is created.
        if (!BeldeVex.UI.InventoryItemMenuBuilder.TryBuild(
                new BeldeVex.UI.InventoryItemMenuBuilder.MenuContext
                {
                    World = world,
                    InventoryCell = inventoryCell,
                    Stack = stack,
                    Info = info,
                    CharacterKey = characterKey,
                    Actions = actions,
                },
                out var items))
        {
            return;
        }

        BeldeVex.Scenes.ContextMenu.ActionMenu menu = _contextActionMenuScene.Instantiate<BeldeVex.Scenes.ContextMenu.ActionMenu>();
        menu.Closed += OnInventoryItemActionMenuClosed;
        menu.DismissedOutside += OnInventoryItemActionDismissedOutside;

        // The menu is attached to the inventory panel's shell when that shell exists and accepts
        // it. Otherwise it uses the full-screen overlay.
        BeldeVex.UI.SlidePanelShell? inventoryShell = _slidePanels.TryGetShell("panel.inventory");
        if (inventoryShell == null || !BeldeVex.UI.ViewportOverlayHost.TryAttach(inventoryShell, menu))
        {
            _mainLayout.ShowOverlay(BeldeVex.UI.OverlayRegion.FullScreen, menu);
        }

        _inventoryItemActionMenu = menu;

        BeldeVex.Scenes.Radial.RadialMenuHeader header = new()
        {
            Card = BeldeVex.UI.HintAnchors.BuildItem(stack.Id, stack.Modif, stack.Durability, BeldeVex.UI.HintShopSurface.None),
        };
        // The header carries an item card built from the stack's id, modifier and durability, so
        // headerHasCard is true.
        menu.OpenAt(canvasGlobalCenter, items, header, headerHasCard: true);
    }

    private void OnInventoryItemActionMenuClosed()
    {
        CloseInventoryItemActionMenu();
    }

    private void OnInventoryItemActionDismissedOutside(Vector2 _)
    {
        CloseInventoryItemActionMenu();
    }

    /// <summary>
    /// Меню предмета по id из чата (в т.ч. ссылки без открытого инвентаря).
    /// Нет данных о предмете — только запрос.
    /// </summary>
    public void OpenChatItemActionMenu(
        uint itemId,
        int modif,
        uint durability,
        Vector2 menuCenterCanvasGlobal,
        Control? menuOwner = null,
        bool hideOccludingPanels = true)
    {
        // GetOrRequest always returns an ItemInfo. When that info is empty, RequestInfo is called
        // as well and no menu opens.
        WorldState world = Autoload.GameSession.Instance.World;
        ItemInfo info = world.Items.GetOrRequest(itemId, modif);
        if (info.IsEmpty)
        {
            world.Items.RequestInfo(itemId, modif);
            return;
        }

        if (hideOccludingPanels)
        {
            _slidePanels.HideIfOccluding();
        }

        CloseInventoryItemActionMenu();
        CloseEntityActionMenu();
        CloseContextActionMenu(clearLineHighlight: false);

        string characterKey = Storage.ClientDataPaths.BuildCharacterKey(world.AccountLogin, world.Player.ID);
        // Items are built from the item id, modifier, durability, loaded info and the character
        // key from the account login and player id. More than 16, or none, opens nothing.
        List<BeldeVex.Scenes.Radial.RadialMenuItem> items = BuildChatItemMenuItems(itemId, modif, durability, info, characterKey);
        if (items.Count == 0 || items.Count > 16)
        {
            return;
        }

        // Uses the shared context-menu slot and its close handlers, so this menu and a nick or
        // chat-line menu replace each other.
        BeldeVex.Scenes.ContextMenu.ActionMenu menu = _contextActionMenuScene.Instantiate<BeldeVex.Scenes.ContextMenu.ActionMenu>();
        menu.Closed += OnContextActionMenuClosed;
        menu.DismissedOutside += OnContextActionDismissedOutside;
        AttachContextMenu(menu, menuOwner);
        _contextActionMenu = menu;

        BeldeVex.Scenes.Radial.RadialMenuHeader header = new()
        {
            // Та же карточка-заголовок, что у предметов в инвентаре.
            Card = BeldeVex.UI.HintAnchors.BuildItem(itemId, modif, durability, BeldeVex.UI.HintShopSurface.None),
        };

        menu.OpenAt(
            menuCenterCanvasGlobal,
            items,
            header,
            headerHasCard: true);
    }
}
