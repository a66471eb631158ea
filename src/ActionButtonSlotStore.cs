/*
 * Reads and writes the six action-panel slot assignments in a character's settings file, under one
 * section with keys slot0 to slot5. Both paths run the data migration first, and both skip all
 * work for a blank character key.
 */
using BeldeVex.Domain;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Storage;

/// <summary>Назначения слотов панели действий (<c>settings.cfg</c> на персонажа).</summary>
public static class ActionButtonSlotStore
{
    private const string Section = "action_buttons";

    public static ActionButtonBindings Load(string characterKey)
    {
        ActionButtonBindings result = new();
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return result;
        }

        ClientDataMigration.EnsureMigrated();
        var cfg = new ConfigFile();
        if (cfg.Load(ClientDataPaths.CharacterSettingsConfig(characterKey)) != Error.Ok)
        {
            return result;
        }

        for (int slot = 0; slot < 6; slot++)
        {
            string panelId = cfg.GetValue(Section, SlotKey(slot), string.Empty).AsString();
            // Each stored panel id is kept only if the catalog knows it, so an unknown or empty
            // value leaves that slot as the fresh bindings object had it.
            if (ActionButtonCatalog.IsKnown(panelId))
            {
                result.SetPanelId(slot, panelId);
            }
        }

        return result;
    }

    public static void Save(string characterKey, ActionButtonBindings bindings)
    {
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return;
        }

        ClientDataMigration.EnsureMigrated();
        ClientDataPaths.EnsureDirectory(ClientDataPaths.CharacterDir(characterKey));
        string path = ClientDataPaths.CharacterSettingsConfig(characterKey);
        var cfg = new ConfigFile();
        // The existing file is loaded first so that other sections of the shared settings file
        // survive the save; the load result is ignored, so a missing file just starts empty.
        cfg.Load(path);
        for (int slot = 0; slot < 6; slot++)
        {
            cfg.SetValue(Section, SlotKey(slot), bindings.GetPanelId(slot));
        }

        cfg.Save(path);
    }

    private static string SlotKey(int slot)
    {
        return $"slot{slot}";
    }
}
