/*
 * Shows a pannable, zoomable preview of one floor of the world map, with a toolbar for zoom,
 * floor, a location-ID box and route controls above a canvas. All view state lives in the panel: a
 * pixel cell size, the shown floor, and a pixel scroll point drawn at the canvas centre. PaintMap
 * turns that state into grid origin and offsets for MapGraphPainter. Mouse, touch, pinch and
 * magnify input go through HandleGuiInput, which sorts them into pans, zooms, single taps that
 * show a cell or region hint, and double taps that plan a route and start walking it. GameSession
 * events keep the view, hint and route buttons in step with the player.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Map;
using Godot;

namespace BeldeVex.UI;

/// <summary>Bảng bản đồ xem trước — pan, zoom, tầng; bản đồ được vẽ trong <see cref="WorldMapCanvas"/>.</summary>
public partial class WorldMapPanel : VBoxContainer, IUiResizeAware
{
    /// <summary>
    /// Pixels per grid cell for each zoom step, ordered largest to smallest, so index 0 is the
    /// zoom-in limit and the last entry the zoom-out limit.
    /// </summary>
    static readonly int[] ZoomCellSizes = [45, 30, 15, 10, 5];
    /// <summary>
    /// Parallel to ZoomCellSizes; entries are percentages of the default 30 px cell.
    /// </summary>
    static readonly string[] ZoomLabels = ["150%", "100%", "50%", "30%", "15%"];
    const int DefaultZoomIndex = 1;
    const int LevelLabelFontSize = 19;

    WorldMapCanvas _mapCanvas = null!;
    readonly MapGraphPainter _painter = new();
    readonly MapAdjacentFloorFade _adjacentFloorFade = new();
    SmallStateButton _routeFollowButton = null!;
    SmallStateButton _routeCancelButton = null!;
    SmallStateButton _routeStopButton = null!;
    Control _routeToolbarGap = null!;
    SmallStateButton _zoomInButton = null!;
    SmallStateButton _zoomOutButton = null!;
    Label _zoomLabel = null!;
    SmallStateButton _levelUpButton = null!;
    SmallStateButton _levelDownButton = null!;
    Label _levelLabel = null!;
    LineEdit _targetIdInput = null!;
    SmallStateButton _targetIdGoButton = null!;
    string _targetIdDigitsText = "";
    TapHintPopup _locHintPopup = null!;
    RegionMapHint _regionHint = null!;
    int _hintLocationId;
    Vector2 _hintAnchorGlobal;

    /// <summary>
    /// Current pixels per cell. It stays within 5..45 but can sit between steps after a pinch or
    /// magnify gesture.
    /// </summary>
    float _cellSize = ZoomCellSizes[DefaultZoomIndex];
    /// <summary>
    /// Floor being shown. It can differ from the player's floor after the level buttons are used.
    /// </summary>
    int _floorZ;
    /// <summary>
    /// Pixel offset from the map's MinX/MinY corner that is drawn at the canvas centre (see
    /// MapCoord and PaintMap), not at the top-left.
    /// </summary>
    Vector2 _scrollTopLeft;
    /// <summary>
    /// Cached half of the canvas size. It is refreshed when painting and before zooming, because
    /// the canvas can resize between frames.
    /// </summary>
    Vector2 _viewHalf;

    /// <summary>
    /// Two taps count as a double tap only within 0.4 s and 28 px of each other.
    /// </summary>
    const double DoubleTapMaxSeconds = 0.4;
    const float DoubleTapSlopPixels = 28;
    /// <summary>
    /// A plain press must move 12 px before it becomes a drag; smaller movement still ends as a
    /// tap.
    /// </summary>
    const float DragSlopPixels = 12;
    /// <summary>
    /// Tighter slop for presses on region labels: moving more than 4 px on either axis turns a
    /// label press into a drag.
    /// </summary>
    const float LabelClickSlopPx = 4;
    /// <summary>Tránh bấm Dừng ngay sau Bắt đầu (spam gọi mất path / trông như recalc).</summary>
    const double RouteStopArmDelaySeconds = 1.0;

    bool _dragging;
    /// <summary>
    /// When false, the Stop button stays disabled while walking. BeginRouteStopCooldown clears it
    /// and the one-shot timer sets it back.
    /// </summary>
    bool _routeStopArmed = true;
    Timer? _routeStopArmTimer;
    Vector2 _dragStart;
    Vector2 _scrollAtDragStart;
    bool _pointerDown;
    /// <summary>
    /// Touch indices of the primary and secondary fingers, -1 when free. The second finger only
    /// starts a pinch.
    /// </summary>
    int _touchA = -1;
    int _touchB = -1;
    Vector2 _touchPosA;
    Vector2 _touchPosB;
    bool _pinching;
    /// <summary>
    /// Set when a pinch happens so the next EndPointer swallows the release instead of treating it
    /// as a tap.
    /// </summary>
    bool _pinchConsumed;
    float _pinchDistance;
    Vector2 _pinchMid;
    /// <summary>
    /// Set by any screen touch, so mouse events emulated from touch are ignored until a left-button
    /// release clears it.
    /// </summary>
    bool _swallowEmulatedMouse;
    /// <summary>
    /// True while the current press began on a region label; _labelRegionId holds that label's
    /// region.
    /// </summary>
    bool _labelPress;
    int _labelRegionId;
    Vector2 _pointerDownPos;
    /// <summary>
    /// Time in seconds of the last single tap; 0 means none, so the next tap cannot finish a double
    /// tap.
    /// </summary>
    double _lastTapTime;
    Vector2 _lastTapPos;

    public override void _Ready()
    {
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        AddThemeConstantOverride("separation", 10);

        var toolbar = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 52),
        };
        toolbar.AddThemeConstantOverride("separation", 8);
        AddChild(toolbar);

        _zoomOutButton = CreateToolbarButton(GameButtonTheme.IconMinus, OnZoomOut);
        toolbar.AddChild(_zoomOutButton);

        _zoomLabel = new Label
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            CustomMinimumSize = new Vector2(72, 48),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        _zoomLabel.AddThemeFontSizeOverride("font_size", LevelLabelFontSize);
        toolbar.AddChild(_zoomLabel);

        _zoomInButton = CreateToolbarButton(V6Ui.IconPlus, OnZoomIn);
        toolbar.AddChild(_zoomInButton);

        // Fixed gap between the zoom and floor groups; it reuses the drag slop value as its width.
        toolbar.AddChild(new Control
        {
            CustomMinimumSize = new Vector2(DragSlopPixels, 0),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        });

        _levelDownButton = CreateToolbarButton(WorldMapButtonTextures.Down, OnLevelDown);
        toolbar.AddChild(_levelDownButton);

        _levelLabel = new Label
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            CustomMinimumSize = new Vector2(88, 48),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        _levelLabel.AddThemeFontSizeOverride("font_size", LevelLabelFontSize);
        toolbar.AddChild(_levelLabel);

        _levelUpButton = CreateToolbarButton(WorldMapButtonTextures.Up, OnLevelUp);
        toolbar.AddChild(_levelUpButton);

        toolbar.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });

        _targetIdInput = new LineEdit
        {
            CustomMinimumSize = new Vector2(64, 48),
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number,
        };
        _targetIdInput.AddThemeFontSizeOverride("font_size", LevelLabelFontSize);
        _targetIdInput.TextChanged += OnTargetIdTextChanged;
        _targetIdInput.TextSubmitted += _ => OnGoToTargetIdPressed();
        toolbar.AddChild(_targetIdInput);

        _targetIdGoButton = CreateToolbarButton(WorldMapButtonTextures.Go, OnGoToTargetIdPressed);
        toolbar.AddChild(_targetIdGoButton);

        // Gap and route buttons start hidden; UpdateRouteToolbar shows them once a route exists or
        // walking starts.
        _routeToolbarGap = new Control
        {
            CustomMinimumSize = new Vector2(10, 0),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            Visible = false,
        };
        toolbar.AddChild(_routeToolbarGap);

        _routeFollowButton = CreateToolbarButton(WorldMapButtonTextures.Go, OnRouteFollowPressed);
        _routeFollowButton.Visible = false;
        toolbar.AddChild(_routeFollowButton);

        _routeCancelButton = CreateToolbarButton(WorldMapButtonTextures.RemovePath, OnRouteCancelPressed);
        _routeCancelButton.Visible = false;
        toolbar.AddChild(_routeCancelButton);

        _routeStopButton = CreateToolbarButton(WorldMapButtonTextures.Stop, OnRouteStopPressed);
        _routeStopButton.Visible = false;
        toolbar.AddChild(_routeStopButton);

        // Canvas is bound to this panel and clipped so cells scrolled past its edges are not drawn
        // outside it.
        _mapCanvas = new WorldMapCanvas();
        _mapCanvas.Bind(this);
        _mapCanvas.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _mapCanvas.SizeFlagsVertical = SizeFlags.ExpandFill;
        _mapCanvas.CustomMinimumSize = new Vector2(160, 160);
        _mapCanvas.ClipContents = true;
        AddChild(_mapCanvas);
        _adjacentFloorFade.Bind(_mapCanvas);

        _locHintPopup = new TapHintPopup();
        AddChild(_locHintPopup);

        _regionHint = new RegionMapHint();
        AddChild(_regionHint);
        _regionHint.Bind(_mapCanvas, _painter, HideLocationHint);

        _painter.EnsureWallsLoaded();

        // Start on the player's floor; CenterOnPlayer sets it again once the layout is ready.
        _floorZ = GameSession.Instance.World.Loc.Z;

        RefreshLocalizedChrome();
        UpdateZoomChrome();
        UpdateLevelButtons();

        // Each subscription here is removed in _ExitTree.
        GameSession.Instance.World.Map.OnChangeInfo += OnMapDataChanged;
        GameSession.Instance.World.LocationChanged += OnPlayerLocationChanged;
        GameSession.Instance.World.CorpseLocationChanged += OnCorpseLocationChanged;
        GameSession.Instance.World.ItemInfoChanged += OnItemInfoChanged;
        GameSession.Instance.MapRoute.Changed += OnMapRouteChanged;
        GameSession.Instance.MapRouteWalker.StateChanged += OnMapRouteWalkerStateChanged;

        // Deferred so layout can give the canvas a real size first; ClampScroll and PaintMap do
        // nothing while the canvas is 1 px or less.
        CallDeferred(MethodName.DeferredMapReady);
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // On hide, touch and pinch state is dropped so indices from fingers lifted while hidden do
        // not linger, and any pending region hint is cancelled.
        if (what == NotificationVisibilityChanged && !IsVisibleInTree())
        {
            ResetPinch();
            if (_regionHint != null && IsInstanceValid(_regionHint))
                _regionHint.Cancel();
        }
    }

    public void OnUiResize()
    {
        // The scroll range depends on canvas size, so a resize re-clamps the scroll; hidden panels
        // skip this.
        if (!IsVisibleInTree())
            return;
        ClampScroll();
        if (IsInstanceValid(_mapCanvas))
            _mapCanvas.QueueRedraw();
    }

    static SmallStateButton CreateToolbarButton(Texture2D icon, Action onPressed)
    {
        var btn = new SmallStateButton();
        btn.Pressed += onPressed;
        // The icon is applied deferred rather than while the button is being built.
        btn.CallDeferred(SmallStateButton.MethodName.SetIcon, icon, 0f);
        return btn;
    }

    /// <summary>
    /// Fills the ID box with the player's location, centres on the player, then syncs the route
    /// buttons.
    /// </summary>
    void DeferredMapReady()
    {
        SyncTargetIdInput();
        CenterOnPlayer();
        UpdateRouteToolbar();
        _mapCanvas.QueueRedraw();
    }

    /// <summary>
    /// The region hint, fade and arm timer are reset first. Event unsubscription is skipped if the
    /// session node is no longer valid.
    /// </summary>
    public override void _ExitTree()
    {
        if (IsInstanceValid(_regionHint))
            _regionHint.Cancel();

        _adjacentFloorFade.Reset();

        _routeStopArmTimer?.Stop();
        _routeStopArmTimer = null;

        var game = GameSession.Instance;
        if (!IsInstanceValid(game))
            return;

        game.World.Map.OnChangeInfo -= OnMapDataChanged;
        game.World.LocationChanged -= OnPlayerLocationChanged;
        game.World.CorpseLocationChanged -= OnCorpseLocationChanged;
        game.World.ItemInfoChanged -= OnItemInfoChanged;
        game.MapRoute.Changed -= OnMapRouteChanged;
        game.MapRouteWalker.StateChanged -= OnMapRouteWalkerStateChanged;
    }

    public void RefreshLocalizedChrome()
    {
        // Before _Ready the controls are not built yet, so nothing is done.
        if (!IsNodeReady())
            return;

        if (IsInstanceValid(_zoomOutButton))
            _zoomOutButton.TooltipText = GameLocale.Tr("MAP_ZOOM_OUT");
        if (IsInstanceValid(_zoomInButton))
            _zoomInButton.TooltipText = GameLocale.Tr("MAP_ZOOM_IN");
        if (IsInstanceValid(_levelDownButton))
            _levelDownButton.TooltipText = GameLocale.Tr("MAP_LEVEL_DOWN");
        if (IsInstanceValid(_levelUpButton))
            _levelUpButton.TooltipText = GameLocale.Tr("MAP_LEVEL_UP");
        if (IsInstanceValid(_routeFollowButton))
            _routeFollowButton.TooltipText = GameLocale.Tr("MAP_ROUTE_FOLLOW");
        if (IsInstanceValid(_routeCancelButton))
            _routeCancelButton.TooltipText = GameLocale.Tr("MAP_ROUTE_CANCEL");
        if (IsInstanceValid(_routeStopButton))
            _routeStopButton.TooltipText = GameLocale.Tr("MAP_ROUTE_INTERRUPT");
        if (IsInstanceValid(_targetIdGoButton))
            _targetIdGoButton.TooltipText = GameLocale.Tr("MAP_GO_TO_ID");

        UpdateLevelLabel();
        UpdateZoomChrome();
        UpdateRouteToolbar();
    }

    void OnMapDataChanged()
    {
        ClampScroll();
        _mapCanvas.QueueRedraw();
    }

    void OnCorpseLocationChanged()
    {
        _mapCanvas.QueueRedraw();
    }

    /// <summary>
    /// Locations with ID 0 or less are ignored. Otherwise the view jumps to the player's floor and
    /// cell, and the ID box is reset to that location.
    /// </summary>
    void OnPlayerLocationChanged()
    {
        var loc = GameSession.Instance.World.Loc;
        if (loc.ID <= 0)
            return;

        _floorZ = loc.Z;
        UpdateLevelLabel();
        UpdateLevelButtons();
        SyncTargetIdInput();
        CenterOnPlayer();

        // While walking, the existing route is left alone. Otherwise a stored goal is re-planned
        // from the new location.
        if (GameSession.Instance.MapRouteWalker.IsWalking)
            return;

        var route = GameSession.Instance.MapRoute;
        if (route.HasRoute && route.GoalLocationId > 0)
            GameSession.Instance.TryShowMapRouteTo(route.GoalLocationId, false);
    }

    void OnZoomIn() => ZoomInStep();

    void OnZoomOut() => ZoomOutStep();

    void ZoomInStep()
    {
        if (TryNearestStep(larger: true, out var next))
            SetCellSizeAroundCenter(next);
    }

    void ZoomOutStep()
    {
        if (TryNearestStep(larger: false, out var next))
            SetCellSizeAroundCenter(next);
    }

    /// <summary>
    /// Finds the nearest step strictly beyond the current cell size in one direction. For larger it
    /// skips sizes up to current+0.05 and keeps the smallest of the rest; otherwise it skips sizes
    /// down to current-0.05 and keeps the largest. From 30 this gives 45 or 15; from a pinched 22
    /// it gives 30 or 15; at 45 going larger it returns false.
    /// </summary>
    bool TryNearestStep(bool larger, out float cell)
    {
        cell = 0;
        var found = false;
        foreach (var size in ZoomCellSizes)
        {
            if (larger ? size <= _cellSize + 0.05f : size >= _cellSize - 0.05f)
                continue;
            if (found && (larger ? size >= cell : size <= cell))
                continue;
            cell = size;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Zooms about the canvas centre, so the focal term in SetCellSize is zero and the scroll just
    /// scales by the ratio.
    /// </summary>
    void SetCellSizeAroundCenter(float newCell)
    {
        if (IsInstanceValid(_mapCanvas) && _mapCanvas.Size.X > 1)
            _viewHalf = _mapCanvas.Size * 0.5f;
        SetCellSize(newCell, _viewHalf);
    }

    /// <summary>
    /// Nothing changes until the player has a location.
    /// </summary>
    void SetCellSize(float newCell, Vector2 focalLocal)
    {
        if (GameSession.Instance.World.Loc.ID <= 0)
            return;

        if (IsInstanceValid(_mapCanvas) && _mapCanvas.Size.X > 1)
            _viewHalf = _mapCanvas.Size * 0.5f;

        // Clamped to 5..45. An unchanged size returns early, so chrome and hint are left as they
        // are.
        newCell = Mathf.Clamp(newCell, ZoomCellSizes[^1], ZoomCellSizes[0]);
        var oldCell = _cellSize;
        if (oldCell <= 0 || Mathf.IsEqualApprox(oldCell, newCell))
            return;

        var ratio = newCell / oldCell;
        _cellSize = newCell;
        // Keeps the map point under focalLocal fixed. That point's pixel is scroll + focal - half;
        // after scaling it must equal ratio times that. Example: at 30 to 45 (ratio 1.5) with the
        // focal at the centre, scroll (600, 300) becomes (900, 450).
        _scrollTopLeft = _scrollTopLeft * ratio + (focalLocal - _viewHalf) * (ratio - 1);

        UpdateZoomChrome();
        ClampScroll();
        HideLocationHint();
        _mapCanvas.QueueRedraw();
    }

    /// <summary>
    /// Bounded by the map's MaxZ. Changing floor cancels the current map route.
    /// </summary>
    void OnLevelUp()
    {
        var map = GameSession.Instance.World.Map;
        if (_floorZ >= map.MaxZ)
            return;

        _floorZ++;
        GameSession.Instance.CancelMapRoute();
        UpdateLevelLabel();
        UpdateLevelButtons();
        ClampScroll();
        HideLocationHint();
        _mapCanvas.QueueRedraw();
    }

    /// <summary>
    /// Mirror of OnLevelUp, bounded by MinZ.
    /// </summary>
    void OnLevelDown()
    {
        var map = GameSession.Instance.World.Map;
        if (_floorZ <= map.MinZ)
            return;

        _floorZ--;
        GameSession.Instance.CancelMapRoute();
        UpdateLevelLabel();
        UpdateLevelButtons();
        ClampScroll();
        HideLocationHint();
        _mapCanvas.QueueRedraw();
    }

    void OnMapRouteChanged()
    {
        UpdateRouteToolbar();
        _mapCanvas.QueueRedraw();
    }

    void OnMapRouteWalkerStateChanged() => UpdateRouteToolbar();

    /// <summary>
    /// Follow and Cancel show only when a route exists and no walk is running. Stop shows only
    /// while walking and is disabled until armed.
    /// </summary>
    void UpdateRouteToolbar()
    {
        if (!IsNodeReady())
            return;

        var game = GameSession.Instance;
        var hasRoute = game.MapRoute.HasRoute;
        var walking = game.MapRouteWalker.IsWalking;
        var showRouteRow = hasRoute || walking;

        _routeFollowButton.Visible = hasRoute && !walking;
        _routeCancelButton.Visible = hasRoute && !walking;
        _routeStopButton.Visible = walking;
        _routeStopButton.Enabled = !walking || _routeStopArmed;
        _routeToolbarGap.Visible = showRouteRow;

        // Once walking ends, Stop is re-armed so the next walk starts from a clean state.
        if (!walking)
            _routeStopArmed = true;
    }

    /// <summary>
    /// The cooldown only starts if the walk actually started.
    /// </summary>
    void OnRouteFollowPressed()
    {
        if (!GameSession.Instance.TryStartMapRouteWalk())
            return;
        BeginRouteStopCooldown();
    }

    /// <summary>
    /// The one-shot timer is created once as a child, then restarted, so pressing Follow again
    /// resets the full 1 s delay.
    /// </summary>
    void BeginRouteStopCooldown()
    {
        _routeStopArmed = false;
        _routeStopArmTimer ??= CreateRouteStopArmTimer();
        _routeStopArmTimer.Stop();
        _routeStopArmTimer.Start();
        UpdateRouteToolbar();
    }

    Timer CreateRouteStopArmTimer()
    {
        var timer = new Timer
        {
            OneShot = true,
            WaitTime = RouteStopArmDelaySeconds,
        };
        timer.Timeout += OnRouteStopArmReady;
        AddChild(timer);
        return timer;
    }

    void OnRouteStopArmReady()
    {
        _routeStopArmed = true;
        UpdateRouteToolbar();
    }

    void OnRouteStopPressed()
    {
        GameSession.Instance.StopMapRouteWalk();
    }

    void OnRouteCancelPressed()
    {
        GameSession.Instance.CancelMapRoute();
    }

    /// <summary>
    /// Sets the box and the last accepted digits together, so the digit filter falls back to this
    /// value.
    /// </summary>
    void SyncTargetIdInput()
    {
        if (!IsNodeReady() || !IsInstanceValid(_targetIdInput))
            return;

        var playerId = GameSession.Instance.World.Loc.ID;
        if (playerId <= 0)
            return;

        _targetIdDigitsText = playerId.ToString();
        _targetIdInput.Text = _targetIdDigitsText;
    }

    /// <summary>
    /// Accepts empty or digits-only text. Anything else restores the last accepted digits and moves
    /// the caret back one, on the assumption that a single character was rejected: typing a letter
    /// after 12 gives caret 3, so 12 is restored with caret 2.
    /// </summary>
    void OnTargetIdTextChanged(string newText)
    {
        if (newText.Length == 0 || IsDigitsOnly(newText))
        {
            _targetIdDigitsText = newText;
            return;
        }

        var caret = _targetIdInput.CaretColumn;
        _targetIdInput.Text = _targetIdDigitsText;
        _targetIdInput.CaretColumn = Mathf.Clamp(caret - 1, 0, _targetIdDigitsText.Length);
    }

    static bool IsDigitsOnly(string text)
    {
        foreach (var ch in text)
        {
            if (!char.IsDigit(ch))
                return false;
        }

        return true;
    }

    void OnGoToTargetIdPressed()
    {
        // Empty, zero or negative input is ignored, and so is a digit string too long for int,
        // because TryParse fails.
        if (!int.TryParse(_targetIdInput.Text, out var locationId) || locationId <= 0)
            return;
        TryPlanAndWalkRouteTo(locationId);
    }

    void UpdateZoomChrome()
    {
        if (!IsNodeReady())
            return;

        if (IsInstanceValid(_zoomLabel))
            _zoomLabel.Text = FormatZoomLabel();

        // 0.05 tolerance so a float cell size that is almost at a limit still counts as being at
        // it.
        _zoomInButton.Enabled = _cellSize < ZoomCellSizes[0] - 0.05f;
        _zoomOutButton.Enabled = _cellSize > ZoomCellSizes[^1] + 0.05f;
    }

    /// <summary>
    /// Exact steps use the table. Other sizes are shown as a percentage of 30, so a pinched 22 px
    /// cell reads 73%.
    /// </summary>
    string FormatZoomLabel()
    {
        for (var i = 0; i < ZoomCellSizes.Length; i++)
        {
            if (Mathf.IsEqualApprox(_cellSize, ZoomCellSizes[i]))
                return ZoomLabels[i];
        }

        var percent = Mathf.RoundToInt(_cellSize / ZoomCellSizes[DefaultZoomIndex] * 100f);
        return $"{percent}%";
    }

    void UpdateLevelLabel()
    {
        if (!IsInstanceValid(_levelLabel))
            return;

        // Positive floors use their own format string; zero and negative floors share the other
        // one.
        _levelLabel.Text = _floorZ > 0
            ? GameLocale.TrFormat("MAP_LEVEL_POSITIVE", _floorZ)
            : GameLocale.TrFormat("MAP_LEVEL_VALUE", _floorZ);
    }

    void UpdateLevelButtons()
    {
        if (!IsNodeReady())
            return;

        var map = GameSession.Instance.World.Map;
        // Without map bounds, both floor buttons stay disabled.
        _levelDownButton.Enabled = map.HasBounds && _floorZ > map.MinZ;
        _levelUpButton.Enabled = map.HasBounds && _floorZ < map.MaxZ;
    }

    float CellSize => _cellSize;

    /// <summary>
    /// Moves the shown floor to the player's floor and sets the scroll to the player's cell corner,
    /// which PaintMap places at the canvas centre.
    /// </summary>
    void CenterOnPlayer()
    {
        var loc = GameSession.Instance.World.Loc;
        if (loc.ID <= 0)
            return;

        _floorZ = loc.Z;
        UpdateLevelLabel();
        UpdateLevelButtons();

        var map = GameSession.Instance.World.Map;
        if (!map.HasBounds)
        {
            _scrollTopLeft = Vector2.Zero;
            _mapCanvas.QueueRedraw();
            return;
        }

        var cell = CellSize;
        var worldX = (loc.X - map.MinX) * cell;
        var worldY = (loc.Y - map.MinY) * cell;
        _scrollTopLeft = new Vector2(worldX, worldY);
        ClampScroll();
        _mapCanvas.QueueRedraw();
    }

    /// <summary>
    /// Skipped until the panel is ready and the canvas is larger than 1 px on both axes.
    /// </summary>
    internal void ClampScroll()
    {
        if (!IsNodeReady() || !IsInstanceValid(_mapCanvas) || _mapCanvas.Size.X <= 1 || _mapCanvas.Size.Y <= 1)
            return;

        var map = GameSession.Instance.World.Map;
        if (!map.HasBounds)
        {
            _scrollTopLeft = Vector2.Zero;
            return;
        }

        var cell = CellSize;
        // The range includes one canvas width of padding, so the centre point can move from the
        // map's min edge to its max edge. For example, MinX 0 and MaxX 100 at 30 px give scroll.X
        // in 0..3000.
        var contentWidth = (map.MaxX - map.MinX) * cell + _mapCanvas.Size.X;
        var contentHeight = (map.MaxY - map.MinY) * cell + _mapCanvas.Size.Y;

        // This holds only when MaxX - MinX is zero or less, giving a scroll of half that span
        // times the cell size.
        if (contentWidth <= _mapCanvas.Size.X)
            _scrollTopLeft.X = (contentWidth - _mapCanvas.Size.X) * 0.5f;
        else
            _scrollTopLeft.X = Mathf.Clamp(_scrollTopLeft.X, 0, contentWidth - _mapCanvas.Size.X);

        if (contentHeight <= _mapCanvas.Size.Y)
            _scrollTopLeft.Y = (contentHeight - _mapCanvas.Size.Y) * 0.5f;
        else
            _scrollTopLeft.Y = Mathf.Clamp(_scrollTopLeft.Y, 0, contentHeight - _mapCanvas.Size.Y);
    }

    /// <summary>
    /// Draws the background even when the map has no bounds, then hands grid origin, pixel offsets,
    /// floor, route and fade data to MapGraphPainter.
    /// </summary>
    internal void PaintMap(Control canvas)
    {
        var viewRect = new Rect2(Vector2.Zero, canvas.Size);
        if (viewRect.Size.X <= 1 || viewRect.Size.Y <= 1)
            return;

        _viewHalf = canvas.Size * 0.5f;
        _painter.DrawBackground(canvas, viewRect);

        var map = GameSession.Instance.World.Map;
        if (!map.HasBounds)
            return;

        // originGX/GY is the grid cell at the canvas's top-left corner, and offsetX/Y is where
        // that cell's left and top edges fall, in (-cell, 0]. Example: scroll.X 1000, half width
        // 200, cell 30 gives originGX = MinX + 26 and offsetX = -20.
        var cell = CellSize;
        var originGX = MapCoord(0, xAxis: true);
        var originGY = MapCoord(0, xAxis: false);
        var offsetX = (originGX - map.MinX) * cell - _scrollTopLeft.X + _viewHalf.X;
        var offsetY = (originGY - map.MinY) * cell - _scrollTopLeft.Y + _viewHalf.Y;

        var playerLoc = GameSession.Instance.World.Loc;
        // The player marker and adjacent-floor check only apply when the player stands on the
        // floor being shown.
        var playerLocOnFloor = playerLoc.ID > 0 && playerLoc.Z == _floorZ ? playerLoc : null;
        var adjacentFloorZ = 0;
        var showBelow = playerLocOnFloor != null && MapGraphPainter.ShouldShowAdjacentFloor(
            map,
            _floorZ,
            playerLoc.ID,
            playerLocOnFloor,
            out adjacentFloorZ);
        // The fade is updated every paint, so its Alpha follows whether an adjacent floor is
        // shown.
        _adjacentFloorFade.Update(showBelow, adjacentFloorZ, _floorZ);

        int? floorZForDraw;
        // When no adjacent floor is shown, the fade may still provide a floor Z to draw.
        if (!showBelow)
        {
            floorZForDraw = _adjacentFloorFade.TryGetAdjacentZForDraw(_floorZ, out var fadeZ)
                ? fadeZ
                : null;
        }
        else
            floorZForDraw = adjacentFloorZ;

        var questRegionId = MapRegionLabelPainter.ResolveQuestRegionId(
            map,
            GameSession.Instance.World.Quests.TrackedQuest);

        _painter.DrawMap(
            canvas,
            map,
            viewRect,
            _floorZ,
            originGX,
            originGY,
            offsetX,
            offsetY,
            cell,
            cell,
            playerLoc.ID,
            GameSession.Instance.World.CorpseLocationId,
            GameSession.Instance.MapRoute,
            playerLocOnFloor,
            floorZForDraw,
            _adjacentFloorFade.Alpha,
            playerLoc.RegionID,
            questRegionId);
    }

    /// <summary>
    /// Inverse of the PaintMap placement: screen pixel plus scroll minus the half view, divided by
    /// cell and floored, then offset by the map minimum. Flooring keeps negative positions in the
    /// correct cell.
    /// </summary>
    int MapCoord(int screenCoord, bool xAxis)
    {
        var map = GameSession.Instance.World.Map;
        var cell = CellSize;
        if (cell <= 0)
            return map.MinX;

        if (xAxis)
        {
            var centerX = _viewHalf.X;
            return Mathf.FloorToInt((screenCoord + _scrollTopLeft.X - centerX) / cell) + map.MinX;
        }

        var centerY = _viewHalf.Y;
        return Mathf.FloorToInt((screenCoord + _scrollTopLeft.Y - centerY) / cell) + map.MinY;
    }

    /// <summary>
    /// Cases are checked in a fixed order: magnify, pinch blocking, emulated-mouse blocking, mouse
    /// buttons, touch, drag, and then mouse motion for panning.
    /// </summary>
    internal void HandleGuiInput(InputEvent @event)
    {
        // A magnify gesture scales the cell size by its factor about the gesture point. At 30 px,
        // a factor of 1.1 gives 33 px, shown as 110%.
        if (@event is InputEventMagnifyGesture magnify && magnify.Factor > 0)
        {
            SetCellSize(_cellSize * magnify.Factor, FocalOnCanvas(magnify.Position));
            GetViewport().SetInputAsHandled();
            return;
        }

        // During a pinch, all mouse events are consumed so emulated mouse input cannot pan or tap.
        if (_pinching && (@event is InputEventMouseButton or InputEventMouseMotion))
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        if (_swallowEmulatedMouse && @event is InputEventMouseMotion)
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        if (@event is InputEventMouseButton mouse)
        {
            if (mouse.ButtonIndex == MouseButton.WheelUp && mouse.Pressed)
            {
                ZoomInStep();
                GetViewport().SetInputAsHandled();
                return;
            }

            if (mouse.ButtonIndex == MouseButton.WheelDown && mouse.Pressed)
            {
                ZoomOutStep();
                GetViewport().SetInputAsHandled();
                return;
            }

            if (mouse.ButtonIndex != MouseButton.Left)
                return;

            // Left-button events that arrive while touches are active or after a touch are
            // consumed. The flag is cleared on their release.
            if (_swallowEmulatedMouse || _touchA >= 0 || _touchB >= 0)
            {
                if (!mouse.Pressed)
                    _swallowEmulatedMouse = false;
                GetViewport().SetInputAsHandled();
                return;
            }

            if (mouse.Pressed)
            {
                // A double-click routes to the clicked cell unless it is on a region label. It
                // skips BeginPointer, so the release that follows finds no pointer down and
                // registers no extra tap.
                if (mouse.DoubleClick)
                {
                    if (!_painter.TryHitRegionLabel(mouse.Position, out _))
                        TryStartRouteAtScreen(mouse.Position);
                    GetViewport().SetInputAsHandled();
                    return;
                }

                BeginPointer(mouse.Position);
            }
            else
                EndPointer(mouse.Position);

            return;
        }

        if (@event is InputEventScreenTouch touch)
        {
            _swallowEmulatedMouse = true;
            if (touch.Pressed)
                HandleTouchPressed(touch.Index, touch.Position);
            else
                HandleTouchReleased(touch.Index, touch.Position);
            return;
        }

        if (@event is InputEventScreenDrag drag)
        {
            HandleTouchDrag(drag.Index, drag.Position);
            return;
        }

        if (@event is InputEventMouseMotion motion && _pointerDown)
        {
            TryBeginDrag(motion.Position);
            if (_dragging)
            {
                // The drag is measured from the press position, so movement made inside the slop
                // is applied and the map does not jump.
                _scrollTopLeft = _scrollAtDragStart - (motion.Position - _dragStart);
                ClampScroll();
                _mapCanvas.QueueRedraw();
            }
        }
    }

    Vector2 ToMapCanvasLocalFromGlobal(Vector2 globalPosition) =>
        _mapCanvas.GetGlobalTransformWithCanvas().AffineInverse() * globalPosition;

    /// <summary>SubViewport touch thường vẫn là tọa độ cục bộ; chỉ đổi sang canvas khi lọt ngoài khung.</summary>
    Vector2 FocalOnCanvas(Vector2 position)
    {
        var half = _mapCanvas.Size;
        // Positions within the canvas bounds, give or take 1 px, are treated as local. Others are
        // treated as global and mapped through the inverse canvas transform.
        if (position.X >= -1 && position.Y >= -1 && position.X <= half.X + 1 && position.Y <= half.Y + 1)
            return position;
        return ToMapCanvasLocalFromGlobal(position);
    }

    /// <summary>
    /// The first finger acts as the pointer. A different second finger starts a pinch, and any
    /// further fingers are ignored.
    /// </summary>
    void HandleTouchPressed(int index, Vector2 localPos)
    {
        if (_touchA < 0)
        {
            _touchA = index;
            _touchPosA = localPos;
            BeginPointer(localPos);
            return;
        }

        if (_touchB < 0 && index != _touchA)
        {
            _touchB = index;
            _touchPosB = localPos;
            BeginPinch();
        }
    }

    /// <summary>
    /// When the primary finger lifts during a pinch, the secondary becomes the primary and keeps
    /// panning from its current position.
    /// </summary>
    void HandleTouchReleased(int index, Vector2 localPos)
    {
        if (index == _touchA)
        {
            if (_touchB >= 0)
            {
                _touchA = _touchB;
                _touchPosA = _touchPosB;
                _touchB = -1;
                EndPinchKeepRemaining();
                return;
            }

            _touchA = -1;
            // This pinch end with no remaining finger leaves the consumed flag set and no pointer
            // down, so no tap is produced.
            if (_pinching)
            {
                _pinching = false;
                _pinchDistance = 0;
                _pinchConsumed = true;
                _pointerDown = false;
                _dragging = false;
                return;
            }
            EndPointer(localPos);
        }
        else if (index == _touchB)
        {
            _touchB = -1;
            if (_pinching)
                EndPinchKeepRemaining();
        }
    }

    void HandleTouchDrag(int index, Vector2 localPos)
    {
        if (index == _touchA)
            _touchPosA = localPos;
        else if (index == _touchB)
            _touchPosB = localPos;
        else
            return;

        // With both fingers down, every move of either finger updates the pinch, and single-finger
        // panning is skipped.
        if (_pinching && _touchA >= 0 && _touchB >= 0)
        {
            ApplyPinchFrame();
            return;
        }

        // Only the primary finger pans, and only while its press is active.
        if (index != _touchA || !_pointerDown)
            return;

        TryBeginDrag(localPos);
        if (!_dragging)
            return;

        _scrollTopLeft = _scrollAtDragStart - (localPos - _dragStart);
        ClampScroll();
        _mapCanvas.QueueRedraw();
    }

    /// <summary>
    /// Cancels any press or drag in progress so lifting the fingers later is not read as a tap. The
    /// distance is floored at 1 px to avoid dividing by zero.
    /// </summary>
    void BeginPinch()
    {
        _pinching = true;
        _pinchConsumed = true;
        _pointerDown = false;
        _dragging = false;
        _labelPress = false;
        _pinchDistance = Mathf.Max(_touchPosA.DistanceTo(_touchPosB), 1f);
        _pinchMid = (_touchPosA + _touchPosB) * 0.5f;
        HideLocationHint();
    }

    void ApplyPinchFrame()
    {
        var dist = Mathf.Max(_touchPosA.DistanceTo(_touchPosB), 1f);
        var mid = (_touchPosA + _touchPosB) * 0.5f;

        // After EndPinchKeepRemaining zeroes the distance, the first frame only re-seeds the
        // baseline.
        if (_pinchDistance <= 0)
        {
            _pinchDistance = dist;
            _pinchMid = mid;
            return;
        }

        if (IsInstanceValid(_mapCanvas) && _mapCanvas.Size.X > 1)
            _viewHalf = _mapCanvas.Size * 0.5f;

        // Scaling is incremental against the previous frame's distance, for example 100 to 150 px
        // takes 30 to 45 px. Clamping can make the ratio 1 while the midpoint pan still applies.
        var scale = dist / _pinchDistance;
        var proposed = _cellSize * scale;
        proposed = Mathf.Clamp(proposed, ZoomCellSizes[^1], ZoomCellSizes[0]);
        var ratio = _cellSize > 0 ? proposed / _cellSize : 1f;

        _cellSize = proposed;
        // Same fixed-point zoom as SetCellSize about the previous midpoint, minus the midpoint's
        // movement, so two-finger dragging also pans.
        _scrollTopLeft = _scrollTopLeft * ratio + (_pinchMid - _viewHalf) * (ratio - 1) - (mid - _pinchMid);

        // Both values become the baseline for the next frame.
        _pinchDistance = dist;
        _pinchMid = mid;

        UpdateZoomChrome();
        ClampScroll();
        HideLocationHint();
        _mapCanvas.QueueRedraw();
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// If one finger remains, it restarts as a fresh press; the consumed flag still stops its
    /// release from counting as a tap.
    /// </summary>
    void EndPinchKeepRemaining()
    {
        _pinching = false;
        _pinchDistance = 0;
        _pinchConsumed = true;
        _dragging = false;
        if (_touchA >= 0)
            BeginPointer(_touchPosA);
        else
            _pointerDown = false;
    }

    /// <summary>
    /// Clears every touch, pinch and press flag, including the emulated-mouse guard.
    /// </summary>
    void ResetPinch()
    {
        _touchA = -1;
        _touchB = -1;
        _pinching = false;
        _pinchConsumed = false;
        _pinchDistance = 0;
        _pointerDown = false;
        _dragging = false;
        _labelPress = false;
        _swallowEmulatedMouse = false;
    }

    /// <summary>
    /// Whether the press started on a region label is decided here, from the painter's last label
    /// hit areas. On mobile, a press elsewhere cancels the region hint.
    /// </summary>
    void BeginPointer(Vector2 position)
    {
        _pointerDown = true;
        _pointerDownPos = position;
        _dragging = false;
        _labelPress = _painter.TryHitRegionLabel(position, out _labelRegionId);
        if (!_labelPress && UiMetrics.IsMobilePlatform())
            _regionHint.Cancel();
    }

    /// <summary>
    /// Does nothing unless a press is active. Decides whether a release is swallowed after a pinch,
    /// a region-label click, or a map tap.
    /// </summary>
    void EndPointer(Vector2 position)
    {
        if (!_pointerDown)
            return;

        _pointerDown = false;
        if (_pinchConsumed)
        {
            _pinchConsumed = false;
            _dragging = false;
            _labelPress = false;
            return;
        }

        // A label click within 4 px requests that region's hint, and clears the tap time so it
        // cannot pair into a double tap.
        if (_labelPress)
        {
            var moved = Mathf.Abs(position.X - _pointerDownPos.X) > LabelClickSlopPx
                        || Mathf.Abs(position.Y - _pointerDownPos.Y) > LabelClickSlopPx;
            _labelPress = false;
            _dragging = false;
            if (!moved)
            {
                _lastTapTime = 0;
                _regionHint.Request(_labelRegionId, position);
            }

            return;
        }

        if (!_dragging)
            RegisterTap(position);

        _dragging = false;
    }

    void TryBeginDrag(Vector2 position)
    {
        if (_dragging || !_pointerDown)
            return;

        // A label press becomes a drag only past the 4 px slop; the label click is then dropped.
        if (_labelPress)
        {
            var moved = Mathf.Abs(position.X - _pointerDownPos.X) > LabelClickSlopPx
                        || Mathf.Abs(position.Y - _pointerDownPos.Y) > LabelClickSlopPx;
            if (!moved)
                return;

            _labelPress = false;
            _dragging = true;
            _dragStart = _pointerDownPos;
            _scrollAtDragStart = _scrollTopLeft;
            HideLocationHint();
            return;
        }

        // A plain press turns into a drag at 12 px, so small jitter still ends as a tap.
        if (position.DistanceTo(_pointerDownPos) < DragSlopPixels)
            return;

        _dragging = true;
        _dragStart = _pointerDownPos;
        _scrollAtDragStart = _scrollTopLeft;
        HideLocationHint();
    }

    /// <summary>
    /// A second tap within 0.4 s and 28 px routes to that cell and clears the tap time, so a third
    /// tap starts a new pair. Otherwise the tap is recorded and shows the cell's hint.
    /// </summary>
    void RegisterTap(Vector2 position)
    {
        var now = Time.GetTicksMsec() / 1000.0;
        if (_lastTapTime > 0f
            && now - _lastTapTime <= DoubleTapMaxSeconds
            && position.DistanceTo(_lastTapPos) <= DoubleTapSlopPixels)
        {
            HideLocationHint();
            TryStartRouteAtScreen(position);
            _lastTapTime = 0f;
        }
        else
        {
            _lastTapTime = now;
            _lastTapPos = position;
            ShowLocationHintAtScreen(position);
        }
    }

    void ShowLocationHintAtScreen(Vector2 screenPosition)
    {
        // The cell hint is hidden while the region hint blocks it.
        if (_regionHint.BlocksCellHint)
        {
            HideLocationHint();
            return;
        }

        if (!TryGetCellAtScreen(screenPosition, out var cell))
        {
            HideLocationHint();
            return;
        }

        // Tapping the cell whose hint is already open closes the hint.
        if (_hintLocationId == cell.ID && _locHintPopup.IsHintVisible)
        {
            HideLocationHint();
            return;
        }

        var doc = MapLocationHintBuilder.BuildDocument(cell);
        if (doc.Pieces.Count == 0)
        {
            HideLocationHint();
            return;
        }

        _hintLocationId = cell.ID;
        // The anchor is kept in global coordinates so OnItemInfoChanged can reopen the hint in the
        // same place.
        _hintAnchorGlobal = _mapCanvas.GetGlobalTransformWithCanvas() * screenPosition;
        _locHintPopup.ShowDocumentAtGlobalPoint(_hintAnchorGlobal, doc);
    }

    void HideLocationHint()
    {
        _hintLocationId = 0;
        _locHintPopup?.HideHint();
    }

    /// <summary>
    /// Rebuilds the open cell hint only when modif is 0 and the hinted cell's KeyID equals the
    /// changed item's ID.
    /// </summary>
    void OnItemInfoChanged(uint itemId, int modif)
    {
        if (_regionHint.BlocksCellHint)
            return;
        if (_hintLocationId <= 0 || !_locHintPopup.IsHintVisible || modif != 0)
            return;
        if (!GameSession.Instance.World.Map.TryGetCellByLocationId(_hintLocationId, out var cell)
            || cell.KeyID != (int)itemId)
            return;

        _locHintPopup.ShowDocumentAtGlobalPoint(
            _hintAnchorGlobal,
            MapLocationHintBuilder.BuildDocument(cell));
    }

    /// <summary>
    /// The screen position is cut to whole pixels before the grid lookup. Cells that are missing,
    /// not visible or have ID 0 or less do not count.
    /// </summary>
    bool TryGetCellAtScreen(Vector2 screenPosition, out TDSCell cell)
    {
        var map = GameSession.Instance.World.Map;
        var gx = MapCoord((int)screenPosition.X, xAxis: true);
        var gy = MapCoord((int)screenPosition.Y, xAxis: false);
        if (!map.FindCell(gx, gy, _floorZ, out cell) || !cell.Visible || cell.ID <= 0)
            return false;
        return true;
    }

    void TryStartRouteAtScreen(Vector2 screenPosition)
    {
        if (!TryGetCellAtScreen(screenPosition, out var cell))
            return;
        TryPlanAndWalkRouteTo(cell.ID);
    }

    /// <summary>
    /// Stops at the first step that fails. The Stop cooldown starts only once both planning and the
    /// walk succeed.
    /// </summary>
    void TryPlanAndWalkRouteTo(int locationId)
    {
        if (!GameSession.Instance.TryShowMapRouteTo(locationId, true))
            return;
        if (!GameSession.Instance.TryStartMapRouteWalk())
            return;
        BeginRouteStopCooldown();
    }

}
