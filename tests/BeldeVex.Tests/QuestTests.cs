/*
 * Drive gives the tests a player's view of the tree. It finds nodes by type and by visible text,
 * clicks controls with a press and release, opens panels into a sized slot, and logs characters in
 * at chosen locations. QuestTests use it to play through the quest journal, the choice and confirm
 * dialogs, the bulletin board and the temple's dialogs. They run against the server world of a
 * Game.
 */
extern alias server;
using System.Text.RegularExpressions;
using BeldeVex.Domain;
using BeldeVex.Network;
using BeldeVex.Protocol;
using BeldeVex.UI;
using Godot;
using server::BeldeVex.StandIn;

namespace BeldeVex.Tests;

/// <summary>What a player does to the panels: finds them in the tree and clicks them.</summary>
internal static class Drive
{
    /// <summary>
    /// Lazy and depth-first, with each child yielded before its own descendants.
    /// </summary>
    public static IEnumerable<Node> Nodes(Node root)
    {
        foreach (var child in root.GetChildren())
        {
            yield return child;
            foreach (var node in Nodes(child))
                yield return node;
        }
    }

    /// <summary>
    /// First throws InvalidOperationException when no button shows the text.
    /// </summary>
    public static StandardButton Button(Node root, string text) =>
        Nodes(root).OfType<StandardButton>().First(b => b.Text == text);

    /// <summary>Whether a visible label shows the text (rich text read without its tags).</summary>
    public static bool Shows(Node root, string text) =>
        Nodes(root).Any(n => n is Label l && l.IsVisibleInTree() && l.Text.Contains(text)
                             || n is RichTextLabel r && r.IsVisibleInTree() && Regex.Replace(r.Text, @"\[[^\]]*\]", "").Contains(text));

    /// <summary>
    /// Last click time of each control; it is static, so it spans every test in the process.
    /// </summary>
    private static readonly Dictionary<Control, DateTime> LastClicks = new();

    /// <summary>Opens a panel as the slide panels do: into a content slot that is laid out once the panel is ready.</summary>
    public static T Open<T>(Game game, T panel) where T : Control
    {
        // The slot enters the tree before the panel is added to it, and the slot's size is set
        // after the panel joins it.
        var slot = new Control();
        game.Tree.Root.AddChild(slot);
        slot.AddChild(panel);
        slot.Size = new Vector2(1280, 720);
        return panel;
    }

    /// <summary>A left click in the middle of the control (given a size first: the stand-in does not lay out).</summary>
    public static void Click(Control control)
    {
        // A button takes a second press only some time after the first (StandardButton: 120 ms).
        if (LastClicks.TryGetValue(control, out var last) && DateTime.UtcNow - last < TimeSpan.FromMilliseconds(150))
            System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(150) - (DateTime.UtcNow - last));
        // Recorded before the click so that the next click on the same control waits out the 150
        // ms.
        LastClicks[control] = DateTime.UtcNow;
        // A control narrower or shorter than 1 px gets at least 120 by 60, so its middle lies
        // inside it.
        if (control.Size.X < 1 || control.Size.Y < 1)
            control.Size = new Vector2(Math.Max(control.Size.X, 120), Math.Max(control.Size.Y, 60));
        var local = control.Size / 2;
        foreach (var pressed in new[] { true, false })
            control.DeliverGuiInput(new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left, Pressed = pressed, Position = local,
                GlobalPosition = control.GetGlobalRect().Position + local,
            });
    }

    /// <summary>Puts a character of the stand-in's world at a location, then logs him in.</summary>
    public static Game LoginAt(string login, int locationId)
    {
        var game = new Game(login: false);
        // The account must exist in the server world, or the indexer throws; both the current and
        // the previous location are set.
        var c = game.Server.World.Accounts[login];
        c.LocationId = c.PreviousLocationId = locationId;
        game.Login(login, "secret");
        return game;
    }

    /// <summary>The enter button of the location, as the game screen sends it.</summary>
    public static void Enter(Game game) =>
        LocationEnterCommands.TrySend(game.Session.ConnectDialog, game.World.Loc.LocType);
}

