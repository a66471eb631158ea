/*
 * Runs the location panel of the game screen. It works out whether a window is blocking the main
 * screen, sends location-enter commands and opens the matching panel, loads the location
 * background and animates the change, and lays out the image, minimap frame, info panel, enter
 * button and movement buttons for landscape and portrait modes. Each image load is tagged with a
 * generation number, so only the newest load's texture is applied. ApplyLocationTexture uses the
 * pending move direction and target id to choose between an instant swap, a slide and a fade. The
 * layout passes store the image area size in _locationImageAreaWidth/Height, and
 * ApplyMinimapDecorLayout reuses that size when a new texture changes the fitted image rect.
 */
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using BeldeVex.UI;

namespace BeldeVex.Scenes
{
    public partial class GameScreen
    {
        /// <summary>
        /// Returns true on the first of four checks that matches: slide panels covering the main
        /// screen, an open overlay, an open action launch menu, or a reconnecting session. A freed
        /// node counts as not blocking. The property pattern is also false when _slidePanels is
        /// null.
        /// </summary>
        private bool HasBlockingGameWindow()
        {
            if (_slidePanels is { OccludesMainScreen: true })
                return true;
            if (IsInstanceValid(_mainLayout) && _mainLayout.HasOpenOverlay())
                return true;
            if (IsInstanceValid(_actionLaunchMenu) && _actionLaunchMenu.IsOpen)
                return true;
            if (GameSession.Instance.IsReconnecting)
                return true;
            return false;
        }

        /// <summary>
        /// Sets the session flags for the current location type first, then sends the enter
        /// command, then may open the guild tree or the bank panel. The flags are always set before
        /// TrySend runs.
        /// </summary>
        private void OnLocationEnterPressed()
        {
            var session = GameSession.Instance;
            int locType = session.World.Loc.LocType;
            // Regular shop types set both the new-shop mark and the pending building enter.
            if (IsRegularShopEnter(locType))
            {
                session.World.Shop.MarkNewShop();
                session.SetPendingBuildingEnter();
            }
            else if (locType >= ChatFontSize && locType <= ChatFontSize + 1)
            {
                // The two consecutive types starting at ChatFontSize set only the pending building
                // enter, without the new-shop mark.
                session.SetPendingBuildingEnter();
            }
            else if (locType is 31 or 32)
            {
                // Types 31 and 32 set the new-shop mark but no pending building enter.
                session.World.Shop.MarkNewShop();
            }
            // The command is sent for every type, including types that matched none of the
            // branches above. TrySend's result is not checked, so the panel opening below runs
            // either way.
            LocationEnterCommands.TrySend(session.ConnectDialog, locType);
            // At most one panel opens, and the guild tree check comes first.
            if (IsGuildTreeLocation(locType))
                TryOpenGuildTreeOnEnter(locType);
            else if (locType == 13)
                OpenBankPanel();
        }

        /// <summary>
        /// Inclusive ranges 4–11 and 22–25, plus 35 and 36. For example, 8 and 24 match, while 12,
        /// 21 and 26 do not.
        /// </summary>
        private static bool IsRegularShopEnter(int locType)
            => locType is (>= 4 and <= 11) or (>= 22 and <= 25) or 35 or 36;

        /// <summary>
        /// Returns "" when the region id is zero or negative. A non-blank name on the current
        /// region wins when its id matches; otherwise the map lookup decides, and an unknown id
        /// also gives "".
        /// </summary>
        private static string ResolveRegionName(TDSLoc loc)
        {
            if (loc.RegionID <= 0)
                return "";
            var world = GameSession.Instance.World;
            var cur = world.CurrentRegion;
            if (cur.ID == loc.RegionID && !string.IsNullOrWhiteSpace(cur.Name))
                return cur.Name;
            return world.Map.TryGetRegionName(loc.RegionID, out var name) ? name : "";
        }

        /// <summary>
        /// The generation is increased before anything else, so a handler from an earlier load
        /// throws away its texture when it arrives. A pending move is cleared only when both ids
        /// are positive and they differ. For example, pending 120 with loc 121 is cleared, but loc
        /// 120 keeps it so ApplyLocationTexture can play a slide.
        /// </summary>
        private void OnNewLocationImage(TDSLoc loc)
        {
            _locationBackgroundGeneration++;
            uint generation = _locationBackgroundGeneration;
            if (loc.ID > 0 && _pendingTransitionLocationId > 0 && loc.ID != _pendingTransitionLocationId)
                ClearPendingMoveAttempt();

            // The transition is prepared even when the location id is invalid, which leaves it
            // ready for the clear below.
            _locationTransition.PrepareForNewLocationLoad();

            // A non-positive id clears the background without loading anything. The increased
            // generation still makes any load already in flight ignore its result.
            if (loc.ID <= 0)
            {
                ClearLocationBackground();
                return;
            }

            // Runs before the load starts, so the fallback can show while the texture is on its
            // way.
            BeginLocationImageLoad();
            ImageService.Instance.LoadPlayerLocation(loc, CreateLocationTextureHandler(generation));
        }

