/*
 * Routes input from macro rows, spell rows and sequence cards into selection changes, drag starts,
 * radial context menus and macro edits on _magics. Opening a menu records its target in
 * _contextSpellRow or _contextNavRow. Each menu item calls ActivateContextAction with one of the
 * ID constants, which reads that target and then clears it. Touch platforms open the macro menu on
 * click; in portrait the menu waits briefly on a one-shot timer, which a generation counter can
 * cancel. Only one sequence card is swiped open at a time, tracked by _openSwipeIndex.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Scenes.Radial;
using Godot;

namespace BeldeVex.UI;

public partial class SkillsPanel
{
    private const int ID_SPELL_USE = 1;
    private const int ID_MACRO_CLEAR = 5;
    private const int ID_MACRO_TOGGLE = 10;
    private const int ID_MACRO_REMOVE = 12;
    private const int ID_SPELL_CREATE = 30;

    /// <summary>
    /// Every click selects the row. Desktop platforms and the all-spells row stop there and drop
    /// any pending delayed menu.
    /// </summary>
    private void HandleNavClicked(SkillsNavRow row)
    {
        SelectNavRow(row);
        if (UiMetrics.IsDesktopPcPlatform() || row.MacroIndex < 0)
        {
            CancelMacroMenuDelay();
            return;
        }

        // In portrait the menu is delayed, so a long-press drag that follows can cancel it before
        // it opens.
        if (PortraitUi.IsPortraitLayout(this))
        {
            ScheduleMacroMenu(row);
            return;
        }

        ShowMacroMenu(row, row.GetGlobalRect().GetCenter());
    }

    /// <summary>
    /// CancelMacroMenuDelay bumps _macroMenuGen, and the new value is saved as the scheduled
    /// generation. Any later cancel bumps it again, so OnMacroMenuDelay can tell that its timeout
    /// is stale.
    /// </summary>
    private void ScheduleMacroMenu(SkillsNavRow row)
    {
        CancelMacroMenuDelay();
        _macroMenuScheduledGen = _macroMenuGen;
        _macroMenuRow = row;
        _macroMenuTimer = new Timer
        {
            OneShot = true,
            WaitTime = 0.32f,
        };
        _macroMenuTimer.Timeout += OnMacroMenuDelay;
        AddChild(_macroMenuTimer);
        _macroMenuTimer.Start();
    }

    /// <summary>
    /// The row is read before CancelMacroMenuDelay clears _macroMenuRow. The row is checked again
    /// because it may have been freed or rebound to all spells during the 0.32 s wait.
    /// </summary>
    private void OnMacroMenuDelay()
    {
        if (!GodotObject.IsInstanceValid(this) || _macroMenuScheduledGen != _macroMenuGen)
        {
            return;
        }

        var row = _macroMenuRow;
        CancelMacroMenuDelay();
        if (row is null || !GodotObject.IsInstanceValid(row) || row.MacroIndex < 0)
        {
            return;
        }

        ShowMacroMenu(row, row.GetGlobalRect().GetCenter());
    }

    /// <summary>
    /// Safe to call with nothing scheduled. It always invalidates the generation, detaches the
    /// timeout handler and queues the timer for freeing.
    /// </summary>
    private void CancelMacroMenuDelay()
    {
        _macroMenuGen++;
        _macroMenuRow = null;
        if (_macroMenuTimer is null)
        {
            return;
        }

        _macroMenuTimer.Timeout -= OnMacroMenuDelay;
        if (GodotObject.IsInstanceValid(_macroMenuTimer))
        {
            _macroMenuTimer.QueueFree();
        }

        _macroMenuTimer = null;
    }

    /// <summary>
    /// Unlike a click, an explicit menu request opens the macro menu at once on any platform.
    /// </summary>
    private void HandleNavMenuRequested(SkillsNavRow row)
    {
        SelectNavRow(row);
        if (row.MacroIndex >= 0)
        {
            ShowMacroMenu(row, row.GetGlobalRect().GetCenter());
        }
    }

    /// <summary>
    /// A negative MacroIndex marks the all-spells row. Any other row records its index as the last
    /// macro chosen for editing and selects it.
    /// </summary>
    private void SelectNavRow(SkillsNavRow row)
    {
        CloseSwipe();
        if (row.MacroIndex < 0)
        {
            _magics.SelectAllSpells();
            return;
        }

        _lastMacroIndexForEditing = row.MacroIndex;
        _magics.SelectMacro(row.MacroIndex);
    }

    /// <summary>
    /// The index is checked against _magics.Macros before the macro name is read. The nav row is
    /// passed as the drag source, and the spell id is 0.
    /// </summary>
    private void HandleNavLongPressDrag(SkillsNavRow row, Vector2 globalStart)
    {
        if (row.MacroIndex < 0 || row.MacroIndex >= _magics.Macros.Count)
        {
            return;
        }

        CancelMacroMenuDelay();
        CloseSwipe();
        BeginDrag(
            SkillsDragKind.Macro,
            0,
            row.MacroIndex,
            _magics.Macros[row.MacroIndex].Name,
            row.GetDragIconTexture(),
            globalStart,
            null,
            row
        );
    }

    private void HandleSpellClicked(SkillListRow row)
    {
        ShowSpellMenu(row, row.GetGlobalRect().GetCenter());
    }

    /// <summary>
    /// Magic id 0 marks an entry with no spell and is ignored.
    /// </summary>
    private void HandleSpellActivated(SkillListRow row)
    {
        if (row.Entry.MagicId == 0)
        {
            return;
        }

        GameSession.Instance.UseMagic((int)row.Entry.MagicId, null);
    }

    /// <summary>
    /// Adds the spell to the currently selected macro; in the all-spells view this does nothing.
    /// </summary>
    private void HandleSpellAdd(SkillListRow row)
    {
        if (row.Entry.MagicId == 0 || _magics.IsAllSpellsSelected)
        {
            return;
        }

        _ = _magics.TryAddSpellToMacro(_magics.SelectedMacroIndex, row.Entry.MagicId);
    }

    private void HandleSpellLongPressDrag(SkillListRow row, Vector2 globalStart)
    {
        if (row.Entry.MagicId == 0)
        {
            return;
        }

        CloseSwipe();
        BeginDrag(
            SkillsDragKind.Spell,
            row.Entry.MagicId,
            -1,
            "",
            row.GetDragIconTexture(),
            globalStart,
            row
        );
    }

    /// <summary>
    /// The step index and the hidden card must be set before BeginDrag, because layout, insert-slot
    /// counting and FinishDrag all skip _sequenceDragIndex.
    /// </summary>
    private void HandleSequenceGrip(SkillSequenceCard card, Vector2 globalStart)
    {
        CloseSwipe();
        _sequenceDragIndex = card.StepIndex;
        card.Visible = false;
        LayoutSequenceCards();
        BeginDrag(
            SkillsDragKind.Sequence,
            card.SpellId,
            _magics.SelectedMacroIndex,
            "",
            card.IconTexture,
            globalStart
        );
    }

    /// <summary>
    /// Removes the card's step from the selected macro; the removal is not attempted in the
    /// all-spells view.
    /// </summary>
    private void HandleSequenceDelete(SkillSequenceCard card)
    {
        CloseSwipe();
        if (!_magics.IsAllSpellsSelected)
        {
            _ = _magics.TryRemoveSpellAt(_magics.SelectedMacroIndex, card.StepIndex);
        }
    }

    /// <summary>
    /// Opening one card closes every other visible card.
    /// </summary>
    private void HandleSequenceSwipeOpened(SkillSequenceCard card)
    {
        _openSwipeIndex = card.StepIndex;
        for (var i = 0; i < _sequenceCount; i++)
        {
            _sequenceCards[i].SetSwipeOpen(i == _openSwipeIndex);
        }
    }

    private void ShowSpellMenu(SkillListRow row, Vector2 globalPos)
    {
        _contextSpellRow = row;
        _contextNavRow = null;
        _contextMacroSpellIndex = -1;
        var items = new System.Collections.Generic.List<RadialMenuItem>
        {
            new("magic", GameLocale.Tr("SKILLS_MENU_USE"), () => ActivateContextAction(ID_SPELL_USE)),
            new("list_add", GameLocale.Tr("SKILLS_CREATE_MACRO"), () => ActivateContextAction(ID_SPELL_CREATE)),
        };
        _actionMenu.Open(globalPos, items, new RadialMenuHeader
        {
            Title = row.Entry.Caption,
            Subtitle = GameLocale.Tr("SKILLS_SPELL_HEADER"),
        });
    }

    private void ShowMacroMenu(SkillsNavRow row, Vector2 globalPos)
    {
        if (row.MacroIndex < 0)
        {
            return;
        }

        _contextNavRow = row;
        _contextSpellRow = null;
        _contextMacroSpellIndex = -1;
        var items = new System.Collections.Generic.List<RadialMenuItem>
        {
            new("examine", GameLocale.Tr("SKILLS_MENU_MACRO_VIEW"), null),
            new("magic", GameLocale.Tr("SKILLS_MENU_USE"), () => ActivateContextAction(ID_MACRO_TOGGLE)),
            new("trash", GameLocale.Tr("SKILLS_MENU_MACRO_DELETE"), () => ActivateContextAction(ID_MACRO_REMOVE)),
            new("remove", GameLocale.Tr("SKILLS_MENU_MACRO_CLEAR"), () => ActivateContextAction(ID_MACRO_CLEAR)),
        };
        _actionMenu.Open(globalPos, items, new RadialMenuHeader
        {
            Title = _magics.Macros[row.MacroIndex].Name,
            Subtitle = GameLocale.Tr("SKILLS_MACRO_HEADER"),
        });
    }

    /// <summary>
    /// Runs one context-menu action against the stored target row, then clears both targets
    /// whatever the id. Deleting a macro that the runner is currently playing stops the runner
    /// first.
    /// </summary>
    private void ActivateContextAction(int id)
    {
        switch (id)
        {
            case ID_SPELL_USE:
                if (_contextSpellRow is not null)
                {
                    GameSession.Instance.UseMagic((int)_contextSpellRow.Entry.MagicId, null);
                }

                break;
            case ID_MACRO_CLEAR:
                if (_contextNavRow is not null && _contextNavRow.MacroIndex >= 0)
                {
                    _magics.ClearMacro(_contextNavRow.MacroIndex);
                }

                break;
            case ID_MACRO_TOGGLE:
                if (_contextNavRow is not null && _contextNavRow.MacroIndex >= 0)
                {
                    GameSession.Instance.ToggleSkillMacro(_contextNavRow.MacroIndex);
                }

                break;
            case ID_MACRO_REMOVE:
                if (_contextNavRow is not null && _contextNavRow.MacroIndex >= 0)
                {
                    var idx = _contextNavRow.MacroIndex;
                    var runner = GameSession.Instance.SkillMacroRunner;
                    if (runner.ActiveMacroIndex == idx)
                    {
                        runner.Stop();
                    }

                    _magics.DeleteMacro(idx);
                }

                break;
            case ID_SPELL_CREATE:
                ShowNamePrompt();
                break;
        }

        _contextSpellRow = null;
        _contextNavRow = null;
    }

    private void OnCreateMacroPressed()
    {
        ShowNamePrompt();
    }

    /// <summary>
    /// Resets every pooled card, not only the first _sequenceCount.
    /// </summary>
    private void CloseSwipe()
    {
        if (_openSwipeIndex < 0)
        {
            return;
        }

        _openSwipeIndex = -1;
        for (var i = 0; i < _sequenceCards.Count; i++)
        {
            _sequenceCards[i].SetSwipeOpen(false);
        }
    }

    /// <summary>
    /// Returns true only when a left press or touch lands outside the open card and closes it;
    /// _Input then marks that event handled. A press inside the open card leaves it open and passes
    /// through. Touch positions go through the viewport canvas transform before the rect test, as
    /// the drag code does.
    /// </summary>
    private bool TryCloseSwipeOnOutsidePress(InputEvent @event)
    {
        if (_openSwipeIndex < 0 || _openSwipeIndex >= _sequenceCount)
        {
            return false;
        }

        Vector2 pressPosition;
        switch (@event)
        {
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } button:
                pressPosition = button.GlobalPosition;
                break;
            case InputEventScreenTouch { Pressed: true } touch:
                pressPosition = GetViewport().GetCanvasTransform() * touch.Position;
                break;
            default:
                return false;
        }

        if (_sequenceCards[_openSwipeIndex].GetGlobalRect().HasPoint(pressPosition))
        {
            return false;
        }

        CloseSwipe();
        return true;
    }
}
