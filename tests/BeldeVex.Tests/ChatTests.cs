/*
 * Most tests run a logged-in Game together with a second client for alice, built by the nested
 * Alice class, which collects her packets and polls her connection during every wait. Assertions
 * read the text of the window's single RichTextLabel and switch tabs by channel. Wherever a test
 * checks that a line is absent, it first waits for a later line to arrive, so the check happens
 * after that traffic has been processed.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using BeldeVex.Scenes;
using BeldeVex.Scenes.Radial;
using BeldeVex.UI;
using Godot;
using static BeldeVex.Tests.Game;

namespace BeldeVex.Tests;

/// <summary>
/// The chat window's channels and tabs, private messages, the online player list, ignoring and reporting, against the
/// stand-in server with a second player (alice) logged in beside the tester. GameScreen's scene cannot open here: the
/// chat window panel, the player list view and the classes its menus call are what run.
/// </summary>
[Collection("engine")]
public class ChatTests
{
    /// <summary>Alice's own client, polled with each frame the test runs.</summary>
    private sealed class Alice : IDisposable
    {
        private readonly Game _game;

        public Alice(Game game)
        {
            _game = game;
            // The handler is attached before connecting, so packets that arrive during login are
            // captured too.
            Client.PacketReceived += Packets.Add;
            Client.ConnectAndLogin(Game.CodeAddress, game.Server.Port, "alice", WireProtocol.HashPassword("secret"), "2");
            // Login is treated as done once a packet whose first field is "lf" has arrived; the
            // account's id and location are then read from the server's world for SyncSaltContext.
            Assert.True(Until(() => Packets.Any(p => p[0] == "lf")));
            var alice = game.Server.World.Accounts["alice"];
            Client.SyncSaltContext(alice.Id, alice.LocationId);
        }

        public GameClient Client { get; } = new();

        public List<string[]> Packets { get; } = new();

        /// <summary>
        /// A heard line is a "msg" packet whose second field contains the text.
        /// </summary>
        public bool Heard(string text) => Packets.Any(p => p[0] == "msg" && p[1].Contains(text));

        /// <summary>
        /// Each check of the game's wait loop first polls Alice's client while it is active, so her
        /// packets keep coming in while the tester's side is waiting.
        /// </summary>
        public bool Until(Func<bool> condition) => _game.Until(() =>
        {
            if (Client.IsActive)
                Client.Poll();
            return condition();
        });

        public void Dispose() => Client.Disconnect();
    }

    /// <summary>The chat window as the slide panels create it.</summary>
    private static Control OpenChatWindow(Game game)
    {
        Control window = SlidePanelCatalog.Get("panel.chat").InstantiateContent();
        game.Tree.Root.AddChild(window);
        return window;
    }

    /// <summary>
    /// Single throws unless the window holds exactly one RichTextLabel.
    /// </summary>
    private static string Shown(Control window) => All<RichTextLabel>(window).Single().GetParsedText();

    /// <summary>
    /// The tab index is the integer value of the ChatChannel.
    /// </summary>
    private static void ShowTab(Control window, ChatChannel channel) =>
        All<ChatTabBar>(window).Single().ActivateTab((int)channel);

    [Fact]
    public void Lines_of_several_channels_arrive_and_each_tab_of_the_chat_window_shows_its_own()
    {
        using var game = new Game();
        var aliceInWorld = game.Server.World.Accounts["alice"];
        // Both sides get Alice's id as group leader, so her group line reaches the tester.
        game.Tester.GroupLeaderId = aliceInWorld.GroupLeaderId = aliceInWorld.Id;
        using var alice = new Alice(game);
        Control window = OpenChatWindow(game);

        alice.Client.TradeSay("apples for sale");
        alice.Client.SayAlly("allies, to the gate");
        alice.Client.SayClan("river folk only");
        alice.Client.SayGroup("group, wait for me");
        // Alice hearing her own last line shows the server has sent all four; the tester's later
        // line in the window then shows his client has read them.
        Assert.True(alice.Until(() => alice.Heard("group, wait for me")));
        game.Session.Say("hello square");
        Assert.True(game.Until(() => Shown(window).Contains("hello square")));

        // The tab shown on opening is expected to hold the trade, alliance and group lines but not
        // the clan line.
        string all = Shown(window);
        Assert.All(new[] { "apples for sale", "allies, to the gate", "group, wait for me" }, l => Assert.Contains(l, all));
        Assert.DoesNotContain("river folk only", all);
        ShowTab(window, ChatChannel.Alliance);
        Assert.Contains("allies, to the gate", Shown(window));
        Assert.DoesNotContain("hello square", Shown(window));
        ShowTab(window, ChatChannel.Group);
        Assert.Contains("group, wait for me", Shown(window));
        Assert.DoesNotContain("allies, to the gate", Shown(window));
        ShowTab(window, ChatChannel.General);
        Assert.Contains("hello square", Shown(window));
        Assert.Contains("apples for sale", Shown(window));
        Assert.DoesNotContain("group, wait for me", Shown(window));
    }

    [Fact]
    public void A_private_message_written_in_the_chat_window_and_its_answer_show_their_direction()
    {
        using var game = new Game();
        using var alice = new Alice(game);
        Control window = OpenChatWindow(game);
        var input = All<ChatTextInput>(window).Single();

        // Text that starts with "[Alice]: " is expected to go as a private message to Alice.
        input.Text = "[Alice]: meet me at the gate";
        input.Input.EmitSignal("TextSubmitted", input.Text); // Enter in the input line
        Assert.True(alice.Until(() => alice.Heard("meet me at the gate")));
        // After sending, the input line keeps the addressee prefix, ready for the next message to
        // her.
        Assert.Equal("[Alice]: ", input.Text);
        alice.Client.SayWhisper("[Tester]: ", "on my way");
        Assert.True(game.Until(() => Shown(window).Contains("on my way")));

        ShowTab(window, ChatChannel.Private);
        string[] lines = Shown(window).Split('\n');
        // On the Private tab, the sent line carries a right arrow and the received line a left
        // arrow, and the welcome text is not shown.
        Assert.Contains("\u2192 ", lines.Single(l => l.Contains("meet me at the gate")));
        Assert.Contains("\u2190 ", lines.Single(l => l.Contains("on my way")));
        Assert.DoesNotContain(lines, l => l.Contains("Welcome"));
    }

    [Fact]
    public void The_online_list_fills_sorts_filters_by_search_and_follows_logins_changes_and_leaves()
    {
        using var game = new Game(login: false);
        // The level is set before logging in so the server sends it with the tester's entry; with
        // it the tester sorts above Alice by level.
        game.Tester.Level = 3;
        game.Login("tester", "secret");
        // As the chat toolbar's toggle creates and shows it.
        var list = new ChatPlayerListView { Name = "PlayerList", Visible = false };
        game.Tree.Root.AddChild(list);
        list.Bind(game.World);
        list.Visible = true;
        list.SetActive(true);
        // Rows are identified by the tooltip they store, and only visible rows count, so the
        // filter test sees only matching rows.
        List<string> Names() => All<ChatPlayerListRow>(list).Where(r => r.Visible).Select(r => r.StoredTooltip).ToList();

        using (var alice = new Alice(game))
        {
            Assert.True(game.Until(() => Names().Count == 2));
            Assert.Equal(["Tester", "Alice"], Names()); // by level
            game.World.OnlinePlayers.SetSortMode(PlayerListSortMode.Name);
            Assert.True(game.Until(() => Names().SequenceEqual(["Alice", "Tester"])));

            // "LIC" matches "Alice", so the filter is expected to ignore case.
            list.SetNameFilter("LIC");
            Assert.Equal(["Alice"], Names());
            list.SetNameFilter("");
            Assert.Equal(["Alice", "Tester"], Names());

            game.World.OnlinePlayers.SetSortMode(PlayerListSortMode.Level);
            Assert.True(game.Until(() => Names()[0] == "Tester"));
            // The level is changed directly in the server's world, and the test then waits for
            // Alice's say to bring the change to the tester's list.
            game.Server.World.Accounts["alice"].Level = 5;
            alice.Client.Say("I feel stronger");
            Assert.True(alice.Until(() => Names()[0] == "Alice"));
        }

        // Leaving the using block disconnects Alice, and the list is expected to drop her.
        Assert.True(game.Until(() => Names().SequenceEqual(["Tester"])));
    }

    [Fact]
    public void Ignoring_a_player_from_his_nick_menu_hides_his_lines()
    {
        using var game = new Game();
        using var alice = new Alice(game);
        Control window = OpenChatWindow(game);
        alice.Client.Say("before");
        Assert.True(game.Until(() => Shown(window).Contains("before")));

        var items = new List<RadialMenuItem>();
        // This builds the radial menu items for Alice's nick and runs the one whose icon is
        // "ignore".
        PlayerRelationActions.AppendMenuItems(items, "Alice");
        items.Single(i => i.IconId == "ignore").OnActivated!();
        Assert.True(game.World.Relations.IsIgnored("Alice"));
        alice.Client.Say("can you hear me");
        // The server has sent Alice's line once she hears it herself, and the tester's later line
        // showing proves his client has read past it.
        Assert.True(alice.Until(() => alice.Heard("can you hear me")));
        game.Session.Say("quiet here");
        Assert.True(game.Until(() => Shown(window).Contains("quiet here")));

        Assert.DoesNotContain("can you hear me", Shown(window));
        // The ignored line is expected to be missing from the stored chat lines too, not just
        // hidden in the window.
        Assert.DoesNotContain(game.World.Chat.Lines, l => l.Text.Contains("can you hear me"));
    }

    [Fact]
    public void Reporting_a_line_sends_its_payload_and_the_server_acknowledges_it()
    {
        using var game = new Game();
        using var alice = new Alice(game);
        alice.Client.Say("cheap gold, whisper me");
        Assert.True(game.Until(() => game.World.Chat.Lines.Any(l => l.Text.Contains("cheap gold"))));
        ChatLine line = game.World.Chat.Lines.Last(l => l.Text.Contains("cheap gold"));

        // What the line menu's report sends (GameScreen.SendChatReport).
        string payload = ChatReport.BuildCommandText(GameLocale.Tr("CHAT_REPORT_PREFIX"),
            ChatRichTextFormatter.GetPlainTextLine(line, stripSpeaker: true), line.ColorCode);
        Assert.True(game.Session.ConnectDialog.ReportMessage(payload));

        // The server's acknowledgement comes back as a chat line that starts with "Report #1".
        Assert.True(game.Until(() => game.World.Chat.Lines.Any(l => l.Text.StartsWith("Report #1"))));
        var report = Assert.Single(game.Server.World.Reports);
        Assert.Equal(("Tester", payload), (report.From, report.Payload));
        Assert.Contains("<Main> ", payload);
        Assert.EndsWith("cheap gold, whisper me", payload);
    }
}