        /// <summary>
        /// The fallback is shown only when no texture is displayed. A previous image therefore
        /// stays on screen during the load instead of flashing to the fallback.
        /// </summary>
        private void BeginLocationImageLoad()
        {
            if (_displayedLocationTexture == null)
                _locationBackgroundFallback.Visible = true;
        }

        /// <summary>
        /// The lambda captures the generation of its own load. If load A has generation 5 and load
        /// B then sets 6, A's texture arrives, sees 5 != 6 and is dropped. Results are also ignored
        /// once this node is freed. A null texture clears the background.
        /// </summary>
        private System.Action<Texture2D?> CreateLocationTextureHandler(uint generation)
            => texture =>
            {
                if (!IsInstanceValid(this) || generation != _locationBackgroundGeneration)
                    return;
                if (texture == null)
                {
                    ClearLocationBackground();
                    return;
                }
                ApplyLocationTexture(texture);
            };

        /// <summary>
        /// Returns early when the same texture is already shown and a transition is playing, so the
        /// animation does not restart. Otherwise it uses up the pending move (direction null, id 0,
        /// tick count 0), so one pending move drives at most one transition. It then picks an
        /// instant swap, a slide or a fade.
        /// </summary>
        private void ApplyLocationTexture(Texture2D texture)
        {
            if (ReferenceEquals(_displayedLocationTexture, texture) && _locationTransition.IsPlaying)
                return;

            _locationBackgroundFallback.Visible = false;
            var loc = GameSession.Instance.World.Loc;
            // The pending values are copied to locals before the fields are reset, because the
            // branches below still need them.
            var direction = _pendingTransitionDirection;
            int pendingLocationId = _pendingTransitionLocationId;
            _pendingTransitionDirection = null;
            _pendingTransitionLocationId = 0;
            _pendingMoveTickCount = 0;
            var previousTexture = _displayedLocationTexture;
            _displayedLocationTexture = texture;
            // Runs after _displayedLocationTexture is updated, because the fitted display rect and
            // the frame both depend on the texture size.
            ApplyMinimapDecorLayout();
            // An instant swap happens when nothing was shown before or when the texture is
            // unchanged. Each of these cases also resets the pan and hides the swipe arrow at
            // once.
            if (previousTexture == null || ReferenceEquals(previousTexture, texture))
            {
                _locationTransition.ShowInstant(texture);
                _locationMapOverlay.ResetPan();
                _swipeArrow.DismissImmediately();
            }
            else if (direction.HasValue && pendingLocationId > 0 && loc.ID == pendingLocationId)
            {
                // A slide needs a direction and a current location equal to the pending target.
                // The overlay pans from the stored origin to the new coordinates over the same
                // 0.52 seconds as the arrow exit.
                float px = _pendingPanOriginX;
                float py = _pendingPanOriginY;
                float duration = 0.52f;
                _swipeArrow.PlayExitWithTransition(direction, duration);
                _locationMapOverlay.PlayPanTransition(px, py, loc.X, loc.Y, loc.Z, duration);
                _locationTransition.PlaySlide(previousTexture, texture, direction.Value);
            }
            else
            {
                float fadeDuration = PlayerListWidthFraction;
                // In the fade branch the arrow leaves with no direction, and the map pan is reset
                // instead of animated.
                _swipeArrow.PlayExitWithTransition(null, fadeDuration);
                _locationMapOverlay.ResetPan();
                _locationTransition.PlayFade(previousTexture, texture);
            }
        }

        /// <summary>
        /// Resets the pending move so a later texture cannot play a slide for an old move. It then
        /// drops the texture and shows the fallback. The decor is laid out again because, with no
        /// texture, the display rect becomes the whole container.
        /// </summary>
        private void ClearLocationBackground()
        {
            _pendingTransitionDirection = null;
            _pendingTransitionLocationId = 0;
            _pendingMoveTickCount = 0;
            _displayedLocationTexture = null;
            _locationTransition.ShowInstant(null);
            _locationBackgroundFallback.Visible = true;
            ApplyMinimapDecorLayout();
        }

        /// <summary>
        /// Landscape sizing comes from the RightBlock width and the TopBlock height. If TopBlock
        /// has no height yet, a fraction of the layout height is used. The pass does nothing while
        /// nodes are freed or the block has no size. The panel is centred horizontally, its top is
        /// moved down by the frame bleed, and its height covers the info block and the enter
        /// button.
        /// </summary>
        private void UpdateLocationImageLayout()
        {
            if (!IsInstanceValid(_locationImagePanel) || !IsInstanceValid(_mainLayout))
                return;
            if (_mainLayout.CurrentMode == MainScreenLayoutMode.Portrait)
            {
                UpdatePortraitLocationImageLayout();
                return;
            }
            Vector2 blockSize = _mainLayout.RightBlock.Size;
            if (blockSize.X <= 0f || blockSize.Y <= 0f)
                return;
            float blockHeight = _mainLayout.TopBlock.Size.Y;
            if (blockHeight <= 0f)
                blockHeight = Mathf.Floor(_mainLayout.Size.Y * PlayerListWidthFraction);
            Vector2 imageSize = LocationImageLayout.ComputeImageSize(blockHeight, blockSize.X);
            float imageWidth = imageSize.X;
            float imageHeight = imageSize.Y;
            float panelHeight = ComputeLocationPanelHeight(imageWidth, imageHeight);
            // Centres the image and clamps at zero. A 400-wide block with a 360-wide image gives
            // left = 20; an image wider than the block gives 0.
            float left = Mathf.Max(0f, Mathf.Round((blockSize.X - imageWidth) * 0.5f));
            _locationImagePanel.SetAnchorsPreset(LayoutPreset.TopLeft);
            _locationImagePanel.OffsetLeft = left;
            ApplyImageAreaLayout(imageWidth, imageHeight);
            float framePhotoTopBleed = ComputeMinimapFrameTopBleed(imageWidth, imageHeight);
            // The bleed moves the panel down by the amount the frame extends above the image.
            _locationImagePanel.OffsetTop = framePhotoTopBleed;
            _locationImagePanel.OffsetRight = left + imageWidth;
            _locationImagePanel.OffsetBottom = framePhotoTopBleed + panelHeight;
            ConfigureQuickAccessPanel();
        }

