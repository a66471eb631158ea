using Godot;

namespace BeldeVex.Tests;

/// <summary>What the host does for a test: its own user:// and res:// folders, and a scene tree to step.</summary>
public sealed class Engine : IDisposable
{
    public string UserDir { get; } = Directory.CreateTempSubdirectory("beldevex-user-").FullName;
    public string ResDir { get; } = Directory.CreateTempSubdirectory("beldevex-res-").FullName;

    public Engine()
    {
        ProjectSettings.UserDataDir = UserDir;
        ProjectSettings.ResourceRoot = ResDir;
        // A fresh start of the program: what it does once per process (creating the user:// folders, reading the
        // graphics server choice) is done again for this user:// folder.
        ResetStatic(typeof(BeldeVex.Storage.ClientDataMigration), "_done");
        ResetStatic(typeof(BeldeVex.Images.GraphicsServerSettings), "_loaded");
    }

    private static void ResetStatic(Type type, string field) =>
        type.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);

    public void WriteRes(string relativePath, byte[] bytes)
    {
        string path = Path.Combine(ResDir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    public void Dispose()
    {
        try { Directory.Delete(UserDir, true); Directory.Delete(ResDir, true); } catch (IOException) { }
    }
}

[CollectionDefinition("engine", DisableParallelization = true)]
public sealed class EngineCollection { }
