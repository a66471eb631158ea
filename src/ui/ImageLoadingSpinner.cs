/*
 * Draws a loading or error icon over a host control. AttachTo creates the spinner and adds it to
 * the host. _Ready builds the icon child and replays any state set before it existed. SetActive,
 * SetError and ApplyLoadResult all go through SetDisplayState, which sets the texture, visibility
 * and per-frame processing. _Process spins the icon only while loading, and ApplyIconLayout fits
 * and centres it on resize or SyncLayout. Both textures are loaded on first use into static fields
 * shared by every instance.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Состояние через <see cref="SetActive"/> (вход/выход сцены): пока загрузка жива, крутим.
/// Ошибку загрузки область получает через <see cref="ApplyLoadResult"/> и переключается на
/// <c>error.png</c>. Повторное применение того же состояния не пересоздаёт дочерние ноды.
/// </summary>
public partial class ImageLoadingSpinner : Control
{
    /// <summary>
    /// Максимальная сторона пиксельарта при вписывании в область (110).
    /// </summary>
    public const float MaxDisplaySize = 110f;

    private const string LoadingTexturePath = "res://assets/ui/loading.png";
    private const string ErrorTexturePath = "res://assets/ui/error.png";
    private const float RotationSpeedRadPerSec = 3.5f;

    /// <summary>
    /// These caches are shared across instances and re-checked with IsInstanceValid before reuse,
    /// so a freed texture is loaded again.
    /// </summary>
    private static Texture2D _loadingTexture;
    private static Texture2D _errorTexture;

    private TextureRect _icon;

    private enum DisplayState
    {
        Hidden,
        Loading,
        Error,
    }

    /// <summary>
    /// Can be set before _Ready while _icon is still null; _Ready then replays it onto the icon.
    /// </summary>
    private DisplayState _state;
    private float _spinAngle;

    public ImageLoadingSpinner()
    {
        // The spinner starts hidden and idle until a state asks otherwise, and ignoring the mouse
        // lets clicks pass through to the host.
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        ZIndex = 6;
        ZAsRelative = true;
        SetProcess(false);
    }

    public override void _Ready()
    {
        _icon = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            Texture = LoadLoadingTexture(),
        };
        AddChild(_icon);

        // _state is reset to Hidden before the replay because SetDisplayState returns early on an
        // unchanged non-hidden state. Without the reset, a pending Loading or Error would never
        // get its texture or layout.
        var pendingState = _state;
        _state = DisplayState.Hidden;
        Visible = false;
        SetDisplayState(pendingState);
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            ApplyIconLayout();
        }
    }

    public override void _Process(double delta)
    {
        if (_icon == null || _state != DisplayState.Loading)
        {
            return;
        }

        // The angle is in radians and is never wrapped. At 60 fps (delta ≈ 0.0167) each frame adds
        // about 0.058 rad.
        _spinAngle += RotationSpeedRadPerSec * (float)delta;
        _icon.Rotation = _spinAngle;
    }

    /// <summary>
    /// <paramref name="active"/>=true — крутить loading.png; false — скрыть спиннер.
    /// </summary>
    public void SetActive(bool active)
    {
        SetDisplayState(active ? DisplayState.Loading : DisplayState.Hidden);
    }

    /// <summary>
    /// <paramref name="showError"/>=true — показать error.png; false — скрыть всё.
    /// </summary>
    public void SetError(bool showError)
    {
        SetDisplayState(showError ? DisplayState.Error : DisplayState.Hidden);
    }

    /// <summary>
    /// Применить результат загрузки области: удачная (<paramref name="texture"/> != null) — скрыть
    /// спиннер; провал — error.png, если <paramref name="permanentlyMissing"/>; иначе скрыть.
    /// </summary>
    public void ApplyLoadResult(Texture2D texture, bool permanentlyMissing)
    {
        if (texture != null)
        {
            SetDisplayState(DisplayState.Hidden);
        }
        else if (permanentlyMissing)
        {
            SetDisplayState(DisplayState.Error);
        }
        else
        {
            SetDisplayState(DisplayState.Hidden);
        }
    }

    private void SetDisplayState(DisplayState state)
    {
        // Repeating a state does nothing, except Hidden while still Visible, which falls through
        // to hide. An already hidden spinner still has processing switched off.
        if (_state == state && (state != DisplayState.Hidden || !Visible))
        {
            if (state == DisplayState.Hidden)
            {
                SetProcess(false);
            }

            return;
        }

        _state = state;
        // Before _Ready, or after the icon is freed, only visibility and processing are recorded;
        // the texture and layout wait for _Ready's replay.
        if (_icon == null || !GodotObject.IsInstanceValid(_icon))
        {
            Visible = state != DisplayState.Hidden;
            SetProcess(state == DisplayState.Loading);
            return;
        }

        switch (state)
        {
            case DisplayState.Hidden:
                Visible = false;
                SetProcess(false);
                break;

            case DisplayState.Loading:
                _icon.Texture = LoadLoadingTexture();
                // Entering Loading always restarts the rotation from zero.
                _spinAngle = 0f;
                _icon.Rotation = 0f;
                Visible = true;
                SetProcess(true);
                ApplyIconLayout();
                break;

            case DisplayState.Error:
                _icon.Texture = LoadErrorTexture();
                // The error icon is shown upright and static because processing is off.
                _icon.Rotation = 0f;
                Visible = true;
                SetProcess(false);
                ApplyIconLayout();
                break;
        }
    }

    private void ApplyDisplayState()
    {
        SetDisplayState(_state);
    }

    private void ApplyIconLayout()
    {
        if (_icon == null || !GodotObject.IsInstanceValid(_icon))
        {
            return;
        }

        // Before the first layout, Size can be zero, so the area falls back to CustomMinimumSize,
        // which AttachTo copies from the host.
        var area = Size;
        if (area.X <= 0f || area.Y <= 0f)
        {
            area = CustomMinimumSize;
        }

        if (area.X <= 0f || area.Y <= 0f)
        {
            return;
        }

        var texture = _icon.Texture;
        if (texture == null)
        {
            return;
        }

        var textureSize = texture.GetSize();
        if (textureSize.X <= 0f || textureSize.Y <= 0f)
        {
            return;
        }

        // Example: area 200×80 and texture 64×128 give maxSide = min(110, 80) = 80 and scale =
        // min(1, 80/128) = 0.625. The display is then 40×80 at position (80, 0). The cap of 1
        // keeps small textures from being enlarged.
        float maxSide = Mathf.Min(MaxDisplaySize, Mathf.Min(area.X, area.Y));
        float scale = Mathf.Min(1f, maxSide / Mathf.Max(textureSize.X, textureSize.Y));
        var displaySize = textureSize * scale;

        _icon.CustomMinimumSize = displaySize;
        _icon.Size = displaySize;
        // Putting the pivot at the centre makes the rotation in _Process spin the icon in place.
        _icon.PivotOffset = displaySize * 0.5f;
        _icon.Position = (area - displaySize) * 0.5f;
    }

    private static Texture2D LoadLoadingTexture()
    {
        if (_loadingTexture != null && GodotObject.IsInstanceValid(_loadingTexture))
        {
            return _loadingTexture;
        }

        if (!ResourceLoader.Exists(LoadingTexturePath))
        {
            GD.PushWarning("ImageLoadingSpinner: текстура не найдена (res://assets/ui/loading.png).");
            return null;
        }

        // CacheMode.Reuse takes an already loaded resource from Godot's cache instead of reading
        // it again.
        _loadingTexture = ResourceLoader.Load<Texture2D>(LoadingTexturePath, null, ResourceLoader.CacheMode.Reuse);
        return _loadingTexture;
    }

    private static Texture2D LoadErrorTexture()
    {
        if (_errorTexture != null && GodotObject.IsInstanceValid(_errorTexture))
        {
            return _errorTexture;
        }

        if (!ResourceLoader.Exists(ErrorTexturePath))
        {
            GD.PushWarning("ImageLoadingSpinner: текстура не найдена (res://assets/ui/error.png).");
            return null;
        }

        _errorTexture = ResourceLoader.Load<Texture2D>(ErrorTexturePath, null, ResourceLoader.CacheMode.Reuse);
        return _errorTexture;
    }

    /// <summary>
    /// zIndex overrides the constructor default, and the spinner starts hidden until a state is
    /// set.
    /// </summary>
    public static ImageLoadingSpinner AttachTo(Control host, int zIndex = 6)
    {
        var spinner = new ImageLoadingSpinner { ZIndex = zIndex };
        host.AddChild(spinner);
        if (host.IsInsideTree())
        {
            // Full-rect anchors are applied only when the host is already in the tree. Otherwise
            // ApplyIconLayout uses the copied minimum size while Size is zero.
            spinner.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        }

        // The host's minimum size is copied only when both sides are positive.
        if (host.CustomMinimumSize.X > 0f && host.CustomMinimumSize.Y > 0f)
        {
            spinner.CustomMinimumSize = host.CustomMinimumSize;
        }

        return spinner;
    }

    /// <summary>
    /// Та же раскладка иконки, что выполняется при изменении размера; вызывается извне,
    /// когда область спиннера поменялась.
    /// </summary>
    public void SyncLayout()
    {
        // Before the node is ready there is no icon to lay out; _Ready handles the layout when it
        // replays the state.
        if (!IsNodeReady())
        {
            return;
        }

        ApplyIconLayout();
    }
}