        /// <summary>
        /// Each axis uses the parent dock's size when it is larger than 1 pixel, and the portrait
        /// section heights otherwise, chosen separately for width and height. The pass does nothing
        /// if either result is still 1 or less.
        /// </summary>
        private void UpdatePortraitLocationImageLayout()
        {
            var portrait = _mainLayout.PortraitStrategy;
            if (portrait is null)
                return;
            var dockPanel = _locationImagePanel.GetParent() as Control;
            float imageWidth = dockPanel is not null && dockPanel.Size.X > 1f
                ? dockPanel.Size.X
                : portrait.SectionHeights.ImageWidth;
            float imageHeight = dockPanel is not null && dockPanel.Size.Y > 1f
                ? dockPanel.Size.Y
                : portrait.SectionHeights.MapHeight;
            if (imageWidth <= 1f || imageHeight <= 1f)
                return;
            _locationImagePanel.SetAnchorsPreset(LayoutPreset.TopLeft);
            _locationImagePanel.GrowHorizontal = Control.GrowDirection.Begin;
            _locationImagePanel.GrowVertical = Control.GrowDirection.Begin;
            _locationImagePanel.OffsetLeft = 0f;
            _locationImagePanel.OffsetTop = 0f;
            _locationImagePanel.OffsetRight = imageWidth;
            _locationImagePanel.OffsetBottom = imageHeight;
            _locationImagePanel.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            _locationImagePanel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            // The panel sits at the dock origin, so its content is laid out from zero.
            ApplyPortraitImageContentLayout(imageWidth, imageHeight, panelLeft: 0f, panelTop: 0f);
            ApplyPortraitLocationInfoLayout();
        }

        /// <summary>
        /// Same steps as ApplyImageAreaLayout, except for the final info and enter placement. It
        /// stores the area size that ApplyMinimapDecorLayout and DeferredPortraitMapButtons read
        /// later. Fallback, transition, trail and arrow fill the whole area, while the frame and
        /// overlays follow the fitted texture rect.
        /// </summary>
        private void ApplyPortraitImageContentLayout(
            float width,
            float height,
            float panelLeft,
            float panelTop)
        {
            _locationImageAreaWidth = width;
            _locationImageAreaHeight = height;
            _locationImageOriginX = 0f;
            _locationImageOriginY = 0f;
            SetControlRect(_locationBackgroundFallback, 0f, 0f, width, height);
            ApplyMinimapFrameLayout(width, height);
            SetControlRect(_locationTransition, 0f, 0f, width, height);
            ApplyMapOverlayLayout();
            SetControlRect(_locationSwipeTrail, 0f, 0f, width, height);
            SetControlRect(_swipeArrow, 0f, 0f, width, height);
            ApplyMinimapButtonLayouts(width, height);
            ApplyMoveButtonLayouts(width, height);
            ApplyPortraitLocationEnterButtonLayout(width, height, panelLeft, panelTop);
        }

        /// <summary>
        /// Moves the button onto the map host. The info panel is visible only while the button is
        /// hidden, because both share that space. The button fills its host with zero offsets. Its
        /// layout height is the host height, or 50 while the host has no size yet.
        /// </summary>
        private void ApplyPortraitLocationEnterButtonLayout(
            float containerWidth,
            float containerHeight,
            float originX,
            float originY)
        {
            if (!IsInstanceValid(_locationEnterButton))
                return;
            EnsureEnterButtonOnMapHost();
            bool show = CanShowLocationEnter();
            _locationEnterButton.SetAvailable(show);
            if (IsInstanceValid(_locationInfoPanel))
                _locationInfoPanel.Visible = !show;
            if (!show)
                return;
            var host = _locationEnterButton.GetParent() as Control;
            float hostHeight = host is not null && host.Size.Y > 1f
                ? host.Size.Y
                : 50f;
            _locationEnterButton.SetAnchorsPreset(LayoutPreset.FullRect);
            _locationEnterButton.OffsetLeft = 0f;
            _locationEnterButton.OffsetTop = 0f;
            _locationEnterButton.OffsetRight = 0f;
            _locationEnterButton.OffsetBottom = 0f;
            _locationEnterButton.ApplyLayout(hostHeight);
        }

