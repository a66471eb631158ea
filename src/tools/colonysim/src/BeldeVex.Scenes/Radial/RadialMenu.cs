/*
 * A full-screen overlay builds its node tree once in _Ready. Each OpenAt call stores 1–8 items,
 * lays out a ring, a sector wheel, a header band and a central close button around one point, and
 * zooms them in from that point. Mouse and touch input is handled on the backdrop, where a release
 * is tested against the close button, then the sectors, then the header band, and otherwise
 * treated as a miss. The open, close and item-activation paths share the _open, _animating and
 * _inputEnabled flags and one tween slot, and each of them ends in FinishClose, which hides the
 * menu and raises its events.
 */
using System.Collections.Generic;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Scenes.Radial;

/// <summary>Круговое меню поверх сцены: 1–8 секторов, раскрытие и свернутие с зумом 0→1.</summary>
public partial class RadialMenu : Control
{
    /// <summary>
    /// Holds the menu's own copy of the caller's items, and an item's position here is the sector
    /// index used by the wheel and by hit testing.
    /// </summary>
    private readonly List<RadialMenuItem> _items = new();

    private ColorRect? _backdrop;
    private Control? _zoomHost;
    private RadialBoundaryRing? _boundaryRing;
    private Control? _radialRoot;
    private RadialSectorWheel? _sectorWheel;
    private RadialMenuHeaderBand? _headerBand;
    private RadialIconButton? _closeButton;
    /// <summary>
    /// Only one animation exists at a time, because StopAnimTween kills the current tween before a
    /// new one is created.
    /// </summary>
    private Tween? _animTween;

    private RadialMenuHeader? _header;
    private Vector2 _centerGlobal;
    /// <summary>
    /// This is the center converted into this control's space, and it serves as the zoom pivot and
    /// as the anchor for placing children.
    /// </summary>
    private Vector2 _centerLocal;
    private RadialLayout _layout;
    private bool _open;
    /// <summary>
    /// While this is true, close and item-close requests are dropped, including during the opening
    /// zoom.
    /// </summary>
    private bool _animating;
    /// <summary>
    /// Stays false from OpenAt until the open tween's final callback, so releases during the
    /// zoom-in are ignored.
    /// </summary>
    private bool _inputEnabled;

    public bool IsOpen => _open;
    public IReadOnlyList<RadialMenuItem> Items => _items;

    public event System.Action? Closed;
    public event System.Action<Vector2>? DismissedOutside;
    public event System.Action<int, RadialMenuItem>? ItemActivated;