/// <summary>The quest journal, quest offers and choices, the bulletin board, the temple's born city and death search.</summary>
[Collection("engine")]
public class QuestTests
{
    [Fact]
    public void The_journal_lists_the_quests_shows_one_with_its_goal_tracks_it_cancels_it_and_filters()
    {
        using var game = new Game(login: false);
        game.Login("alice", "secret");
        // alice has three quests in the server world.
        Assert.True(game.Until(() => game.World.Quests.Count == 3));
        var panel = Drive.Open(game, new QuestsPanel());

        var rows = Drive.Nodes(panel).OfType<QuestListRow>().ToList();
        // Rows are ordered with the running quests 201 and 203 by name and the done quest 202
        // last.
        Assert.Equal([201u, 203u, 202u], rows.Select(r => r.QuestId)); // running ones by name, then the done one
        Drive.Click(rows[0]);
        Assert.True(game.Until(() => Drive.Shows(panel, "The cellar is full of rats, Alice.")));
        Assert.True(Drive.Shows(panel, "Kill x5 Rat"));
        Assert.True(Drive.Shows(panel, "Reward: 200 gold"));

        Drive.Click(Drive.Button(panel, "QUEST_BTN_TRACK"));
        Assert.True(game.Until(() => game.World.Quests.TrackedQuest?.Id == 201));
        Assert.Equal(-102, game.World.Quests.TrackedQuest!.TrackId); // the path leads to the rats

        Drive.Click(Drive.Button(panel, "QUEST_BTN_CANCEL"));
        // Cancelling sets status 4, shown as failed, clears the tracked quest and hides the cancel
        // button.
        Assert.True(game.Until(() => game.World.Quests.Get(201).Status == 4 && Drive.Shows(panel, "QUEST_STATUS_FAILED")));
        Assert.Null(game.World.Quests.TrackedQuest);
        Assert.False(Drive.Button(panel, "QUEST_BTN_CANCEL").Visible);

        Drive.Click(Drive.Button(panel, "QUEST_FILTER_HIDE_ON"));
        // The hide filter leaves one quest in the journal and one row, and selects 203.
        Assert.True(game.Until(() => game.World.Quests.Count == 1 && Drive.Nodes(panel).OfType<QuestListRow>().Count() == 1));
        Assert.Equal(203u, game.World.Quests.Selected.Id);
    }

    [Fact]
    public void A_choice_list_starts_the_chosen_quest_whose_offer_and_finish_show_one_after_another()
    {
        using var game = new Game();
        var root = game.Tree.Root;
        // As GameScreen binds the quest dialogs.
        game.World.Quests.ChoicesReceived += choices => QuestSelectDialog.Show(choices, game.Session.ConnectDialog, root);
        // Offers and notices go through one queue, so a later notice waits behind the offer on
        // screen.
        game.World.Quests.QuestOffered += quest => QuestConfirmDialog.EnqueueOffer(quest, root);
        game.World.Quests.NoticeReceived += notice => QuestConfirmDialog.EnqueueNotice(notice, root);

        game.Session.MoveTo(MoveDirection.Left); // the quest giver of the old road
        Assert.True(game.Until(() => Drive.Nodes(root).OfType<StandardButton>().Any(b => b.Text == "Rat hunt")));
        Drive.Click(Drive.Button(root, "To the market"));
        // Only the chosen quest 301 starts; the other choice, 302, never reaches the journal.
        Assert.True(game.Until(() => game.World.Quests.Get(301)?.Running == true));
        Assert.Null(game.World.Quests.Get(302));

        // The popup window is the one holding a QuestConfirmDialog.
        var popup = Drive.Nodes(root).OfType<QuestPopupWindow>().Single(w => Drive.Nodes(w).OfType<QuestConfirmDialog>().Any());
        Assert.True(popup.Visible);
        Assert.True(Drive.Shows(popup, "To the market"));
        Assert.True(Drive.Shows(popup, "Go and see the market, Tester."));

        game.Session.MoveTo(MoveDirection.Right);
        Assert.True(game.Until(() => game.World.Loc.ID == 100));
        game.Session.MoveTo(MoveDirection.Forward); // visiting the market finishes the quest
        Assert.True(game.Until(() => game.World.Quests.Get(301).Status == 2));
        // After 0.2 s the offer is still shown even though the quest is finished, so the notice is
        // queued behind it.
        game.Wait(0.2);
        Assert.True(Drive.Shows(popup, "Go and see the market")); // the notice waits behind the offer

        // Confirming the offer shows the queued finish notice, and confirming that hides the
        // popup.
        Drive.Click(Drive.Button(popup, "QUEST_CONFIRM_OK"));
        Assert.True(Drive.Shows(popup, "Quest done: To the market"));
        Assert.True(Drive.Shows(popup, "You found the market."));
        Drive.Click(Drive.Button(popup, "QUEST_FINISH_OK"));
        Assert.False(popup.Visible);
    }

