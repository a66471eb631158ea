/*
 * Builds and reads skill slot entries: a spell is stored as its decimal id and a macro as its
 * trimmed name.
 */
namespace BeldeVex.Domain;

public static class QuickAccessSkillRef
{
    public static QuickAccessEntry CreateSpellEntry(uint spellId) =>
        new() { Kind = QuickAccessEntryKind.Skill, Data = spellId.ToString() };

    public static QuickAccessEntry CreateMacroEntry(string macroName) =>
        new() { Kind = QuickAccessEntryKind.SkillMacro, Data = macroName.Trim() };

    public static bool TryParseSpellId(QuickAccessEntry entry, out uint spellId)
    {
        spellId = 0;
        // Fails with spellId 0 for another kind, unparsable data or a zero id, so
        // CreateSpellEntry(0) yields an entry this rejects.
        return entry.Kind == QuickAccessEntryKind.Skill && uint.TryParse(entry.Data, out spellId) && spellId != 0;
    }

    public static bool TryParseMacroName(QuickAccessEntry entry, out string macroName)
    {
        macroName = string.Empty;
        // Whitespace-only data fails with an empty name; otherwise the name is trimmed again on
        // read.
        if (entry.Kind != QuickAccessEntryKind.SkillMacro || string.IsNullOrWhiteSpace(entry.Data))
            return false;

        macroName = entry.Data.Trim();
        return macroName.Length > 0;
    }
}
