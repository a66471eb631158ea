/*
 * Tests groups, the guild tree, pets and player relations, in places with a second player on his
 * own GameClient beside the tester's session. The Other class logs that player in, waits until the
 * tester's world sees him, and records every packet he receives so tests can check what the server
 * told him. The tests drive panels through the Drive helpers, then poll with game.Until until the
 * tester's world model, the other player's packets or stored files show the result.
 */
extern alias server;
using BeldeVex.Domain;
using BeldeVex.Network;
using BeldeVex.Scenes;
using BeldeVex.Scenes.Radial;
using BeldeVex.Storage;
using BeldeVex.UI;
using server::BeldeVex.StandIn;

namespace BeldeVex.Tests;

/// <summary>Groups, the guild tree, pets and player relations.</summary>
[Collection("engine")]
public class SocialTests
{
    /// <summary>Another player beside the tester, on the project's GameClient; what the server tells him is kept.</summary>
    private sealed class Other
    {
        public GameClient Client { get; } = new();
        public List<string[]> Packets { get; } = new();

        public Other(Game game, string login, int id)
        {
            // Every received packet is kept, which lets Heard look back at messages that arrived
            // earlier.
            Client.PacketReceived += Packets.Add;
            Client.ConnectAndLogin(Game.CodeAddress, game.Server.Port, login, WireProtocol.HashPassword("secret"), "2");
            // Waiting for an "lf" packet, then for his entity in the tester's world, makes sure
            // both sides know of him before the test goes on.
            Assert.True(game.Until(() => Heard("lf")));
            Assert.True(game.Until(() => game.World.Entities.Any(e => e.PersId == id)));
            Client.SyncSaltContext(id, 100);
        }

        public bool Heard(string packet, string text = "")
        {
            // The client is polled here, so each call to Heard also pumps his incoming packets.
            if (Client.IsActive)
                Client.Poll();
            // A packet matches on its first field and on the text anywhere in its fields joined by
            // spaces; an empty text matches any packet of that type.
            return Packets.Any(p => p[0] == packet && string.Join(" ", p).Contains(text));
        }
    }

    private static EntityBrief Entity(Game game, int id) => game.World.Entities.Single(e => e.PersId == id);

    [Fact]
    public void The_leader_creates_a_group_sets_its_levels_and_kicks_a_member()
    {
        using var game = new Game();
        var alice = new Other(game, "alice", 1002);
        var panel = Drive.Open(game, new GroupPanel());

        // The first input is the minimum level and the second the maximum, as the assertions on
        // MinLevel and MaxLevel below show.
        var levels = Drive.Nodes(panel).OfType<FormTextInput>().ToList();
        Drive.Click(Drive.Button(panel, "GROUP_CREATE"));
        Assert.True(game.Until(() => game.World.Player.IsGroupLeader && levels[0].Text == "1")); // the group's levels shown
        Assert.True(Drive.Button(panel, "GROUP_APPLY").IsVisibleInTree());
        levels[0].Text = "2";
        levels[1].Text = "50";
        // Toggling the chaos button turns off AllowChaos while AllowSun stays on.
        Drive.Click(Drive.Nodes(panel).OfType<SmallStateButton>().Single(b => b.TooltipText == "GROUP_REL_CHAOS"));
        Drive.Click(Drive.Button(panel, "GROUP_APPLY"));
        Assert.True(game.Until(() => game.World.Group.MinLevel == 2));
        Assert.Equal(50, game.World.Group.MaxLevel);
        Assert.False(game.World.Group.AllowChaos);
        Assert.True(game.World.Group.AllowSun);

        GroupCommands.Join(alice.Client, 1001); // level 1: below the group's levels
        // Alice is below the minimum level of 2, so the server turns her away with a message.
        Assert.True(game.Until(() => alice.Heard("msg", "does not take you")));
        levels[0].Text = "1";
        // The second click on the chaos button turns it back on, so only the level rule is
        // loosened and Alice may join.
        Drive.Click(Drive.Nodes(panel).OfType<SmallStateButton>().Single(b => b.TooltipText == "GROUP_REL_CHAOS"));
        Drive.Click(Drive.Button(panel, "GROUP_APPLY"));
        Assert.True(game.Until(() => game.World.Group.MinLevel == 1));
        GroupCommands.Join(alice.Client, 1001);
        // Heard is called only to poll Alice's client; its result is ignored and the join is
        // judged by her leader id.
        Assert.True(game.Until(() => { alice.Heard(""); return Entity(game, 1002).GroupLeaderId == 1001; }));

        var kick = Drive.Button(panel, "GROUP_KICK");
        // The kick button stays disabled until a member is selected.
        Assert.True(kick.Disabled);
        game.World.SetSelectedEntity(Entity(game, 1002));
        Assert.False(kick.Disabled);
        Drive.Click(kick);
        Assert.True(game.Until(() => alice.Heard("msg", "You were removed from the group")));
        // Once kicked, Alice has no group leader, while the tester is still the leader.
        Assert.True(game.Until(() => Entity(game, 1002).GroupLeaderId == 0));
        Assert.True(game.World.Player.IsGroupLeader);
    }