    [Fact]
    public void The_bulletin_board_lists_its_missions_and_one_taken_joins_the_journal()
    {
        // Starts the character in the tavern, where entering opens the bulletin board.
        using var game = Drive.LoginAt("tester", StandInWorld.TavernId);

        Drive.Enter(game);
        Assert.True(game.Until(() => game.World.Bulletin.IsOpen));
        var board = Drive.Open(game, new BulletinBoardPanel());
        var rows = Drive.Nodes(board).OfType<BulletinBoardRow>().ToList();
        Assert.Equal(2, rows.Count);

        // The second row is the Rat king mission, id 902.
        Drive.Click(rows[1]);
        Assert.True(Drive.Shows(board, "Rat king"));
        Drive.Click(Drive.Button(board, "QUEST_BTN_ACCEPT"));

        // The mission turns to taken on the board, then appears in the journal under its name with
        // a "!Mission: " prefix.
        Assert.True(game.Until(() => game.World.Bulletin.Find(902)?.Status == BulletinMission.StatusTaken));
        Assert.True(game.Until(() => game.World.Quests.Get(902)?.Running == true));
        Assert.Equal("!Mission: Wanted rat king", game.World.Quests.Get(902).Name);
    }

    private static BornCityDialog OpenTemple(Game game)
    {
        var world = game.World;
        // As GameScreen shows the temple's dialogs.
        world.BornCityReceived += () => BornCityDialog.ShowOrRefresh(world, world.BornCity, game.Tree.Root);
        world.DeathSearchPartyReceived += () => DeathSearchPartyDialog.Show(
            world.DeathSearchParty!.Value.FreeUsesRemaining, world.DeathSearchParty.Value.NextUseCost, game.Tree.Root);
        Drive.Enter(game);
        Assert.True(game.Until(() => BornCityDialog.GetVisibleInstance() != null));
        return BornCityDialog.GetVisibleInstance()!;
    }

    [Fact]
    public void The_born_city_dialog_registers_the_temple_and_reborn_sends_the_race_for_a_new_body()
    {
        using var game = new Game(login: false);
        // Race 3 is set on the server account before login; the reborn body keeps that race at
        // level 1.
        game.Server.World.Accounts["veteran"].Race = 3;
        game.Login("veteran", "secret");
        var dialog = OpenTemple(game);

        var register = Drive.Button(dialog, "BORN_REGISTER");
        Assert.False(register.Disabled);
        Drive.Click(register);
        Assert.True(game.Until(() => game.World.BornCity.BornLocationId == StandInWorld.TempleId));
        Assert.True(register.Disabled);

        Assert.True(Drive.Button(dialog, "BORN_REBORN").IsVisibleInTree()); // the one body is past guild level 360
        Drive.Click(Drive.Button(dialog, "BORN_REBORN"));
        // Rebirth leaves two bodies, with the new one at index 1 active.
        Assert.True(game.Until(() => game.World.BornCity.CloneCount == 2));
        Assert.Equal(1, game.World.BornCity.ActiveCloneIndex);
        Assert.Equal(3, game.World.Player.Race);
        Assert.Equal(1, game.World.Player.Level);
        Assert.False(Drive.Button(dialog, "BORN_REBORN").IsVisibleInTree()); // the new body is not
    }

    [Fact]
    public void The_death_search_shows_its_price_and_once_confirmed_finds_the_body()
    {
        using var game = Drive.LoginAt("veteran", StandInWorld.TempleId);
        var born = OpenTemple(game);

        Drive.Click(Drive.Button(born, "BORN_SEARCH_PARTY"));
        Assert.True(game.Until(() => Drive.Nodes(game.Tree.Root).OfType<DeathSearchPartyDialog>().Any(d => d.Visible)));
        var search = Drive.Nodes(game.Tree.Root).OfType<DeathSearchPartyDialog>().Single();
        Assert.True(Drive.Shows(search, "Free searches: 1"));
        Assert.True(Drive.Shows(search, "Price: 250"));
        // No corpse location is known before the search.
        Assert.Equal(0, game.World.CorpseLocationId);

        // The search dialog's own button asks for confirmation; after UI_YES the corpse is found
        // at location 102.
        Drive.Click(Drive.Button(search, "BORN_SEARCH_PARTY"));
        Assert.True(game.Until(() => Drive.Nodes(game.Tree.Root).OfType<FramedConfirmDialog>().Any(d => d.Visible)));
        Drive.Click(Drive.Button(Drive.Nodes(game.Tree.Root).OfType<FramedConfirmDialog>().Single(d => d.Visible), "UI_YES"));
        Assert.True(game.Until(() => game.World.CorpseLocationId == 102));
    }
}
