/*
 * Displays one numbered step of a spell sequence as a swipeable card in Godot. The constructor
 * builds the child tree once, and LayoutCard positions every child by hand; it runs again on
 * resize, Bind, SetCompact and SetSwipeOpen. Body input goes through BeginSwipe, ContinueSwipe and
 * EndSwipe, which slide the body left to uncover the delete button. Grip input raises
 * GripDragStarted for the owner to handle reordering. Both handlers share _tracking, _touchIndex
 * and _pressGlobal. Configure should be called so that gestures can cancel the scroll pan. Icons
 * load asynchronously through ImageService behind a spinner.
 */
using BeldeVex.Autoload;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// One saved spell in the sequence: a body with step number, icon and name, a bronze
/// divider and a drag grip. Swiping the body left reveals the delete button behind it.
/// </summary>
public sealed partial class SkillSequenceCard : Control
{
    private const float IconSize = 72f;
    private const float CompactIconSize = 64f;
    /// <summary>
    /// Equal to SwipeOpenPx, so a fully opened body uncovers exactly the delete button's width.
    /// </summary>
    private const float DeleteZone = 88f;
    private const float SwipeOpenPx = 88f;
    /// <summary>
    /// Until the pointer has moved this far from the press point, no swipe direction is decided.
    /// </summary>
    private const float SwipeSlopPx = 18f;

    /// <summary>
    /// Holds the delete button and the body. Clipping hides the part of the body that slides past
    /// its left edge.
    /// </summary>
    private readonly Control _clip = new();
    private readonly Button _delete = new();
    private readonly Panel _body = new();
    private readonly TextureRect _badge = new();
    private readonly Label _number = new();
    private readonly Control _iconSlot = new();
    private readonly TextureRect _icon = new();
    private readonly NinePatchRect _iconFrame;
    private readonly Label _title = new();
    private readonly ColorRect _divider = new();
    private readonly Control _grip = new();
    private readonly TextureRect _gripIcon = new();
    private ImageLoadingSpinner _loadingSpinner;
    private DragPanScroll _scroll;

    /// <summary>
    /// The resting swipe state. When true, LayoutCard places the body at -SwipeOpenPx.
    /// </summary>
    private bool _open;
    private bool _compact;
    /// <summary>
    /// Shared by the grip and body handlers, which also both write _touchIndex and _pressGlobal.
    /// </summary>
    private bool _tracking;
    /// <summary>
    /// Set once a gesture is judged horizontal, and reset only by BeginSwipe.
    /// </summary>
    private bool _horizontal;
    private Vector2 _pressGlobal;
    /// <summary>
    /// -1 marks a mouse gesture. Any other value is the screen touch being followed.
    /// </summary>
    private int _touchIndex = -1;
    private uint _spellId;

    public int StepIndex { get; private set; }
    public uint SpellId => _spellId;

    public event System.Action<SkillSequenceCard> DeleteRequested;
    public event System.Action<SkillSequenceCard, Vector2> GripDragStarted;
    public event System.Action<SkillSequenceCard> SwipeOpened;

