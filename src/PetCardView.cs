/*
 * Draws one pet tile with its avatar image, favorite star, selection border and active badge, and
 * turns clicks and taps into Pressed, FavoritePressed and Activated events. Bind copies the pet's
 * state and picks its image in this order: keep the current texture, show no image, use a cached
 * texture, or request the avatar asynchronously while the spinner runs. A generation counter makes
 * sure that only the latest request can set the texture. Touch taps and mouse clicks share the
 * star hit test, and the touch path arms a flag that swallows the emulated mouse press that
 * follows a tap.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.UI;

/// <summary>One roster/active pet tile: art image, favorite star, selection
/// highlight. Emits <see cref="Pressed"/> / <see cref="FavoritePressed"/>.</summary>
public partial class PetCardView : Control
{
    public const float CardWidth = 75f;
    public const float CardHeight = 100f;
    private const float StarHit = 22f; // star hit zone (local px, desktop)
    private const ulong DoubleTapMs = 320;

    public int PetId { get; private set; }

    public event Action? Pressed;
    public event Action? FavoritePressed;
    /// <summary>Emitted on double-click / double-tap of the pet card.</summary>
    public event Action? Activated;

    /// <summary>
    /// Increased on each asynchronous avatar request; a callback that captured an older value
    /// belongs to a previous Bind and is ignored.
    /// </summary>
    private int _generation;
    private Texture2D? _texture;
    private readonly ImageLoadingSpinner _spinner;
    private bool _selected;
    private bool _active;
    private bool _favorite;
    private bool _showFavorite = true;

    private static readonly Color BackColor = new(0.10f, 0.09f, 0.08f);
    private static readonly Color BorderColor = new(0.28f, 0.28f, 0.28f);
    private static readonly Color SelectedBorder = new(0.93f, 0.62f, 0.22f);
    private static readonly Color StarOn = new(0.95f, 0.78f, 0.28f);
    private static readonly Color StarOff = new(0.45f, 0.45f, 0.45f);
    private static readonly Color ActiveMark = new(0.35f, 0.78f, 0.38f);

    public PetCardView()
    {
        CustomMinimumSize = new Vector2(CardWidth, CardHeight);
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        _spinner = ImageLoadingSpinner.AttachTo(this, 6);
    }

    public override void _Ready()
    {
        FitSpinner();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            FitSpinner();
        }
    }

    private void FitSpinner()
    {
        if (!GodotObject.IsInstanceValid(_spinner) || !IsInsideTree())
        {
            return;
        }

        Vector2 sz = Size;
        // Before the first layout Size can be zero, so the spinner falls back to the card's
        // minimum size.
        if (sz.X < 1f || sz.Y < 1f)
        {
            sz = CustomMinimumSize;
        }

        _spinner.SetAnchorsPreset(LayoutPreset.TopLeft, keepOffsets: false);
        _spinner.Position = Vector2.Zero;
        _spinner.Size = sz;
        _spinner.SyncLayout();
    }

    /// <summary>Binds the card to a pet; <paramref name="showFavorite"/> shows or hides
    /// the favorite star overlay.</summary>
    public void Bind(PlayerPet pet, bool selected, bool showFavorite)
    {
        // Rebinding the same pet with a nonzero image while a texture is already loaded keeps that
        // texture, which avoids a reload and a spinner flash when only selection or favorite state
        // changes.
        bool sameImage = PetId == pet.Id && pet.ImageId != 0 && _texture != null;

        PetId = pet.Id;
        _selected = selected;
        _active = pet.Active;
        _favorite = pet.Favorite;
        _showFavorite = showFavorite;
        TooltipText = pet.Caption;

        if (sameImage)
        {
            _spinner.SetActive(false);
            QueueRedraw();
            return;
        }

        // An image id of 0 or no available image service leaves the card without art; _Draw then
        // shows the placeholder circle.
        if (pet.ImageId == 0 || !ImageService.TryGetInstance(out ImageService? images))
        {
            _texture = null;
            _spinner.SetActive(false);
            QueueRedraw();
            return;
        }

        if (images.TryGetCachedTexture(ImageCategory.Avatars, pet.ImageId, out Texture2D? cached) && cached != null)
        {
            _texture = cached;
            _spinner.SetActive(false);
            QueueRedraw();
            return;
        }

        // Clearing the texture before requesting means an older image never stays visible while a
        // different pet's avatar is loading.
        _generation++;
        int generation = _generation;
        uint imageId = pet.ImageId;
        uint imageTime = pet.ImageTime;
        _texture = null;
        // An image already known to be missing goes straight to the error state instead of showing
        // a spinner that would never finish.
        if (images.IsPermanentlyMissing(ImageCategory.Avatars, imageId))
        {
            _spinner.SetError(true);
        }
        else
        {
            _spinner.SetActive(true);
        }

        QueueRedraw();

        images.RequestAvatar(imageId, imageTime, texture =>
        {
            // The card may have been freed or rebound while the request was pending; in either
            // case the result is dropped.
            if (!GodotObject.IsInstanceValid(this) || generation != _generation)
            {
                return;
            }

            _texture = texture;
            // A null texture counts as an error only when the service marks the image as
            // permanently missing.
            bool err = texture == null
                       && images.IsPermanentlyMissing(ImageCategory.Avatars, imageId);
            _spinner.ApplyLoadResult(texture, err);
            QueueRedraw();
        });
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventScreenTouch touch when touch.Pressed:
                HandleTap(touch.Position, fromTouch: true);
                AcceptEvent();
                break;
            case InputEventMouseButton mouse when mouse.ButtonIndex == MouseButton.Left && mouse.Pressed:
                // This press follows a touch that HandleTap already handled, so it is consumed
                // without firing events; the flag is cleared on the matching release below.
                if (_swallowMouse)
                {
                    AcceptEvent();
                    break;
                }

                bool star = IsFavoriteStar(mouse.Position);
                if (star)
                {
                    FavoritePressed?.Invoke();
                }
                else
                {
                    Pressed?.Invoke();
                }

                // Godot's DoubleClick flag marks the second press, so a double-click fires Pressed
                // twice and then Activated once; a double-click on the star only toggles the
                // favorite.
                if (mouse.DoubleClick && !star)
                {
                    Activated?.Invoke();
                }

                AcceptEvent();
                break;
            case InputEventMouseButton mouseRelease when mouseRelease.ButtonIndex == MouseButton.Left && !mouseRelease.Pressed:
                // Touch emulation may deliver a synthetic mouse press after the touch;
                // it is dropped until its release so the pet is not selected twice.
                if (_swallowMouse)
                {
                    _swallowMouse = false;
                    AcceptEvent();
                }
                break;
        }
    }

    public override void _Draw()
    {
        Rect2 rect = new(Vector2.Zero, Size);
        DrawRect(rect, BackColor, filled: true);

        if (_texture != null)
        {
            DrawTextureRect(_texture, rect.Grow(-3f), tile: false);
        }
        else if (!_spinner.Visible)
        {
            // The placeholder is drawn only while the spinner is hidden, so the spinner and the
            // circle never overlap.
            DrawCircle(rect.Size * 0.5f, 16f, new Color(0.22f, 0.2f, 0.16f));
        }

        DrawRect(rect, _selected ? SelectedBorder : BorderColor, filled: false,
                 width: _selected ? 2f : 1f);

        if (_showFavorite)
        {
            DrawStar(new Vector2(5f, 5f), _favorite ? StarOn : StarOff);
        }

        if (_active)
        {
            DrawActiveBadge(new Vector2(Size.X - 16f, 6f));
        }
    }

    private bool _swallowMouse;
    private ulong _lastTapMs;
    private bool _lastTapWasStar;

    private void HandleTap(Vector2 position, bool fromTouch)
    {
        if (fromTouch)
        {
            _swallowMouse = true; // the trailing emulated mouse would double-trigger
        }

        bool star = IsFavoriteStar(position);
        ulong now = Time.GetTicksMsec();
        // A double tap needs two non-star taps no more than 320 ms apart; a star tap resets the
        // pairing, so tapping the star and then the body does not activate the card.
        bool doubleTap = !star && !_lastTapWasStar
                         && (now - _lastTapMs) <= DoubleTapMs;
        _lastTapMs = now;
        _lastTapWasStar = star;

        if (star)
        {
            FavoritePressed?.Invoke();
        }
        else
        {
            Pressed?.Invoke();
        }

        if (doubleTap)
        {
            Activated?.Invoke();
        }
    }

    /// <summary>Favorite star is the corner quick-toggle; on mobile the corner
    /// is treated as part of the card.</summary>
    private bool IsFavoriteStar(Vector2 position)
    {
        return !UiMetrics.IsMobilePlatform() && IsStar(position);
    }

    private bool IsStar(Vector2 position)
    {
        // The hit zone is the 22 px top-left square, wider than the 12 px star drawn at (5, 5),
        // and it is disabled whenever the star is hidden.
        return _showFavorite && position.X >= 0f && position.Y >= 0f
               && position.X < StarHit && position.Y < StarHit;
    }

    private void DrawStar(Vector2 origin, Color color)
    {
        Vector2 center = origin + new Vector2(6f, 6f);
        const float outer = 6f;
        const float inner = 2.6f;
        var points = new Vector2[10];
        // Ten points alternate between the outer and inner radius in 36° steps starting at -90°,
        // so point 0 is the top tip, six pixels above the center, and the even points form the
        // five tips.
        for (int i = 0; i < 10; i++)
        {
            float radius = (i % 2 == 0) ? outer : inner;
            float angle = Mathf.DegToRad(-90f + i * 36f);
            points[i] = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }

        DrawColoredPolygon(points, color);
    }

    private void DrawActiveBadge(Vector2 origin)
    {
        // A green 6 px circle with a white two-segment check mark, anchored 16 px from the card's
        // right edge.
        DrawCircle(origin + new Vector2(5f, 5f), 6f, ActiveMark);
        DrawLine(origin + new Vector2(2f, 5f), origin + new Vector2(4.5f, 8f), Colors.White, 1.5f);
        DrawLine(origin + new Vector2(4.5f, 8f), origin + new Vector2(9f, 2.5f), Colors.White, 1.5f);
    }
}
