extern alias server;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Host;
using BeldeVex.Network;
using BeldeVex.Stubs;
using Godot;
using server::BeldeVex.StandIn;

namespace BeldeVex.Tests;

/// <summary>
/// The whole client as the host runs it, against the stand-ins: the stand-in game and web servers in-process on free
/// loopback ports (the code's addresses pointed at them by its two settings), a scene tree with the autoloads of
/// project.godot, and, unless told otherwise, the tester logged in through GameSession.BeginLogin as LoginScreen
/// calls it.
/// </summary>
public sealed class Game : IDisposable
{
    public const string CodeAddress = "203.0.113.10";

    public Engine Engine { get; } = new();
    public StandInServer Server { get; } = new();
    public WebServer Web { get; } = new();
    public SceneTree Tree { get; }
    public GameSession Session => GameSession.Instance;
    public WorldState World => Session.World;
    public StandInWorld.Character Tester => Server.World.Accounts["tester"];

    public Game(bool login = true)
    {
        Server.Start(0);
        Environment.SetEnvironmentVariable(GameClient.HostVariable, "127.0.0.1");
        Environment.SetEnvironmentVariable("BELDEVEX_HTTP_BASE", Web.BaseUrl);
        // res:// holds what the project ships beside project.godot (its art placeholders and strings), as the host's does.
        string root = RepoRoot();
        foreach (string folder in new[] { "assets", "localization" })
            foreach (string file in Directory.EnumerateFiles(Path.Combine(root, folder), "*", SearchOption.AllDirectories))
                Engine.WriteRes(Path.GetRelativePath(root, file), File.ReadAllBytes(file));
        var project = new ConfigFile();
        project.Load(Path.Combine(root, "project.godot"));
        Tree = new SceneTree();
        Autoloads.Create(project, Tree, _ => { }, e => throw new InvalidOperationException(e));
        Tree.Step();
        if (login)
            Login("tester", "secret");
    }

    public void Login(string login, string password)
    {
        Session.BeginLogin(CodeAddress, Server.Port, login, WireProtocol.HashPassword(password));
        Until(() => World.HasEnteredWorld);
    }

    /// <summary>Runs frames (a twentieth of a second each) until the condition holds; false after ten seconds.</summary>
    public bool Until(Func<bool> condition, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                return false;
            Tree.Step(0.05);
            System.Threading.Thread.Sleep(2);
        }
        return true;
    }

    /// <summary>Runs frames for the given real time, for answers that should not come.</summary>
    public void Wait(double seconds) => Until(() => false, seconds);

    /// <summary>A left click in the middle of a control, as the engine delivers it: press, then release. The stand-in
    /// lays out no containers, so a control still without a size first gets its minimum size, as its container would.</summary>
    public static void Click(Control control)
    {
        if (control.Size == Vector2.Zero)
            control.ResetSize();
        var middle = control.Size / 2;
        control.DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = middle });
        control.DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = middle });
    }

    /// <summary>Every node of type T below the given node, depth first.</summary>
    public static IEnumerable<T> All<T>(Node node) where T : class
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is T match)
                yield return match;
            foreach (T below in All<T>(child))
                yield return below;
        }
    }

    public void Dispose()
    {
        Session?.Disconnect();
        Tree.Root.Free();
        Server.Dispose();
        Web.Dispose();
        Engine.Dispose();
    }

    private static string RepoRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "project.godot")))
                return dir.FullName;
        throw new InvalidOperationException("project.godot not found above " + AppContext.BaseDirectory);
    }
}