    /// <summary>
    /// Child order matters: _delete is added to _clip before _body, so the body draws on top and
    /// hides the button until it slides.
    /// </summary>
    public SkillSequenceCard()
    {
        CustomMinimumSize = new Vector2(0, 88);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The root ignores the mouse. Only _delete, _body and _grip stop events.
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = false;

        _clip.MouseFilter = MouseFilterEnum.Ignore;
        _clip.ClipContents = true;
        AddChild(_clip);

        _delete.FocusMode = FocusModeEnum.None;
        _delete.MouseFilter = MouseFilterEnum.Stop;
        _delete.Icon = WindowUi.IconTrashWhite;
        _delete.ExpandIcon = true;
        _delete.AddThemeConstantOverride("icon_max_width", 32);
        GameButtonTheme.Apply(_delete, "BtnRed");
        _delete.Pressed += () => DeleteRequested?.Invoke(this);
        _clip.AddChild(_delete);

        _body.MouseFilter = MouseFilterEnum.Stop;
        _body.AddThemeStyleboxOverride("panel", SpellsUi.CardStyle());
        _body.GuiInput += OnBodyGuiInput;
        _clip.AddChild(_body);

        _badge.Texture = SpellsUi.Badge;
        _badge.ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional;
        _badge.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _badge.MouseFilter = MouseFilterEnum.Ignore;
        _body.AddChild(_badge);

        _number.HorizontalAlignment = HorizontalAlignment.Center;
        _number.VerticalAlignment = VerticalAlignment.Center;
        _number.MouseFilter = MouseFilterEnum.Ignore;
        _number.AddThemeFontOverride("font", LoginDesign.ScExtraBold);
        _number.AddThemeFontSizeOverride("font_size", 19);
        _number.AddThemeColorOverride("font_color", SpellsUi.CountColor);
        _body.AddChild(_number);

        _iconSlot.MouseFilter = MouseFilterEnum.Ignore;
        _iconSlot.ClipContents = false;
        _body.AddChild(_iconSlot);

        _icon.ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional;
        _icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _icon.MouseFilter = MouseFilterEnum.Ignore;
        _icon.SetAnchorsPreset(LayoutPreset.FullRect);
        _iconSlot.AddChild(_icon);

        _iconFrame = SpellsUi.CreateIconFrame(IconSize);
        _iconSlot.AddChild(_iconFrame);

        _loadingSpinner = ImageLoadingSpinner.AttachTo(_iconSlot, 6);

        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _title.MouseFilter = MouseFilterEnum.Ignore;
        LoginDesign.StyleValueLabel(_title, LoginDesign.SansMedium, 22, SpellsUi.SpellNameColor);
        _body.AddChild(_title);

        _divider.Color = SpellsUi.BronzeDividerColor;
        _divider.MouseFilter = MouseFilterEnum.Ignore;
        _body.AddChild(_divider);

        _grip.MouseFilter = MouseFilterEnum.Stop;
        _grip.GuiInput += OnGripGuiInput;
        _body.AddChild(_grip);

        _gripIcon.Texture = SpellsUi.Grip;
        _gripIcon.ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional;
        _gripIcon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _gripIcon.MouseFilter = MouseFilterEnum.Ignore;
        _grip.AddChild(_gripIcon);
    }

    /// <summary>
    /// Without this, _scroll stays null and the null-conditional CancelPanGesture calls do nothing,
    /// so the scroll can keep panning during a swipe or drag.
    /// </summary>
    public void Configure(DragPanScroll scroll)
    {
        _scroll = scroll;
    }

    public Texture2D IconTexture => _icon.Texture;

    /// <summary>
    /// stepIndex is zero-based and the label shows it plus one, so step 0 reads "1". The previous
    /// icon is cleared and a new one requested.
    /// </summary>
    public void Bind(int stepIndex, uint spellId, string caption)
    {
        StepIndex = stepIndex;
        _spellId = spellId;
        _number.Text = (stepIndex + 1).ToString();
        _title.Text = caption;
        RequestIcon();
        LayoutCard();
    }

    /// <summary>
    /// Returns early when nothing changes. The frame is kept 4 px larger than the icon, so compact
    /// mode gives a 68 px frame around a 64 px icon.
    /// </summary>
    public void SetCompact(bool compact)
    {
        if (_compact == compact)
        {
            return;
        }

        _compact = compact;
        var size = compact ? CompactIconSize : IconSize;
        _iconFrame.Size = new Vector2(size + 4, size + 4);
        _title.AddThemeFontSizeOverride("font_size", compact ? 18 : 22);
        LayoutCard();
    }

