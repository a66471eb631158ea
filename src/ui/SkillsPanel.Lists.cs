/*
 * Rebuilds the three lists from _magics: the macro nav rows, the known-spell rows and the cards of
 * the selected macro's sequence. Each list uses a pool of controls that only grows; spare entries
 * are hidden rather than freed. The sequence content is a plain Control, so LayoutSequenceCards
 * places its cards by hand at a fixed 94-pixel pitch. Drag and insert-slot code depends on that
 * same pitch. Widths are matched to each scroll view's inner width in SyncListWidths, which also
 * runs on every scroll resize.
 */
using BeldeVex.Domain;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.UI;

public partial class SkillsPanel
{
    /// <summary>
    /// Does nothing until _Ready has built the UI. Width syncing is deferred so the scroll views
    /// have their final sizes from this layout pass.
    /// </summary>
    private void RefreshAll()
    {
        if (_magics is null || _allTitle is null)
        {
            return;
        }

        ApplyLayout();
        RefreshNavList();
        RefreshSpellList();
        RefreshSequence();
        Callable.From(SyncListWidths).CallDeferred();
    }

    private void RefreshNavList()
    {
        if (_allSpellsNavRow is null || !GodotObject.IsInstanceValid(_allSpellsNavRow) || _magics is null)
        {
            return;
        }

        _allSpellsNavRow.BindAllSpells(_magics.IsAllSpellsSelected);

        var macros = _magics.Macros;
        EnsureMacroNavRows(macros.Count);
        for (var i = 0; i < macros.Count; i++)
        {
            // A macro row shows as selected only while a macro, not the all-spells view, is
            // selected.
            var selected = !_magics.IsAllSpellsSelected && _magics.SelectedMacroIndex == i;
            _macroNavRows[i].BindMacro(
                i,
                macros[i].Name,
                macros[i].IconIndex,
                macros[i].SpellIds.Count,
                selected
            );
            _macroNavRows[i].Visible = true;
        }

        for (var i = macros.Count; i < _macroNavRows.Count; i++)
        {
            _macroNavRows[i].Visible = false;
        }
    }

    /// <summary>
    /// The entry buffer is reused on each refresh. The add button appears only when a macro is
    /// selected to receive spells.
    /// </summary>
    private void RefreshSpellList()
    {
        if (_magics is null || _spellContent is null)
        {
            return;
        }

        _spellEntryBuffer.Clear();
        _magics.CopyKnownSpellEntries(_spellEntryBuffer);
        EnsureSpellRows(_spellEntryBuffer.Count);
        var showAdd = !_magics.IsAllSpellsSelected;
        for (var i = 0; i < _spellEntryBuffer.Count; i++)
        {
            _spellRows[i].Bind(_spellEntryBuffer[i], _magics, false, false);
            _spellRows[i].SetAddVisible(showAdd);
        }
    }

    private void RefreshSequence()
    {
        if (_magics is null || _sequenceTitle is null)
        {
            return;
        }

        // When no valid macro is selected, the sequence is emptied, its title cleared and any open
        // swipe forgotten.
        if (_magics.IsAllSpellsSelected || _magics.SelectedMacroIndex < 0
            || _magics.SelectedMacroIndex >= _magics.Macros.Count)
        {
            _sequenceCount = 0;
            _sequenceTitle.Text = "";
            _openSwipeIndex = -1;
            for (var i = 0; i < _sequenceCards.Count; i++)
            {
                _sequenceCards[i].Visible = false;
            }

            LayoutSequenceCards();
            return;
        }

        var macro = _magics.Macros[_magics.SelectedMacroIndex];
        _sequenceTitle.Text = macro.Name;
        _sequenceCount = macro.SpellIds.Count;
        // An open swipe index past the new end is dropped.
        if (_openSwipeIndex >= _sequenceCount)
        {
            _openSwipeIndex = -1;
        }

        EnsureSequenceCards(_sequenceCount);
        for (var i = 0; i < _sequenceCount; i++)
        {
            var magicId = macro.SpellIds[i];
            var info = _magics.FindById(magicId);
            // A spell id with no known info is shown as "#" followed by the id. The card being
            // dragged stays hidden across refreshes.
            _sequenceCards[i].Bind(i, magicId, info?.Caption ?? $"#{magicId}");
            _sequenceCards[i].SetSwipeOpen(i == _openSwipeIndex);
            _sequenceCards[i].Visible = i != _sequenceDragIndex;
        }

        for (var i = _sequenceCount; i < _sequenceCards.Count; i++)
        {
            _sequenceCards[i].Visible = false;
        }

        LayoutSequenceCards();
    }

