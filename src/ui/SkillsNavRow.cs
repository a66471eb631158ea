/*
 * A row in the skills navigation list that shows either the "all spells" entry or one macro, with
 * its icon, caption, spell-count badge and overlays for selection and drop targeting. It turns raw
 * mouse and touch input into taps, right-click menu requests, vertical scroll hand-off and drag
 * starts. The bind methods fill the visuals and set MacroIndex. A press then moves through
 * GesturePhase: _GuiInput starts and ends it, _Input follows the pointer outside the row, _Process
 * drives the hold ring and the long-press drag, and EndGesture decides whether the release was a
 * tap. Input is ignored until Configure supplies a host, and once MarkDragging runs only
 * ResetGestureFromHost brings the row back out of Dragging.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.UI;

public sealed partial class SkillsNavRow : Control
{
    private const float IconSize = 64f;
    /// <summary>
    /// Largest distance in pixels between the press point and the current or release point that
    /// still counts as a tap or a stationary hold.
    /// </summary>
    private const float TapMaxMovePx = 14f;
    /// <summary>
    /// Longest press, in seconds, that still counts as a tap on release.
    /// </summary>
    private const float TapMaxDurationSec = 0.38f;
    /// <summary>
    /// Minimum vertical travel in pixels before a touch press becomes a scroll; the vertical part
    /// must also be at least as large as the horizontal part.
    /// </summary>
    private const float ScrollDominancePx = 16f;
    /// <summary>
    /// Hold time before a long-press drag fires; it also scales the hold ring, so 0.25 s held gives
    /// a progress of 0.5.
    /// </summary>
    private const float LongPressSec = 0.50f;

    /// <summary>
    /// The selected plate and the drop ring are never shown together; the drop ring takes
    /// precedence while highlighted.
    /// </summary>
    private readonly Panel _selectedPlate = new();
    private readonly Panel _dropRing = new();
    private readonly Panel _invalidDim = new();
    private readonly Control _iconSlot = new();
    private readonly TextureRect _icon = new();
    private readonly Label _macroIconLabel = new();
    private readonly TextureRect _badge = new();
    private readonly Label _badgeLabel = new();
    private readonly Label _title = new();
    private LongPressProgressRing _holdRing;

    private SkillsPanel _host;
    private DragPanScroll _scroll;
    private bool _selected;
    private bool _dropHighlighted;
    private string _caption = "";
    private int _spellCount;
    private GesturePhase _phase;
    private double _pressStartSec;
    private Vector2 _pressGlobal;
    private Vector2 _lastMotionGlobal;
    /// <summary>
    /// -1 means a mouse press or no press; otherwise it is the screen-touch index that owns the
    /// gesture, so other fingers are ignored.
    /// </summary>
    private int _touchIndex = -1;
    /// <summary>
    /// Ensures at most one LongPressDrag per press and stops the following release from counting as
    /// a tap.
    /// </summary>
    private bool _longPressFiredFlag;

    /// <summary>
    /// -2 until bound, -1 for the all-spells row, 0 or more for a macro; only macro rows can show
    /// the hold ring or start a drag.
    /// </summary>
    public int MacroIndex { get; private set; } = -2;
    public event Action<SkillsNavRow> Clicked;
    public event Action<SkillsNavRow> MenuRequested;
    /// <summary>
    /// Passes the last tracked global pointer position along with the row.
    /// </summary>
    public event Action<SkillsNavRow, Vector2> LongPressDrag;

    /// <summary>
    /// Builds the child tree once; every child ignores the mouse, so the row itself receives and
    /// stops all pointer events.
    /// </summary>
    public SkillsNavRow()
    {
        CustomMinimumSize = new Vector2(0f, 76f);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = false;

        _selectedPlate.MouseFilter = MouseFilterEnum.Ignore;
        _selectedPlate.Visible = false;
        _selectedPlate.AddThemeStyleboxOverride("panel", DesignDropdownTheme.ItemStyle(DesignDropdownTheme.ItemSelected));
        _selectedPlate.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_selectedPlate);

        _dropRing.MouseFilter = MouseFilterEnum.Ignore;
        _dropRing.Visible = false;
        _dropRing.AddThemeStyleboxOverride("panel", SpellsUi.DropRingStyle());
        _dropRing.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_dropRing);

        _invalidDim.MouseFilter = MouseFilterEnum.Ignore;
        _invalidDim.Visible = false;
        _invalidDim.AddThemeStyleboxOverride("panel", SpellsUi.InvalidDimStyle());
        _invalidDim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_invalidDim);

        _iconSlot.MouseFilter = MouseFilterEnum.Ignore;
        _iconSlot.ClipContents = false;
        AddChild(_iconSlot);

        _icon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _icon.MouseFilter = MouseFilterEnum.Ignore;
        _icon.SetAnchorsPreset(LayoutPreset.FullRect);
        _iconSlot.AddChild(_icon);
        // The frame is added after the icon so it draws over it.
        _iconSlot.AddChild(SpellsUi.CreateIconFrame(IconSize));

        _macroIconLabel.ZIndex = 2;
        _macroIconLabel.Visible = false;
        MacroIconTextFit.Prepare(_macroIconLabel);
        _iconSlot.AddChild(_macroIconLabel);

        // Z order inside the icon slot puts the caption text above the icon and frame, and the
        // hold ring above everything.
        _holdRing = new LongPressProgressRing { Visible = false, ZIndex = 3 };
        _iconSlot.AddChild(_holdRing);

        _badge.Texture = SpellsUi.Badge;
        _badge.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _badge.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _badge.MouseFilter = MouseFilterEnum.Ignore;
        _badge.Visible = false;
        AddChild(_badge);

        _badgeLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _badgeLabel.VerticalAlignment = VerticalAlignment.Center;
        _badgeLabel.MouseFilter = MouseFilterEnum.Ignore;
        _badgeLabel.Visible = false;
        LoginDesign.StyleValueLabel(_badgeLabel, LoginDesign.SansBold, 15, SpellsUi.CountColor);
        AddChild(_badgeLabel);

        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _title.MouseFilter = MouseFilterEnum.Ignore;
        LoginDesign.StyleValueLabel(_title, LoginDesign.SansMedium, 19, SpellsUi.SpellNameColor);
        AddChild(_title);
    }

    public void Configure(SkillsPanel host, DragPanScroll scroll)
    {
        _host = host;
        _scroll = scroll;
    }

    public void ApplyTextMetrics(bool portrait)
    {
        // Portrait uses a larger font with word wrapping over up to two lines; landscape keeps one
        // trimmed line.
        _title.AddThemeFontSizeOverride("font_size", portrait ? 22 : 19);
        _title.AutowrapMode = portrait ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
        _title.MaxLinesVisible = portrait ? 2 : 1;
    }

    public void BindAllSpells(bool selected)
    {
        // MacroIndex -1 marks this row as the non-draggable all-spells entry.
        MacroIndex = -1;
        _spellCount = 0;
        _caption = GameLocale.Tr("SKILLS_ALL_SPELLS");
        _title.Text = _caption;
        _macroIconLabel.Visible = false;
        _macroIconLabel.Text = "";
        _icon.Texture = SkillMacroIconCatalog.GetAllSpellsIcon();
        _icon.Visible = _icon.Texture != null;
        SetBadgeVisible(false);
        SetSelected(selected);
        TooltipText = _caption;
    }

    public void BindMacro(int macroIndex, string name, int iconIndex, int spellCount, bool selected)
    {
        MacroIndex = macroIndex;
        _spellCount = spellCount;
        _caption = name;
        _title.Text = name;
        _icon.Texture = SkillMacroIconCatalog.GetMacroIcon(iconIndex);
        _icon.Visible = _icon.Texture != null;
        ApplyMacroIconText(name);
        // A count of zero or below hides the badge; from 100 up the font shrinks to fit, so 150
        // shows at size 11.
        SetBadgeVisible(spellCount > 0);
        _badgeLabel.Text = spellCount.ToString();
        _badgeLabel.AddThemeFontSizeOverride("font_size", spellCount >= 100 ? 11 : 15);
        SetSelected(selected);
        TooltipText = name;
    }

    public void SetSelected(bool selected)
    {
        _selected = selected;
        // Stays hidden while a drop highlight is active, so the ring is not drawn over the plate.
        _selectedPlate.Visible = selected && !_dropHighlighted;
        _title.AddThemeFontOverride("font", selected ? LoginDesign.SansBold : LoginDesign.SansMedium);
        _title.AddThemeColorOverride("font_color", selected ? SpellsUi.MacroSelectedColor : SpellsUi.SpellNameColor);
    }

    public void SetDropHighlight(bool highlighted)
    {
        _dropHighlighted = highlighted;
        _dropRing.Visible = highlighted;
        _selectedPlate.Visible = _selected && !highlighted;
        if (highlighted)
        {
            // Restores full opacity, undoing the 0.3 alpha that MarkDragging applies.
            Modulate = Colors.White;
        }
    }

    public void SetInvalidDrop(bool invalid)
    {
        _invalidDim.Visible = invalid;
    }

    public void SetHovered(bool hovered)
    {
    }

    internal string GetMacroCaption() => _caption;

    internal Texture2D GetDragIconTexture() => _icon.Texture;

    /// <summary>
    /// Turns off processing and input so _Process and _Input stop acting; _GuiInput also returns
    /// early in Dragging, so the row stays inert until the host resets it.
    /// </summary>
    internal void MarkDragging()
    {
        _phase = GesturePhase.Dragging;
        SetProcess(false);
        SetProcessInput(false);
        _holdRing.Visible = false;
        Modulate = new Color(1f, 1f, 1f, 0.3f);
    }

    internal void ResetGestureFromHost()
    {
        ResetGesture();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            LayoutRow();
        }
    }

    /// <summary>
    /// Fixed layout: a 64 px icon at (8,6), a 24 px badge over the icon's lower-right corner, and a
    /// title from x=80 whose width is the row width minus 88, so a 300 px row gives 212 and narrow
    /// rows clamp to 0.
    /// </summary>
    private void LayoutRow()
    {
        _iconSlot.Position = new Vector2(8f, 6f);
        _iconSlot.Size = new Vector2(IconSize, IconSize);
        // The caption is fitted again because its bounds depend on the icon slot size set above.
        if (MacroIndex >= 0)
        {
            ApplyMacroIconText(_caption);
        }
        _badge.Position = new Vector2(54f, 52f);
        _badge.Size = new Vector2(24f, 24f);
        _badgeLabel.Position = _badge.Position;
        _badgeLabel.Size = _badge.Size;
        _title.Position = new Vector2(80f, 0f);
        _title.Size = new Vector2(Mathf.Max(0f, Size.X - 88f), 76f);
    }

    private void SetBadgeVisible(bool visible)
    {
        _badge.Visible = visible;
        _badgeLabel.Visible = visible;
    }

    /// <summary>
    /// Left-button presses are accepted only from a hardware mouse, so a touch does not start a
    /// second press. Touch positions are local to the control and are mapped to global space.
    /// Right-click opens the menu whatever the gesture phase.
    /// </summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (_host == null || _phase == GesturePhase.Dragging)
        {
            return;
        }

        switch (@event)
        {
            case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left && mb.Pressed && ItemSlotPointer.IsHardwareMouse(mb):
                BeginPress(mb.GlobalPosition, -1);
                AcceptEvent();
                break;
            case InputEventScreenTouch st when st.Pressed:
                BeginPress(GetGlobalTransformWithCanvas() * st.Position, st.Index);
                AcceptEvent();
                break;
            // Mouse motion only counts while a mouse press owns the gesture.
            case InputEventMouseMotion mm when _phase != GesturePhase.None && _touchIndex < 0 && mm.ButtonMask.HasFlag(MouseButtonMask.Left):
                ContinueGesture(mm.GlobalPosition, Time.GetTicksMsec() / 1000.0);
                AcceptEvent();
                break;
            case InputEventScreenDrag sd when _phase != GesturePhase.None && sd.Index == _touchIndex:
                ContinueGesture(GetGlobalTransformWithCanvas() * sd.Position, Time.GetTicksMsec() / 1000.0);
                AcceptEvent();
                break;
            case InputEventMouseButton mb2 when _phase != GesturePhase.None && _touchIndex < 0 && mb2.ButtonIndex == MouseButton.Left && !mb2.Pressed:
                EndGesture(mb2.GlobalPosition, Time.GetTicksMsec() / 1000.0);
                AcceptEvent();
                break;
            case InputEventScreenTouch { Pressed: false } st2 when _phase != GesturePhase.None && st2.Index == _touchIndex:
                EndGesture(GetGlobalTransformWithCanvas() * st2.Position, Time.GetTicksMsec() / 1000.0);
                AcceptEvent();
                break;
            case InputEventMouseButton mb3 when mb3.ButtonIndex == MouseButton.Right && mb3.Pressed && ItemSlotPointer.IsHardwareMouse(mb3):
                MenuRequested?.Invoke(this);
                AcceptEvent();
                break;
        }
    }

    /// <summary>
    /// Enabled only for macro rows during a press, this sees pointer events even after they leave
    /// the row. Releasing outside cancels the gesture without a tap, while a release inside is left
    /// to _GuiInput. Touch positions here are viewport positions mapped through the canvas
    /// transform.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (_phase != GesturePhase.Pressed)
        {
            return;
        }

        switch (@event)
        {
            case InputEventScreenDrag sd when sd.Index == _touchIndex:
                TrackPressMove(GetViewport().GetCanvasTransform() * sd.Position);
                break;
            case InputEventMouseMotion mm when _touchIndex < 0 && mm.ButtonMask.HasFlag(MouseButtonMask.Left):
                TrackPressMove(mm.GlobalPosition);
                break;
            case InputEventScreenTouch { Pressed: false } st when st.Index == _touchIndex:
                if (!ContainsGlobalPoint(GetViewport().GetCanvasTransform() * st.Position))
                    ResetGesture();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } mb when _touchIndex < 0:
                if (!ContainsGlobalPoint(mb.GlobalPosition))
                    ResetGesture();
                break;
        }
    }

    /// <summary>
    /// Runs only for a pressed macro row when drag is not immediate. It cancels once the last
    /// pointer position leaves the row, otherwise fills the ring; at 0.3 s held the progress is 0.6
    /// and it keeps waiting. The drag fires once 0.5 s have passed with at most 14 px of movement.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_phase != GesturePhase.Pressed || MacroIndex < 0 || ImmediateDrag)
        {
            return;
        }

        if (!ContainsGlobalPoint(_lastMotionGlobal))
        {
            ResetGesture();
            return;
        }

        double now = Time.GetTicksMsec() / 1000.0;
        double held = now - _pressStartSec;
        float move = _lastMotionGlobal.DistanceTo(_pressGlobal);
        _holdRing.Progress = (float)(held / LongPressSec);
        _holdRing.Visible = true;
        if (held < LongPressSec || move > TapMaxMovePx)
        {
            return;
        }

        if (!CanStartDrag())
        {
            ResetGesture();
            return;
        }

        _holdRing.Visible = false;
        FireLongPressDrag();
    }

    /// <summary>
    /// With a desktop mouse, moving more than 4 px from the press starts a drag at once; otherwise
    /// the position is recorded and leaving the row cancels the press.
    /// </summary>
    private void TrackPressMove(Vector2 globalPos)
    {
        if (ImmediateDrag && _phase == GesturePhase.Pressed && CanStartDrag()
            && globalPos.DistanceTo(_pressGlobal) > 4f)
        {
            _lastMotionGlobal = globalPos;
            _holdRing.Visible = false;
            FireLongPressDrag();
            return;
        }

        _lastMotionGlobal = globalPos;
        if (!ContainsGlobalPoint(globalPos))
        {
            ResetGesture();
        }
    }

    private void FireLongPressDrag()
    {
        if (_longPressFiredFlag)
        {
            return;
        }

        _longPressFiredFlag = true;
        LongPressDrag?.Invoke(this, _lastMotionGlobal);
    }

    /// <summary>
    /// Records the start time and position for the tap, scroll and hold checks. The all-spells row
    /// returns before processing is enabled, so it supports only taps. The hold ring is hidden when
    /// a drag starts immediately.
    /// </summary>
    private void BeginPress(Vector2 globalPos, int touchIndex)
    {
        _phase = GesturePhase.Pressed;
        _longPressFiredFlag = false;
        _pressStartSec = Time.GetTicksMsec() / 1000.0;
        _pressGlobal = globalPos;
        _lastMotionGlobal = globalPos;
        _touchIndex = touchIndex;
        if (MacroIndex < 0)
        {
            _holdRing.Visible = false;
            return;
        }

        SetProcess(true);
        SetProcessInput(true);
        _holdRing.Progress = 0f;
        _holdRing.Visible = !ImmediateDrag;
    }

    /// <summary>
    /// True only for a mouse press on a desktop platform; touch presses always use the long-press
    /// path.
    /// </summary>
    private bool ImmediateDrag => UiMetrics.IsDesktopPcPlatform() && _touchIndex < 0;

    /// <summary>
    /// Three checks run in order: an immediate mouse drag, conversion to scrolling, then a long
    /// press. A diff of (5,15) moves about 15.8 px but has less than 16 px vertically, so it stays
    /// Pressed; (3,20) becomes Scrolling.
    /// </summary>
    private void ContinueGesture(Vector2 globalPos, double nowSec)
    {
        if (_phase == GesturePhase.Dragging)
        {
            return;
        }

        Vector2 diff = globalPos - _pressGlobal;
        float move = globalPos.DistanceTo(_pressGlobal);
        if (ImmediateDrag && _phase == GesturePhase.Pressed && move > 4f && CanStartDrag())
        {
            _holdRing.Visible = false;
            FireLongPressDrag();
            return;
        }

        if (_phase == GesturePhase.Pressed && !ImmediateDrag && move > TapMaxMovePx
            && Mathf.Abs(diff.Y) >= Mathf.Abs(diff.X)
            && Mathf.Abs(diff.Y) >= ScrollDominancePx)
        {
            _phase = GesturePhase.Scrolling;
            _holdRing.Visible = false;
        }

        if (_phase == GesturePhase.Scrolling && _scroll != null)
        {
            // Uses the previous motion point before it is overwritten below, so the scroll view
            // gets only the step since the last event.
            float deltaY = globalPos.Y - _lastMotionGlobal.Y;
            _scroll.ApplyScrollDelta(deltaY);
        }

        _lastMotionGlobal = globalPos;
        // Also checked here because motion can arrive after the hold time; FireLongPressDrag's
        // flag prevents a second event alongside _Process.
        if (!ImmediateDrag && _phase == GesturePhase.Pressed && nowSec - _pressStartSec >= LongPressSec
            && move <= TapMaxMovePx && CanStartDrag())
        {
            _holdRing.Visible = false;
            FireLongPressDrag();
        }
    }

    /// <summary>
    /// A release after a fired drag only resets. A click needs the phase still Pressed (not
    /// Scrolling), no more than 0.38 s and no more than 14 px, so a still press released at 0.45 s
    /// produces neither a click nor a drag.
    /// </summary>
    private void EndGesture(Vector2 globalPos, double nowSec)
    {
        if (_longPressFiredFlag)
        {
            ResetGesture();
            return;
        }

        if (_phase == GesturePhase.Pressed)
        {
            float move = globalPos.DistanceTo(_pressGlobal);
            bool tap = nowSec - _pressStartSec <= TapMaxDurationSec && move <= TapMaxMovePx;
            if (tap)
            {
                Clicked?.Invoke(this);
            }
        }

        ResetGesture();
    }

    /// <summary>
    /// Returns to idle, restores full opacity and stops per-frame and global input processing.
    /// </summary>
    private void ResetGesture()
    {
        _phase = GesturePhase.None;
        _touchIndex = -1;
        _longPressFiredFlag = false;
        _holdRing.Visible = false;
        Modulate = Colors.White;
        SetProcess(false);
        SetProcessInput(false);
    }

    private bool ContainsGlobalPoint(Vector2 globalPos)
    {
        return GetGlobalRect().HasPoint(globalPos);
    }

    private bool CanStartDrag()
    {
        return MacroIndex >= 0;
    }

    private void ApplyMacroIconText(string caption)
    {
        // Falls back to IconSize before the first layout, while the slot size is still 1 px or
        // less.
        float bounds = _iconSlot.Size.X > 1f ? _iconSlot.Size.X : IconSize;
        MacroIconTextFit.Pin(_macroIconLabel, new Vector2(bounds, bounds));
        MacroIconTextFit.ApplyCaption(_macroIconLabel, caption, bounds);
    }

    /// <summary>
    /// Scrolling means the press became a vertical pan handed to the scroll view; Dragging is set
    /// only by MarkDragging.
    /// </summary>
    private enum GesturePhase
    {
        None,
        Pressed,
        Scrolling,
        Dragging,
    }
}
