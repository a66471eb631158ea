using System.Reflection;
using Godot;

namespace BeldeVex.Host;

/// <summary>The engine's autoload step: each [autoload] script of project.godot becomes a node of its class (found in
/// the game assembly by the script's file name), named by its key, under root, in the file's order.</summary>
public static class Autoloads
{
    public static void Create(ConfigFile project, SceneTree tree, Action<string> log, Action<string> error)
    {
        Assembly game = Assembly.Load(project.GetValue("dotnet", "project/assembly_name", "BeldeVex").AsString());
        foreach (string key in project.GetSectionKeys("autoload"))
        {
            string script = project.GetValue("autoload", key).AsString().TrimStart('*');
            string className = Path.GetFileNameWithoutExtension(script);
            Type? type = game.GetTypes().FirstOrDefault(t => t.Name == className && typeof(Node).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
            {
                error($"autoload {key}: no class {className} in the {game.GetName().Name} assembly ({script} is not in the build)");
                continue;
            }

            try
            {
                var node = (Node)Activator.CreateInstance(type)!;
                node.Name = key;
                tree.Root.AddChild(node);
                log($"autoload {key}: {type.FullName}");
            }
            catch (Exception e)
            {
                error($"autoload {key}: {e.GetBaseException().Message}");
            }
        }
    }
}