        /// <summary>
        /// Landscape counterpart of ApplyPortraitImageContentLayout. It stores the area size and a
        /// zero origin, fills the background layers to the whole area, and fits the frame, overlays
        /// and buttons to the texture.
        /// </summary>
        private void ApplyImageAreaLayout(
            float width,
            float height)
        {
            _locationImageAreaWidth = width;
            _locationImageAreaHeight = height;
            _locationImageOriginX = 0f;
            _locationImageOriginY = 0f;
            SetControlRect(_locationBackgroundFallback, 0f, 0f, width, height);
            ApplyMinimapFrameLayout(width, height);
            SetControlRect(_locationTransition, 0f, 0f, width, height);
            ApplyMapOverlayLayout();
            SetControlRect(_locationSwipeTrail, 0f, 0f, width, height);
            SetControlRect(_swipeArrow, 0f, 0f, width, height);
            ApplyMinimapButtonLayouts(width, height);
            ApplyMoveButtonLayouts(width, height);
            ApplyLocationInfoPanelLayout(width, height);
            ApplyLocationEnterButtonLayout(width, height);
        }

        /// <summary>
        /// In portrait this defers to the portrait refresh. In landscape the button lives on the
        /// right block, so positions inside the image panel are shifted by the panel's offsets. The
        /// button is centred under the frame, with its top 19 pixels above the bottom of the info
        /// block so the two overlap.
        /// </summary>
        private void ApplyLocationEnterButtonLayout(
            float containerWidth,
            float containerHeight)
        {
            if (!IsInstanceValid(_locationEnterButton))
                return;
            if (_mainLayout.CurrentMode == MainScreenLayoutMode.Portrait)
            {
                RefreshPortraitLocationEnterButton();
                return;
            }
            EnsureEnterButtonOnRightBlock();
            bool show = CanShowLocationEnter();
            _locationEnterButton.SetAvailable(show);
            RefreshQuickAccessEnterOverlay();
            if (!show)
                return;
            var visual = ComputeMinimapFrameVisualRect(containerWidth, containerHeight);
            float infoBottom = visual.End.Y +
                LocationImageLayout.InfoBlockHeightForWidth(visual.Size.X);
            float buttonWidth =
                LocationImageLayout.EnterButtonWidthForWidth(visual.Size.X);
            float buttonHeight =
                LocationImageLayout.EnterButtonHeightForWidth(visual.Size.X);
            float buttonLeft = visual.Position.X +
                (visual.Size.X - buttonWidth) * 0.5f;
            // For example, frame bottom 300 and info height 40 give an info bottom of 340 and a
            // button top of 321. With a panel OffsetTop of 10, the absolute top becomes 331.
            float buttonTop = infoBottom - 19f;
            float absoluteLeft = _locationImagePanel.OffsetLeft + buttonLeft;
            float absoluteTop = _locationImagePanel.OffsetTop + buttonTop;
            SetControlRect(
                _locationEnterButton,
                absoluteLeft,
                absoluteTop,
                absoluteLeft + buttonWidth,
                absoluteTop + buttonHeight);
            _locationEnterButton.ApplyLayout(buttonHeight);
        }

        /// <summary>
        /// In landscape the panel sits right under the frame and spans the frame's width. Its
        /// height comes from that width, and its titles are switched on.
        /// </summary>
        private void ApplyLocationInfoPanelLayout(
            float containerWidth,
            float containerHeight)
        {
            if (!IsInstanceValid(_locationInfoPanel))
                return;
            if (_mainLayout.CurrentMode == MainScreenLayoutMode.Portrait)
            {
                ApplyPortraitLocationInfoLayout();
                return;
            }
            var visual = ComputeMinimapFrameVisualRect(containerWidth, containerHeight);
            float height =
                LocationImageLayout.InfoBlockHeightForWidth(visual.Size.X);
            SetControlRect(
                _locationInfoPanel,
                visual.Position.X,
                visual.End.Y,
                visual.End.X,
                visual.End.Y + height);
            _locationInfoPanel.Visible = true;
            _locationInfoPanel.SetTitlesVisible(true);
            _locationInfoPanel.RefreshLayout();
        }