    [Fact]
    public void A_member_joins_through_the_panel_and_cannot_kick_the_leader()
    {
        using var game = new Game();
        var alice = new Other(game, "alice", 1002);
        // Alice founds the group, so the tester joins as a plain member.
        GroupCommands.Create(alice.Client);
        Assert.True(game.Until(() => { alice.Heard(""); return Entity(game, 1002).IsGroupLeader; }));
        var panel = Drive.Open(game, new GroupPanel());

        game.World.SetSelectedEntity(Entity(game, 1002));
        Drive.Click(Drive.Button(panel, "GROUP_JOIN"));
        Assert.True(game.Until(() => game.World.Player.InGroup));
        Assert.False(game.World.Player.IsGroupLeader);
        Assert.True(game.Until(() => Drive.Button(panel, "GROUP_QUIT").IsVisibleInTree()));
        // A member sees Quit, but not Kick.
        Assert.False(Drive.Button(panel, "GROUP_KICK").IsVisibleInTree());

        // The kick is sent straight from the session's connection, past the hidden button, so the
        // server must refuse it itself.
        GroupCommands.Kick(game.Session.ConnectDialog, 1002); // sent anyway
        Assert.True(game.Until(() => game.World.Chat.Lines.Any(l => l.Text.Contains("Only the group leader"))));
        Assert.Equal(1002u, game.World.Player.GroupLeaderId);
        Assert.True(Entity(game, 1002).IsGroupLeader);
    }

    [Fact]
    public void The_guild_tree_shows_the_guilds_with_their_levels_and_gains_a_level()
    {
        using var game = Drive.LoginAt("tester", StandInWorld.GuildHallId);
        var tree = game.World.GuildTree;
        // As the enter button does at a guild location.
        Drive.Enter(game);
        tree.OpenForLocation(game.World.Loc.LocType, game.World.Loc.ID);
        var panel = Drive.Open(game, new GuildTreePanel());

        Assert.True(game.Until(() => tree.TryGetGuild(1)?.Name == "Fighters" && tree.UpgradeableLessonCount == 1
                                     && Drive.Shows(panel, "Level 1, learned 0")));
        Assert.Equal(1, tree.SelectedGuildId);
        Assert.Contains(82u, tree.VisibleGuildIds);
        Assert.Equal(GuildLevelRowState.Available, tree.LessonRows[0].State);
        Assert.Equal(GuildLevelRowState.NotEnoughLevels, tree.LessonRows[1].State);

        Drive.Click(Drive.Button(panel, "GUILD_UPGRADE"));
        // WaitForServer is set as soon as the upgrade is sent, and is cleared only when the server
        // answers.
        Assert.True(tree.WaitForServer);
        Assert.True(game.Until(() => !tree.WaitForServer && Drive.Shows(panel, "Level 1, learned 1")));
        Assert.Equal(1, tree.TryGetGuild(1)!.Knows);
        Assert.Equal(GuildLevelRowState.Learned, tree.LessonRows[0].State);
    }

