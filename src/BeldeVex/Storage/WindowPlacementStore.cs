using Godot;

namespace BeldeVex.Storage;

public static class WindowPlacementStore
{
    private const string KeyX = "x";
    private const string KeyY = "y";
    private const string KeyW = "w";
    private const string KeyH = "h";

    public static bool TryLoad(string panelId, out Vector2I position, out Vector2I size)
    {
        position = default;
        size = default;
        if (string.IsNullOrWhiteSpace(panelId))
        {
            return false;
        }

        ClientDataMigration.EnsureMigrated();
        var config = new ConfigFile();
        if (config.Load("user://client/windows.cfg") != Error.Ok)
        {
            return false;
        }

        if (!HasPlacement(config, panelId))
        {
            return false;
        }

        position = new Vector2I(
            config.GetValue(panelId, KeyX, 0).AsInt32(),
            config.GetValue(panelId, KeyY, 0).AsInt32());
        size = new Vector2I(
            config.GetValue(panelId, KeyW, 0).AsInt32(),
            config.GetValue(panelId, KeyH, 0).AsInt32());
        // Position and size are already filled when this returns false for a zero or negative
        // stored size, so callers should check the result before using them.
        return size.X > 0 && size.Y > 0;
    }

    public static void Save(string panelId, Vector2I position, Vector2I size)
    {
        if (string.IsNullOrWhiteSpace(panelId) || size.X <= 0 || size.Y <= 0)
        {
            return;
        }

        ClientDataMigration.EnsureMigrated();
        var config = new ConfigFile();
        config.Load("user://client/windows.cfg");
        config.SetValue(panelId, KeyX, position.X);
        config.SetValue(panelId, KeyY, position.Y);
        config.SetValue(panelId, KeyW, size.X);
        config.SetValue(panelId, KeyH, size.Y);
        // Called before the save so the client folder is in place for the write.
        ClientDataPaths.EnsureDirectory("user://client");
        config.Save("user://client/windows.cfg");
    }

    private static bool HasPlacement(ConfigFile config, string panelId)
    {
        return config.HasSectionKey(panelId, KeyX) &&
               config.HasSectionKey(panelId, KeyY) &&
               config.HasSectionKey(panelId, KeyW) &&
               config.HasSectionKey(panelId, KeyH);
    }
}
