/*
 * Keeps the guild tree and inn world states in step with their slide panels, refreshes location
 * and avatar images when textures arrive, and rebuilds the main screen layout for portrait and
 * landscape. The Bind/Unbind pairs use bool flags so each world event is subscribed at most once
 * and unsubscribed only if it was subscribed. Resize signals go to
 * RefreshLayoutForPossibleOrientationChange, which either applies a relayout at once through a
 * lazily created coalescer or queues one. RefreshMainScreenLayout then branches to the portrait
 * path or runs the landscape steps, and both paths add deferred passes that recheck the mode. When
 * a slide panel opens or closes, OnSlidePanelOpenStateChanged closes the shop, inn, bulletin or
 * guild tree model whose panel is no longer open.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Network;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Scenes
{
    public partial class GameScreen : Control
    {
        /// <summary>Left mouse button presses and touch presses, with canvas position.</summary>
        private static bool TryGetCanvasGlobal(InputEvent @event, out Vector2 point)
        {
            // Only a press of the left button counts; releases and other buttons fall through to
            // the later checks and end with false.
            if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                point = mb.GlobalPosition;
                return true;
            }

            // A touch position is multiplied by the root viewport's canvas transform so it lands
            // in the same canvas space as a mouse GlobalPosition; if the main loop is not a
            // SceneTree, the null-conditional makes the product null and the ?? falls back to the
            // raw touch position.
            if (@event is InputEventScreenTouch touch && touch.Pressed)
            {
                var tree = Godot.Engine.GetMainLoop() as SceneTree;
                point = tree?.Root.GetViewport().GetCanvasTransform() * touch.Position ?? touch.Position;
                return true;
            }

            // Motion, key, release and any other events give (0,0) and false, so callers must
            // check the return value before using the point.
            point = default;
            return false;
        }

        private void BindGuildTreeUi()
        {
            // Without this flag a second Bind would add each handler again and every event would
            // run it twice.
            if (_guildTreeUiBound)
                return;
            _guildTreeUiBound = true;
            var world = GameSession.Instance.World;
            world.GuildTreeChanged += OnGuildTreeStateChanged;
            world.LocationChanged += OnGuildTreeLocationChanged;
            world.GuildTree.DetailsRequested += OnGuildTreeDetailsRequested;
        }

        /// <summary>
        /// Mirrors BindGuildTreeUi; the flag check means an Unbind without a prior Bind removes
        /// nothing.
        /// </summary>
        private void UnbindGuildTreeUi()
        {
            if (!_guildTreeUiBound)
                return;
            _guildTreeUiBound = false;
            var world = GameSession.Instance.World;
            world.GuildTreeChanged -= OnGuildTreeStateChanged;
            world.LocationChanged -= OnGuildTreeLocationChanged;
            world.GuildTree.DetailsRequested -= OnGuildTreeDetailsRequested;
        }

        private void OnGuildTreeDetailsRequested(uint guildId)
        {
            // Forwards the guild id raised by the tree model as a request through the session's
            // ConnectDialog.
            GuildTreeCommands.RequestGuildInfo(GameSession.Instance.ConnectDialog, guildId);
        }

        /// <summary>
        /// Any location change while the tree is open closes the tree model; hiding the panel is
        /// left to OnGuildTreeStateChanged, which reacts to GuildTreeChanged.
        /// </summary>
        private void OnGuildTreeLocationChanged()
        {
            if (!GameSession.Instance.World.GuildTree.IsOpen)
                return;
            GameSession.Instance.World.GuildTree.Close();
        }

        private void OnGuildTreeStateChanged()
        {
            // This handler only hides the panel, and only when the model is closed while the panel
            // is still open; showing is done by TryOpenGuildTreeOnEnter.
            if (!GameSession.Instance.World.GuildTree.IsOpen && _slidePanels.IsOpen("panel.guild_tree"))
                _slidePanels.Hide("panel.guild_tree");
        }

        private void OpenGuildTreePanel()
        {
            var descriptor = SlidePanelCatalog.Get("panel.guild_tree");
            _slidePanels.Show(descriptor);
        }

        private void CloseGuildTreePanel()
        {
            if (_slidePanels.IsOpen("panel.guild_tree"))
                _slidePanels.Hide("panel.guild_tree");
        }

        private bool TryCloseGuildTreePanel()
        {
            // Returns false only when neither the panel flag nor the model reports open, so the
            // bool tells the caller whether anything was closed.
            if (!IsGuildTreeOpen && !GameSession.Instance.World.GuildTree.IsOpen)
                return false;
            // Any pending action is cancelled before the model closes; the panel is hidden
            // afterwards by the state-change handler, not here.
            GameSession.Instance.World.GuildTree.CancelPendingAction();
            GameSession.Instance.World.GuildTree.Close();
            return true;
        }

        private static bool IsGuildTreeLocation(int locType) =>
            GuildTreeState.SupportsLocation(locType);

        private void TryOpenGuildTreeOnEnter(int locType)
        {
            // Locations that GuildTreeState does not support leave the tree untouched.
            if (!IsGuildTreeLocation(locType))
                return;
            var world = GameSession.Instance.World;
            // Order matters: the model is opened for the location type and current location id,
            // the advisor is computed from the player's race, and only then is the panel shown, so
            // the panel first appears with that state already set.
            world.GuildTree.OpenForLocation(locType, world.Loc.ID);
            world.GuildTree.ComputeAdvisor(world.Player.Race);
            OpenGuildTreePanel();
        }
        private void SubscribeToImageService()
        {
            // If no ImageService instance exists, no handler is added and location or avatar
            // textures that arrive later are not forwarded.
            if (!ImageService.TryGetInstance(out var imageService))
                return;
            imageService.TextureAvailable += OnImageTextureAvailable;
        }

        private void UnsubscribeFromImageService()
        {
            if (!ImageService.TryGetInstance(out var imageService))
                return;
            imageService.TextureAvailable -= OnImageTextureAvailable;
        }

        private void OnImageTextureAvailable(ImageCategory category, uint imageId)
        {
            // The service may raise the event after this node has been freed while the handler is
            // still attached, so a freed node returns early.
            if (!GodotObject.IsInstanceValid(this))
                return;

            // The two categories are checked separately; textures in any other category are
            // ignored.
            if (category == ImageCategory.Locations)
                TryRefreshCurrentLocationImage(imageId);

            if (category == ImageCategory.Avatars)
                RefreshAvatarsUsingImage(imageId);
        }

        private void TryRefreshCurrentLocationImage(uint locationId)
        {
            var loc = GameSession.Instance.World.Loc;
            // The event id is taken as a location id and only matters when it equals a positive
            // current location id; for example, with current location 12 an event for 12 proceeds
            // and one for 7 is ignored.
            if (loc.ID <= 0 || loc.ID != (int)locationId)
                return;

            // A cached texture is applied at once; if none is cached but an image is already on
            // screen, that image is kept rather than reloaded.
            if (ImageService.Instance.TryGetCachedTexture(ImageCategory.Locations, locationId, out var cached)
                && cached != null)
            {
                ApplyLocationTexture(cached);
                return;
            }

            if (_displayedLocationTexture != null)
                return;

            // Only when nothing is displayed yet does it start a fresh load.
            RetryCurrentLocationImage();
        }

        private void RetryCurrentLocationImage()
        {
            var loc = GameSession.Instance.World.Loc;
            if (loc.ID <= 0)
                return;

            // BeginLocationImageLoad runs before _locationBackgroundGeneration is read, so the
            // handler gets the generation value as it stands after that call.
            BeginLocationImageLoad();
            ImageService.Instance.LoadPlayerLocation(loc, CreateLocationTextureHandler(_locationBackgroundGeneration));
        }

        private void RefreshAvatarsUsingImage(uint avatarId)
        {
            // Avatar id 0 is skipped, and the strip is notified only while it is still a valid
            // node.
            if (avatarId == 0)
                return;

            if (GodotObject.IsInstanceValid(_entityStripPanel))
                _entityStripPanel.NotifyAvatarTextureAvailable(avatarId);
        }

        private void BindInnUi()
        {
            // Same once-only guard as the guild tree binding; the inn adds its own LocationChanged
            // handler alongside the guild tree one.
            if (_innUiBound)
                return;
            _innUiBound = true;
            var world = GameSession.Instance.World;
            world.InnChanged += OnInnStateChanged;
            world.LocationChanged += OnInnLocationChanged;
        }

        private void UnbindInnUi()
        {
            if (!_innUiBound)
                return;
            _innUiBound = false;
            var world = GameSession.Instance.World;
            world.InnChanged -= OnInnStateChanged;
            world.LocationChanged -= OnInnLocationChanged;
        }

        private void OnInnLocationChanged()
        {
            if (!GameSession.Instance.World.Inn.IsOpen)
                return;
            // The panel is hidden before the model closes, so when the model change reaches
            // OnInnStateChanged the panel is already closed.
            CloseInnPanel();
            GameSession.Instance.World.Inn.Close();
        }

        private void OnInnStateChanged()
        {
            var session = GameSession.Instance;
            // Model closed: hide the panel if it is still open and stop.
            if (!session.World.Inn.IsOpen)
            {
                if (_slidePanels.IsOpen("panel.inn"))
                    _slidePanels.Hide("panel.inn");
                return;
            }

            // Окно уже открыто — только обновляем заголовок.
            if (_slidePanels.IsOpen("panel.inn"))
            {
                // Model open and panel already shown: only the title is updated, for example when
                // IsClanBar has changed.
                FindOpenInnShell()?.SetTitle(ResolveInnTitle());
                return;
            }

            // Окно только по явному входу в здание.
            if (!session.ConsumePendingBuildingEnter())
                return;

            // Reached only when the model is open, the panel is closed and the session had a
            // pending building enter, which ConsumePendingBuildingEnter uses up so one enter opens
            // the panel once.
            OpenInnPanel();
        }

        private void OpenInnPanel()
        {
            var descriptor = SlidePanelCatalog.Get("panel.inn");
            _slidePanels.Show(descriptor);
            // The title is set only if, after Show, the inn is the open panel, so a Show that left
            // another panel open does not have its shell looked up.
            if (_slidePanels.OpenPanelId == "panel.inn")
                FindOpenInnShell()?.SetTitle(ResolveInnTitle());
        }

        private void CloseInnPanel()
        {
            if (_slidePanels.IsOpen("panel.inn"))
                _slidePanels.Hide("panel.inn");
        }

        private SlidePanelShell FindOpenInnShell()
        {
            return _slidePanels.TryGetShell("panel.inn");
        }

        /// <summary>
        /// A clan bar uses the INN_BAR_TITLE key; every other inn uses INN_TITLE.
        /// </summary>
        private string ResolveInnTitle() =>
            GameSession.Instance.World.Inn.IsClanBar
                ? GameLocale.Tr("INN_BAR_TITLE")
                : GameLocale.Tr("INN_TITLE");

        private bool TryCloseInnPanel()
        {
            // Returns false when IsInnOpen reports closed; otherwise it hides the panel, then
            // closes the model.
            if (!IsInnOpen)
                return false;
            CloseInnPanel();
            GameSession.Instance.World.Inn.Close();
            return true;
        }

        private void OnMainLayoutResized()
        {
            // Layout resizes and viewport resizes both go through the orientation check, so a
            // rotation is applied at once instead of waiting in the queue.
            RefreshLayoutForPossibleOrientationChange();
        }

        private void OnViewportSizeChanged()
        {
            RefreshLayoutForPossibleOrientationChange();
        }

        private void OnBottomBlockResized()
        {
            // A bottom block resize cannot change orientation, so it only queues a refresh.
            QueueRefreshMainScreenLayout();
        }

        private BeldeVex.UI.UiResizeCoalescer EnsureMainLayoutCoalescer()
        {
            // ??= creates the coalescer on first use and reuses it afterwards, so queued requests
            // and ApplyNow calls share one instance bound to this node and
            // RefreshMainScreenLayout.
            return _mainLayoutCoalescer ??= new BeldeVex.UI.UiResizeCoalescer(
                this,
                RefreshMainScreenLayout);
        }

        private void RefreshLayoutForPossibleOrientationChange()
        {
            if (!GodotObject.IsInstanceValid(_mainLayout))
            {
                // With no valid layout it still queues; RefreshMainScreenLayout rechecks validity
                // when it runs.
                QueueRefreshMainScreenLayout();
                return;
            }

            var size = _mainLayout.Size;
            if (size.X > 0f && size.Y > 0f)
            {
                var expectedMode = BeldeVex.UI.MainScreenLayoutHelpers.ResolveMode(size);
                // Only a known, positive size whose resolved mode differs from the layout's
                // current mode triggers ApplyNow; a zero size or an unchanged mode falls through
                // to a queued refresh.
                if (expectedMode != _mainLayout.CurrentMode)
                {
                    EnsureMainLayoutCoalescer().ApplyNow();
                    return;
                }
            }

            QueueRefreshMainScreenLayout();
        }

        /// <summary>Запрос отложенного пересчёта макета.</summary>
        public void QueueRefreshMainScreenLayout()
        {
            EnsureMainLayoutCoalescer().Request();
        }

        /// <summary>Пересчёт макета, вкладок ориентации и виджетов; не вызывать get_viewport_rect().size.</summary>
        public void RefreshMainScreenLayout()
        {
            if (!GodotObject.IsInstanceValid(_mainLayout))
                return;

            var containerSize = _mainLayout.Size;
            // A container with zero width or height is left unchanged; a later resize calls this
            // again.
            if (containerSize.X <= 0f || containerSize.Y <= 0f)
                return;

            var layoutMode = BeldeVex.UI.MainScreenLayoutHelpers.ResolveMode(containerSize);
            if (layoutMode == MainScreenLayoutMode.Portrait)
            {
                // In portrait the natural quick access height comes from the container width, and
                // the inventory frame and dock flag both follow ShouldDockPortraitQuickAccess;
                // landscape always undocks.
                var qaNaturalH = containerSize.X > 0f
                    ? BeldeVex.UI.QuickAccessLayout.PortraitNaturalPanelHeight(containerSize.X)
                    : 0f;
                _mainLayout.SetPortraitQuickAccessNaturalHeight(qaNaturalH);
                _mainLayout.SetPortraitInventoryFrame(ShouldDockPortraitQuickAccess(layoutMode));
                _mainLayout.SetPortraitQuickAccessDocked(ShouldDockPortraitQuickAccess(layoutMode));
            }
            else
            {
                _mainLayout.SetPortraitQuickAccessDocked(false);
            }

            // Relayout runs only when the resolved mode differs from the layout's mode or the
            // landscape cover changed, so a same-mode resize does not relayout the whole tree.
            bool overlayChanged = SyncLandscapeQuickAccessCover(layoutMode);
            if (layoutMode != _mainLayout.CurrentMode || overlayChanged)
                _mainLayout.Relayout();

            // This reads CurrentMode after the possible Relayout, so the branch follows the
            // layout's mode rather than the freshly resolved value.
            if (_mainLayout.CurrentMode == MainScreenLayoutMode.Portrait)
            {
                RefreshPortraitMainScreenLayout();
                return;
            }

            var topBlockHeight = _mainLayout.TopBlock.Size.Y;
            // If the top block has no height yet, an estimate is used: the container height times
            // PlayerListWidthFraction, floored.
            if (topBlockHeight <= 0f)
                topBlockHeight = Mathf.Floor(containerSize.Y * PlayerListWidthFraction);

            var computedRightWidth = BeldeVex.UI.LocationImageLayout.ComputeRightBlockWidth(containerSize, topBlockHeight, 4f);

            // Landscape steps run in a fixed order: chat state and right block width are set
            // first, then the image, quick access, action row, chat and movement controls are
            // configured against those sizes.
            _mainLayout.ChatExpanded = _chatExpanded;
            _mainLayout.SetRightBlockWidth(computedRightWidth);
            UpdateLocationImageLayout();
            ConfigureQuickAccessPanel();
            ConfigureRightBlockActionButtons();
            RestoreLandscapeChatTypography();
            ConfigureBottomChatLayout();
            RefreshMovementControls();
            UpdateChatRowOverlayHitFilter(null);
            RestoreLandscapeChatExpandVisibility();

            if (GodotObject.IsInstanceValid(_entityStripPanel))
            {
                _entityStripPanel.SetPortraitGridMode(false);
                _entityStripPanel.RefreshCardLayouts();
            }

            // ConfigureBottomChatLayout runs now and again via CallDeferred, at idle time after
            // this frame's container sorting has applied the sizes set above.
            CallDeferred(MethodName.ConfigureBottomChatLayout);
            RefreshLocationEnterButton();
            if (_mainLayout.CombatStatusPanel is CombatStatusPanel landscapeCombat)
                landscapeCombat.QueueLandscapeChromeLayout();
            // The deferred chrome pass rechecks the mode when it runs, because the layout may have
            // switched to portrait in between.
            CallDeferred(MethodName.DeferredLandscapeChromeLayout);

            if (_groundPanelOpen)
                ApplyGroundPanelLayout();

            // _slidePanels is null-checked here, so a relayout that runs before the panel host
            // exists skips the sync.
            _slidePanels?.SyncEmbeddedHost();
        }

        private void OnEntityStripViewChanged()
        {
            // Entity strip view changes only affect the portrait layout; in landscape they are
            // ignored.
            if (GodotObject.IsInstanceValid(_mainLayout) && _mainLayout.CurrentMode == MainScreenLayoutMode.Portrait)
                RefreshPortraitMainScreenLayout();
        }

        private void RestoreLandscapeChatExpandVisibility()
        {
            // Landscape shows the chat expand toggle; RefreshPortraitChatExpandVisibility hides it
            // in portrait.
            if (_chatExpandToggleButton != null && GodotObject.IsInstanceValid(_chatExpandToggleButton))
                _chatExpandToggleButton.Visible = true;
        }

        private void DeferredLandscapeChromeLayout()
        {
            if (!GodotObject.IsInstanceValid(_mainLayout) || _mainLayout.CurrentMode != MainScreenLayoutMode.Landscape)
                return;

            ConfigureQuickAccessPanel();
            RefreshLocationEnterButton();
            if (_mainLayout.CombatStatusPanel is CombatStatusPanel landscapeCombat)
                landscapeCombat.QueueLandscapeChromeLayout();
        }

        private void RefreshPortraitMainScreenLayout()
        {
            // Portrait hides the expand toggle, so expanded chat is forced off and the toggle
            // button's state refreshed.
            if (_chatExpanded)
            {
                _chatExpanded = false;
                RefreshChatExpandToggleButton();
            }

            var containerSize = _mainLayout.Size;
            var qaHNat = containerSize.X > 0f
                ? BeldeVex.UI.QuickAccessLayout.PortraitNaturalPanelHeight(containerSize.X)
                : 0f;
            // The portrait path always relayouts with the quick access height recomputed from the
            // current width.
            _mainLayout.SetPortraitQuickAccessNaturalHeight(qaHNat);
            _mainLayout.Relayout();

            UpdatePortraitLocationImageLayout();
            ConfigurePortraitQuickAccessPanel();
            ConfigurePortraitActionButtons();
            ConfigureBottomChatLayout();
            ApplyPortraitChatTypography();
            ConfigurePortraitChatInputRowLayout();
            RefreshMovementControls();

            if (GodotObject.IsInstanceValid(_entityStripPanel))
            {
                _entityStripPanel.SetPortraitGridMode(false);
                _entityStripPanel.RefreshCardLayouts();
                _entityStripPanel.EnsurePortraitHitTargets();
            }

            UpdateChatRowOverlayHitFilter(null);
            RefreshPortraitChatExpandVisibility();
            RefreshLocationEnterButton();
            if (GodotObject.IsInstanceValid(_bottomContent))
                _bottomContent.Visible = true;
            // Bottom content narrower than 1 px has not been sized by its container yet, so a
            // deferred pass repeats the chrome configuration once it has.
            if (GodotObject.IsInstanceValid(_bottomContent) && _bottomContent.Size.X < 1f)
                CallDeferred(MethodName.DeferredPortraitChromeLayout);

            if (_groundPanelOpen)
                ApplyGroundPanelLayout();

            _slidePanels?.SyncEmbeddedHost();
            // Map buttons are always positioned in a deferred call, after this pass's layout has
            // settled.
            CallDeferred(MethodName.DeferredPortraitMapButtons);
        }

        private void DeferredPortraitChromeLayout()
        {
            // Runs later than it was queued, so it stops if the layout is gone or no longer
            // portrait; it ends by playing the quick access slide.
            if (!GodotObject.IsInstanceValid(_mainLayout) || _mainLayout.CurrentMode != MainScreenLayoutMode.Portrait)
                return;

            ConfigurePortraitQuickAccessPanel();
            ConfigurePortraitActionButtons();
            ConfigureBottomChatLayout();
            ConfigurePortraitChatInputRowLayout();
            RefreshLocationEnterButton();
            PlayQuickAccessSlide();
        }

        private void ConfigurePortraitQuickAccessPanel()
        {
            // While the slide tween is running, reparenting or resetting offsets would fight the
            // animation, so configuration is skipped.
            if (_qaSlideTween != null && GodotObject.IsInstanceValid(_qaSlideTween))
                return;

            if (!GodotObject.IsInstanceValid(_quickAccessPanel) || _mainLayout.PortraitStrategy == null)
                return;

            var docked = _mainLayout.PortraitQuickAccessDocked;
            if (docked
                && GodotObject.IsInstanceValid(_mainLayout.QuickAccessBottomDock)
                && _quickAccessPanel.GetParent() != _mainLayout.QuickAccessBottomDock)
            {
                // keepGlobalTransform keeps the panel at the same screen spot when it moves
                // between the bottom dock and the normal host.
                _quickAccessPanel.Reparent(_mainLayout.QuickAccessBottomDock, keepGlobalTransform: true);
            }
            else if (!docked
                && GodotObject.IsInstanceValid(_mainLayout.QuickAccessHost)
                && _quickAccessPanel.GetParent() != _mainLayout.QuickAccessHost)
            {
                _quickAccessPanel.Reparent(_mainLayout.QuickAccessHost, keepGlobalTransform: true);
            }

            var host = _quickAccessPanel.GetParent() as Control;
            // The parent's width is used when it exceeds 1 px, otherwise the whole layout width;
            // zero width stops here.
            var panelWidth = host != null && host.Size.X > 1f ? host.Size.X : _mainLayout.Size.X;
            if (panelWidth <= 0f)
                return;

            // Docked height is the dock's own height, at least 1; undocked height comes from the
            // portrait strategy's section heights.
            var panelHeight = docked
                ? Mathf.Max(1f, host.Size.Y)
                : _mainLayout.PortraitStrategy.SectionHeights.QuickAccessHeight;
            // Full-rect anchors with zero offsets make the panel fill its parent;
            // ApplyRegionLayout then places the content from the origin.
            _quickAccessPanel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _quickAccessPanel.OffsetLeft = 0f;
            _quickAccessPanel.OffsetTop = 0f;
            _quickAccessPanel.OffsetRight = 0f;
            _quickAccessPanel.OffsetBottom = 0f;
            _quickAccessPanel.ApplyRegionLayout(0f, 0f, panelWidth, panelHeight, portraitRow: true);
            RefreshQuickAccessEnterOverlay();
        }

        private void ConfigurePortraitActionButtons()
        {
            if (!GodotObject.IsInstanceValid(_actionButtonRow))
                return;

            EnsurePortraitExtraActionButtons();

            var screenSize = _mainLayout.Size;
            var dockH = _mainLayout.PortraitStrategy?.FixedDockHeight ?? 0f;
            // Полоса действий: круглые кнопки с зазором.
            var factor = dockH > 1f
                ? dockH / 74f
                : BeldeVex.UI.PortraitDesignLayout.FactorFor(screenSize.X, screenSize.Y);
            var btnSize = 62f * factor;
            var extrasSize = 100f * factor;
            var gap = Mathf.Max(4f, extrasSize - btnSize);
            ApplyActionButtonRowMetrics(btnSize, gap, portraitExtrasVisible: true);
            const int buttonCount = 7;
            // With 7 buttons of 62 and gaps of 38 the row is 7*62 + 6*38 = 662 px; in a 720 px
            // layout it starts at (720 - 662) / 2 = 29, and in a 74 px dock top is (74 - 62) / 2 =
            // 6.
            var totalWidth = buttonCount * btnSize + (buttonCount - 1) * gap;
            var left = Mathf.Max(0f, (screenSize.X - totalWidth) * 0.5f);
            var top = Mathf.Max(0f, (dockH - btnSize) * 0.5f);

            _actionButtonRow.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
            _actionButtonRow.OffsetLeft = left;
            _actionButtonRow.OffsetTop = top;
            _actionButtonRow.OffsetRight = left + totalWidth;
            _actionButtonRow.OffsetBottom = top + btnSize;
            if (_actionButtonRow is HBoxContainer portraitRow)
                portraitRow.Alignment = BoxContainer.AlignmentMode.Center;

            // The launch menu is moved under the layout; if it is open it is shown again so its
            // position follows the new button row.
            ReparentActionLaunchMenu(_mainLayout);
            if (GodotObject.IsInstanceValid(_actionLaunchMenu)
                && _actionLaunchMenu.IsOpen
                && GodotObject.IsInstanceValid(_btnMenu))
            {
                _actionLaunchMenu.ShowMenu(_mainLayout, alignBelow: false, portraitChrome: true);
            }
        }

        private void ConfigureRightBlockActionButtons()
        {
            if (!GodotObject.IsInstanceValid(_actionButtonRow) || !GodotObject.IsInstanceValid(_mainLayout))
                return;

            // Landscape uses fixed 72 px buttons with a 6 px gap and hides the three portrait-only
            // buttons.
            const float btnSize = 72f;
            const float gap = 6f;
            ApplyActionButtonRowMetrics(btnSize, gap, portraitExtrasVisible: false);

            // Ряд кнопок действий располагается по нижней кромке.
            var rightSize = _mainLayout.RightBlock.Size;
            // Button sizes were already applied above; only the positioning waits for the right
            // block to have a size.
            if (rightSize.X <= 0f || rightSize.Y <= 0f)
                return;
            var margin = ChatContentLeftInset;

            // Bottom-wide anchors with negative offsets put the row a margin above the bottom
            // edge: with margin m it spans from m + 72 to m pixels above that edge.
            _actionButtonRow.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomWide);
            _actionButtonRow.OffsetBottom = -margin;
            _actionButtonRow.OffsetTop = -(margin + btnSize);

            ReparentActionLaunchMenu(_mainLayout);
            if (GodotObject.IsInstanceValid(_actionLaunchMenu)
                && _actionLaunchMenu.IsOpen
                && GodotObject.IsInstanceValid(_btnMenu))
            {
                _actionLaunchMenu.ShowMenu(_mainLayout.RightBlock, false, false, true);
            }
        }

        private void EnsurePortraitExtraActionButtons()
        {
            // The extra buttons are created on first use and again if the old node has been freed;
            // each is added to the row only when it is not already its child.
            if (_btnGroup == null || !GodotObject.IsInstanceValid(_btnGroup))
                _btnGroup = CreatePortraitWindowButton("BtnGroup");
            if (_btnMap == null || !GodotObject.IsInstanceValid(_btnMap))
                _btnMap = CreatePortraitWindowButton("BtnMap");
            if (_btnBank == null || !GodotObject.IsInstanceValid(_btnBank))
                _btnBank = CreatePortraitWindowButton("BtnBank");

            if (_btnGroup.GetParent() != _actionButtonRow)
                _actionButtonRow.AddChild(_btnGroup);
            if (_btnMap.GetParent() != _actionButtonRow)
                _actionButtonRow.AddChild(_btnMap);
            if (_btnBank.GetParent() != _actionButtonRow)
                _actionButtonRow.AddChild(_btnBank);

            // Fixed child order 0 to 6 (Inv, Skills, Quests, Group, Map, Bank, Menu) matches the
            // 7-button width computed in ConfigurePortraitActionButtons.
            _actionButtonRow.MoveChild(_btnInv, 0);
            _actionButtonRow.MoveChild(_btnSkills, 1);
            _actionButtonRow.MoveChild(_btnQuests, 2);
            _actionButtonRow.MoveChild(_btnGroup, 3);
            _actionButtonRow.MoveChild(_btnMap, 4);
            _actionButtonRow.MoveChild(_btnBank, 5);
            _actionButtonRow.MoveChild(_btnMenu, 6);
            ApplyPortraitExtraButtonAppearance();
            BindPortraitActionSlots();
            RefreshBottomActionButtonLabels();
        }

        private Button CreatePortraitWindowButton(string name)
        {
            // FocusMode None keeps taps from moving keyboard focus; the 72 px minimum is later
            // replaced by ApplyActionButtonRowMetrics.
            var button = new Button
            {
                Name = name,
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(72f, 72f)
            };
            return button;
        }

        private void ApplyActionButtonRowMetrics(float buttonSize, float gap, bool portraitExtrasVisible)
        {
            // The gap becomes the HBox separation constant, rounded to whole pixels.
            if (_actionButtonRow is HBoxContainer row)
                row.AddThemeConstantOverride("separation", Mathf.RoundToInt(gap));

            var size = new Vector2(buttonSize, buttonSize);
            ApplyRoundActionButtonSize(_btnInv, size);
            ApplyRoundActionButtonSize(_btnSkills, size);
            ApplyRoundActionButtonSize(_btnQuests, size);

            if (GodotObject.IsInstanceValid(_btnMenu))
                _btnMenu.SetButtonSize(buttonSize);

            if (_btnGroup != null && GodotObject.IsInstanceValid(_btnGroup))
            {
                ApplyRoundActionButtonSize(_btnGroup, size);
                // The extras stay in the row in both modes; only their visibility changes, so
                // landscape hides them without removing them.
                _btnGroup.Visible = portraitExtrasVisible;
            }
            if (_btnMap != null && GodotObject.IsInstanceValid(_btnMap))
            {
                ApplyRoundActionButtonSize(_btnMap, size);
                _btnMap.Visible = portraitExtrasVisible;
            }
            if (_btnBank != null && GodotObject.IsInstanceValid(_btnBank))
            {
                ApplyRoundActionButtonSize(_btnBank, size);
                _btnBank.Visible = portraitExtrasVisible;
            }
        }

        private void ApplyRoundActionButtonSize(Button button, Vector2 size)
        {
            if (!GodotObject.IsInstanceValid(button))
                return;

            // Setting both minimum size and size, with ShrinkCenter on both axes, stops the row
            // from stretching the buttons, so they stay square.
            button.CustomMinimumSize = size;
            button.Size = size;
            button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            button.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            RoundActionButtonStyle.ApplyToButton(button);
        }

        private void ApplyPortraitExtraButtonAppearance()
        {
            // Called from EnsurePortraitExtraActionButtons; the 72 px set here is overridden by
            // the scaled size when ConfigurePortraitActionButtons then applies the row metrics.
            if (_btnGroup == null || _btnMap == null || _btnBank == null)
                return;

            var size = new Vector2(72f, 72f);
            ApplyRoundActionButtonSize(_btnGroup, size);
            ApplyRoundActionButtonSize(_btnMap, size);
            ApplyRoundActionButtonSize(_btnBank, size);
        }

        private void RefreshPortraitChatScrollButton()
        {
        }

        private void RefreshPortraitCombatChrome()
        {
        }

        private void ReparentActionLaunchMenu(Control host)
        {
            if (!GodotObject.IsInstanceValid(_actionLaunchMenu) || !GodotObject.IsInstanceValid(host))
                return;
            if (_actionLaunchMenu.GetParent() != host)
                _actionLaunchMenu.Reparent(host, keepGlobalTransform: true);
        }

        private void RefreshPortraitChatExpandVisibility()
        {
            if (_chatExpandToggleButton != null && GodotObject.IsInstanceValid(_chatExpandToggleButton))
                _chatExpandToggleButton.Visible = false;
        }

        private void ConfigureActionButtonsAppearance()
        {
            // Styles only the three base buttons and refreshes their labels; the extras are styled
            // through ApplyRoundActionButtonSize.
            RoundActionButtonStyle.ApplyToButton(_btnInv);
            RoundActionButtonStyle.ApplyToButton(_btnSkills);
            RoundActionButtonStyle.ApplyToButton(_btnQuests);
            RefreshBottomActionButtonLabels();
        }
        private void ConfigureQuickAccessPanel()
        {
            if (!GodotObject.IsInstanceValid(_quickAccessPanel) || !GodotObject.IsInstanceValid(_mainLayout))
                return;

            var host = _mainLayout.LandscapeQuickHost;
            // The host must be larger than 1 px on both axes, otherwise the landscape quick access
            // is left where it is.
            if (!GodotObject.IsInstanceValid(host) || host.Size.X <= 1f || host.Size.Y <= 1f)
                return;

            if (_quickAccessPanel.GetParent() != host)
                _quickAccessPanel.Reparent(host, keepGlobalTransform: true);

            _quickAccessPanel.ZIndex = 0;

            // A 24 px pad on each side; for example, a 400x300 host gives a panel at (24, 24)
            // sized 352x252.
            var pad = 24f;
            var panelWidth = host.Size.X - pad * 2f;
            var panelHeight = host.Size.Y - pad * 2f;
            _quickAccessPanel.ApplyRegionLayout(pad, pad, panelWidth, panelHeight, portraitRow: false);
            RefreshQuickAccessEnterOverlay();
        }

        private void OpenSlidePanel(string panelId)
        {
            // The chat panel opens only on a desktop PC platform; elsewhere the request is
            // ignored.
            if (panelId == "panel.chat" && !UiMetrics.IsDesktopPcPlatform())
                return;
            // Radial menus close only when a panel is about to open, not when the call toggles an
            // open panel shut.
            if (!_slidePanels.IsOpen(panelId))
            {
                CloseEntityRadialMenu();
                CloseChatRadialMenu(true);
            }

            CloseActionLaunchMenu();
            // Toggle means a second call with the same id closes the panel.
            _slidePanels.Toggle(panelId);
        }

        private void OnSlidePanelOpenStateChanged()
        {
            UpdateSlidePanelButtonStates();
            UpdateActionMenuButtonState();
            UpdateChatRowOverlayHitFilter(null);
            _quickAccessPanel.RefreshInteractionState();
            // After the buttons and hit filter are refreshed, the dock and landscape cover are
            // resynced; a cover change relayouts, and in landscape the quick access panel is
            // placed again in its new host.
            SyncPortraitQuickAccessDock();
            if (SyncLandscapeQuickAccessCover(_mainLayout.CurrentMode))
            {
                _mainLayout.Relayout();
                if (_mainLayout.CurrentMode == MainScreenLayoutMode.Landscape)
                    ConfigureQuickAccessPanel();
            }
            // However a panel was closed, its world model is closed as well, so the shop, inn,
            // bulletin and guild tree models never stay open without their panel.
            if (!_slidePanels.IsOpen("panel.shop") && GameSession.Instance.World.Shop.IsOpen)
                GameSession.Instance.World.Shop.Close();
            if (!_slidePanels.IsOpen("panel.inn") && GameSession.Instance.World.Inn.IsOpen)
                GameSession.Instance.World.Inn.Close();
            if (!_slidePanels.IsOpen("panel.bulletin") && GameSession.Instance.World.Bulletin.IsOpen)
                GameSession.Instance.World.Bulletin.Close();
            if (!_slidePanels.IsOpen("panel.guild_tree") && GameSession.Instance.World.GuildTree.IsOpen)
                GameSession.Instance.World.GuildTree.Close();
        }
    }
}
