/*
 * Draws a ring-shaped radial menu as a fan of equal sectors between an inner and outer radius,
 * puts an icon on each sector's middle ring, and reports which sector was clicked or tapped.
 * RadialMenuTheme holds the sizes (scaled by a content scale factor), the colors and the timing
 * constants, and RadialSectorWheel reads them on every draw. Configure must run first: it stores
 * the layout and icon ids, makes the control the square around the wheel, and clears hover, press
 * and blink state. SetBlinkSector, ClearBlink and SetOthersFade let outside code highlight one
 * sector while fading the rest. SectorActivated fires only when a press and its release land on
 * the same sector.
 */
using System.Collections.Generic;
using Godot;

namespace BeldeVex.Scenes.Radial;

public static class RadialMenuTheme
{
    public const int MaxItemCount = 8;
    public const float ZoomAnimDuration = 0.18f;
    public const float ItemOthersFadeDuration = 0.09f;
    public const float ItemBlinkPeakDuration = 0.10f;
    public const float ItemBlinkFadeDuration = 0.11f;
    public const float OuterBoundaryExpandRatio = 1.03f;
    public const int SectorOuterArcSegments = 12;
    public const float SectorIconFitPadding = 0.82f;

    /// <summary>
    /// Every pixel size below multiplies by this scale, so the values are recomputed on each access
    /// rather than cached.
    /// </summary>
    private static float S => BeldeVex.UI.PortraitUi.ContentScale;
    public static float SectorInnerRadius => 38f * S;
    public static float SectorOuterRadius => 120f * S;
    public static float ScreenEdgeMargin => 10f * S;
    public static float CloseButtonDiameter => 68f * S;
    /// <summary>
    /// Clamped to at least 1 so the border stays visible when the scale drops below 1.
    /// </summary>
    public static float SectorBorderWidth => Mathf.Max(1f, 1f * S);
    public static float BoundaryRingWidth => 2.5f * S;
    public static float IconLineWidth => 2.4f * S;
    public static float SectorIconMaxSize => 64f * S;
    public static float CloseIconDisplaySize => 30f * S;
    /// <summary>
    /// At scale 1 this is (120 + 4) * 1.03 = 127.72.
    /// </summary>
    public static float OuterBoundaryRadius => (SectorOuterRadius + 4f * S) * OuterBoundaryExpandRatio;
    public static float HeaderGap => 10f * S;
    public static float HeaderMinWidth => 96f * S;
    public static float HeaderMaxWidth => 260f * S;
    public static int HeaderPaddingH => BeldeVex.UI.PortraitUi.PxI(10);
    public static int HeaderPaddingV => BeldeVex.UI.PortraitUi.PxI(6);
    public static int HeaderLineSeparation => BeldeVex.UI.PortraitUi.PxI(2);
    public static int HeaderTitleFontSize => BeldeVex.UI.PortraitUi.Font(15);
    public static int HeaderSubtitleFontSize => BeldeVex.UI.PortraitUi.Font(13);

    public static readonly Color BackdropColor = new(0f, 0f, 0f, 0.35f);
    public static readonly Color SectorFill = new(0.93f, 0.94f, 0.97f, 1f);
    public static readonly Color SectorFillPressed = new(0.82f, 0.84f, 0.90f, 1f);
    public static readonly Color SectorBorder = new(0.38f, 0.40f, 0.46f, 1f);
    public static readonly Color SectorHighlight = new(1.38f, 1.38f, 1.38f, 1f);
    public static readonly Color SectorHover = new(1.08f, 1.10f, 1.14f, 1f);
    public static readonly Color CloseFill = new(0.93f, 0.32f, 0.42f, 1f);
    public static readonly Color CloseBorder = new(0.55f, 0.12f, 0.20f, 1f);
    public static readonly Color CloseIconColor = new(0.20f, 0.06f, 0.10f, 1f);
    public static readonly Color ClosePressedFill = new(0.82f, 0.84f, 0.90f, 1f);
    public static readonly Color BoundaryRing = new(1f, 0.82f, 0.15f, 0.65f);
    public static readonly Color IconColor = Colors.White;
    public static readonly Color HeaderBackground = new(0.08f, 0.09f, 0.12f, 0.92f);
    public static readonly Color HeaderBorder = new(0.45f, 0.48f, 0.55f, 1f);
    public static readonly Color HeaderTitleColor = new(0.95f, 0.93f, 0.88f, 1f);
    public static readonly Color HeaderSubtitleColor = new(0.72f, 0.76f, 0.84f, 1f);

