using Godot;

namespace BeldeVex.Map;

/// <summary>
/// Плавное появление и исчезновение превью соседнего этажа (лестница под игроком).
/// Пока превью гаснет, этаж, к которому оно относилось, ещё отдаётся для рисования.
/// </summary>
public sealed class MapAdjacentFloorFade
{
    private const float FadeInSeconds = 0.25f;
    private const float FadeOutSeconds = 0.2f;

    private CanvasItem _canvas;
    private Tween _tween;
    private bool _shown;
    private int _adjacentZ;
    private int _floorZ;

    /// <summary>Множитель прозрачности превью, 0..1.</summary>
    public float Alpha { get; private set; }

    /// <summary>Холст, который перерисовывается на каждом шаге анимации.</summary>
    public void Bind(CanvasItem canvas)
    {
        _canvas = canvas;
    }

    /// <summary>Вызывается при каждой отрисовке: нужно ли превью и какой этаж показывать под текущим.</summary>
    public void Update(bool show, int adjacentZ, int floorZ)
    {
        if (!show)
        {
            if (!_shown)
                return;
            _shown = false;
            FadeTo(0f, FadeOutSeconds);
            return;
        }

        if (_shown && _adjacentZ == adjacentZ && _floorZ == floorZ)
            return;

        if (_adjacentZ != adjacentZ || _floorZ != floorZ)
        {
            StopTween();
            Alpha = 0f;
        }

        _shown = true;
        _adjacentZ = adjacentZ;
        _floorZ = floorZ;
        FadeTo(1f, FadeInSeconds);
    }

    /// <summary>Этаж гаснущего превью, пока оно видно над тем же этажом.</summary>
    public bool TryGetAdjacentZForDraw(int floorZ, out int adjacentZ)
    {
        adjacentZ = _adjacentZ;
        return Alpha > 0.001f && floorZ == _floorZ;
    }

    public void Reset()
    {
        StopTween();
        _shown = false;
        Alpha = 0f;
    }

    private void FadeTo(float target, float seconds)
    {
        StopTween();
        if (_canvas == null || !GodotObject.IsInstanceValid(_canvas) || !_canvas.IsInsideTree())
        {
            SetAlpha(target);
            return;
        }

        _tween = _canvas.CreateTween();
        _tween.TweenMethod(Callable.From<float>(SetAlpha), Alpha, target, seconds);
        _tween.Finished += () => _tween = null;
    }

    private void SetAlpha(float alpha)
    {
        Alpha = alpha;
        if (_canvas != null && GodotObject.IsInstanceValid(_canvas))
            _canvas.QueueRedraw();
    }

    private void StopTween()
    {
        if (_tween == null)
            return;
        _tween.Kill();
        _tween = null;
    }
}