    public override void _Ready()
    {
        RadialMenuIconCatalog.Warmup();

        SetAnchorsPreset(LayoutPreset.FullRect);
        // The root lets the mouse pass through, and the backdrop below it, with Stop, is the
        // surface that receives and hit-tests releases.
        MouseFilter = MouseFilterEnum.Ignore;

        _backdrop = new ColorRect
        {
            Name = "Backdrop",
            Color = RadialMenuTheme.BackdropColor,
            MouseFilter = MouseFilterEnum.Stop,
        };
        _backdrop.SetAnchorsPreset(LayoutPreset.FullRect);
        _backdrop.GuiInput += OnBackdropGuiInput;
        AddChild(_backdrop);

        // Scaling this one host zooms the ring, wheel, header and close button together, while the
        // backdrop stays outside it and only fades.
        _zoomHost = new Control
        {
            Name = "ZoomHost",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _zoomHost.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_zoomHost);

        _boundaryRing = new RadialBoundaryRing();
        _boundaryRing.SetAnchorsPreset(LayoutPreset.FullRect);
        _boundaryRing.MouseFilter = MouseFilterEnum.Ignore;
        _zoomHost.AddChild(_boundaryRing);

        _radialRoot = new Control
        {
            Name = "RadialRoot",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _radialRoot.SetAnchorsPreset(LayoutPreset.FullRect);
        _zoomHost.AddChild(_radialRoot);

        _sectorWheel = new RadialSectorWheel { Name = "SectorWheel" };
        _sectorWheel.SectorActivated += OnSectorActivated;
        _radialRoot.AddChild(_sectorWheel);

        _headerBand = new RadialMenuHeaderBand { Name = "HeaderBand" };
        _radialRoot.AddChild(_headerBand);

        _closeButton = RadialIconButton.CreateCloseButton();
        _closeButton.Pressed += () => CloseWithZoomOut();
        _radialRoot.AddChild(_closeButton);

        // Stays hidden until OpenAt.
        Visible = false;
    }

    public void OpenAt(
        Vector2 canvasGlobalCenter,
        IReadOnlyList<RadialMenuItem> items,
        RadialMenuHeader? header = null)
    {
        // With 0 or more than 8 items the call only warns, and the previous state remains, so
        // passing 9 items leaves the menu as it was.
        if (items.Count == 0 || items.Count > 8)
        {
            GD.PushWarning($"[RadialMenu] Недопустимое число пунктов: {items.Count}.");
            return;
        }

        _items.Clear();
        _items.AddRange(items);
        _header = header;
        _centerGlobal = canvasGlobalCenter;
        _open = true;
        _inputEnabled = false;
        Visible = true;

        LayoutRadial();
        PlayOpenAnim();
    }

    public void RequestClose()
    {
        CloseWithZoomOut();
    }

    private void LayoutRadial()
    {
        Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
        _layout = RadialLayout.Compute(_centerGlobal, viewportSize);
        // Maps the canvas-global center through the inverse canvas transform, so if the control
        // sits at offset (100, 0) with no scale, a center at (300, 200) becomes (200, 200).
        _centerLocal = GetGlobalTransformWithCanvas().AffineInverse() * _centerGlobal;

        _boundaryRing!.SetLayout(_centerLocal, _layout);

        Vector2 closeSize = new(
            RadialMenuTheme.CloseButtonDiameter,
            RadialMenuTheme.CloseButtonDiameter);
        _closeButton!.CustomMinimumSize = closeSize;
        _closeButton.Size = closeSize;
        // Puts the button's top-left at the center minus half its size, so the button is centered
        // on the wheel center.
        _closeButton.Position = _centerLocal - closeSize * 0.5f;

        var sectorIds = new List<string>(_items.Count);
        foreach (RadialMenuItem item in _items)
        {
            sectorIds.Add(item.IconId);
        }

        _sectorWheel!.Configure(_centerLocal, _layout, sectorIds);
        // Resets the fades and blinking left behind by a previous item-close animation, so a
        // reopened wheel starts fully visible.
        _sectorWheel.Modulate = Colors.White;
        _sectorWheel.SetOthersFade(1f);
        _sectorWheel.ClearBlink();

        _headerBand!.Apply(_header, _centerLocal, viewportSize);
        _headerBand.Modulate = Colors.White;

        _closeButton.Visible = true;
        _boundaryRing!.Visible = true;
        // Scaling happens around the pivot, so setting it to the center makes the zoom grow out of
        // the opening point.
        ApplyZoomPivot();
    }

    private void PlayOpenAnim()
    {
        StopAnimTween();
        ApplyZoomPivot();

        // Starts from zero scale and a transparent backdrop, and the two parallel 0.18 s cubic
        // ease-out tracks bring both to full.
        _zoomHost!.Scale = Vector2.Zero;
        _zoomHost.Modulate = Colors.White;
        _backdrop!.Modulate = new Color(1f, 1f, 1f, 0f);
        _boundaryRing!.Modulate = Colors.White;
        _headerBand!.Modulate = Colors.White;
        _closeButton!.Modulate = Colors.White;

        _animating = true;
        _animTween = CreateTween();
        _animTween.SetParallel(true);
        _animTween.SetEase(Tween.EaseType.Out);
        _animTween.SetTrans(Tween.TransitionType.Cubic);
        _animTween.TweenProperty(_zoomHost, "scale", Vector2.One, 0.18f);
        _animTween.TweenProperty(_backdrop, "modulate:a", 1f, 0.18f);
        // Chain makes this callback run only after both parallel tracks have finished.
        _animTween.Chain().TweenCallback(Callable.From(OnOpenAnimFinished));
    }

    private void OnOpenAnimFinished()
    {
        _animTween = null;
        _animating = false;
        _inputEnabled = true;
    }

    private void CloseWithZoomOut(Vector2? outsideGlobal = null)
    {
        if (!_open || _animating)
        {
            return;
        }

        _inputEnabled = false;
        _animating = true;
        StopAnimTween();

        _animTween = CreateTween();
        _animTween.SetParallel(true);
        _animTween.SetEase(Tween.EaseType.In);
        _animTween.SetTrans(Tween.TransitionType.Cubic);
        _animTween.TweenProperty(_zoomHost, "scale", Vector2.Zero, 0.18f);
        _animTween.TweenProperty(_backdrop, "modulate:a", 0f, 0.18f);
        // Captures the outside point so that it can be reported only after the zoom-out finishes.
        _animTween.Chain().TweenCallback(Callable.From(() => FinishClose(outsideGlobal)));
    }

    private void PlayItemCloseAnim(int sectorIndex, System.Action execute)
    {
        if (!_open || _animating)
        {
            return;
        }

        _inputEnabled = false;
        _animating = true;
        StopAnimTween();

        // Runs the item's action at once, before any animation plays, and then hides the close
        // button, ring and header band.
        execute();

        _closeButton!.Visible = false;
        _boundaryRing!.Visible = false;
        _headerBand!.Visible = false;

        // Without SetParallel the steps run in sequence: the other sectors fade over 0.09 s, the
        // chosen sector blinks on for 0.1 s and off for 0.1 s, and then the final fade runs, about
        // 0.4 s in total.
        _animTween = CreateTween();

        _animTween.TweenMethod(
            Callable.From<float>(a => _sectorWheel!.SetOthersFade(a)),
            1f,
            0f,
            0.09f);

        _animTween.Chain();
        _animTween.TweenCallback(Callable.From(() => _sectorWheel!.SetBlinkSector(sectorIndex, true)));
        _animTween.TweenInterval(0.1f);
        _animTween.TweenCallback(Callable.From(() => _sectorWheel!.SetBlinkSector(sectorIndex, false)));
        _animTween.TweenInterval(0.1f);

        // From here on the following tracks run together, so the wheel, header and backdrop fade
        // out over the same 0.11 s.
        _animTween.SetParallel(true);
        _animTween.TweenProperty(_sectorWheel, "modulate:a", 0f, 0.11f);
        _animTween.TweenProperty(_headerBand, "modulate:a", 0f, 0.11f);
        _animTween.TweenProperty(_backdrop, "modulate:a", 0f, 0.11f);
        _animTween.Chain().TweenCallback(Callable.From(() => FinishClose()));
    }

    private void FinishClose(Vector2? outsideGlobal = null)
    {
        // The guard lets only the first finishing call take effect, which keeps Closed from being
        // raised twice.
        if (!_open)
        {
            return;
        }

        _open = false;
        _animating = false;
        _inputEnabled = false;
        Visible = false;
        StopAnimTween();

        if (outsideGlobal.HasValue)
        {
            // DismissedOutside is raised before Closed, and only when the close came from a
            // release outside the menu's targets.
            DismissedOutside?.Invoke(outsideGlobal.Value);
        }

        Closed?.Invoke();
    }

    private void OnSectorActivated(int index)
    {
        // Ignores indices outside the item list, for example a hit on a sector with no item.
        if (index < 0 || index >= _items.Count)
        {
            return;
        }

        RadialMenuItem item = _items[index];
        ItemActivated?.Invoke(index, item);
        PlayItemCloseAnim(index, () => item.OnActivated?.Invoke());
    }

    private void ApplyZoomPivot()
    {
        _zoomHost!.PivotOffset = _centerLocal;
    }

    private void StopAnimTween()
    {
        // IsValid avoids calling Kill on a tween that is no longer valid, and the slot is cleared
        // either way.
        if (_animTween is not null && _animTween.IsValid())
        {
            _animTween.Kill();
        }

        _animTween = null;
    }

    private void OnBackdropGuiInput(InputEvent @event)
    {
        if (!_inputEnabled || _animating)
        {
            return;
        }

        if (!TryGetReleasePoint(@event, out Vector2 localPoint))
        {
            return;
        }

        // Converts the backdrop-local release point to canvas-global coordinates, and then into
        // this control's space so it can be compared with _centerLocal.
        Vector2 globalPoint = _backdrop!.GetGlobalTransformWithCanvas() * localPoint;
        Vector2 wheelLocal = GetGlobalTransformWithCanvas().AffineInverse() * globalPoint;

        // The close button is tested first because it sits at the center, inside the area the
        // sector hit test covers.
        if (HitClose(globalPoint))
        {
            CloseWithZoomOut();
            AcceptEvent();
            GetViewport().SetInputAsHandled();
            return;
        }

        // A negative result means no sector was hit, and the test falls through to the header
        // band.
        int hitIndex = _layout!.HitSectorIndex(_centerLocal, wheelLocal, _items.Count);
        if (hitIndex >= 0)
        {
            OnSectorActivated(hitIndex);
            AcceptEvent();
            GetViewport().SetInputAsHandled();
            return;
        }

        // A release on the header band is consumed without closing the menu.
        if (_headerBand!.BlocksDismissAt(globalPoint))
        {
            AcceptEvent();
            GetViewport().SetInputAsHandled();
            return;
        }

        // A release on empty space closes the menu and later reports the point through
        // DismissedOutside.
        CloseWithZoomOut(globalPoint);
        AcceptEvent();
        GetViewport().SetInputAsHandled();
    }

    private static bool TryGetReleasePoint(InputEvent @event, out Vector2 localPoint)
    {
        localPoint = default;

        // Only the release of the left button counts, so presses are ignored and a click acts when
        // the button comes up.
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } mouse)
        {
            localPoint = mouse.Position;
            return true;
        }

        // A touch release from any finger counts.
        if (@event is InputEventScreenTouch { Pressed: false } touch)
        {
            localPoint = touch.Position;
            return true;
        }

        return false;
    }

    private bool HitClose(Vector2 globalPoint)
    {
        Vector2 center = _closeButton!.GetGlobalRect().GetCenter();
        // The hit area is a circle around the button's rect center, so with a diameter of 48 a
        // release within 24 px of the center counts.
        return globalPoint.DistanceTo(center) <= RadialMenuTheme.CloseButtonDiameter * 0.5f;
    }
}
