/*
 * Drives drag and drop for spells, macros and sequence steps. BeginDrag stores the source in the
 * _drag* fields and turns on per-frame processing and input. The pointer then moves the ghost,
 * either from _Input or by polling the screen mouse in _Process when a drag crosses windows. Each
 * frame, UpdateDragVisuals refreshes drop highlights, the insert line and autoscroll. FinishDrag
 * hit-tests the drop point against the sequence, the macro rows and the quick-access bar, and
 * applies the first target that matches. _dragActive and the static IsDragActive/ActiveDragHost
 * pair change together only inside SetDragActive.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Scenes;
using Godot;

namespace BeldeVex.UI;

public partial class SkillsPanel
{
    /// <summary>
    /// Starts a drag unless one is already running. spellRow and macroRow are the gesture sources,
    /// which are told to reset when the drag ends.
    /// </summary>
    private void BeginDrag(SkillsDragKind kind, uint spellId, int macroIndex, string macroName, Texture2D? icon, Vector2 globalStart, SkillListRow? spellRow = null, SkillsNavRow? macroRow = null)
    {
        if (_dragActive)
        {
            return;
        }

        // Closing the menu and cancelling pan gestures on all three scroll views first stops a
        // scroll list from panning under the pointer while the ghost moves.
        _actionMenu.Close();
        _navScroll!.CancelPanGesture();
        _spellScroll!.CancelPanGesture();
        _sequenceScroll!.CancelPanGesture();
        SetDragActive(true);
        // Cross-window drags are not armed until _Process sees the left button held, so a release
        // that arrives before that cannot end the drag at once.
        _crossDragArmed = false;
        _dragKind = kind;
        _dragSpellId = spellId;
        _dragMacroIndex = macroIndex;
        _dragMacroName = macroName;
        _dragSpellRow = spellRow;
        _dragMacroRow = macroRow;
        _dragPointerGlobal = globalStart;
        _dragStart = globalStart;
        SetProcess(true);
        SetProcessInput(true);
        spellRow?.MarkDragging();
        macroRow?.MarkDragging();
        if (kind == SkillsDragKind.Macro)
        {
            // A macro ghost uses the macro's own icon index, or index 1 when macroIndex is out of
            // range for _magics.Macros.
            var iconIndex = macroIndex >= 0 && macroIndex < _magics.Macros.Count
                ? _magics.Macros[macroIndex].IconIndex
                : 1;
            _dragIcon!.Texture = SkillMacroIconCatalog.GetMacroIcon(iconIndex);
        }
        else
        {
            _dragIcon!.Texture = icon;
        }

        // With no texture the ghost stays hidden, but the drag still runs.
        _dragGhost!.Visible = _dragIcon.Texture is not null;
        MoveDragGhost(globalStart);
        // For a sequence drag the grabbed card is already hidden and _sequenceDragIndex is set, so
        // laying out again closes its gap.
        if (kind == SkillsDragKind.Sequence)
        {
            LayoutSequenceCards();
        }
    }

    /// <summary>
    /// Records the pointer in canvas space and moves the ghost there. The ghost is DragGhostSize
    /// square, scaled by the portrait content scale, with its pivot at the centre. Its position is
    /// the pointer minus half the scaled size; for example, size 80 at scale 1.5 gives an offset of
    /// 60.
    /// </summary>
    private void MoveDragGhost(Vector2 globalPosition)
    {
        _dragPointerGlobal = globalPosition;
        var size = new Vector2(DragGhostSize, DragGhostSize);
        var portrait = PortraitUi.IsPortraitLayout(this);
        var scale = portrait ? PortraitUi.ContentScaleFor(this) : 1f;
        _dragGhost!.PivotOffset = size * 0.5f;
        _dragGhost.Scale = new Vector2(scale, scale);
        _dragGhost.Size = size;
        _dragGhost.GlobalPosition = globalPosition - (size * scale) * 0.5f;
    }

    /// <summary>Places the drag ghost at a screen position.</summary>
    private void PlaceDragIcon(Vector2 screen)
    {
        // Uses the same size, scale and pivot as MoveDragGhost, but CrossWindowDrag.Place
        // positions the ghost from a screen coordinate rather than a canvas one.
        var size = new Vector2(DragGhostSize, DragGhostSize);
        var portrait = PortraitUi.IsPortraitLayout(this);
        var scale = portrait ? PortraitUi.ContentScaleFor(this) : 1f;
        _dragGhost!.PivotOffset = size * 0.5f;
        _dragGhost.Scale = new Vector2(scale, scale);
        _dragGhost.Size = size;
        CrossWindowDrag.Place(_dragGhost, _dragLayer!, screen, (size * scale) * 0.5f);
    }

    /// <summary>
    /// Returns a ghost that cross-window placement has re-parented back under _dragLayer. If the
    /// layer is gone or out of the tree, the ghost has no home and is queued for freeing. A ghost
    /// already under the layer is left alone.
    /// </summary>
    private void ReleaseCrossWindowGhost()
    {
        if (!GodotObject.IsInstanceValid(_dragGhost) || _dragGhost!.GetParent() == _dragLayer)
        {
            return;
        }

        if (GodotObject.IsInstanceValid(_dragLayer) && _dragLayer is not null && _dragLayer.IsInsideTree())
        {
            CrossWindowDrag.Restore(_dragGhost, _dragLayer);
        }
        else
        {
            _dragGhost.QueueFree();
        }
    }

    /// <summary>
    /// Ends the drag and applies the drop. The checks run in order: reorder or remove a sequence
    /// step, insert a spell into the sequence, add a spell to a macro row, then the quick-access
    /// bar.
    /// </summary>
    private void FinishDrag(Vector2 globalPosition)
    {
        if (!_dragActive)
        {
            return;
        }

        // In cross-window mode the passed position is replaced by the screen mouse mapped into
        // this viewport's canvas, so every hit test below uses the same point.
        var crossWindow = CrossWindowDrag.Enabled;
        var screen = crossWindow ? CrossWindowDrag.ScreenMouse : Vector2.Zero;
        if (crossWindow)
        {
            globalPosition = CrossWindowDrag.ScreenToCanvas(GetViewport(), screen);
        }

        // Drag state is copied into locals first because SetDragActive(false) resets
        // _sequenceDragIndex and ResetDragSourceGesture clears the kind, spell id and macro name.
        var kind = _dragKind;
        var spellId = _dragSpellId;
        var macroName = _dragMacroName;
        var sequenceFrom = _sequenceDragIndex;
        var selectedMacro = _magics.SelectedMacroIndex;
        var insertSlot = 0;
        // All hit tests run while the highlights and ghost still exist. insertSlot is computed
        // only over the sequence and counts the visible cards, skipping the dragged one.
        var dropOnSequence = (kind == SkillsDragKind.Spell || kind == SkillsDragKind.Sequence)
            && HitControl(_sequenceSection, globalPosition, screen, crossWindow);
        if (dropOnSequence)
        {
            insertSlot = ComputeInsertIndex(globalPosition, screen, crossWindow);
        }

        var macroDropIndex = -1;
        var dropMacro = kind == SkillsDragKind.Spell
            && TryHitMacroNav(globalPosition, screen, crossWindow, out macroDropIndex);
        // Teardown comes before the macro list is mutated, so refreshes raised by _magics see a
        // finished drag.
        SetDragActive(false);
        SetProcess(false);
        SetProcessInput(false);
        ReleaseCrossWindowGhost();
        _dragGhost!.Visible = false;
        _dragIcon!.Texture = null;
        _sequenceDragIndex = -1;
        ClearDragDropHighlights();
        ResetDragSourceGesture();

        if (kind == SkillsDragKind.Sequence && selectedMacro >= 0)
        {
            // A release within 4 pixels of the start counts as a tap and leaves the sequence
            // unchanged. A real move inside the sequence reorders the step; a move that ends
            // anywhere else removes it.
            var moved = globalPosition.DistanceTo(_dragStart) > 4f;
            if (moved && dropOnSequence)
            {
                _magics.TryReorderSpell(selectedMacro, sequenceFrom, insertSlot);
            }
            else if (moved)
            {
                _magics.TryRemoveSpellAt(selectedMacro, sequenceFrom);
            }

            RefreshSequence();
            return;
        }

        // A spell dropped on the sequence is inserted at the slot under the pointer in the
        // selected macro; spell id 0 is never inserted.
        if (kind == SkillsDragKind.Spell && spellId != 0 && dropOnSequence && selectedMacro >= 0)
        {
            _magics.TryInsertSpellAt(selectedMacro, spellId, insertSlot);
            return;
        }

        // A spell dropped on a macro row is appended to that macro, and the macro becomes selected
        // only if the add succeeds.
        if (dropMacro && spellId > 0)
        {
            if (_magics.TryAddSpellToMacro(macroDropIndex, spellId))
            {
                _magics.SelectMacro(macroDropIndex);
            }

            return;
        }

        _ = TryDropOnQuickAccess(globalPosition, screen, crossWindow, kind, spellId, macroName);
    }

    /// <summary>
    /// Fires DragStateChanged only on a real transition. The static flags let other code see which
    /// panel owns the drag.
    /// </summary>
    private void SetDragActive(bool active)
    {
        if (_dragActive == active)
        {
            return;
        }

        _dragActive = active;
        IsDragActive = active;
        ActiveDragHost = active ? this : null;
        if (!active)
        {
            _sequenceDragIndex = -1;
        }

        DragStateChanged?.Invoke();
    }

    /// <summary>
    /// Only a nonzero spell id or a non-empty macro name is offered to the quick-access bar.
    /// Sequence drags, and any other case, return false.
    /// </summary>
    private bool TryDropOnQuickAccess(Vector2 globalPosition, Vector2 screen, bool screenDrag, SkillsDragKind kind, uint spellId, string macroName)
    {
        return kind switch
        {
            SkillsDragKind.Spell when spellId > 0
                => QuickAccessPanel.TryDropSpellOnHit(globalPosition, screen, screenDrag, spellId),
            SkillsDragKind.Macro when !string.IsNullOrEmpty(macroName)
                => QuickAccessPanel.TryDropMacroOnHit(globalPosition, screen, screenDrag, macroName),
            _ => false,
        };
    }

    /// <summary>
    /// Returns the first visible pooled row with a real macro index that contains the point. Hidden
    /// spare rows are skipped, and the all-spells row is not in _macroNavRows.
    /// </summary>
    private bool TryHitMacroNav(Vector2 globalPosition, Vector2 screen, bool screenDrag, out int macroIndex)
    {
        macroIndex = -1;
        foreach (var row in _macroNavRows)
        {
            if (!row.Visible || row.MacroIndex < 0)
            {
                continue;
            }

            if (HitControl(row, globalPosition, screen, screenDrag))
            {
                macroIndex = row.MacroIndex;
                return true;
            }
        }

        return false;
    }

    private void UpdateDragVisuals(float delta)
    {
        UpdateDragDropHighlights();
        UpdateInsertLine();
        UpdateAutoscroll(delta);
    }

    /// <summary>
    /// Hides every drop cue at once, including highlights on the quick-access bar.
    /// </summary>
    private void ClearDragDropHighlights()
    {
        SetMacroDropHighlight(-1);
        _allSpellsNavRow?.SetInvalidDrop(false);
        _sequenceDrop!.Visible = false;
        _insertLine!.Visible = false;
        SetAutoscrollVisible(false, false);
        QuickAccessPanel.ClearAllDragHighlights();
    }

    /// <summary>
    /// Recomputed every frame while dragging. Only spell drags light up the sequence frame. Away
    /// from the sequence, a spell drag highlights the macro row under the pointer and marks the
    /// all-spells row as an invalid target. Spell and macro drags also highlight the quick-access
    /// slot under the pointer.
    /// </summary>
    private void UpdateDragDropHighlights()
    {
        var crossWindow = CrossWindowDrag.Enabled;
        var screen = crossWindow ? CrossWindowDrag.ScreenMouse : Vector2.Zero;
        var overSequence = _dragKind is SkillsDragKind.Spell or SkillsDragKind.Sequence
            && _sequenceSection is { Visible: true }
            && HitControl(_sequenceSection, _dragPointerGlobal, screen, crossWindow);
        _sequenceDrop!.Visible = _dragKind == SkillsDragKind.Spell && overSequence;

        if (_dragKind == SkillsDragKind.Spell && !overSequence)
        {
            var overMacroNav = TryHitMacroNav(_dragPointerGlobal, screen, crossWindow, out var macroIndex);
            SetMacroDropHighlight(overMacroNav ? macroIndex : -1);
            var overAllNav = HitControl(_allSpellsNavRow, _dragPointerGlobal, screen, crossWindow);
            _allSpellsNavRow!.SetInvalidDrop(overAllNav);
        }
        else
        {
            SetMacroDropHighlight(-1);
            _allSpellsNavRow!.SetInvalidDrop(false);
        }

        if (_dragKind is SkillsDragKind.Macro or SkillsDragKind.Spell)
        {
            QuickAccessPanel.HighlightDropTarget(_dragPointerGlobal, screen, crossWindow);
        }
        else
        {
            QuickAccessPanel.ClearAllDragHighlights();
        }
    }

    /// <summary>
    /// Only touches rows when the highlighted index changes: the old row is cleared and the new one
    /// set. -1 means no highlight.
    /// </summary>
    private void SetMacroDropHighlight(int macroIndex)
    {
        if (_macroDropHighlightIndex == macroIndex)
        {
            return;
        }

        if (_macroDropHighlightIndex >= 0)
        {
            FindMacroNavRow(_macroDropHighlightIndex)?.SetDropHighlight(false);
        }

        _macroDropHighlightIndex = macroIndex;
        if (macroIndex >= 0)
        {
            FindMacroNavRow(macroIndex)?.SetDropHighlight(true);
        }
    }

    private SkillsNavRow? FindMacroNavRow(int macroIndex)
    {
        foreach (var row in _macroNavRows)
        {
            if (row.MacroIndex == macroIndex)
            {
                return row;
            }
        }

        return null;
    }

    /// <summary>
    /// Shows a 24-pixel-tall line centred on the insert position, at least 32 pixels wide and inset
    /// 2 pixels from each side of the content.
    /// </summary>
    private void UpdateInsertLine()
    {
        if (_dragKind is not (SkillsDragKind.Spell or SkillsDragKind.Sequence) || _sequenceSection is not { Visible: true })
        {
            _insertLine!.Visible = false;
            return;
        }

        var crossWindow = CrossWindowDrag.Enabled;
        var screen = crossWindow ? CrossWindowDrag.ScreenMouse : Vector2.Zero;
        if (!HitControl(_sequenceSection, _dragPointerGlobal, screen, crossWindow))
        {
            _insertLine!.Visible = false;
            return;
        }

        var insertSlot = ComputeInsertIndex(_dragPointerGlobal, screen, crossWindow);
        var lineWidth = Mathf.Max(32f, _sequenceContent!.Size.X - 4f);
        _insertLine!.Visible = true;
        _insertLine.Position = new Vector2(2f, InsertLineY(insertSlot) - 12f);
        _insertLine.Size = new Vector2(lineWidth, 24f);
    }

    /// <summary>
    /// Maps the pointer into sequence content space and counts visible cards, skipping the dragged
    /// one, until the pointer is above a card's midpoint; 44 is half the 88-pixel card height. For
    /// example, with cards at y 0, 94 and 188 and the pointer at local y 100, card 0 fails (100 ≥
    /// 44), so the slot becomes 1; card 1 passes (100 &lt; 138), so the result is 1. Past every
    /// card, the result is the visible count.
    /// </summary>
    private int ComputeInsertIndex(Vector2 globalPosition, Vector2 screen, bool screenDrag)
    {
        var local = PointerInContent(globalPosition, screen, screenDrag);
        var slot = 0;
        for (var i = 0; i < _sequenceCount; i++)
        {
            if (i == _sequenceDragIndex)
            {
                continue;
            }

            var card = _sequenceCards[i];
            if (!card.Visible)
            {
                continue;
            }

            if (local.Y < card.Position.Y + 44f)
            {
                return slot;
            }

            slot++;
        }

        return slot;
    }

    /// <summary>
    /// Uses the same skipping rule as ComputeInsertIndex, so a slot matches a visible card's top
    /// edge. After the last card, the line sits at visibleSlot × 94 − 6, the bottom of the last
    /// 88-pixel card at the 94-pixel pitch of LayoutSequenceCards. For three cards that is 276 (188
    /// + 88). With no cards the line sits at 12.
    /// </summary>
    private float InsertLineY(int insertSlot)
    {
        var visibleSlot = 0;
        for (var i = 0; i < _sequenceCount; i++)
        {
            if (i == _sequenceDragIndex || !_sequenceCards[i].Visible)
            {
                continue;
            }

            if (visibleSlot == insertSlot)
            {
                return _sequenceCards[i].Position.Y;
            }

            visibleSlot++;
        }

        if (visibleSlot == 0)
        {
            return 12f;
        }

        return visibleSlot * 94f - 6f;
    }

    /// <summary>
    /// Converting through the inverse global transform of _sequenceContent gives coordinates that
    /// already include the scroll offset. In cross-window mode the window-local mouse is used when
    /// one is available.
    /// </summary>
    private Vector2 PointerInContent(Vector2 globalPosition, Vector2 screen, bool screenDrag)
    {
        var pointer = globalPosition;
        if (screenDrag)
        {
            var window = GetWindow();
            if (CrossWindowDrag.TryMouseCanvas(window, out var local))
            {
                pointer = local;
            }
        }

        return _sequenceContent!.GetGlobalTransformWithCanvas().AffineInverse() * pointer;
    }

    /// <summary>
    /// Scrolls the sequence while the pointer is within AutoscrollZone of its top or bottom edge.
    /// Scrolling only happens if there is room in that direction and the pointer is horizontally
    /// inside the scroll rect.
    /// </summary>
    private void UpdateAutoscroll(float delta)
    {
        if (_dragKind is not (SkillsDragKind.Spell or SkillsDragKind.Sequence)
            || !_dragPointerInside
            || _sequenceSection is not { Visible: true }
            || delta <= 0f)
        {
            SetAutoscrollVisible(false, false);
            return;
        }

        var rect = _sequenceScroll!.GetGlobalRect();
        var pointer = _dragPointerGlobal;
        if (pointer.X < rect.Position.X || pointer.X > rect.End.X)
        {
            SetAutoscrollVisible(false, false);
            return;
        }

        var fromTop = pointer.Y - rect.Position.Y;
        var fromBottom = rect.End.Y - pointer.Y;
        var maxScroll = _sequenceScroll.GetVScrollBar()?.MaxValue ?? 0d;
        var current = _sequenceScroll.ScrollVertical;

        var top = fromTop >= 0f && fromTop < AutoscrollZone && current > 0;
        var bottom = fromBottom >= 0f && fromBottom < AutoscrollZone && current < maxScroll - 0.5;
        // When the view is short enough for both zones to overlap, the nearer edge wins.
        if (top && bottom)
        {
            if (fromTop < fromBottom)
            {
                bottom = false;
            }
            else
            {
                top = false;
            }
        }

        SetAutoscrollVisible(top, bottom);
        if (!top && !bottom)
        {
            return;
        }

        // Speed rises linearly towards the edge. With AutoscrollZone 72 and the pointer 18 pixels
        // from the edge, strength is 1 − 18/72 = 0.75, so a 1/60 s frame moves 600 × 0.75 / 60 =
        // 7.5 pixels. The result is clamped to [0, max] and truncated to an int.
        var distance = top ? fromTop : fromBottom;
        var strength = 1f - Mathf.Clamp(distance / AutoscrollZone, 0f, 1f);
        var amount = AutoscrollMaxSpeed * strength * delta * (top ? -1f : 1f);
        _sequenceScroll.ScrollVertical = (int)Mathf.Clamp(current + amount, 0d, maxScroll);
    }

    private void SetAutoscrollVisible(bool top, bool bottom)
    {
        _bandTop!.Visible = top;
        _arrowTop!.Visible = top;
        _bandBottom!.Visible = bottom;
        _arrowBottom!.Visible = bottom;
    }

    /// <summary>
    /// Lets the source row end its own gesture, then returns every drag-source field to its neutral
    /// value.
    /// </summary>
    private void ResetDragSourceGesture()
    {
        _dragSpellRow?.ResetGestureFromHost();
        _dragMacroRow?.ResetGestureFromHost();
        _dragSpellRow = null;
        _dragMacroRow = null;
        _dragKind = SkillsDragKind.None;
        _dragSpellId = 0;
        _dragMacroIndex = -1;
        _dragMacroName = "";
    }

    /// <summary>
    /// A null, freed or hidden control never counts as hit. A single-window drag tests the canvas
    /// point against the control's global rect; a cross-window drag tests the screen point through
    /// CrossWindowDrag.
    /// </summary>
    private static bool HitControl(Control? control, Vector2 globalPosition, Vector2 screen, bool screenDrag)
    {
        if (control is null || !GodotObject.IsInstanceValid(control) || !control.IsVisibleInTree())
        {
            return false;
        }

        if (!screenDrag)
        {
            return control.GetGlobalRect().HasPoint(globalPosition);
        }

        return CrossWindowDrag.Hits(control, screen);
    }
}
