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
    }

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
