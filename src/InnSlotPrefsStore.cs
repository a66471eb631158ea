/*
 * Saves and loads up to six numbered inn slot presets. Each preset is a section Slot1 to Slot6 in
 * the character's settings file, with one entry per bag index. Each entry is either -- for an
 * empty bag cell or an ID/MODIF/DURAB/COUNT record, written by SaveSlot and read back by
 * ParseSavedStack.
 */
using System;
using System.Collections.Generic;
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.Storage;

/// <summary>Сохранённые стеки гостиничных слотов (<c>settings.cfg</c> на персонажа).</summary>
public static class InnSlotPrefsStore
{
    private const string SlotSectionPrefix = "Slot";

    public static IReadOnlyList<SavedStack> LoadSlot(string characterKey, int slotIndex, int bagSlotCount)
    {
        // A slot out of range or a blank key gives an empty list, not bagSlotCount empty stacks.
        List<SavedStack> result = new(bagSlotCount);
        if (string.IsNullOrWhiteSpace(characterKey) || slotIndex < 1
            || slotIndex > 6)
        {
            return result;
        }

        ConfigFile cfg = LoadConfig(characterKey);
        string section = SlotSectionPrefix + slotIndex;
        for (int bagIndex = 0; bagIndex < bagSlotCount; bagIndex++)
        {
            // Missing keys read as --, so a slot that was never saved yields bagSlotCount default
            // stacks.
            string raw = cfg.GetValue(section, bagIndex.ToString(), "--").AsString();
            result.Add(ParseSavedStack(raw));
        }

        return result;
    }

    public static void SaveSlot(string characterKey, int slotIndex, IReadOnlyList<ItemStack> bagSlots)
    {
        if (string.IsNullOrWhiteSpace(characterKey) || slotIndex < 1
            || slotIndex > 6)
        {
            return;
        }

        ConfigFile cfg = LoadConfig(characterKey);
        string section = SlotSectionPrefix + slotIndex;
        // Old entries 0 to 99 are erased first, so a shorter bag does not leave entries from a
        // longer earlier save.
        for (int i = 0; i < 100; i++)
        {
            cfg.EraseSectionKey(section, i.ToString());
        }

        for (int bagIndex = 0; bagIndex < bagSlots.Count; bagIndex++)
        {
            ItemStack item = bagSlots[bagIndex];
            if (item.IsEmpty)
            {
                cfg.SetValue(section, bagIndex.ToString(), "--");
                continue;
            }

            cfg.SetValue(
                section,
                bagIndex.ToString(),
                $"ID:{item.Id};MODIF:{item.Modif};DURAB:{item.Durability};COUNT:{item.Count}");
        }

        SaveConfig(characterKey, cfg);
    }

    /// <summary>
    /// Parses fields strictly in order; a missing marker, a wrong order or an unparsable number
    /// returns a default, empty stack rather than a partial one. Example:
    /// ID:5;MODIF:-2;DURAB:40;COUNT:3 gives Id 5, Modif -2, Durability 40 and Count 3.
    /// </summary>
    private static SavedStack ParseSavedStack(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw == "--")
        {
            return default;
        }

        if (!raw.StartsWith("ID:", StringComparison.Ordinal))
        {
            return default;
        }

        string rest = raw[3..];
        int semicolon = rest.IndexOf(";MODIF:", StringComparison.Ordinal);
        if (semicolon < 0)
        {
            return default;
        }

        if (!uint.TryParse(rest[..semicolon], out uint id))
        {
            return default;
        }

        // 7 is the length of each of the ;MODIF:, ;DURAB: and ;COUNT: markers, so the slice starts
        // right after the marker.
        rest = rest[(semicolon + 7)..];
        int durabIdx = rest.IndexOf(";DURAB:", StringComparison.Ordinal);
        if (durabIdx < 0)
        {
            return default;
        }

        if (!int.TryParse(rest[..durabIdx], out int modif))
        {
            return default;
        }

        rest = rest[(durabIdx + 7)..];
        int countIdx = rest.IndexOf(";COUNT:", StringComparison.Ordinal);
        if (countIdx < 0)
        {
            return default;
        }

        if (!uint.TryParse(rest[..countIdx], out uint durability))
        {
            return default;
        }

        rest = rest[(countIdx + 7)..];
        if (!uint.TryParse(rest, out uint count))
        {
            return default;
        }

        return new SavedStack { Id = id, Modif = modif, Durability = durability, Count = count };
    }

    private static ConfigFile LoadConfig(string characterKey)
    {
        ClientDataMigration.EnsureMigrated();
        var cfg = new ConfigFile();
        // The load result is ignored, so a missing file leaves the config empty.
        cfg.Load(ClientDataPaths.CharacterSettingsConfig(characterKey));
        return cfg;
    }

    private static void SaveConfig(string characterKey, ConfigFile config)
    {
        string path = ClientDataPaths.CharacterSettingsConfig(characterKey);
        ClientDataPaths.EnsureDirectory(ClientDataPaths.CharacterDir(characterKey));
        config.Save(path);
    }

    public readonly struct SavedStack
    {
        public uint Id { get; init; }

        public int Modif { get; init; }

        public uint Durability { get; init; }

        public uint Count { get; init; }

        /// <summary>
        /// Default-parsed entries have Id 0 and so count as empty.
        /// </summary>
        public bool IsEmpty => Id == 0 || Count == 0;
    }
}