    private void SyncListWidths()
    {
        if (_spellScroll is null || !GodotObject.IsInstanceValid(_spellScroll))
        {
            return;
        }

        SetContentWidth(_spellContent!, InnerWidth(_spellScroll));
        SetContentWidth(_navContent!, InnerWidth(_navScroll));
        var seqWidth = InnerWidth(_sequenceScroll);
        if (!Mathf.IsEqualApprox(_sequenceContent!.CustomMinimumSize.X, seqWidth))
        {
            _sequenceContent.CustomMinimumSize = new Vector2(seqWidth, _sequenceContent.CustomMinimumSize.Y);
        }

        // Rows keep an 8-pixel trailing inset when the scrollbar takes space, and 20 pixels
        // otherwise.
        var trailing = ScrollBarVisible(_spellScroll) ? 8f : 20f;
        for (var i = 0; i < _spellRows.Count; i++)
        {
            _spellRows[i].SetTrailingInset(trailing);
        }

        LayoutSequenceCards();
    }

    /// <summary>
    /// Stacks visible cards from y 0, each 88 tall with a 6-pixel gap, skipping the dragged card.
    /// The content minimum height grows with the stack so the scroll view can reach every card. If
    /// the scroll view has no width yet, the last content width is used; with neither, nothing is
    /// laid out.
    /// </summary>
    private void LayoutSequenceCards()
    {
        if (_sequenceContent is null)
        {
            return;
        }

        var width = InnerWidth(_sequenceScroll);
        if (width < 1f)
        {
            width = _sequenceContent.CustomMinimumSize.X;
        }

        if (width < 1f)
        {
            return;
        }

        const float cardHeight = 88f;
        const float rowPitch = cardHeight + 6f;
        var y = 0f;
        var visibleCount = 0;
        for (var i = 0; i < _sequenceCount; i++)
        {
            var card = _sequenceCards[i];
            if (i == _sequenceDragIndex || !card.Visible)
            {
                continue;
            }

            card.SetCompact(PortraitUi.IsPortraitLayout(this));
            card.Position = new Vector2(0f, y);
            card.Size = new Vector2(width, cardHeight);
            y += rowPitch;
            visibleCount++;
        }

        var contentHeight = visibleCount == 0 ? 0f : y - 6f;
        _sequenceContent.CustomMinimumSize = new Vector2(width, Mathf.Max(contentHeight, y));
    }

    /// <summary>
    /// The scroll view's width minus a visible scrollbar, never below 0.
    /// </summary>
    private static float InnerWidth(DragPanScroll scroll)
    {
        var w = scroll.Size.X;
        if (ScrollBarVisible(scroll))
        {
            w -= scroll.GetVScrollBar().Size.X;
        }

        return Mathf.Max(0f, w);
    }

    private static bool ScrollBarVisible(DragPanScroll scroll)
    {
        var bar = scroll.GetVScrollBar();
        return bar is not null && bar.Visible && bar.Size.X > 1f;
    }

    /// <summary>
    /// An unchanged width is not reassigned. Height is reset to 0 so the container sizes itself
    /// vertically.
    /// </summary>
    private static void SetContentWidth(Control content, float width)
    {
        if (Mathf.IsEqualApprox(content.CustomMinimumSize.X, width))
        {
            return;
        }

        content.CustomMinimumSize = new Vector2(width, 0f);
    }

    /// <summary>
    /// Used both for pooled macro rows and for the single all-spells row.
    /// </summary>
    private SkillsNavRow CreateNavRow()
    {
        var row = new SkillsNavRow();
        row.Configure(this, _navScroll);
        row.Clicked += HandleNavClicked;
        row.MenuRequested += HandleNavMenuRequested;
        row.LongPressDrag += HandleNavLongPressDrag;
        return row;
    }

    private void EnsureMacroNavRows(int count)
    {
        while (_macroNavRows.Count < count)
        {
            var row = CreateNavRow();
            _navContent!.AddChild(row);
            _macroNavRows.Add(row);
        }
    }

    /// <summary>
    /// Grows the pool and shows exactly the first count rows.
    /// </summary>
    private void EnsureSpellRows(int count)
    {
        while (_spellRows.Count < count)
        {
            var row = new SkillListRow();
            row.Configure(this, _spellScroll);
            row.Clicked += HandleSpellClicked;
            row.Activated += HandleSpellActivated;
            row.LongPressDrag += HandleSpellLongPressDrag;
            row.AddPressed += HandleSpellAdd;
            row.ApplyTextMetrics(PortraitUi.IsPortraitLayout(this));
            _spellContent!.AddChild(row);
            _spellRows.Add(row);
        }

        for (var i = 0; i < _spellRows.Count; i++)
        {
            _spellRows[i].Visible = i < count;
        }
    }

    private void EnsureSequenceCards(int count)
    {
        while (_sequenceCards.Count < count)
        {
            var card = new SkillSequenceCard();
            card.Configure(_sequenceScroll);
            card.GripDragStarted += HandleSequenceGrip;
            card.DeleteRequested += HandleSequenceDelete;
            card.SwipeOpened += HandleSequenceSwipeOpened;
            _sequenceContent!.AddChild(card);
            // Keeps the insert line as the last child after each new card is added.
            _sequenceContent.MoveChild(_insertLine, _sequenceContent.GetChildCount() - 1);
            _sequenceCards.Add(card);
        }
    }
}
