/*
 * Builds the login options dialog without logging in and places a file in the downloaded image
 * cache. Choosing id 2 in the dialog's select makes Europe the current graphics server and writes
 * it to the login settings file. Clearing the data and confirming then removes the cached image
 * while the settings file stays.
 */
using BeldeVex.Images;
using BeldeVex.Scenes;
using BeldeVex.UI;
using Godot;
using static BeldeVex.Tests.Game;

namespace BeldeVex.Tests;

/// <summary>The login options dialog (job 21): the graphics server choice and clearing the downloaded data.</summary>
[Collection("engine")]
public class LoginOptionsTests
{
    [Fact]
    public void The_options_dialog_saves_the_graphics_server_and_clears_only_the_downloaded_caches()
    {
        using var game = new Game(login: false);
        string cached = ProjectSettings.GlobalizePath("user://client/cache/images/items/7.gif");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        File.WriteAllBytes(cached, [1, 2, 3]);
        var dialog = new LoginOptionsDialog();
        game.Tree.Root.AddChild(dialog);

        // The popup's IdPressed signal is emitted directly, as a menu choice would emit it.
        All<FormSelect>(dialog).Single().Popup!.EmitSignal("IdPressed", 2);

        Assert.Equal(GraphicsServerSettings.Mode.Europe, GraphicsServerSettings.Current);
        var settings = new ConfigFile();
        Assert.Equal(Error.Ok, settings.Load("user://client/login/settings.cfg"));
        Assert.Equal(2, settings.GetValue("graphics", "server").AsInt32());

        Game.Click(All<StandardButton>(dialog).First(b => b.Text == "OPTIONS_CLEAR_DATA"));
        All<ConfirmationDialog>(dialog).Single().EmitSignal("Confirmed");

        Assert.False(File.Exists(cached));
        Assert.True(File.Exists(ProjectSettings.GlobalizePath("user://client/login/settings.cfg")));
    }

}
