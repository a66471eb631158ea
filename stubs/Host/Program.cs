// The host example: does the engine's part for the BeldeVex assembly on the engine stand-in, and no more. It reads
// project.godot, makes the scene tree, creates the [autoload] singletons (each script's class, found in the BeldeVex
// assembly by the script's file name) under root with their names, opens the main scene if its file exists, and
// runs frames at 60 per second until the game quits or Ctrl+C (which first sends the close request, as a window
// close does). Usage: Host [project folder] (default: the current folder).
using BeldeVex.Host;
using Godot;

string root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
var project = new ConfigFile();
if (project.Load(Path.Combine(root, "project.godot")) != Error.Ok)
{
    Console.Error.WriteLine($"No project.godot in {root}");
    return 1;
}

string name = project.GetValue("application", "config/name", "BeldeVex").AsString();
ProjectSettings.ResourceRoot = root;
ProjectSettings.UserDataDir = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
    "godot", "app_userdata", name);
Console.WriteLine($"{name}: res:// = {root}, user:// = {ProjectSettings.UserDataDir}");

var tree = new SceneTree();
Autoloads.Create(project, tree, Console.WriteLine, Console.Error.WriteLine);

string mainScene = project.GetValue("application", "run/main_scene", "").AsString();
if (!ResourceLoader.Exists(mainScene))
    Console.Error.WriteLine($"main scene {mainScene}: the file is missing (the .tscn scenes are not in the sources), running the autoloads only");
else if (tree.ChangeSceneToFile(mainScene) != Error.Ok)
    Console.Error.WriteLine($"main scene {mainScene}: cannot be opened here");

bool closing = false;
Console.CancelKeyPress += (_, e) => { e.Cancel = true; closing = true; };
var reported = new HashSet<string>();
var clock = System.Diagnostics.Stopwatch.StartNew();
const double frame = 1.0 / 60.0;
while (!tree.QuitRequested)
{
    if (closing)
    {
        Notify(tree.Root, (int)Node.NotificationWMCloseRequest);
        tree.Quit();
    }

    try
    {
        tree.Step(frame);
    }
    catch (Exception e)
    {
        // As the engine does with a script error: report it (once) and keep running.
        if (reported.Add(e.GetBaseException().Message))
            Console.Error.WriteLine($"frame {tree.FrameCount}: {e.GetBaseException()}");
    }

    double wait = tree.FrameCount * frame - clock.Elapsed.TotalSeconds;
    if (wait > 0)
        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
}

// As the engine does on quit: the tree is freed, so each node's _ExitTree runs.
tree.Root.Free();
Console.WriteLine("quit");
return tree.ExitCode;

static void Notify(Node node, int what)
{
    node._Notification(what);
    foreach (Node child in node.GetChildren())
        Notify(child, what);
}
