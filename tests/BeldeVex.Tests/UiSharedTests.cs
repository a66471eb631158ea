/*
 * Checks that the drag ghost for each launch menu entry shows that entry's round icon, in menu
 * order. The test writes one PNG per icon, each with a distinct width, and maps each ghost's
 * texture width back to an icon name. Png builds those images with ImageSharp.
 */
using BeldeVex.UI;
using Godot;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace BeldeVex.Tests;

[Collection("engine")]
public class UiSharedTests
{
    /// <summary>
    /// Listed in the expected menu order; an icon's index here plus 10 is its image width.
    /// </summary>
    private static readonly string[] IconFiles =
        ["inventory", "skills", "quests", "group", "map", "bank", "stats", "pets", "chat", "exit"];

    [Fact]
    public void Dragging_a_launch_menu_entry_shows_that_entrys_round_icon_on_the_ghost()
    {
        using var engine = new Engine();
        // One icon file per round button, told apart by width.
        for (int i = 0; i < IconFiles.Length; i++)
            engine.WriteRes($"assets/ui/buttons/round/icons/{IconFiles[i]}.png", Png(10 + i, 8));
        var tree = new SceneTree();
        var ghost = new ActionButtonDragGhost();
        tree.Root.AddChild(ghost);

        var shown = new List<string>();
        foreach (var entry in ActionButtonCatalog.EnumerateMenuItems())
        {
            ghost.ShowAt(new Vector2(100, 100), null, entry.PanelId);
            var icon = ghost.GetChildren().OfType<TextureRect>().Single();
            Assert.True(icon.Visible, entry.PanelId);
            // The width minus 10 recovers the index of the icon file that was loaded.
            shown.Add(IconFiles[icon.Texture.GetWidth() - 10]);
            ghost.Hide();
        }

        // Desktop stand-in: the chat window is in the menu too, exit comes last.
        Assert.Equal(IconFiles, shown);
    }

    /// <summary>
    /// Encodes a blank image of the given size as PNG bytes.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        using var image = new SixLabors.ImageSharp.Image<Rgba32>(width, height);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }
}