    /// <summary>부채꼴 안에서 아이콘이 인접 섹터와 겹치지 않는 최대 지름.</summary>
    public static float ComputeSectorIconDiameter(int sectorCount, in RadialLayout layout)
    {
        // No sectors gives a zero diameter, which also avoids dividing by zero below.
        if (sectorCount <= 0)
            return 0f;

        float inner = SectorInnerRadius;
        float outer = SectorOuterRadius;
        float centerRing = (inner + outer) * 0.5f;
        // Abs makes a negative sweep produce the same size as a positive one.
        float halfSector = Mathf.Abs(layout.SweepAngle) / sectorCount * 0.5f;
        // Chord across one sector at the middle ring, shrunk by the padding; byRadial limits it to
        // the ring thickness. Example at scale 1 with a sweep of π over 4 sectors: the ring centre
        // is 79, half a sector is π/8, and byAngle ≈ 2*79*0.383*0.82 ≈ 49.6. byRadial = 82*0.72 ≈
        // 59, so the result is about 49.6, under the 64 cap.
        float byAngle = 2f * centerRing * Mathf.Sin(halfSector) * SectorIconFitPadding;
        float byRadial = (outer - inner) * 0.72f;

        return Mathf.Min(SectorIconMaxSize, Mathf.Min(byAngle, byRadial));
    }
}

/// <summary>
/// 항상 완전한 부채꼴을 그리고, 아이콘 장수에 따라 섹터 경계만 균등 분할합니다.
/// </summary>
public partial class RadialSectorWheel : Control
{
    [Signal] public delegate void SectorActivatedEventHandler(int index);

    private Vector2 _center;
    private RadialLayout _layout;
    private readonly List<string> _iconIds = new();

    /// <summary>
    /// -1 means no sector for hover, press and blink.
    /// </summary>
    private int _hoverIndex = -1;
    private int _pressedIndex = -1;
    private int _blinkIndex = -1;
    private bool _blinkPeak;
    /// <summary>
    /// Alpha for every sector except the blinking one, set by SetOthersFade.
    /// </summary>
    private float _othersAlpha = 1f;

