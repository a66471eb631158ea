/*
 * Saves and restores a character's skill macros in the character settings file. The MacrosList
 * section maps 1-based keys to macro names in list order. Each macro has its own section, named
 * "Macro " plus its name, which holds an icon key and 1-based keys for its spell ids written as
 * strings. Load walks the list in numeric key order, skips blank names and names already seen
 * (ignoring case), and fills each macro's spells from its section. Save rewrites the list and the
 * section of every macro it is given.
 */
using BeldeVex.Domain;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.Storage;

public static class SkillMacroStore
{
    private const string MacrosListSection = "MacrosList";
    private const string MacroSectionPrefix = "Macro ";
    private const string MacroIconKey = "icon";

    public static List<SkillMacro> Load(string characterKey)
    {
        var macros = new List<SkillMacro>();
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return macros;
        }

        ClientDataMigration.EnsureMigrated();
        var path = ClientDataPaths.CharacterSettingsConfig(characterKey);
        var config = new ConfigFile();
        if (config.Load(path) != Error.Ok)
        {
            return macros;
        }

        if (!config.HasSection(MacrosListSection))
        {
            return macros;
        }

        foreach (var keyName in ToSortedKeys(config.GetSectionKeys(MacrosListSection)))
        {
            var name = config.GetValue(MacrosListSection, keyName, "").AsString();
            if (string.IsNullOrWhiteSpace(name) || FindMacroByName(macros, name) != null)
            {
                continue;
            }

            var macro = new SkillMacro(name, 1);
            LoadMacroSpells(config, macro);
            macros.Add(macro);
        }

        return macros;
    }

    public static void Save(string characterKey, IReadOnlyList<SkillMacro> macros)
    {
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return;
        }

        ClientDataMigration.EnsureMigrated();
        ClientDataPaths.EnsureDirectory(ClientDataPaths.CharacterDir(characterKey));
        var path = ClientDataPaths.CharacterSettingsConfig(characterKey);
        var config = new ConfigFile();
        config.Load(path);

        EraseSectionIfExists(config, MacrosListSection);
        for (var i = 0; i < macros.Count; i++)
        {
            var macro = macros[i];
            config.SetValue(MacrosListSection, (i + 1).ToString(), macro.Name);
            WriteMacroSpells(config, macro);
        }

        config.Save(path);
    }

    private static void LoadMacroSpells(ConfigFile config, SkillMacro macro)
    {
        macro.SpellIds.Clear();
        var section = MacroSectionPrefix + macro.Name;
        if (!config.HasSection(section))
        {
            return;
        }

        foreach (var keyName in ToSortedKeys(config.GetSectionKeys(section)))
        {
            // The icon key is matched case-insensitively and normalized through the icon catalog;
            // if the key is absent, the macro's IconIndex is left unchanged.
            if (string.Equals(keyName, MacroIconKey, StringComparison.OrdinalIgnoreCase))
            {
                macro.IconIndex = SkillMacroIconCatalog.NormalizeIconIndex(
                    config.GetValue(section, keyName, 1).AsInt32());
                continue;
            }

            // Spell ids are read as strings, matching WriteMacroSpells. Values that do not parse
            // as uint, or that are 0, are skipped, and the rest keep the section's numeric key
            // order.
            if (!uint.TryParse(config.GetValue(section, keyName, "0").AsString(), out var spellId) || spellId == 0)
            {
                continue;
            }

            macro.SpellIds.Add(spellId);
        }
    }

    private static void WriteMacroSpells(ConfigFile config, SkillMacro macro)
    {
        var section = MacroSectionPrefix + macro.Name;
        EraseSectionIfExists(config, section);
        config.SetValue(section, MacroIconKey, SkillMacroIconCatalog.NormalizeIconIndex(macro.IconIndex));
        for (var i = 0; i < macro.SpellIds.Count; i++)
        {
            config.SetValue(section, (i + 1).ToString(), macro.SpellIds[i].ToString());
        }
    }

    private static void EraseSectionIfExists(ConfigFile config, string section)
    {
        if (config.HasSection(section))
        {
            config.EraseSection(section);
        }
    }

    private static List<string> ToSortedKeys(string[] keys)
    {
        var list = new List<string>(keys);
        // Two numeric keys compare as integers, so "2" sorts before "10", which plain ordinal
        // order would reverse. Any pair that includes a non-numeric key, such as "icon", falls
        // back to ordinal comparison.
        list.Sort((a, b) => int.TryParse(a, out var x) && int.TryParse(b, out var y) ? x.CompareTo(y) : StringComparer.Ordinal.Compare(a, b));
        return list;
    }

    private static SkillMacro FindMacroByName(IReadOnlyList<SkillMacro> macros, string name)
    {
        foreach (var macro in macros)
        {
            // The match is case-insensitive, so "Heal" and "heal" count as one macro and only the
            // first one listed is loaded.
            if (string.Equals(macro.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return macro;
            }
        }

        return null;
    }
}
