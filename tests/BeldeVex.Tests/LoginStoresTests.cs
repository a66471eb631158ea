/*
 * Puts the login screen's parts and background services into a Game or Engine and drives them as
 * the client does. It covers the news view and its image cache, ImageService's disk cache and its
 * memory of missing images, and the update dialog refusing a mismatched download. It also covers
 * encrypted credentials, the order and cap of the login history, and the keep-alive daemon's
 * attention requests. The helpers below walk the node tree with Descendants and wait on
 * asynchronous results through game.Until. OnMainLoop runs an action under a context that posts
 * await continuations as deferred calls, and LoginSecondClient logs in another GameClient that is
 * polled by hand.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Mobile;
using BeldeVex.Network;
using BeldeVex.Storage;
using BeldeVex.UI;
using BeldeVex.Update;
using Godot;
using SixLabors.ImageSharp.PixelFormats;

namespace BeldeVex.Tests;

/// <summary>
/// The login screen's parts and the background services as the client joins them: the news view, ImageService, the
/// update dialog, the saved credentials and login history under user://client/login, and the keep-alive daemon.
/// </summary>
[Collection("engine")]
public class LoginStoresTests
{
    private const int LocalVersion = 0x05000006;

    [Fact]
    public void News_view_shows_the_pages_text_and_image_and_reads_the_image_from_the_cache_the_second_time()
    {
        using var game = new Game(login: false);

        LoginNewsWebView first = OpenNews(game);
        // The title label carries a BBCode url tag that points at the news page on the game's web
        // server.
        Assert.Contains(Labels(first), t => t.Contains("Spring update") && t.Contains($"[url={game.Web.BaseUrl}/news/12]"));
        Assert.Contains(Labels(first), t => t == "2025-03-01");
        Assert.Contains(Labels(first), t => t.Contains("restarts at 10:00"));
        // The served news image is 240 by 120.
        Assert.Equal(new Vector2(240, 120), NewsImageSize(first));

        // The second view shows what the cache holds: a marker image written over the cached file.
        string cached = Assert.Single(Directory.GetFiles(ClientDataPaths.Globalize(ClientDataPaths.LoginNewsCache)));
        // A 60 by 30 image differs from the served 240 by 120, so the second view's size shows it
        // read the cached file rather than the web.
        using (var marker = new SixLabors.ImageSharp.Image<Rgba32>(60, 30))
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(marker, cached);
        first.QueueFree();
        Assert.Equal(new Vector2(60, 30), NewsImageSize(OpenNews(game)));
    }

    [Fact]
    public void ImageService_loads_an_item_image_into_the_disk_cache_and_remembers_a_missing_one()
    {
        using var game = new Game(login: false);
        ImageService images = ImageService.Instance!;

        // The first request fetches from the web and writes the disk cache file that the next line
        // checks.
        Assert.Equal(new Vector2(64, 64), RequestItem(game, images, 7)!.GetSize());
        Assert.True(File.Exists(ClientDataPaths.Globalize(ImageDiskCache.GetResourcePath(ImageCategory.Items, 7))));

        // Id 999 is not served: the callback gets null and the id is then reported as permanently
        // missing.
        Assert.Null(RequestItem(game, images, 999));
        Assert.True(images.IsPermanentlyMissing(ImageCategory.Items, 999));

        // With the web server disposed and the runtime caches cleared, the third request can only
        // succeed from the disk cache.
        game.Web.Dispose();
        images.ClearRuntimeCaches();
        Assert.Equal(new Vector2(64, 64), RequestItem(game, images, 7)!.GetSize());
    }

    [Fact]
    public async Task Update_dialogs_download_is_refused_when_its_sha256_does_not_match_the_manifest()
    {
        using var game = new Game(login: false);
        ClientUpdatePackage offered = await ClientUpdateChecker.TryFindNewerAsync(ClientUpdateUrls.Manifest("en"), "linux", LocalVersion);
        var host = new Control();
        game.Tree.Root.AddChild(host);
        bool entered = false;

        // The copy made with `with` carries a digest that does not match the served package. The
        // last callback only sets entered, so entered shows whether the dialog ever called it.
        ClientUpdateDialog.Show(host, offered with { Sha256Hex = new string('0', 64) }, "en", "", () => entered = true);
        ClientUpdateDialog dialog = host.GetChildren().OfType<ClientUpdateDialog>().Single();
        // The click runs under MainLoopContext, so the continuations of the dialog's awaits come
        // back as deferred calls that the frames run by game.Until execute.
        OnMainLoop(() => Click(Button(dialog, "UPDATE_BUTTON")!));

        // A retry button appearing is the sign that the download finished and the check failed.
        Assert.True(game.Until(() => Button(dialog, "UPDATE_RETRY") != null));
        string workRoot = ClientDataPaths.Globalize(ClientDataPaths.Root + "/update");
        // The archive was downloaded in full, but no staging folder exists, so extraction never
        // started after the failed check.
        Assert.Equal(game.Web.Package.Length, new FileInfo(Path.Combine(workRoot, offered.FileName)).Length);
        Assert.False(Directory.Exists(Path.Combine(workRoot, "staging")));
        Assert.False(entered);
    }

    [Fact]
    public void Saved_credentials_are_stored_encrypted_and_read_back_and_a_wrong_key_reads_nothing()
    {
        using var engine = new Engine();
        // What the program's first start does (ClientDataMigration, once per process) for this test's user:// folder.
        ClientDataPaths.EnsureDirectory(ClientDataPaths.LoginRoot);

        // Credentials are saved under lower-case logins; the lookup for "Tester" below still finds
        // "tester", so the lookup ignores case.
        LoginCredentialsStore.SaveCredential("tester", "secret-1");
        LoginCredentialsStore.SaveCredential("alice", "secret-2");

        Assert.Equal("secret-1", LoginCredentialsStore.TryGetPassword("Tester"));
        Assert.Equal("secret-2", LoginCredentialsStore.TryGetPassword("alice"));
        // Neither password appears in the config file's text.
        Assert.DoesNotContain("secret-", File.ReadAllText(ClientDataPaths.Globalize(ClientDataPaths.CredentialsConfig)));

        // Overwrites the key file; after that the saved password no longer reads back, and null
        // comes back instead of an exception.
        File.WriteAllBytes(ClientDataPaths.Globalize(ClientDataPaths.CredentialsKey), new byte[32]);
        Assert.Null(LoginCredentialsStore.TryGetPassword("tester"));
    }

    [Fact]
    public void Login_history_keeps_the_latest_logins_first_and_at_most_its_limit()
    {
        using var engine = new Engine();
        // What the program's first start does (ClientDataMigration, once per process) for this test's user:// folder.
        ClientDataPaths.EnsureDirectory(ClientDataPaths.LoginRoot);

        // "Bob " is trimmed and matches "bob" regardless of case, so it moves to the front with
        // its new spelling and is not added twice: Bob, carol, alice.
        foreach (string login in new[] { "alice", "bob", "carol", "Bob " })
            LoginHistoryStore.RecordSuccessfulLogin(login);
        Assert.Equal(new[] { "Bob", "carol", "alice" }, LoginHistoryStore.Load());

        // MaxEntries new names push every earlier entry out: the newest is first, the count stays
        // at the limit and alice is gone.
        for (int i = 0; i < LoginHistoryStore.MaxEntries; i++)
            LoginHistoryStore.RecordSuccessfulLogin("player" + i);
        IReadOnlyList<string> history = LoginHistoryStore.Load();
        Assert.Equal(LoginHistoryStore.MaxEntries, history.Count);
        Assert.Equal("player" + (LoginHistoryStore.MaxEntries - 1), history[0]);
        Assert.DoesNotContain("alice", history);
    }

    [Fact]
    public void Keep_alive_daemon_notifies_a_private_message_in_the_background_but_not_the_players_own()
    {
        using var game = new Game();
        GameClient alice = LoginSecondClient(game, "alice", 1002);
        var daemon = ConnectionKeepAliveDaemon.Instance;
        // Fakes the window losing focus; the finally block sends focus-in so that later tests in
        // the collection start with a focused window.
        daemon._Notification((int)Node.NotificationApplicationFocusOut);
        try
        {
            // The player's own whisper, echoed back into the chat, must leave this count
            // unchanged.
            int before = DisplayServer.AttentionRequestCount;
            game.Session.SendChat(ChatChannel.Private, "[Alice]: are you there?");
            Assert.True(game.Until(() => game.World.Chat.Lines.Any(l => l.Text.Contains("are you there?"))));
            // Gives a late attention request 0.2 s to arrive before the count is compared.
            game.Wait(0.2);
            Assert.Equal(before, DisplayServer.AttentionRequestCount);

            alice.SayWhisper("[Tester]: ", "yes, here");
            // PollAnd keeps alice's client polled while the main game waits, because nothing else
            // polls it.
            Assert.True(game.Until(() => PollAnd(alice, () => DisplayServer.AttentionRequestCount > before)));
            Assert.Contains(game.World.Chat.Lines, l => l.Kind == ChatMessageKind.Private && l.SourceNick == "Alice");
        }
        finally
        {
            daemon._Notification((int)Node.NotificationApplicationFocusIn);
            alice.Disconnect();
        }
    }

    private static LoginNewsWebView OpenNews(Game game)
    {
        // As LoginScreen's %LeftArea.
        var view = new LoginNewsWebView { Name = "LeftArea", Size = new Vector2(700, 900) };
        game.Tree.Root.AddChild(view);
        view.NavigateToLocale(GameLocale.Instance.CurrentLocale);
        // A visible image view means the page and its image have loaded.
        Assert.True(game.Until(() => Descendants(view).OfType<LoginNewsImageView>().Any(v => v.Visible)));
        return view;
    }

    private static Vector2 NewsImageSize(LoginNewsWebView view) =>
        Descendants(view).OfType<LoginNewsImageView>().Single().GetChildren().OfType<TextureRect>().Single().Texture.GetSize();

    private static List<string> Labels(Node view) => Descendants(view).OfType<RichTextLabel>().Select(l => l.Text).ToList();

    /// <summary>
    /// Recursive and depth-first, with each child yielded before its own descendants by Prepend.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node node) =>
        node.GetChildren().SelectMany(child => Descendants(child).Prepend(child));

    private static Texture2D? RequestItem(Game game, ImageService images, uint id)
    {
        bool done = false;
        Texture2D? texture = null;
        // The callback stores the texture and sets done, which game.Until waits for while frames
        // run.
        images.RequestItem(id, 0, t => (texture, done) = (t, true));
        Assert.True(game.Until(() => done));
        return texture;
    }

    private static StandardButton? Button(Node dialog, string key) =>
        Descendants(dialog).OfType<StandardButton>().FirstOrDefault(b => b.Text == GameLocale.Tr(key));

    /// <summary>A left click in the middle (the stand-in lays out no containers: an unsized control gets its minimum size).</summary>
    private static void Click(Control control)
    {
        if (control.Size == Vector2.Zero)
            control.ResetSize();
        Vector2 middle = control.Size / 2;
        // A press and a release at the same point make the click; the press alone would not.
        control.DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = middle });
        control.DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = middle });
    }

    /// <summary>Runs a UI action as on the engine's main thread, where the continuations of its awaits come back to the
    /// main loop (Godot's synchronization context); here they run as deferred calls of the tree's frames.</summary>
    private static void OnMainLoop(Action action)
    {
        // The previous context is restored in finally, so the thread leaves OnMainLoop as it
        // entered, even if the action throws.
        System.Threading.SynchronizationContext? previous = System.Threading.SynchronizationContext.Current;
        System.Threading.SynchronizationContext.SetSynchronizationContext(new MainLoopContext());
        try { action(); }
        finally { System.Threading.SynchronizationContext.SetSynchronizationContext(previous); }
    }

    private sealed class MainLoopContext : System.Threading.SynchronizationContext
    {
        /// <summary>
        /// Only Post is overridden: each continuation becomes a deferred call that runs on a later
        /// frame of the tree.
        /// </summary>
        public override void Post(System.Threading.SendOrPostCallback callback, object? state) =>
            Callable.From(() => callback(state)).CallDeferred();
    }

    private static GameClient LoginSecondClient(Game game, string login, int playerId)
    {
        var client = new GameClient();
        bool ready = false;
        // ready turns true on the first packet whose first field is "lf", and the |= keeps it
        // true.
        client.PacketReceived += p => ready |= p[0] == "lf";
        client.ConnectAndLogin(Game.CodeAddress, game.Server.Port, login, WireProtocol.HashPassword("secret"), "2");
        Assert.True(game.Until(() => PollAnd(client, () => ready)));
        // Gives the client the player's id and the second value, as NetworkLoginTests does after
        // login and before sending game commands.
        client.SyncSaltContext(playerId, 100);
        return client;
    }

    private static bool PollAnd(GameClient client, Func<bool> condition)
    {
        // Polls only while the client is active; after a disconnect the condition is still
        // checked.
        if (client.IsActive)
            client.Poll();
        return condition();
    }
}