    [Fact]
    public void The_pets_panel_lists_activates_and_renames_and_a_refused_name_is_not_sent()
    {
        using var game = new Game(login: false);
        game.Login("alice", "secret");
        var root = game.Tree.Root;
        // owl is the server's own record for pet 12, so the name check below reads what the server
        // keeps.
        var owl = game.Server.World.Accounts["alice"].Pets.Single(p => p.Id == 12);
        Assert.True(game.Until(() => game.World.Pets.HasAny));
        var panel = Drive.Open(game, new PetsPanel());

        var cards = Drive.Nodes(panel).OfType<PetCardView>().ToList();
        Assert.Equal([11, 12], cards.Select(c => c.PetId));
        // The second card is pet 12, which Activate then makes active.
        Drive.Click(cards[1]);
        Drive.Click(Drive.Button(panel, "PETS_ACTIVATE"));
        Assert.True(game.Until(() => game.World.Pets.TryGetActive(out var active) && active.Id == 12));

        Drive.Click(Drive.Button(panel, "PETS_RENAME"));
        Rename(game, "Hedwig");
        // The first rename needs only the confirm that follows the name prompt.
        Drive.Click(Drive.Button(Drive.Nodes(root).OfType<FramedConfirmDialog>().Single(d => d.Visible), "UI_YES"));
        Assert.True(game.Until(() => game.World.Pets.SelectedPet?.Caption == "Hedwig (Owl)"));

        Drive.Click(Drive.Button(panel, "PETS_RENAME"));
        // The second rename asks for confirmation before the name prompt, which is why the confirm
        // is clicked before Rename here.
        Assert.True(game.Until(() => Drive.Nodes(root).OfType<FramedConfirmDialog>().Any(d => d.Visible))); // a second name is paid for
        Drive.Click(Drive.Button(Drive.Nodes(root).OfType<FramedConfirmDialog>().Single(d => d.Visible), "UI_YES"));
        Rename(game, "Éowyn");
        // The accented name is refused by the client with a bad-characters message.
        Assert.True(game.Until(() => Drive.Shows(root, "PETS_NAME_BAD_CHARS")));
        game.Wait(0.3);
        // After the wait the server still holds the first name, so the refused name never reached
        // it.
        Assert.Equal("Hedwig", owl.Name);
        Assert.Equal("Hedwig (Owl)", game.World.Pets.SelectedPet?.Caption);
    }

    private static void Rename(Game game, string name)
    {
        Assert.True(game.Until(() => Drive.Nodes(game.Tree.Root).OfType<PetTextPromptDialog>().Any(d => d.Visible)));
        var prompt = Drive.Nodes(game.Tree.Root).OfType<PetTextPromptDialog>().Single();
        Drive.Nodes(prompt).OfType<FormTextInput>().Single().Text = name;
        Drive.Click(Drive.Button(prompt, "UI_OK"));
        // The result of this wait is not asserted, so the helper also serves names that the client
        // refuses.
        game.Until(() => Drive.Nodes(game.Tree.Root).OfType<FramedConfirmDialog>().Any(d => d.Visible));
    }

    [Fact]
    public void A_friend_and_an_ignored_player_are_stored_for_the_character_and_the_ignored_one_is_whispered()
    {
        using var game = new Game();
        var alice = new Other(game, "alice", 1002);
        Assert.True(game.World.OnlinePlayers.TryFindByName("Alice", out _));

        var items = new List<RadialMenuItem>();
        // The relation menu items are built for a name; activating the "friend" item marks Bob as
        // a friend.
        PlayerRelationActions.AppendMenuItems(items, "Bob");
        items.Single(i => i.IconId == "friend").OnActivated!();
        items.Clear();
        PlayerRelationActions.AppendMenuItems(items, "Alice");
        items.Single(i => i.IconId == "ignore").OnActivated!();

        // Ignoring an online player also whispers him a notice, seen here as a message Alice
        // receives.
        Assert.True(game.Until(() => alice.Heard("msg", "[Tester]: [Alice]: REL_IGNORE_WHISPER")));
        var stored = new Dictionary<string, OnlinePlayerUserMode>();
        // Relations are stored under a key built from the login and the character id, so they
        // belong to the tester's character.
        PlayerRelationStore.Load(ClientDataPaths.BuildCharacterKey("tester", 1001), stored);
        Assert.Equal(OnlinePlayerUserMode.Friend, stored["Bob"]);
        Assert.Equal(OnlinePlayerUserMode.Ignored, stored["Alice"]);
        PlayerRelationStore.Load(ClientDataPaths.BuildCharacterKey("alice", 1002), stored);
        // Alice's own character key holds no relations from the tester.
        Assert.Empty(stored);
    }
}