        /// <summary>
        /// Lays out the decor again using the stored area size, for example after a texture change
        /// alters the fitted rect. It does nothing until a layout pass has stored a positive size.
        /// The panel top and bottom are also recomputed because the frame bleed depends on the
        /// texture. The left and right offsets are left as they are.
        /// </summary>
        private void ApplyMinimapDecorLayout()
        {
            if (_locationImageAreaWidth <= 0f || _locationImageAreaHeight <= 0f)
                return;
            if (_mainLayout.CurrentMode == MainScreenLayoutMode.Portrait)
            {
                ApplyPortraitMinimapDecorLayout();
                return;
            }
            ApplyMinimapFrameLayout(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            ApplyMapOverlayLayout();
            ApplyMinimapButtonLayouts(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            ApplyMoveButtonLayouts(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            ApplyLocationInfoPanelLayout(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            ApplyLocationEnterButtonLayout(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            float panelHeight = ComputeLocationPanelHeight(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            float framePhotoTopBleed = ComputeMinimapFrameTopBleed(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            _locationImagePanel.OffsetTop = framePhotoTopBleed;
            _locationImagePanel.OffsetBottom =
                framePhotoTopBleed + panelHeight;
            ConfigureQuickAccessPanel();
        }

        /// <summary>
        /// Portrait version of the decor pass. It does not touch the panel offsets and configures
        /// the portrait quick-access panel instead.
        /// </summary>
        private void ApplyPortraitMinimapDecorLayout()
        {
            ApplyMinimapFrameLayout(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            ApplyMapOverlayLayout();
            ApplyMinimapButtonLayouts(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            ApplyMoveButtonLayouts(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            ApplyPortraitLocationInfoLayout();
            ApplyPortraitLocationEnterButtonLayout(
                _locationImageAreaWidth,
                _locationImageAreaHeight,
                originX: 0f,
                originY: 0f);
            ConfigurePortraitQuickAccessPanel();
        }

        /// <summary>
        /// Fills the parent and follows the same rule as the portrait enter button: the panel is
        /// visible only when the enter button cannot show.
        /// </summary>
        private void ApplyPortraitLocationInfoLayout()
        {
            if (!IsInstanceValid(_locationInfoPanel))
                return;
            _locationInfoPanel.SetAnchorsPreset(LayoutPreset.FullRect);
            _locationInfoPanel.OffsetLeft = 0f;
            _locationInfoPanel.OffsetTop = 0f;
            _locationInfoPanel.OffsetRight = 0f;
            _locationInfoPanel.OffsetBottom = 0f;
            _locationInfoPanel.Visible = !CanShowLocationEnter();
            _locationInfoPanel.RefreshLayout();
        }

        /// <summary>
        /// First moves the chrome back onto the image panel, undoing any portrait reparenting. Then
        /// it puts 54-pixel buttons in two corners of the frame: map at the top-left and ground at
        /// the bottom-right.
        /// </summary>
        private void ApplyMinimapButtonLayouts(
            float containerWidth,
            float containerHeight)
        {
            if (_mainLayout.CurrentMode == MainScreenLayoutMode.Portrait)
            {
                ApplyPortraitMinimapButtonLayouts(containerWidth, containerHeight);
                return;
            }
            RestoreLandscapeMapChrome();
            const float buttonDiameter = 54f;
            var placementFrame = ComputeMinimapFrameVisualRect(
                containerWidth,
                containerHeight);
            if (IsInstanceValid(_mapOpenButton))
            {
                _mapOpenButton.ApplyDiameter(buttonDiameter);
                SetControlRect(
                    _mapOpenButton,
                    placementFrame.Position.X,
                    placementFrame.Position.Y,
                    placementFrame.Position.X + buttonDiameter,
                    placementFrame.Position.Y + buttonDiameter);
            }
            if (IsInstanceValid(_groundOpenButton))
            {
                _groundOpenButton.ApplyDiameter(buttonDiameter);
                SetControlRect(
                    _groundOpenButton,
                    placementFrame.End.X - buttonDiameter,
                    placementFrame.End.Y - buttonDiameter,
                    placementFrame.End.X,
                    placementFrame.End.Y);
            }
        }

        /// <summary>
        /// When onDock is true, the area is in dock-host coordinates and both buttons are moved
        /// onto the dock. The buttons sit on a frame 1.1 times the image size, and their size comes
        /// from that frame's width.
        /// </summary>
        private void ApplyPortraitMinimapButtonLayouts(
            float containerWidth,
            float containerHeight)
        {
            bool onDock = TryPortraitButtonArea(
                containerWidth,
                containerHeight,
                out var area);
            var quickAccessImage = FrameAroundImage(area);
            float quickAccessSize =
                LocationImageLayout.PortraitEdgeButtonSize(quickAccessImage.Size.X);
            if (IsInstanceValid(_mapOpenButton))
            {
                PlacePortraitChrome(_mapOpenButton, onDock);
                _mapOpenButton.ApplyDiameter(quickAccessSize);
                SetControlRect(
                    _mapOpenButton,
                    quickAccessImage.Position.X,
                    quickAccessImage.Position.Y,
                    quickAccessImage.Position.X + quickAccessSize,
                    quickAccessImage.Position.Y + quickAccessSize);
            }
            if (IsInstanceValid(_groundOpenButton))
            {
                PlacePortraitChrome(_groundOpenButton, onDock);
                _groundOpenButton.ApplyDiameter(quickAccessSize);
                SetControlRect(
                    _groundOpenButton,
                    quickAccessImage.End.X - quickAccessSize,
                    quickAccessImage.End.Y - quickAccessSize,
                    quickAccessImage.End.X,
                    quickAccessImage.End.Y);
            }
        }

        /// <summary>
        /// The overlay covers the frame, and the buttons are placed in the overlay's own
        /// coordinates, partly outside it. Forward and back are centred 8 pixels above and below.
        /// Up sits at the top-right and down at the bottom-left. Left and right are vertically
        /// centred. Each side button reaches 4 pixels past the frame edge.
        /// </summary>
        private void ApplyMoveButtonLayouts(
            float containerWidth,
            float containerHeight)
        {
            if (!IsInstanceValid(_moveOverlay))
                return;
            if (_mainLayout.CurrentMode == MainScreenLayoutMode.Portrait)
            {
                ApplyPortraitMoveButtonLayouts(containerWidth, containerHeight);
                return;
            }
            RestoreLandscapeMapChrome();
            var frame = ComputeMinimapFrameVisualRect(
                containerWidth,
                containerHeight);
            SetControlRect(
                _moveOverlay,
                frame.Position.X,
                frame.Position.Y,
                frame.End.X,
                frame.End.Y);
            float width = frame.Size.X;
            float height = frame.Size.Y;
            float buttonSize =
                LocationImageLayout.MoveButtonSizeForFrame(width);
            // With a 300x200 frame and 40-pixel buttons, forward spans x 130–170 and y -8–32, and
            // right spans x 264–304 and y 80–120.
            float half = buttonSize * 0.5f;
            float centerX = width * 0.5f;
            float centerY = height * 0.5f;
            const float lateralInset = 4f;
            if (IsInstanceValid(_btnForward))
            {
                float top = -8f;
                SetControlRect(
                    _btnForward,
                    centerX - half,
                    top,
                    centerX + half,
                    top + buttonSize);
            }
            if (IsInstanceValid(_btnUp))
            {
                float top = -8f;
                float right = width + lateralInset;
                SetControlRect(
                    _btnUp,
                    right - buttonSize,
                    top,
                    right,
                    top + buttonSize);
            }
            if (IsInstanceValid(_btnLeft))
            {
                SetControlRect(
                    _btnLeft,
                    -lateralInset,
                    centerY - half,
                    -lateralInset + buttonSize,
                    centerY + half);
            }
            if (IsInstanceValid(_btnRight))
            {
                SetControlRect(
                    _btnRight,
                    width + lateralInset - buttonSize,
                    centerY - half,
                    width + lateralInset,
                    centerY + half);
            }
            if (IsInstanceValid(_btnDown))
            {
                float bottom = height + 8f;
                SetControlRect(
                    _btnDown,
                    -lateralInset,
                    bottom - buttonSize,
                    -lateralInset + buttonSize,
                    bottom);
            }
            if (IsInstanceValid(_btnBack))
            {
                float bottom = height + 8f;
                SetControlRect(
                    _btnBack,
                    centerX - half,
                    bottom - buttonSize,
                    centerX + half,
                    bottom);
            }
        }

        /// <summary>
        /// Same arrangement as landscape, but around the 1.1-times frame. The overlay itself
        /// ignores the mouse and does not clip, so buttons placed outside its rect still draw and
        /// receive input.
        /// </summary>
        private void ApplyPortraitMoveButtonLayouts(
            float containerWidth,
            float containerHeight)
        {
            bool onDock = TryPortraitButtonArea(
                containerWidth,
                containerHeight,
                out var area);
            var frame = FrameAroundImage(area);
            PlacePortraitChrome(_moveOverlay, onDock);
            _moveOverlay.MouseFilter = Control.MouseFilterEnum.Ignore;
            _moveOverlay.ClipContents = false;
            SetControlRect(_moveOverlay, frame);
            float size =
                LocationImageLayout.PortraitEdgeButtonSize(frame.Size.X);
            float half = size * 0.5f;
            float centerX = frame.Size.X * 0.5f;
            float centerY = frame.Size.Y * 0.5f;
            const float side = 4f;
            const float vertical = 8f;
            float topY = -vertical;
            float bottomY = frame.Size.Y + vertical;
            PlacePortraitMoveButton(
                _btnForward,
                centerX - half,
                topY,
                size);
            PlacePortraitMoveButton(
                _btnUp,
                frame.Size.X + side - size,
                topY,
                size);
            PlacePortraitMoveButton(
                _btnLeft,
                -side,
                centerY - half,
                size);
            PlacePortraitMoveButton(
                _btnRight,
                frame.Size.X + side - size,
                centerY - half,
                size);
            PlacePortraitMoveButton(
                _btnDown,
                -side,
                bottomY - size,
                size);
            PlacePortraitMoveButton(
                _btnBack,
                centerX - half,
                bottomY - size,
                size);
        }

        /// <summary>
        /// Scales the rect by 1.1 about its centre. For example, an image at (10,20) sized 100x50
        /// becomes a rect at (5,17.5) sized 110x55.
        /// </summary>
        private static Rect2 FrameAroundImage(Rect2 image)
        {
            const float frameScale = 1.1f;
            var size = image.Size * frameScale;
            var origin = (size - image.Size) * 0.5f;
            return new Rect2(image.Position - origin, size);
        }

        /// <summary>
        /// Applies the portrait button layouts again using the stored area size. It does nothing
        /// outside portrait mode or before a size of at least 1 pixel is stored.
        /// </summary>
        private void DeferredPortraitMapButtons()
        {
            if (!IsInstanceValid(_mainLayout)
                || _mainLayout.CurrentMode != MainScreenLayoutMode.Portrait)
                return;
            if (_locationImageAreaWidth < 1f || _locationImageAreaHeight < 1f)
                return;
            ApplyPortraitMinimapButtonLayouts(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            ApplyPortraitMoveButtonLayouts(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
        }

        /// <summary>
        /// Gives the button a square of the given size at (left, top). A freed button is skipped.
        /// </summary>
        private void PlacePortraitMoveButton(
            SmallStateButton button,
            float left,
            float top,
            float size)
        {
            if (!IsInstanceValid(button))
                return;
            button.ApplyButtonSize(size);
            SetControlRect(button, left, top, left + size, top + size);
        }

        /// <summary>
        /// Returns true when the map panel can be expressed in dock-host coordinates. The fitted
        /// texture rect is then shifted into the dock, and the whole dock rect is used if the
        /// fitted rect is under 8 pixels. Returns false with the fitted rect in container
        /// coordinates otherwise.
        /// </summary>
        private bool TryPortraitButtonArea(
            float containerWidth,
            float containerHeight,
            out Rect2 area)
        {
            if (TryPortraitMapRectInDock(out var dockRect))
            {
                var local = GetLocationImageDisplayRect(
                    dockRect.Size.X,
                    dockRect.Size.Y);
                area = local.Size.X >= 8f && local.Size.Y >= 8f
                    ? new Rect2(dockRect.Position + local.Position, local.Size)
                    : dockRect;
                return true;
            }
            area = GetLocationImageDisplayRect(containerWidth, containerHeight);
            return false;
        }

        /// <summary>
        /// Fails when a node is freed, when the parent is not a Control, when the parent is the
        /// dock host itself, or when either side is under 8 pixels. Siblings of the host need only
        /// their position difference. Other cases map the panel's global corners through the
        /// inverse of the host's canvas transform.
        /// </summary>
        private bool TryPortraitMapRectInDock(out Rect2 rect)
        {
            rect = default;
            if (!IsInstanceValid(_mainLayout)
                || !IsInstanceValid(_locationImagePanel))
                return false;
            if (_locationImagePanel.GetParent() is not Control mapPanel)
                return false;
            var host = _mainLayout.CombatDockHost;
            if (!IsInstanceValid(host) || ReferenceEquals(mapPanel, host)
                || mapPanel.Size.X < 8f || mapPanel.Size.Y < 8f)
                return false;
            if (mapPanel.GetParent() == host.GetParent())
            {
                rect = new Rect2(mapPanel.Position - host.Position, mapPanel.Size);
                return true;
            }
            var hostInverse = host.GetGlobalTransformWithCanvas().AffineInverse();
            var mapGlobal = mapPanel.GetGlobalRect();
            var position = hostInverse * mapGlobal.Position;
            var end = hostInverse * mapGlobal.End;
            rect = new Rect2(position, end - position);
            return rect.Size.X >= 8f && rect.Size.Y >= 8f;
        }

        /// <summary>
        /// When onDock is true, the node is moved onto the dock host and to its last child slot so
        /// it draws after its siblings. In every case it gets an absolute Z index of 40 so it
        /// layers above the map.
        /// </summary>
        private void PlacePortraitChrome(Control node, bool onDock)
        {
            if (!IsInstanceValid(node))
                return;
            if (onDock && IsInstanceValid(_mainLayout))
            {
                var host = _mainLayout.CombatDockHost;
                if (IsInstanceValid(host))
                {
                    if (node.GetParent() != host)
                        node.Reparent(host, keepGlobalTransform: false);
                    // This runs even when the node is already a child, so the node returns to the
                    // top after other children are added.
                    host.MoveChild(node, host.GetChildCount() - 1);
                }
            }
            node.ZAsRelative = false;
            node.ZIndex = 40;
        }

        /// <summary>
        /// Undoes the portrait placement: the chrome goes back to the image panel with relative Z
        /// indexes 4, 6 and 5, and every move button is reset to ChatInputRowHeight. Both landscape
        /// button passes call this, and reparenting happens only when the parent differs.
        /// </summary>
        private void RestoreLandscapeMapChrome()
        {
            RestoreMapChromeToImage(_moveOverlay, 4);
            if (IsInstanceValid(_moveOverlay))
                _moveOverlay.MouseFilter = Control.MouseFilterEnum.Ignore;
            RestoreMapChromeToImage(_mapOpenButton, 6);
            RestoreMapChromeToImage(_groundOpenButton, 5);
            float moveSize = ChatInputRowHeight;
            ApplyMoveButtonSize(_btnUp, moveSize);
            ApplyMoveButtonSize(_btnDown, moveSize);
            ApplyMoveButtonSize(_btnForward, moveSize);
            ApplyMoveButtonSize(_btnBack, moveSize);
            ApplyMoveButtonSize(_btnLeft, moveSize);
            ApplyMoveButtonSize(_btnRight, moveSize);
        }

        private static void ApplyMoveButtonSize(SmallStateButton button, float size)
        {
            if (IsInstanceValid(button))
                button.ApplyButtonSize(size);
        }

        /// <summary>
        /// keepGlobalTransform is false, so the node keeps its local offsets, which the caller then
        /// sets with SetControlRect.
        /// </summary>
        private void RestoreMapChromeToImage(Control node, int zIndex)
        {
            if (!IsInstanceValid(node) || !IsInstanceValid(_locationImagePanel))
                return;
            if (node.GetParent() != _locationImagePanel)
                node.Reparent(_locationImagePanel, keepGlobalTransform: false);
            node.ZAsRelative = true;
            node.ZIndex = zIndex;
        }

        /// <summary>
        /// Both overlays get the fitted display rect shifted by the stored image origin. The two
        /// layout passes above set that origin to zero. A redraw is queued so the map overlay draws
        /// at its new size.
        /// </summary>
        private void ApplyMapOverlayLayout()
        {
            var displayRect = GetLocationImageDisplayRect(
                _locationImageAreaWidth,
                _locationImageAreaHeight);
            Vector2 overlayOrigin = new Vector2(
                _locationImageOriginX,
                _locationImageOriginY);
            SetControlRect(
                _locationMinimapDecorOverlay,
                new Rect2(displayRect.Position + overlayOrigin, displayRect.Size));
            SetControlRect(
                _locationMapOverlay,
                new Rect2(displayRect.Position + overlayOrigin, displayRect.Size));
            _locationMapOverlay.QueueRedraw();
        }

        private void ApplyMinimapFrameLayout(
            float width,
            float height)
        {
            SetControlRect(_locationMinimapFrame,
                ComputeMinimapFrameAbsoluteRect(width, height));
        }

        /// <summary>
        /// With no texture the display rect is the whole container. Otherwise the texture is fitted
        /// into the container by its pixel size.
        /// </summary>
        private Rect2 GetLocationImageDisplayRect(
            float containerWidth,
            float containerHeight)
        {
            var containerSize = new Vector2(containerWidth, containerHeight);
            if (_displayedLocationTexture != null)
            {
                return LocationImageLayout.ComputeTextureFitRect(
                    containerSize,
                    _displayedLocationTexture.GetSize());
            }
            return new Rect2(Vector2.Zero, containerSize);
        }

        /// <summary>
        /// The frame is computed relative to the fitted size and then shifted by the fitted
        /// position into container coordinates.
        /// </summary>
        private Rect2 ComputeMinimapFrameAbsoluteRect(
            float containerWidth,
            float containerHeight)
        {
            var displayRect = GetLocationImageDisplayRect(
                containerWidth,
                containerHeight);
            var frameRect = LocationImageLayout.ComputeMinimapFrameRect(
                displayRect.Size);
            return new Rect2(displayRect.Position + frameRect.Position, frameRect.Size);
        }

        /// <summary>
        /// The content bottom is the frame bottom plus the info block height plus the height kept
        /// for the enter button.
        /// </summary>
        private float ComputeLocationPanelContentBottom(
            float imageWidth,
            float imageHeight)
        {
            var frame = ComputeMinimapFrameVisualRect(imageWidth, imageHeight);
            float infoHeight =
                LocationImageLayout.InfoBlockHeightForWidth(frame.Size.X);
            float buttonReservedHeight =
                LocationImageLayout.EnterButtonReservedHeightForWidth(frame.Size.X);
            return frame.End.Y + infoHeight + buttonReservedHeight;
        }

        /// <summary>
        /// The panel is never shorter than the image, even when the frame and info block end
        /// higher.
        /// </summary>
        private float ComputeLocationPanelHeight(
            float imageWidth,
            float imageHeight)
        {
            return Mathf.Max(
                imageHeight,
                ComputeLocationPanelContentBottom(imageWidth, imageHeight));
        }

        /// <summary>
        /// Before any layout has stored a size, it uses 300x200. The shared bottom matches the
        /// enter button bottom from ApplyLocationEnterButtonLayout. For example, frame bottom 300,
        /// info 40 and button 30 give 300 + 40 - 19 + 30 = 351. With OffsetTop 10, that gives 10 +
        /// 351 - 36 = 325.
        /// </summary>
        private float ComputeQuickAccessPanelTop()
        {
            if (!IsInstanceValid(_locationImagePanel))
                return 0f;
            float imageWidth = _locationImageAreaWidth > 0f
                ? _locationImageAreaWidth
                : 300f;
            float imageHeight = _locationImageAreaHeight > 0f
                ? _locationImageAreaHeight
                : 200f;
            var frame = ComputeMinimapFrameVisualRect(imageWidth, imageHeight);
            float imageWidthShown = frame.Size.X;
            float infoHeight =
                LocationImageLayout.InfoBlockHeightForWidth(imageWidthShown);
            float enterOverhang = 19f;
            float buttonHeight =
                LocationImageLayout.EnterButtonHeightForWidth(imageWidthShown);
            float sharedInfoBottom = frame.End.Y + infoHeight - enterOverhang
                + buttonHeight;
            float bleed = _locationImagePanel.OffsetTop
                + sharedInfoBottom - 36f;
            return bleed;
        }

        private Rect2 ComputeMinimapFrameVisualRect(
            float containerWidth,
            float containerHeight)
        {
            return ComputeMinimapFrameAbsoluteRect(containerWidth, containerHeight);
        }

        /// <summary>
        /// Returns how far the frame reaches above the container top. A frame at y = -12 gives 12,
        /// and a frame at or below the top gives 0.
        /// </summary>
        private float ComputeMinimapFrameTopBleed(
            float containerWidth,
            float containerHeight)
        {
            var frame = ComputeMinimapFrameAbsoluteRect(containerWidth, containerHeight);
            return Mathf.Max(0f, -frame.Position.Y);
        }
    }
}