    /// <summary>
    /// Snaps the body to its rest position without animation and does not raise SwipeOpened.
    /// </summary>
    public void SetSwipeOpen(bool open)
    {
        _open = open;
        LayoutCard();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            LayoutCard();
        }
    }

    private void LayoutCard()
    {
        // Example: with Size.X = 400, w = 390. The delete button spans 302 to 390, the divider
        // sits at 334, and the title runs from 136 with width 334 - 136 - 12 = 186 (or 212 from
        // 110 in compact mode). The 120 floor keeps a tiny card from getting negative positions.
        var w = Mathf.Max(120f, Size.X - 10f);
        _clip.Position = new Vector2(4, 0);
        _clip.Size = new Vector2(w, 88);
        _delete.Position = new Vector2(w - DeleteZone, 0);
        _delete.Size = new Vector2(DeleteZone, 88);
        // Applies only the resting offset. A swipe in progress moves the body directly in
        // ContinueSwipe.
        _body.Position = new Vector2(_open ? -SwipeOpenPx : 0, 0);
        _body.Size = new Vector2(w, 88);

        _badge.Position = new Vector2(6, 29);
        _badge.Size = new Vector2(30, 30);
        // The step number is laid over the badge so that it is centred inside it.
        _number.Position = _badge.Position;
        _number.Size = _badge.Size;

        var icon = _compact ? CompactIconSize : IconSize;
        _iconSlot.Position = _compact ? new Vector2(38, 12) : new Vector2(50, 8);
        _iconSlot.Size = new Vector2(icon, icon);

        var titleLeft = _compact ? 110f : 136f;
        var dividerX = w - 56f;
        _title.Position = new Vector2(titleLeft, 0);
        _title.Size = new Vector2(Mathf.Max(0, dividerX - titleLeft - 12), 88);
        _divider.Position = new Vector2(dividerX, 10);
        _divider.Size = new Vector2(1, 68);
        _grip.Position = new Vector2(dividerX, 0);
        _grip.Size = new Vector2(56, 88);
        _gripIcon.Position = new Vector2(16, 32);
        _gripIcon.Size = new Vector2(24, 24);
    }

    /// <summary>
    /// A hardware mouse press starts a drag at once. A touch only starts one after moving more than
    /// 4 px, so a touch that stays still never raises GripDragStarted.
    /// </summary>
    private void OnGripGuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouseButton
            && mouseButton.Pressed
            && mouseButton.ButtonIndex == MouseButton.Left
            && ItemSlotPointer.IsHardwareMouse(mouseButton))
        {
            _scroll?.CancelPanGesture();
            GripDragStarted?.Invoke(this, mouseButton.GlobalPosition);
            _grip.AcceptEvent();
            return;
        }

        if (@event is InputEventScreenTouch touch && touch.Pressed)
        {
            // Touch positions are local to the grip, so they are converted to canvas coordinates
            // to compare with later drag positions.
            _pressGlobal = _grip.GetGlobalTransformWithCanvas() * touch.Position;
            _touchIndex = touch.Index;
            _tracking = true;
            _grip.AcceptEvent();
            return;
        }

        // Once tracking stops, the rest of that touch's drags and its release are ignored here.
        if (!_tracking)
        {
            return;
        }

        if (@event is InputEventScreenDrag drag && drag.Index == _touchIndex)
        {
            var global = _grip.GetGlobalTransformWithCanvas() * drag.Position;
            if (global.DistanceTo(_pressGlobal) > 4f)
            {
                _tracking = false;
                _scroll?.CancelPanGesture();
                GripDragStarted?.Invoke(this, global);
            }

            _grip.AcceptEvent();
            return;
        }

        // Lifting the finger before the 4 px threshold ends tracking with no drag.
        if (@event is InputEventScreenTouch release && !release.Pressed && release.Index == _touchIndex)
        {
            _tracking = false;
        }
    }

    /// <summary>
    /// Mouse motion and release count only while _touchIndex is -1, so a mouse event cannot
    /// interfere with a touch gesture in progress.
    /// </summary>
    private void OnBodyGuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } mouseButton:
                BeginSwipe(mouseButton.GlobalPosition, -1);
                _body.AcceptEvent();
                break;
            case InputEventScreenTouch touch when touch.Pressed:
                BeginSwipe(_body.GetGlobalTransformWithCanvas() * touch.Position, touch.Index);
                _body.AcceptEvent();
                break;
            case InputEventMouseMotion motion when _tracking && _touchIndex < 0
                                                && motion.ButtonMask.HasFlag(MouseButtonMask.Left):
                ContinueSwipe(motion.GlobalPosition);
                // Events are accepted only after the gesture is judged horizontal. Until then,
                // unaccepted motion propagates to parent controls such as the scroll.
                if (_horizontal)
                {
                    _body.AcceptEvent();
                }
                break;
            case InputEventScreenDrag drag when _tracking && drag.Index == _touchIndex:
                ContinueSwipe(_body.GetGlobalTransformWithCanvas() * drag.Position);
                if (_horizontal)
                {
                    _body.AcceptEvent();
                }
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } release
                when _tracking && _touchIndex < 0:
                EndSwipe(release.GlobalPosition);
                _body.AcceptEvent();
                break;
            case InputEventScreenTouch { Pressed: false } touchRelease
                when _tracking && touchRelease.Index == _touchIndex:
                EndSwipe(_body.GetGlobalTransformWithCanvas() * touchRelease.Position);
                _body.AcceptEvent();
                break;
        }
    }

    private void BeginSwipe(Vector2 global, int touchIndex)
    {
        _tracking = true;
        _horizontal = false;
        _pressGlobal = global;
        _touchIndex = touchIndex;
    }

    /// <summary>
    /// Example: a delta of (-10, 3) has length about 10.4, below the slop, so nothing happens. A
    /// delta of (-30, 5) becomes horizontal and moves a closed body to -30. An open body starts
    /// from -88, so +30 puts it at -58. The clamp keeps the body within [-88, 0].
    /// </summary>
    private void ContinueSwipe(Vector2 global)
    {
        var delta = global - _pressGlobal;
        if (!_horizontal && delta.Length() < SwipeSlopPx)
        {
            return;
        }

        // Vertical motion belongs to page scrolling, not the swipe gesture.
        if (!_horizontal && Mathf.Abs(delta.Y) > Mathf.Abs(delta.X))
        {
            // Dropping tracking makes the rest of this press inert until the next BeginSwipe.
            _tracking = false;
            return;
        }
        _horizontal = true;
        // Once the swipe owns the gesture, the page pan is cancelled so both do not move together.
        _scroll?.CancelPanGesture();
        var baseX = _open ? -SwipeOpenPx : 0f;
        _body.Position = new Vector2(Mathf.Clamp(baseX + delta.X, -SwipeOpenPx, 0), 0);
    }

    private void EndSwipe(Vector2 global)
    {
        // A gesture already given up as vertical ends here without changing state.
        if (!_tracking)
        {
            return;
        }
        _tracking = false;
        if (!_horizontal)
        {
            return;
        }

        var delta = global.X - _pressGlobal.X;
        // A closed card opens only after a release more than 40 px to the left. An open card stays
        // open unless dragged more than 40 px right. For example, an open card with delta +30
        // stays open, and a closed card with delta -30 snaps back shut.
        var open = delta < -40f || (_open && delta <= 40f);
        var changed = open != _open;
        SetSwipeOpen(open);
        // SwipeOpened fires only on a transition from closed to open, not when an open card is
        // released open again.
        if (changed && open)
        {
            SwipeOpened?.Invoke(this);
        }
    }

    private void RequestIcon()
    {
        // Cleared first so that a rebound card never shows the previous spell's icon while
        // loading.
        _icon.Texture = null;
        // A spell id of 0 makes no request and stops the spinner.
        if (_spellId == 0)
        {
            _loadingSpinner.SetActive(false);
            return;
        }

        var images = ImageService.Instance;
        // A cache hit with a non-null texture is applied synchronously with no spinner.
        if (images.TryGetCachedTexture(ImageCategory.Magic, _spellId, out var cached) && cached != null)
        {
            _icon.Texture = cached;
            _loadingSpinner.SetActive(false);
            return;
        }

        _loadingSpinner.SetActive(true);
        // The id is captured so that the callback can tell whether the card was rebound meanwhile.
        var spellId = _spellId;
        images.RequestMagic(spellId, tex =>
        {
            // Results for a freed card, or for a spell the card no longer shows, are dropped.
            if (!IsInstanceValid(this) || _spellId != spellId)
            {
                return;
            }

            var permanentlyMissing = images.IsPermanentlyMissing(ImageCategory.Magic, spellId);
            // The spinner receives the result even when it is null, together with the permanently
            // missing flag, before the texture is set.
            _loadingSpinner.ApplyLoadResult(tex, permanentlyMissing);
            if (tex == null)
            {
                return;
            }

            _icon.Texture = tex;
        });
    }
}
