/*
 * Holds the player's spells, parsed from server packets, together with named spell macros saved
 * per character, and a merged display list of known spells and macros sorted by caption. Packet
 * handlers and macro edits change the spell dictionary or the macro list. Changes to membership,
 * captions or levels then rebuild the display list, and each change raises Changed; a change of
 * selection raises SelectionChanged instead. BindCharacter has to run before macro edits are
 * saved, because PersistMacros does nothing while the character key is blank. Macros are addressed
 * by their position in the list, so deleting one shifts later indices and the selection.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Storage;

namespace BeldeVex.Domain;

public sealed class PlayerMagicList
{
    /// <summary>
    /// Caps how many macros TryCreateMacro accepts, and is also the upper bound on repeatCount in
    /// TryAddSpellToMacro.
    /// </summary>
    private const int MaxMacros = 10;

    /// <summary>
    /// Raised after spells, macros or the auto-spell id change; subscribers re-read Macros and
    /// DisplayEntries.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Raised only when SelectedMacroIndex actually takes a new value.
    /// </summary>
    public event Action? SelectionChanged;

    /// <summary>
    /// Keyed by spell id and replaced as a whole by each accepted list packet; id 0 is never
    /// stored.
    /// </summary>
    private readonly Dictionary<uint, MagicInfo> _magics = new();
    private readonly List<SkillMacro> _macros = new();
    /// <summary>
    /// Cached merge of known spells and macros. Edits to a macro's spell sequence do not rebuild
    /// it, because entries hold only the macro's name and index.
    /// </summary>
    private readonly List<SkillListEntry> _displayEntries = new();
    /// <summary>
    /// While this is blank or whitespace, macro edits stay in memory only.
    /// </summary>
    private string _characterKey = "";

    public uint AutoMagicId { get; private set; }
    /// <summary>
    /// -1 means the full spell list is shown rather than a single macro.
    /// </summary>
    public int SelectedMacroIndex { get; private set; } = -1;

    public IReadOnlyList<SkillMacro> Macros => _macros;
    public IReadOnlyList<SkillListEntry> DisplayEntries => _displayEntries;
    public bool IsAllSpellsSelected => SelectedMacroIndex < 0;

    /// <summary>
    /// Clears everything without raising Changed, and blanks the key so a later BindCharacter
    /// reloads macros even for the same key.
    /// </summary>
    public void Reset()
    {
        _magics.Clear();
        _macros.Clear();
        _displayEntries.Clear();
        _characterKey = "";
        SelectedMacroIndex = -1;
        AutoMagicId = 0;
    }

    public void BindCharacter(string characterKey)
    {
        // Binding the same key again returns early, keeping the current macros and selection.
        if (_characterKey == characterKey)
            return;

        _characterKey = characterKey;
        _macros.Clear();
        _macros.AddRange(SkillMacroStore.Load(characterKey));
        // Macro indices from the previous character no longer apply, so the selection falls back
        // to all spells.
        SelectedMacroIndex = -1;
        RebuildDisplayList();
        Changed?.Invoke();
    }

    public void PersistMacros()
    {
        if (string.IsNullOrWhiteSpace(_characterKey))
            return;

        SkillMacroStore.Save(_characterKey, _macros);
    }

    public MagicInfo? FindById(uint id) => _magics.TryGetValue(id, out MagicInfo info) ? info : null;

    /// <summary>
    /// Passes each spell's caption to the affect catalog and asks it to prefetch that id; spells
    /// with id 0 or a blank caption are skipped.
    /// </summary>
    public void BindAffectCatalog(AffectCatalog affects)
    {
        foreach (MagicInfo info in _magics.Values)
        {
            if (info.Id == 0 || string.IsNullOrWhiteSpace(info.Caption))
                continue;
            affects.BindMagicName(info.Id, info.Caption);
            affects.Prefetch(info.Id);
        }
    }

    /// <summary>
    /// Layout: buffer[1] is the spell count, then four fields per spell: id, kind, caption, level.
    /// With count 3 the buffer needs at least 2 + 12 = 14 entries.
    /// </summary>
    public bool ApplyMagicListPacket(string[] buffer)
    {
        if (buffer.Length < 2 || !int.TryParse(buffer[1], out int count) || count <= 0)
            return false;
        // Integer division: 13 entries with count 3 gives (13 - 2) / 4 = 2 < 3, so the packet is
        // rejected before anything is cleared.
        if ((buffer.Length - 2) / 4 < count)
            return false;

        // Cleared only after validation, so a rejected packet leaves the previous spells in place.
        _magics.Clear();
        int index = 2;
        for (int i = 0; i < count; i++)
        {
            if (index + 4 > buffer.Length)
                break;
            uint id = ParseUInt(buffer[index]);
            string warKind = buffer[index + 1];
            string caption = buffer[index + 2];
            // An unparsable level becomes 0 instead of rejecting the spell.
            int level = int.TryParse(buffer[index + 3], out int parsedLevel) ? parsedLevel : 0;
            index += 4;
            // The index has already advanced, so skipping a zero-id record does not misalign the
            // records after it.
            if (id == 0)
                continue;

            // Kind "0" marks war magic and "2" sets OffLineTick; any other kind leaves both false.
            // A repeated id overwrites the earlier record.
            _magics[id] = new MagicInfo
            {
                Id = id,
                Caption = caption,
                IsWarMagic = warKind == "0",
                OffLineTick = warKind == "2",
                Level = level,
            };
        }

        RebuildDisplayList();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Expects buffer[1] as the spell id and buffer[2] as the level; unknown ids are rejected, and
    /// an unparsable level is stored as 0.
    /// </summary>
    public bool ApplyMagicLevelPacket(string[] buffer)
    {
        if (buffer.Length < 3 || !uint.TryParse(buffer[1], out uint id))
            return false;
        int level = int.TryParse(buffer[2], out int parsedLevel) ? parsedLevel : 0;
        if (!_magics.TryGetValue(id, out MagicInfo? info))
            return false;

        info.Level = level;
        // Rebuilt because display entries copy Level when they are created.
        RebuildDisplayList();
        Changed?.Invoke();
        return true;
    }

    public void SetAutoMagicId(uint magicId)
    {
        if (AutoMagicId == magicId)
            return;
        AutoMagicId = magicId;
        Changed?.Invoke();
    }

    public void SelectMacro(int macroIndex)
    {
        // An out-of-range index, such as 5 with three macros, is turned into -1 (all spells)
        // rather than refused.
        if (macroIndex < -1 || macroIndex >= _macros.Count)
            macroIndex = -1;
        if (SelectedMacroIndex == macroIndex)
            return;
        SelectedMacroIndex = macroIndex;
        SelectionChanged?.Invoke();
    }

    public void SelectAllSpells() => SelectMacro(-1);

    /// <summary>
    /// Clears the caller's list, then fills it with known spells only, sorted the same way as the
    /// display list.
    /// </summary>
    public void CopyKnownSpellEntries(List<SkillListEntry> buffer)
    {
        buffer.Clear();
        foreach (MagicInfo info in _magics.Values)
        {
            if (info.IsKnown)
                buffer.Add(SkillListEntry.ForMagic(info));
        }
        buffer.Sort(static (a, b) => string.Compare(a.SortKey, b.SortKey, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// The error is a short code: "empty" for a blank name, "limit" at MaxMacros, and "duplicate"
    /// for a case-insensitive match after trimming, so " Heal " clashes with "heal".
    /// </summary>
    public bool TryCreateMacro(string name, int iconIndex, out string? error)
    {
        error = null;
        string trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            error = "empty";
            return false;
        }
        if (_macros.Count >= MaxMacros)
        {
            error = "limit";
            return false;
        }
        foreach (SkillMacro existing in _macros)
        {
            if (string.Equals(existing.Name, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                error = "duplicate";
                return false;
            }
        }

        // Appended at the end, so existing macro indices and the selection stay valid.
        _macros.Add(new SkillMacro(trimmed, iconIndex));
        PersistMacros();
        RebuildDisplayList();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Later macros move down one place, so the selection is adjusted to keep pointing at the same
    /// macro; this shift raises no SelectionChanged.
    /// </summary>
    public void DeleteMacro(int macroIndex)
    {
        if (macroIndex < 0 || macroIndex >= _macros.Count)
            return;
        _macros.RemoveAt(macroIndex);
        if (SelectedMacroIndex == macroIndex)
            SelectedMacroIndex = -1;
        else if (SelectedMacroIndex > macroIndex)
            SelectedMacroIndex--;
        PersistMacros();
        RebuildDisplayList();
        Changed?.Invoke();
    }

    public void ClearMacro(int macroIndex)
    {
        if (macroIndex < 0 || macroIndex >= _macros.Count)
            return;
        // Empties the spell sequence but keeps the macro and its name, so the display list needs
        // no rebuild.
        _macros[macroIndex].SpellIds.Clear();
        PersistMacros();
        Changed?.Invoke();
    }

    /// <summary>
    /// Only spells that are present and known can enter a macro. The index is clamped to 0..Count,
    /// so -3 inserts at the front and 99 appends.
    /// </summary>
    public bool TryInsertSpellAt(int macroIndex, uint spellId, int index)
    {
        if (macroIndex < 0 || macroIndex >= _macros.Count || spellId == 0)
            return false;
        MagicInfo? info = FindById(spellId);
        if (info == null || !info.IsKnown)
            return false;
        List<uint> ids = _macros[macroIndex].SpellIds;
        index = Math.Clamp(index, 0, ids.Count);
        ids.Insert(index, spellId);
        PersistMacros();
        Changed?.Invoke();
        return true;
    }

    public bool TryReorderSpell(int macroIndex, int fromIndex, int insertIndex)
    {
        if (macroIndex < 0 || macroIndex >= _macros.Count)
            return false;
        List<uint> ids = _macros[macroIndex].SpellIds;
        if (fromIndex < 0 || fromIndex >= ids.Count || insertIndex == fromIndex)
            return false;

        // The spell is removed first, so insertIndex applies to the shorter list: moving index 0
        // to 3 in [a,b,c,d] gives [b,c,d,a].
        uint moving = ids[fromIndex];
        ids.RemoveAt(fromIndex);
        insertIndex = Math.Clamp(insertIndex, 0, ids.Count);
        ids.Insert(insertIndex, moving);
        PersistMacros();
        Changed?.Invoke();
        return true;
    }

    public bool TryRemoveSpellAt(int macroIndex, int spellIndex)
    {
        if (macroIndex < 0 || macroIndex >= _macros.Count)
            return false;
        List<uint> ids = _macros[macroIndex].SpellIds;
        if (spellIndex < 0 || spellIndex >= ids.Count)
            return false;
        ids.RemoveAt(spellIndex);
        PersistMacros();
        Changed?.Invoke();
        return true;
    }

    public bool TryAddSpellToMacro(int macroIndex, uint spellId, int repeatCount = 1)
    {
        if (macroIndex < 0 || macroIndex >= _macros.Count || spellId == 0)
            return false;
        MagicInfo? info = FindById(spellId);
        if (info == null || !info.IsKnown)
            return false;

        SkillMacro macro = _macros[macroIndex];
        // Adds between 1 and MaxMacros copies: a repeatCount of 0 still adds one copy, and 50 adds
        // ten.
        int count = Math.Clamp(repeatCount, 1, MaxMacros);
        for (int i = 0; i < count; i++)
            macro.SpellIds.Add(spellId);
        PersistMacros();
        Changed?.Invoke();
        return true;
    }

    public bool TryRemoveSpellFromMacro(int macroIndex, uint spellId)
    {
        if (macroIndex < 0 || macroIndex >= _macros.Count)
            return false;
        SkillMacro macro = _macros[macroIndex];
        // Removes only the first occurrence when the spell appears more than once.
        int index = macro.SpellIds.IndexOf(spellId);
        if (index < 0)
            return false;
        macro.SpellIds.RemoveAt(index);
        PersistMacros();
        Changed?.Invoke();
        return true;
    }

    public bool TryMoveSpellInMacro(int macroIndex, int spellIndex, int delta)
    {
        if (macroIndex < 0 || macroIndex >= _macros.Count)
            return false;
        SkillMacro macro = _macros[macroIndex];
        // Swaps the spell with the one delta steps away. Both positions must lie inside the list,
        // so moving the first spell up (delta -1) fails.
        int next = spellIndex + delta;
        if (spellIndex < 0 || spellIndex >= macro.SpellIds.Count ||
            next < 0 || next >= macro.SpellIds.Count)
        {
            return false;
        }

        (macro.SpellIds[spellIndex], macro.SpellIds[next]) =
            (macro.SpellIds[next], macro.SpellIds[spellIndex]);
        PersistMacros();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Valid indices return the macro's own list, typed as read-only; an out-of-range index returns
    /// an empty array.
    /// </summary>
    public IReadOnlyList<uint> GetMacroSpellIds(int macroIndex)
    {
        if (macroIndex < 0 || macroIndex >= _macros.Count)
            return Array.Empty<uint>();
        return _macros[macroIndex].SpellIds;
    }

    /// <summary>
    /// Trims the query and compares without regard to case, the same rule TryCreateMacro uses for
    /// duplicates.
    /// </summary>
    public int FindMacroIndexByName(string macroName)
    {
        if (string.IsNullOrWhiteSpace(macroName))
            return -1;
        for (int i = 0; i < _macros.Count; i++)
        {
            if (string.Equals(_macros[i].Name, macroName.Trim(), StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Adds known spells, then macros, and a single culture-aware, case-insensitive sort by caption
    /// mixes them together.
    /// </summary>
    private void RebuildDisplayList()
    {
        _displayEntries.Clear();
        foreach (MagicInfo info in _magics.Values)
        {
            if (info.IsKnown)
                _displayEntries.Add(SkillListEntry.ForMagic(info));
        }
        for (int i = 0; i < _macros.Count; i++)
            _displayEntries.Add(SkillListEntry.ForMacro(i, _macros[i].Name));

        _displayEntries.Sort(static (a, b) => string.Compare(a.SortKey, b.SortKey, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Non-numeric or negative text becomes 0, which the list parser then skips.
    /// </summary>
    private static uint ParseUInt(string value) => uint.TryParse(value, out uint parsed) ? parsed : 0U;
}

/// <summary>
/// A display row for either a spell (MacroIndex -1) or a macro (MagicId 0); SortKey and Caption
/// both hold the name.
/// </summary>
public readonly struct SkillListEntry
{
    public bool IsMacro { get; }
    public uint MagicId { get; }
    public int MacroIndex { get; }
    public string SortKey { get; }
    public string Caption { get; }
    public int Level { get; }

    private SkillListEntry(bool isMacro, uint magicId, int macroIndex, string sortKey, string caption, int level)
    {
        IsMacro = isMacro;
        MagicId = magicId;
        MacroIndex = macroIndex;
        SortKey = sortKey;
        Caption = caption;
        Level = level;
    }

    public static SkillListEntry ForMagic(MagicInfo info) =>
        new(false, info.Id, -1, info.Caption, info.Caption, info.Level);

    /// <summary>
    /// Refers to the macro by its position in the list, which is why every macro add or delete
    /// rebuilds the display list.
    /// </summary>
    public static SkillListEntry ForMacro(int index, string name) =>
        new(true, 0, index, name, name, 0);
}
