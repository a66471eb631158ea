/*
 * Steps through one macro's spells, one per Tick. _step counts down from the spell count, and the
 * spell played is at index count − _step; -5 marks idle. SpellStepChanged reports the macro index
 * (or -1 when stopped), the step and the target on every start, tick and stop.
 */
using System;

namespace BeldeVex.Domain;

public sealed class SkillMacroRunner
{
    private int _activeMacroIndex = -1;
    /// <summary>
    /// -5 is the idle marker; IsRunning needs a step above it.
    /// </summary>
    private int _step = -5;
    private int _targetPersId;

    public bool IsRunning => _activeMacroIndex >= 0 && _step > -5;
    public int ActiveMacroIndex => _activeMacroIndex;
    public int CurrentStep => _step;

    public bool TryGetExecutionProgress(PlayerMagicList magics, out int completed, out int total)
    {
        completed = 0;
        total = 0;
        if (!IsRunning || _activeMacroIndex < 0 || _activeMacroIndex >= magics.Macros.Count)
            return false;

        total = magics.Macros[_activeMacroIndex].SpellIds.Count;
        if (total <= 0)
            return false;

        // Example: 4 spells and step 3 after one tick give 1 completed; a step above the list
        // length clamps to 0.
        completed = Math.Clamp(total - _step, 0, total);
        return true;
    }

    public event Action<int, int, int>? SpellStepChanged;

    public void Reset()
    {
        var wasRunning = IsRunning;
        _activeMacroIndex = -1;
        _step = -5;
        _targetPersId = 0;
        if (wasRunning)
            SpellStepChanged?.Invoke(-1, 0, 0);
    }

    public void Stop()
    {
        if (_activeMacroIndex < 0)
            return;

        _activeMacroIndex = -1;
        _step = -5;
        SpellStepChanged?.Invoke(-1, 0, 0);
    }

    /// <summary>
    /// Pressing the running macro's index stops it and returns false; any other index starts it,
    /// replacing the current macro.
    /// </summary>
    public bool ToggleMacro(int macroIndex, int targetPersId, int spellCount)
    {
        if (macroIndex < 0)
            return false;

        if (_activeMacroIndex == macroIndex)
        {
            Stop();
            return false;
        }

        return StartMacro(macroIndex, targetPersId, spellCount);
    }

    private bool StartMacro(int macroIndex, int targetPersId, int spellCount)
    {
        if (macroIndex < 0 || spellCount <= 0)
            return false;

        _activeMacroIndex = macroIndex;
        _targetPersId = targetPersId;
        _step = spellCount;
        SpellStepChanged?.Invoke(_activeMacroIndex, spellCount, _targetPersId);
        return true;
    }

    /// <summary>
    /// Returns the next spell id, or 0 when there is none. Example with 3 spells: step 3 gives
    /// index 0, step 1 gives index 2, and a tick at step 0 stops the macro. A step larger than the
    /// list gives a negative index, so the tick returns 0 but the step still counts down.
    /// </summary>
    public uint Tick(PlayerMagicList magics)
    {
        if (_activeMacroIndex < 0 || _activeMacroIndex >= magics.Macros.Count)
        {
            Stop();
            return 0;
        }

        var macro = magics.Macros[_activeMacroIndex];
        var count = macro.SpellIds.Count;
        var spellId = 0u;
        if (count > 0)
        {
            var index = count - _step;
            if (_step > 0 && index >= 0 && index < count)
            {
                spellId = macro.SpellIds[index];
            }
            else if (_step <= 0)
            {
                Stop();
            }
        }
        else
        {
            Stop();
        }

        // A tick that stopped the macro emits only Stop's event.
        if (_activeMacroIndex < 0)
            return 0;

        if (_step > -5)
            _step--;

        if (_activeMacroIndex < 0)
            _step = -5;

        SpellStepChanged?.Invoke(_activeMacroIndex, _step, _targetPersId);
        return spellId;
    }

    public int TargetPersId => _targetPersId;
}