    public int SectorCount => _iconIds.Count;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        GuiInput += OnGuiInput;
        // Hover resets on entry; the next motion event sets it from the hit test.
        MouseEntered += () => _hoverIndex = -1;
    }

    public void Configure(Vector2 centerLocal, RadialLayout layout, System.Collections.Generic.IReadOnlyList<string> iconIds)
    {
        _center = centerLocal;
        _layout = layout;
        _iconIds.Clear();
        // The ids are copied into the wheel's own list, so later changes to the caller's list do
        // not reach it.
        _iconIds.AddRange(iconIds);
        _hoverIndex = -1;
        _pressedIndex = -1;
        _blinkIndex = -1;

        float r = RadialMenuTheme.SectorOuterRadius;
        // The control becomes a square of side twice the outer radius centred on centerLocal, so
        // Size * 0.5 is the wheel centre in local coordinates for both drawing and hit tests.
        Position = centerLocal - new Vector2(r, r);
        Size = new Vector2(r * 2f, r * 2f);
        QueueRedraw();
    }

    public void SetBlinkSector(int index, bool peak)
    {
        // The index is not range-checked; a value matching no sector simply highlights nothing.
        _blinkIndex = index;
        _blinkPeak = peak;
        QueueRedraw();
    }

    public void ClearBlink()
    {
        _blinkIndex = -1;
        QueueRedraw();
    }

    public void SetOthersFade(float alpha)
    {
        _othersAlpha = Mathf.Clamp(alpha, 0f, 1f);
        QueueRedraw();
    }

    public override void _Draw()
    {
        int count = _iconIds.Count;
        if (count == 0)
            return;

        var local = Size * 0.5f;
        float inner = RadialMenuTheme.SectorInnerRadius;
        float outer = RadialMenuTheme.SectorOuterRadius;
        // A negative sweep gives a negative slice, so the sectors are laid out in the other
        // direction.
        float slice = _layout.SweepAngle / count;

        for (int i = 0; i < count; i++)
        {
            float from = _layout.StartAngle + slice * i;
            float to = _layout.StartAngle + slice * (i + 1);

            Color fill;
            // Pressed wins over blink peak, which wins over hover. Only the plain fill takes the
            // fade alpha, and the blinking sector is exempt, so it stays opaque between peaks.
            if (i == _pressedIndex)
                fill = RadialMenuTheme.SectorFillPressed;
            else if (i == _blinkIndex && _blinkPeak)
                fill = RadialMenuTheme.SectorHighlight;
            else if (i == _hoverIndex)
                fill = RadialMenuTheme.SectorHover;
            else
            {
                fill = RadialMenuTheme.SectorFill;
                if (i != _blinkIndex)
                    fill.A = _othersAlpha;
            }

            DrawSector(local, inner, outer, from, to, fill);
            // Each sector draws only its closing edge; the line after the loop adds the first
            // sector's opening edge, so every boundary is drawn exactly once.
            DrawSectorBorder(local, inner, outer, to, RadialMenuTheme.SectorBorder);
        }

        DrawSectorBorder(local, inner, outer, _layout.StartAngle, RadialMenuTheme.SectorBorder);

        float iconDiameter = RadialMenuTheme.ComputeSectorIconDiameter(count, in _layout);
        for (int i = 0; i < count; i++)
        {
            // Icons of faded sectors are skipped once their alpha is effectively zero.
            if (i != _blinkIndex && _othersAlpha <= 0.01f)
                continue;

            float angle = _layout.SectorAngleCenter(i, count);
            // The same middle-ring radius that ComputeSectorIconDiameter sizes against, so icons
            // fit their chord.
            float ringR = (inner + outer) * 0.5f;
            var pos = local + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ringR;
            var bg = RadialMenuIcons.DefaultColor;
            if (i != _blinkIndex)
                bg.A = _othersAlpha;
            RadialMenuIcons.Draw(this, pos, iconDiameter, _iconIds[i], bg);
        }
    }

    private void DrawSector(Vector2 center, float inner, float outer, float angleFrom, float angleTo, Color fill)
    {
        var pts = BuildSectorPolygon(center, inner, outer, angleFrom, angleTo);
        if (pts.Length >= 3)
            DrawColoredPolygon(pts, fill);
    }

    private void DrawSectorBorder(Vector2 center, float inner, float outer, float angle, Color color)
    {
        var a = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * inner;
        var b = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * outer;
        DrawLine(a, b, color, RadialMenuTheme.SectorBorderWidth, true);
    }

    private static Vector2[] BuildSectorPolygon(Vector2 center, float inner, float outer, float from, float to)
    {
        float span = to - from;
        // About 12 outer segments per π radians of span, never fewer than 2; a span of π/4 gives
        // ceil(3) = 3 segments.
        int arcSegments = Mathf.Max(2, Mathf.CeilToInt(RadialMenuTheme.SectorOuterArcSegments * Mathf.Abs(span) / Mathf.Pi));
        int pointCount = arcSegments + 2;
        // Holds the inner start point, arcSegments + 1 outer arc points, and the inner end point.
        // The inner side is therefore one straight edge, not an arc.
        var pts = new Vector2[pointCount + 1];

        pts[0] = center + new Vector2(Mathf.Cos(from), Mathf.Sin(from)) * inner;
        for (int s = 0; s <= arcSegments; s++)
        {
            float t = s / (float)arcSegments;
            float a = from + span * t;
            pts[1 + s] = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * outer;
        }

        pts[pointCount] = center + new Vector2(Mathf.Cos(to), Mathf.Sin(to)) * inner;
        return pts;
    }

    private void OnGuiInput(InputEvent @event)
    {
        var localMouse = GetLocalMousePosition();
        var local = Size * 0.5f;
        // The hit is computed for every event; a negative result counts as no sector.
        int hit = _layout.HitSectorIndex(local, localMouse, _iconIds.Count);

        if (@event is InputEventMouseMotion)
        {
            if (_hoverIndex != hit)
            {
                _hoverIndex = hit;
                QueueRedraw();
            }

            return;
        }

        if (@event is InputEventMouseButton mb)
        {
            // Any button other than left, including wheel buttons, is ignored.
            if (mb.ButtonIndex != MouseButton.Left)
                return;

            if (mb.Pressed)
            {
                _pressedIndex = hit;
                QueueRedraw();
                return;
            }

            // Activation needs the release on the same sector as the press, so dragging off a
            // sector before releasing cancels it.
            if (hit >= 0 && hit == _pressedIndex)
                EmitSignal(SignalName.SectorActivated, hit);
            _pressedIndex = -1;
            QueueRedraw();
            return;
        }

        // Touch follows the same press/release rule as the mouse, but unlike the mouse branch it
        // calls AcceptEvent so the touch is not passed on.
        if (@event is InputEventScreenTouch touch)
        {
            if (touch.Pressed)
            {
                _pressedIndex = hit;
                QueueRedraw();
                AcceptEvent();
                return;
            }

            if (!touch.Pressed)
            {
                if (hit >= 0 && hit == _pressedIndex)
                    EmitSignal(SignalName.SectorActivated, hit);
                _pressedIndex = -1;
                QueueRedraw();
                AcceptEvent();
            }
        }
    }
}
