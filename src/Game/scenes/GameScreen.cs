/*
 * Keeps the main screen's chrome in step with the open slide panels, and binds the main-screen
 * keyboard shortcuts. In portrait mode, SyncPortraitQuickAccessDock docks or undocks the
 * quick-access panel. When the dock state flips, it records the panel's old global position so
 * PlayQuickAccessSlide can animate it into its new place; StopQuickAccessSlide,
 * FinishQuickAccessSlide and RestoreQuickAccessSlideHost share the _qaSlide* fields and undo the
 * temporary clip and z changes. Other methods place the location enter button, block the chat row
 * under overlays and close the foreground window in a fixed priority. The hotkey methods register
 * bindings with guards and handlers on _hotkeys.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.UI;
using BeldeVex.UI.Hotkeys;
using Godot;

namespace BeldeVex.Scenes
{
    public partial class GameScreen
    {
        /// <summary>
        /// Docks quick access only in portrait while an occluding inventory or skills panel is
        /// open. SetPortraitQuickAccessDocked reports whether the state flipped. Outside portrait a
        /// flip only triggers a full layout refresh. In portrait the steps run in order: capture
        /// the old position, stop any running slide, relayout, reconfigure the panel and chat
        /// filter. Only on a flip does it store the slide start and defer the chrome layout.
        /// </summary>
        private void SyncPortraitQuickAccessDock()
        {
            if (!GodotObject.IsInstanceValid(_mainLayout))
            {
                return;
            }

            bool dock = ShouldDockPortraitQuickAccess(_mainLayout.CurrentMode);
            // Uses the same condition as ShouldDockPortraitQuickAccess, so the inventory frame and
            // the dock are switched on and off together.
            bool inventoryFrame = _mainLayout.CurrentMode == MainScreenLayoutMode.Portrait
                && _slidePanels is { OccludesMainScreen: true }
                && (_slidePanels.IsOpen("panel.inventory") || _slidePanels.IsOpen("panel.skills"));
            _mainLayout.SetPortraitInventoryFrame(inventoryFrame);
            bool changed = _mainLayout.SetPortraitQuickAccessDocked(dock);
            if (_mainLayout.CurrentMode != MainScreenLayoutMode.Portrait)
            {
                if (changed)
                {
                    RefreshMainScreenLayout();
                }
                return;
            }

            // The position has to be read before Relayout moves the panel; afterwards only the new
            // position could be read.
            Vector2? slideFromGlobal = null;
            if (changed && GodotObject.IsInstanceValid(_quickAccessPanel))
            {
                slideFromGlobal = _quickAccessPanel.GlobalPosition;
            }

            // Kills any slide still running and puts back the host's clip and z-index before the
            // relayout, so a half-finished tween cannot fight the new layout.
            StopQuickAccessSlide();
            if (changed)
            {
                _mainLayout.Relayout();
            }

            ConfigurePortraitQuickAccessPanel();
            UpdateChatRowOverlayHitFilter();
            if (!changed)
            {
                return;
            }

            // The start point is stored only when the dock state changed, so PlayQuickAccessSlide
            // returns at once after an unchanged sync.
            _qaSlideFrom = slideFromGlobal;
            CallDeferred(MethodName.DeferredPortraitChromeLayout);
        }

        /// <summary>
        /// Consumes the pending start point exactly once; it is cleared before the other checks, so
        /// a later call cannot replay a stale slide. If the panel lives in the bottom dock, the
        /// dock itself slides. Otherwise the panel slides inside its current host.
        /// </summary>
        private void PlayQuickAccessSlide()
        {
            if (_qaSlideFrom is not { } fromGlobal)
            {
                return;
            }
            _qaSlideFrom = null;

            if (!GodotObject.IsInstanceValid(_quickAccessPanel)
                || _quickAccessPanel.GetParent() is not Control host)
            {
                return;
            }

            Vector2 finalGlobal = _quickAccessPanel.GlobalPosition;
            // The threshold is a squared distance of 4, so moves under 2 pixels are skipped. For
            // example, (0,0) to (1,1) gives 2 and is skipped, while (0,0) to (0,3) gives 9 and
            // animates.
            if (fromGlobal.DistanceSquaredTo(finalGlobal) < 4f)
            {
                return;
            }

            if (host == _mainLayout.QuickAccessBottomDock)
            {
                SlideQuickAccessDockDown(host, fromGlobal);
            }
            else
            {
                SlideQuickAccessHostUp(host, fromGlobal, finalGlobal);
            }
        }

        /// <summary>
        /// Moves the whole dock, keeping its final X and starting from the old Y. Its duration and
        /// easing match the in-host slide. When the tween finishes it ends exactly at the laid-out
        /// position, so only the tween field needs clearing.
        /// </summary>
        private void SlideQuickAccessDockDown(Control dock, Vector2 fromGlobal)
        {
            if (dock.GetParent() is not Control layout)
            {
                return;
            }

            Vector2 finalLocal = dock.Position;
            // Position is relative to the parent layout, so the global start point is mapped into
            // the layout's local space through the inverse canvas transform.
            Vector2 fromLocal = layout.GetGlobalTransformWithCanvas().AffineInverse() * fromGlobal;
            dock.Position = new Vector2(finalLocal.X, fromLocal.Y);

            _qaSlideTween = dock.CreateTween();
            _qaSlideTween.SetEase(Tween.EaseType.Out);
            _qaSlideTween.SetTrans(Tween.TransitionType.Cubic);
            _qaSlideTween.TweenProperty(dock, "position", finalLocal, 0.16f);
            _qaSlideTween.Finished += () => _qaSlideTween = null;
        }

        /// <summary>
        /// Saves the host's ClipContents and ZIndex in fields so RestoreQuickAccessSlideHost can
        /// put them back. Clipping is turned off so the panel stays visible while it starts outside
        /// the host's rect. An absolute z-index of 30 draws it above neighbouring controls during
        /// the slide.
        /// </summary>
        private void SlideQuickAccessHostUp(Control host, Vector2 fromGlobal, Vector2 finalGlobal)
        {
            _qaSlideHost = host;
            _qaSlideHostClip = host.ClipContents;
            _qaSlideHostZ = host.ZIndex;
            host.ClipContents = false;
            host.ZIndex = 30;
            host.ZAsRelative = false;

            // Switching to top-left anchors while keeping the size lets the tween drive Position
            // freely; full-rect anchors would tie the rect to the host. FinishQuickAccessSlide
            // restores the full-rect anchoring.
            Vector2 panelSize = _quickAccessPanel.Size;
            _quickAccessPanel.SetAnchorsPreset(Control.LayoutPreset.TopLeft, false);
            _quickAccessPanel.Size = panelSize;
            _quickAccessPanel.GlobalPosition = fromGlobal;

            // The target is converted into host-local space because the tween animates the local
            // position property.
            Vector2 toLocal = host.GetGlobalTransformWithCanvas().AffineInverse() * finalGlobal;
            _qaSlideTween = _quickAccessPanel.CreateTween();
            _qaSlideTween.SetEase(Tween.EaseType.Out);
            _qaSlideTween.SetTrans(Tween.TransitionType.Cubic);
            _qaSlideTween.TweenProperty(_quickAccessPanel, "position", toLocal, 0.16f);
            // Unlike the dock slide, this path has to undo the anchor and host changes, so its
            // finish handler does more than clear the field.
            _qaSlideTween.Finished += FinishQuickAccessSlide;
        }

        /// <summary>
        /// Clears the field before killing the tween, so _qaSlideTween never refers to a killed
        /// tween, then restores the host's saved state. It is safe to call when no slide is
        /// running.
        /// </summary>
        private void StopQuickAccessSlide()
        {
            Tween tween = _qaSlideTween;
            _qaSlideTween = null;
            tween?.Kill();
            RestoreQuickAccessSlideHost();
        }

        /// <summary>
        /// Runs when the in-host slide completes. It restores the host, then re-anchors the panel
        /// to the full rect with zero offsets so it fills the host again. Skips the re-anchoring if
        /// the panel has been freed.
        /// </summary>
        private void FinishQuickAccessSlide()
        {
            _qaSlideTween = null;
            RestoreQuickAccessSlideHost();
            if (!GodotObject.IsInstanceValid(_quickAccessPanel))
            {
                return;
            }

            _quickAccessPanel.SetAnchorsPreset(Control.LayoutPreset.FullRect, false);
            _quickAccessPanel.OffsetLeft = 0f;
            _quickAccessPanel.OffsetTop = 0f;
            _quickAccessPanel.OffsetRight = 0f;
            _quickAccessPanel.OffsetBottom = 0f;
        }

        private void RestoreQuickAccessSlideHost()
        {
            // A freed host only drops the reference. The saved clip and z values mean something
            // only while _qaSlideHost is set.
            if (_qaSlideHost == null || !GodotObject.IsInstanceValid(_qaSlideHost))
            {
                _qaSlideHost = null;
                return;
            }

            _qaSlideHost.ClipContents = _qaSlideHostClip;
            _qaSlideHost.ZIndex = _qaSlideHostZ;
            _qaSlideHost = null;
        }

        /// <summary>
        /// Returns false without touching the layout when the layout is gone or slide panels are
        /// not set up. Otherwise it passes false to SetLandscapeQuickAboveFullScreen and returns
        /// whether that changed anything.
        /// </summary>
        private bool SyncLandscapeQuickAccessCover(MainScreenLayoutMode mode)
        {
            if (!GodotObject.IsInstanceValid(_mainLayout) || _slidePanels == null)
            {
                return false;
            }

            bool cover = false;
            return _mainLayout.SetLandscapeQuickAboveFullScreen(cover);
        }

        /// <summary>
        /// True only in portrait mode, with slide panels present and occluding the main screen, and
        /// with the inventory or skills panel open.
        /// </summary>
        private bool ShouldDockPortraitQuickAccess(MainScreenLayoutMode mode) =>
            mode == MainScreenLayoutMode.Portrait
            && _slidePanels is { OccludesMainScreen: true }
            && (_slidePanels.IsOpen("panel.inventory") || _slidePanels.IsOpen("panel.skills"));

        /// <summary>
        /// With no slide panel open, the chat row is always unblocked. Otherwise chat input is
        /// blocked while the pointer lies over the active overlay, so clicks on the overlay do not
        /// reach the chat row underneath. The pointer is taken from the argument, then from the
        /// viewport, then falls back to the origin.
        /// </summary>
        private void UpdateChatRowOverlayHitFilter(Vector2? mouseGlobal = null)
        {
            if (!GodotObject.IsInstanceValid(_chatRow))
            {
                return;
            }

            if (_slidePanels is not { HasOpenPanel: true })
            {
                SetChatRowInputBlocked(false);
                return;
            }

            Vector2 mouse = mouseGlobal
                ?? GetViewport()?.GetMousePosition()
                ?? Vector2.Zero;
            // Without a valid layout nothing counts as an overlay, so the chat row stays usable.
            bool blocked = GodotObject.IsInstanceValid(_mainLayout) && _mainLayout.IsGlobalPointOverActiveOverlay(mouse);
            SetChatRowInputBlocked(blocked);
        }

        /// <summary>
        /// Ignore lets clicks pass through, and Stop restores normal handling. The same filter goes
        /// on the row, the chat wrapper, its inner Input and the send button, so no part of the row
        /// still catches clicks. Blocking also drops focus and makes the input read-only, so typing
        /// cannot continue into a covered field.
        /// </summary>
        private void SetChatRowInputBlocked(bool blocked)
        {
            if (!GodotObject.IsInstanceValid(_chatRow))
            {
                return;
            }

            var filter = blocked ? Control.MouseFilterEnum.Ignore : Control.MouseFilterEnum.Stop;
            _chatRow.MouseFilter = filter;

            if (GodotObject.IsInstanceValid(_chatInput))
            {
                if (blocked && _chatInput.HasInputFocus())
                {
                    _chatInput.ReleaseFocus();
                }
                _chatInput.MouseFilter = filter;
                _chatInput.Input.MouseFilter = filter;
                _chatInput.Editable = !blocked;
            }

            if (GodotObject.IsInstanceValid(_sendChatButton))
            {
                _sendChatButton.MouseFilter = filter;
            }
        }

        private void UpdateSlidePanelButtonStates()
        {
            UpdateBottomActionButtonStates();
            UpdateActionLaunchMenuActiveStates();
        }

        /// <summary>
        /// Levels are requested only when the group panel is not already open and the player leads
        /// the group, so data is fetched just before the panel opens. The panel is opened either
        /// way.
        /// </summary>
        private void OnGroupButtonPressed()
        {
            if (!_slidePanels.IsOpen("panel.group")
                && BeldeVex.Autoload.GameSession.Instance.World.Player.IsGroupLeader)
            {
                Network.GroupCommands.RequestLevels(
                    BeldeVex.Autoload.GameSession.Instance.ConnectDialog);
            }

            OpenSlidePanel("panel.group");
        }

        private static void SetActionButtonPressed(Button button, bool pressed) => button.ButtonPressed = pressed;

        /// <summary>
        /// Looks only at the layout's direct CanvasLayer children named TopmostOverlay. It returns
        /// the first SlidePanelShell directly under such a layer, or null when there is none.
        /// </summary>
        private SlidePanelShell? FindOpenSlideShell()
        {
            foreach (Node child in _mainLayout.GetChildren())
            {
                if (child is not CanvasLayer layer || layer.Name != "TopmostOverlay")
                {
                    continue;
                }

                foreach (Node layerChild in layer.GetChildren())
                {
                    if (layerChild is SlidePanelShell shell)
                    {
                        return shell;
                    }
                }
            }

            return null;
        }

        private T? FindOpenSlidePanelContent<T>() where T : Control
        {
            SlidePanelShell? shell = FindOpenSlideShell();
            if (shell == null)
            {
                return null;
            }

            return FindChildControl<T>(shell);
        }

        /// <summary>
        /// Depth-first, pre-order search below node; node itself is never tested. Returns the first
        /// T found, or null.
        /// </summary>
        private static T? FindChildControl<T>(Node node) where T : Control
        {
            foreach (Node child in node.GetChildren())
            {
                if (child is T match)
                {
                    return match;
                }

                T? nested = FindChildControl<T>(child);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>
        /// The info panel updates first, then the location image, then the movement controls for
        /// the new location.
        /// </summary>
        private void OnChangeLocation()
        {
            TDSLoc loc = BeldeVex.Autoload.GameSession.Instance.World.Loc;
            AnimateLocationInfo(loc);
            OnNewLocationImage(loc);
            RefreshMovementControls();
        }

        /// <summary>
        /// Pushes the location, its resolved region name, the save zone and the current region to
        /// the info panel. Then refreshes the enter button, whose availability depends on the
        /// location.
        /// </summary>
        private void AnimateLocationInfo(TDSLoc loc)
        {
            if (!GodotObject.IsInstanceValid(_locationInfoPanel))
            {
                return;
            }

            WorldState world = BeldeVex.Autoload.GameSession.Instance.World;
            _locationInfoPanel.SetLocation(
                loc,
                ResolveRegionName(loc),
                world.SaveZone,
                world.CurrentRegion);
            RefreshLocationEnterButton();
        }

        private void RefreshLocationInfoEnter() => RefreshLocationEnterButton();

        /// <summary>
        /// Availability comes from LocationEnterRules, based on the current location's id and type,
        /// whether a building is present, and the player's clan.
        /// </summary>
        private bool CanShowLocationEnter()
        {
            WorldState world = GameSession.Instance.World;
            TDSLoc loc = world.Loc;
            return LocationEnterRules.CanEnter(
                loc.ID,
                loc.LocType,
                world.HasBuilding,
                world.Player.ClanID,
                true);
        }

        /// <summary>
        /// In portrait the button is placed from the portrait map geometry. In landscape it uses
        /// the cached image area, but only once both sides are positive. Otherwise only its
        /// availability is updated. The quick-access overlay and the info titles are refreshed in
        /// every case.
        /// </summary>
        private void RefreshLocationEnterButton()
        {
            if (!GodotObject.IsInstanceValid(_mainLayout))
            {
                return;
            }

            if (_mainLayout.CurrentMode == MainScreenLayoutMode.Portrait)
            {
                RefreshPortraitLocationEnterButton();
            }
            else if (_locationImageAreaWidth > 0f && _locationImageAreaHeight > 0f)
            {
                ApplyLocationEnterButtonLayout(_locationImageAreaWidth, _locationImageAreaHeight);
            }
            else if (GodotObject.IsInstanceValid(_locationEnterButton))
            {
                _locationEnterButton.SetAvailable(CanShowLocationEnter());
            }

            RefreshQuickAccessEnterOverlay();
            RefreshLocationInfoTitles();
        }

        /// <summary>
        /// Before the portrait strategy exists, or while the layout width is 1 pixel or less, only
        /// availability is set. Otherwise the map image is centred. For example, a width of 400 and
        /// a map 360 wide give offsetX 20. A map 300 tall in a 280-high section gives max(0, -10) =
        /// 0, so the offsets never go negative.
        /// </summary>
        private void RefreshPortraitLocationEnterButton()
        {
            PortraitMainScreenLayoutStrategy? strategy = _mainLayout.PortraitStrategy;
            if (strategy == null || _mainLayout.Size.X <= 1f)
            {
                if (GodotObject.IsInstanceValid(_locationEnterButton))
                {
                    _locationEnterButton.SetAvailable(CanShowLocationEnter());
                }
                return;
            }

            Vector2 mapSize = PortraitScrollLayout.ComputeLocationImageSize(_mainLayout.Size.X);
            float offsetX = Mathf.Max(0f, (_mainLayout.Size.X - mapSize.X) * 0.5f);
            float offsetY = Mathf.Max(0f, (strategy.SectionHeights.MapHeight - mapSize.Y) * 0.5f);
            ApplyPortraitLocationEnterButtonLayout(mapSize.X, mapSize.Y, offsetX, offsetY);
        }

        private void RefreshLocationInfoTitles()
        {
            if (!GodotObject.IsInstanceValid(_locationInfoPanel))
            {
                return;
            }

            // In portrait the info titles are hidden whenever the enter button can show, so the
            // two do not overlap.
            bool hideTitles = CanShowLocationEnter() && _mainLayout is { CurrentMode: MainScreenLayoutMode.Portrait };
            _locationInfoPanel.SetTitlesVisible(!hideTitles);
        }

        /// <summary>
        /// Needs both the panel and the button to be valid. It clears the page-label suppression
        /// and the click passthrough, then raises the enter button within the right block.
        /// </summary>
        private void RefreshQuickAccessEnterOverlay()
        {
            if (!GodotObject.IsInstanceValid(_quickAccessPanel) || !GodotObject.IsInstanceValid(_locationEnterButton))
            {
                return;
            }

            _quickAccessPanel.SetPageLabelSuppressedByEnter(false);
            _quickAccessPanel.ConfigureEnterClickPassthrough(false, default);
            EnsureEnterButtonAboveQuickAccess();
        }

        /// <summary>
        /// Moves the button into the right block if it is elsewhere, sets a z-index of 4, then
        /// reorders it above quick access.
        /// </summary>
        private void EnsureEnterButtonOnRightBlock()
        {
            if (!GodotObject.IsInstanceValid(_locationEnterButton) || !GodotObject.IsInstanceValid(_mainLayout))
            {
                return;
            }

            Control rightBlock = _mainLayout.RightBlock;
            if (_locationEnterButton.GetParent() != rightBlock)
            {
                _locationEnterButton.Reparent(rightBlock);
            }

            _locationEnterButton.ZIndex = 4;
            EnsureEnterButtonAboveQuickAccess();
        }

        /// <summary>
        /// Prefers the location info panel's parent as host and falls back to the combat dock host.
        /// Reparent is called with keep-global off, so the button keeps its local layout. Clipping
        /// keeps it inside the map area. It is moved to the last child and given z-index 20 so it
        /// draws above the host's other children.
        /// </summary>
        private void EnsureEnterButtonOnMapHost()
        {
            if (!GodotObject.IsInstanceValid(_locationEnterButton) || !GodotObject.IsInstanceValid(_mainLayout))
            {
                return;
            }

            Control? host = GodotObject.IsInstanceValid(_locationInfoPanel)
                ? _locationInfoPanel.GetParent() as Control
                : null;
            if (host == null || !GodotObject.IsInstanceValid(host))
            {
                host = _mainLayout.CombatDockHost;
            }

            if (!GodotObject.IsInstanceValid(host))
            {
                return;
            }

            host.ClipContents = true;
            if (_locationEnterButton.GetParent() != host)
            {
                _locationEnterButton.Reparent(host, false);
            }

            _locationEnterButton.ZIndex = 20;
            host.MoveChild(_locationEnterButton, host.GetChildCount() - 1);
        }

        /// <summary>
        /// Acts only when the button is already in the right block. The button goes last, then the
        /// action button row goes after it, so the row ends up drawn above the button; swapping the
        /// two moves would reverse that.
        /// </summary>
        private void EnsureEnterButtonAboveQuickAccess()
        {
            if (!GodotObject.IsInstanceValid(_locationEnterButton) || !GodotObject.IsInstanceValid(_mainLayout))
            {
                return;
            }

            Control rightBlock = _mainLayout.RightBlock;
            if (_locationEnterButton.GetParent() != rightBlock)
            {
                return;
            }

            rightBlock.MoveChild(_locationEnterButton, rightBlock.GetChildCount() - 1);
            if (GodotObject.IsInstanceValid(_actionButtonRow) && _actionButtonRow.GetParent() == rightBlock)
            {
                rightBlock.MoveChild(_actionButtonRow, rightBlock.GetChildCount() - 1);
            }
        }

        /// <summary>
        /// Desktop only. Both the main Enter key and keypad Enter bind to one id, ignore key
        /// repeats, and share a single guard and handler.
        /// </summary>
        private void RegisterEnterBuildingHotkey()
        {
            if (!UiMetrics.IsDesktopPcPlatform())
            {
                return;
            }

            _hotkeys.AddBinding(new GameHotkeyBinding
            {
                Id = GameHotkeyId.EnterBuilding,
                PhysicalKey = Key.Enter,
                IgnoreEcho = true,
            });
            _hotkeys.AddBinding(new GameHotkeyBinding
            {
                Id = GameHotkeyId.EnterBuilding,
                PhysicalKey = Key.KpEnter,
                IgnoreEcho = true,
            });
            _hotkeys.RegisterGuard(GameHotkeyId.EnterBuilding, CanUseMainScreenHotkey);
            _hotkeys.RegisterHandler(GameHotkeyId.EnterBuilding, OnEnterBuildingHotkey);
        }

        /// <summary>
        /// Non-desktop platforms get only Tab for chat focus and S for stats, with no guard and no
        /// echo filter. On desktop every binding goes through the main-screen guard, and Tab
        /// toggles the nearby group list instead.
        /// </summary>
        private void RegisterScreenHotkeys()
        {
            if (!UiMetrics.IsDesktopPcPlatform())
            {
                _hotkeys.AddBinding(new GameHotkeyBinding { Id = GameHotkeyId.ToggleChatFocus, PhysicalKey = Key.Tab });
                _hotkeys.AddBinding(new GameHotkeyBinding { Id = GameHotkeyId.ToggleStats, PhysicalKey = Key.S });
                _hotkeys.RegisterHandler(GameHotkeyId.ToggleChatFocus, ToggleChatInputFocus);
                _hotkeys.RegisterHandler(GameHotkeyId.ToggleStats, () => OpenSlidePanel("panel.stats"));
                return;
            }

            RegisterGuardedHotkey(GameHotkeyId.OpenInventory, Key.I, () => OpenSlidePanel("panel.inventory"));
            RegisterGuardedHotkey(GameHotkeyId.ToggleNearbyGroup, Key.Tab, OnToggleNearbyGroupHotkey);
            RegisterGuardedHotkey(GameHotkeyId.OpenSkills, Key.F, () => OpenSlidePanel("panel.skills"));
            RegisterGuardedHotkey(GameHotkeyId.OpenQuests, Key.Q, () => OpenSlidePanel("panel.quests"));
            RegisterGuardedHotkey(GameHotkeyId.ToggleStats, Key.S, () => OpenSlidePanel("panel.stats"));
            RegisterGuardedHotkey(GameHotkeyId.RunAway, Key.R, OnRunAwayHotkey);
            RegisterGuardedHotkey(GameHotkeyId.ProtectSelected, Key.D, OnProtectSelectedHotkey);
            RegisterGuardedHotkey(GameHotkeyId.OpenGroup, Key.U, () => OpenSlidePanel("panel.group"));
            RegisterGuardedHotkey(GameHotkeyId.OpenWorldMap, Key.M, () => OpenSlidePanel("panel.world_map"));
            RegisterGuardedHotkey(GameHotkeyId.OpenChat, Key.P, () => OpenSlidePanel("panel.chat"));
        }

        /// <summary>
        /// Each call adds one repeat-ignoring binding, the shared main-screen guard and the
        /// handler, all under the same id.
        /// </summary>
        private void RegisterGuardedHotkey(GameHotkeyId id, Key key, System.Action handler)
        {
            _hotkeys.AddBinding(new GameHotkeyBinding
            {
                Id = id,
                PhysicalKey = key,
                IgnoreEcho = true,
            });
            _hotkeys.RegisterGuard(id, CanUseMainScreenHotkey);
            _hotkeys.RegisterHandler(id, handler);
        }

        private void OnToggleNearbyGroupHotkey()
        {
            if (!GodotObject.IsInstanceValid(_entityStripPanel))
            {
                return;
            }

            _entityStripPanel.ToggleListMode();
        }

        /// <summary>
        /// Does nothing outside combat.
        /// </summary>
        private void OnRunAwayHotkey()
        {
            GameSession session = GameSession.Instance;
            if (!session.World.InCombat)
            {
                return;
            }

            session.ConnectDialog.RunAway();
        }

        /// <summary>
        /// Protects the entity currently selected in the entity list; does nothing without a
        /// selection.
        /// </summary>
        private void OnProtectSelectedHotkey()
        {
            GameSession session = GameSession.Instance;
            EntityBrief? target = session.World.FindSelectedInEntities();
            if (target == null)
            {
                return;
            }

            session.ProtectEntity(target);
        }

        /// <summary>
        /// Tries each closer in priority order and stops at the first that closes something. The
        /// order runs from popup windows and the topmost menu, through the action launch menu,
        /// smile, guild tree, inn, shop, bank and world map panels, to one slide panel. Returns
        /// false when nothing was open.
        /// </summary>
        private bool TryCloseForegroundWindow()
        {
            if (TryCloseTopPopupWindow())
            {
                return true;
            }

            if (TryCloseTopmostMenu())
            {
                return true;
            }

            if (GodotObject.IsInstanceValid(_actionLaunchMenu) && _actionLaunchMenu.IsOpen)
            {
                CloseActionLaunchMenu();
                return true;
            }

            if (TryHideSmilePanel())
            {
                return true;
            }

            if (TryCloseGuildTreePanel())
            {
                return true;
            }

            if (TryCloseInnPanel())
            {
                return true;
            }

            if (TryCloseShopPanel())
            {
                return true;
            }

            if (TryCloseBankPanel())
            {
                return true;
            }

            if (TryCloseWorldMap())
            {
                return true;
            }

            if (_slidePanels.TryHideOne())
            {
                return true;
            }

            return false;
        }

        private bool TryCloseTopmostMenu()
        {
            if (!GodotObject.IsInstanceValid(_mainLayout))
            {
                return false;
            }

            // Closes only when the topmost overlay child is an open ActionMenu; any other top
            // child is left alone.
            Node? top = _mainLayout.GetTopmostOverlayChild();
            if (top is not ContextMenu.ActionMenu { IsOpen: true } menu)
            {
                return false;
            }

            menu.RequestClose();
            return true;
        }

        /// <summary>
        /// Emits CloseRequested only when something is connected to it; emitting with no listener
        /// would report success while nothing closed. Otherwise it asks the first SlidePanelShell
        /// inside the window to close, under the same listener rule.
        /// </summary>
        private bool TryCloseTopPopupWindow()
        {
            Window? root = GetTree()?.Root;
            if (root == null)
            {
                return false;
            }

            Window? top = FindTopVisiblePopup(root);
            if (top == null)
            {
                return false;
            }

            if (HasSignalConnections(top, Window.SignalName.CloseRequested))
            {
                top.EmitSignal(Window.SignalName.CloseRequested);
                return true;
            }

            SlidePanelShell? shell = FindCloseShell(top);
            if (shell != null && HasSignalConnections(shell, SlidePanelShell.SignalName.CloseRequested))
            {
                shell.EmitSignal(SlidePanelShell.SignalName.CloseRequested);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks the tree depth-first, and every later match overrides earlier ones, so the result
        /// is the last visible Window in pre-order. DesktopSlideWindow instances are never picked,
        /// but their children are still searched, as are the children of hidden windows. The
        /// starting node itself is not considered.
        /// </summary>
        private static Window? FindTopVisiblePopup(Node node)
        {
            Window? top = null;
            int count = node.GetChildCount();
            for (int i = 0; i < count; i++)
            {
                Node child = node.GetChild(i);
                if (child is Window childWindow
                    && childWindow.Visible
                    && child is not DesktopSlideWindow)
                {
                    top = childWindow;
                }

                Window? nested = FindTopVisiblePopup(child);
                if (nested != null)
                {
                    top = nested;
                }
            }

            return top;
        }

        /// <summary>
        /// Unlike FindChildControl, this one tests the node itself first, then returns the first
        /// shell found in pre-order.
        /// </summary>
        private static SlidePanelShell? FindCloseShell(Node node)
        {
            if (node is SlidePanelShell shell)
            {
                return shell;
            }

            int count = node.GetChildCount();
            for (int i = 0; i < count; i++)
            {
                SlidePanelShell? nested = FindCloseShell(node.GetChild(i));
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        private static bool HasSignalConnections(Node node, StringName signal)
        {
            return node.GetSignalConnectionList(signal).Count > 0;
        }

        /// <summary>
        /// Desktop only: the A key, ignoring repeats, guarded by the main-screen check.
        /// </summary>
        private void RegisterAttackHotkey()
        {
            if (!UiMetrics.IsDesktopPcPlatform())
            {
                return;
            }

            _hotkeys.AddBinding(new GameHotkeyBinding
            {
                Id = GameHotkeyId.AttackSelected,
                PhysicalKey = Key.A,
                IgnoreEcho = true,
            });
            _hotkeys.RegisterGuard(GameHotkeyId.AttackSelected, () => CanUseMainScreenHotkey());
            _hotkeys.RegisterHandler(GameHotkeyId.AttackSelected, OnAttackSelectedHotkey);
        }

        /// <summary>
        /// Ignored while the entity strip shows the group, when the current location id is zero or
        /// negative, and when nothing is selected.
        /// </summary>
        private void OnAttackSelectedHotkey()
        {
            if (GodotObject.IsInstanceValid(_entityStripPanel) && _entityStripPanel.ShowGroup)
            {
                return;
            }

            GameSession session = GameSession.Instance;
            WorldState ws = session.World;
            if (ws.Loc.ID <= 0)
            {
                return;
            }

            EntityBrief? target = ws.FindSelectedInEntities();
            if (target == null)
            {
                return;
            }

            session.AttackEntity(target);
        }

        /// <summary>
        /// Desktop only. Each id gets one guard and one argument handler, and each binding carries
        /// its own argument. Plain digits 1–9 map through SlotIndexForNumpadDigit to slot indices.
        /// Ctrl plus a digit selects a page: Ctrl+1 through Ctrl+9 pick pages 0–8.
        /// </summary>
        private void RegisterQuickAccessHotkeys()
        {
            if (!UiMetrics.IsDesktopPcPlatform())
            {
                return;
            }

            _hotkeys.RegisterGuard(GameHotkeyId.UseQuickSlot, () => CanUseMainScreenHotkey());
            _hotkeys.RegisterArgumentHandler(GameHotkeyId.UseQuickSlot, OnUseQuickSlotHotkey);
            _hotkeys.RegisterGuard(GameHotkeyId.SelectQuickPage, () => CanUseMainScreenHotkey());
            _hotkeys.RegisterArgumentHandler(GameHotkeyId.SelectQuickPage, OnSelectQuickPageHotkey);

            for (int digit = 1; digit <= 9; digit++)
            {
                AddDigitHotkeys(
                    GameHotkeyId.UseQuickSlot,
                    digit,
                    0,
                    QuickAccessLayout.SlotIndexForNumpadDigit(digit));
            }

            for (int pageIndex = 0; pageIndex < 10; pageIndex++)
            {
                // The tenth page uses digit 0: pageIndex 9 maps to digit 0, and pageIndex 0 maps
                // to digit 1.
                int digit = pageIndex == 9 ? 0 : pageIndex + 1;
                AddDigitHotkeys(
                    GameHotkeyId.SelectQuickPage,
                    digit,
                    KeyModifierMask.MaskCtrl,
                    pageIndex);
            }
        }

        /// <summary>
        /// Each digit yields two bindings with the same modifiers and argument: one on the number
        /// row and one on the keypad.
        /// </summary>
        private void AddDigitHotkeys(GameHotkeyId id, int digit, KeyModifierMask modifiers, int argument)
        {
            AddDigitHotkey(id, NumberRowKey(digit), modifiers, argument);
            AddDigitHotkey(id, NumpadKey(digit), modifiers, argument);
        }

        private void AddDigitHotkey(GameHotkeyId id, Key key, KeyModifierMask modifiers, int argument)
        {
            _hotkeys.AddBinding(new GameHotkeyBinding
            {
                Id = id,
                PhysicalKey = key,
                Modifiers = modifiers,
                Argument = argument,
                IgnoreEcho = true,
            });
        }

        /// <summary>
        /// Indexes a static table by digit; the callers only pass 0–9.
        /// </summary>
        private static Key NumberRowKey(int digit)
        {
            return NumberRowKeys[digit];
        }

        private static Key NumpadKey(int digit)
        {
            return NumpadKeys[digit];
        }

        private void OnUseQuickSlotHotkey(int slotIndex)
        {
            if (!GodotObject.IsInstanceValid(_quickAccessPanel))
            {
                return;
            }

            _quickAccessPanel.TryActivateSlot(slotIndex);
        }

        private void OnSelectQuickPageHotkey(int pageIndex)
        {
            if (!GodotObject.IsInstanceValid(_quickAccessPanel))
            {
                return;
            }

            _quickAccessPanel.SelectPage(pageIndex);
        }

        /// <summary>
        /// Blocks main-screen hotkeys while a text input has focus in the hotkey window, or in the
        /// node's own window when none is set, and while a blocking game window is open.
        /// </summary>
        private bool CanUseMainScreenHotkey()
        {
            if (IsTextInputFocused(_hotkeyWindow ?? GetWindow()))
            {
                return false;
            }

            if (HasBlockingGameWindow())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the same availability check as the on-screen button, so the key cannot enter where
        /// the button would be hidden.
        /// </summary>
        private void OnEnterBuildingHotkey()
        {
            if (!CanShowLocationEnter())
            {
                return;
            }

            OnLocationEnterPressed();
        }

        /// <summary>
        /// Checks the chat input first, then treats any LineEdit or TextEdit that owns viewport
        /// focus as text input.
        /// </summary>
        private bool IsAnyTextInputFocused()
        {
            if (GodotObject.IsInstanceValid(_chatInput) && _chatInput.HasInputFocus())
            {
                return true;
            }

            Control? focus = GetViewport()?.GuiGetFocusOwner();
            return focus is LineEdit or TextEdit;
        }
    }
}
