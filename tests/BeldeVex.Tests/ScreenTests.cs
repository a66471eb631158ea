extern alias server;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Items;
using BeldeVex.Protocol;
using BeldeVex.Scenes;
using BeldeVex.UI;
using Godot;
using server::BeldeVex.StandIn;
using static BeldeVex.Tests.Game;

namespace BeldeVex.Tests;

/// <summary>The captchas, the reconnect overlay, slide panels, screen flip, location image and hints, as the game
/// screen joins them, against the stand-in servers.</summary>
[Collection("engine")]
public class ScreenTests
{
    [Fact]
    public void The_slide_captcha_opens_from_the_servers_packet_and_a_fitting_slide_is_accepted_a_wrong_one_refused()
    {
        using var game = new Game();
        // The location the player stands in is on screen, so its picture is in the image cache the puzzle draws from.
        Texture2D? shown = null;
        // The puzzle draws from the image cache, so the test waits for this picture to load before
        // it asks for a captcha.
        ImageService.Instance.LoadPlayerLocation(game.World.Loc, t => shown = t);
        Assert.True(game.Until(() => shown != null));

        game.Server.AskSlideCaptcha("tester");
        var window = Open<SlideCaptchaWindow>(game);
        Slide(window, game.Tester.SlideCaptchaX!.Value);
        game.Tree.PushInput(new InputEventKey { Keycode = Key.Enter, Pressed = true });
        Assert.True(game.Until(() => Said(game, "Captcha solved")));
        Assert.False(window.Visible);

        game.Server.AskSlideCaptcha("tester");
        Assert.True(game.Until(() => window.Visible));
        int hole = game.Tester.SlideCaptchaX!.Value;
        // Moves 60 away from the hole in whichever direction is chosen by the comparison with 137:
        // hole 100 gives 160 and hole 200 gives 140.
        Slide(window, hole < 137 ? hole + 60 : hole - 60);
        game.Tree.PushInput(new InputEventKey { Keycode = Key.Enter, Pressed = true });
        Assert.True(game.Until(() => Said(game, "Wrong captcha answer")));
        Assert.True(game.Until(() => window.Visible)); // a new puzzle
    }

    [Fact]
    public void The_fish_captcha_opens_from_the_servers_packet_and_picking_the_fish_is_accepted_a_decoy_refused()
    {
        using var game = new Game();

        game.Server.AskFishCaptcha("tester");
        var window = Open<FishCaptchaWindow>(game);
        var tokens = All<FishCaptchaToken>(window).Where(t => t.Visible).ToList();
        // Tokens marked 9 or less are the fish; sorting both sides makes the check ignore the
        // order they are laid out in.
        Assert.Equal(game.Tester.FishCaptcha!.Order(), tokens.Where(t => t.Mark <= 9).Select(t => t.Mark).Order());
        tokens.Where(t => t.Mark <= 9).ToList().ForEach(Click);
        Click(All<FishCaptchaConfirmButton>(window).Single());
        Assert.True(game.Until(() => Said(game, "Captcha solved")));

        game.Server.AskFishCaptcha("tester");
        Assert.True(game.Until(() => window.Visible));
        // Clicking every visible token picks the decoys along with the fish, which the server must
        // refuse.
        All<FishCaptchaToken>(window).Where(t => t.Visible).ToList().ForEach(Click); // the decoys too
        Click(All<FishCaptchaConfirmButton>(window).Single());
        Assert.True(game.Until(() => Said(game, "Wrong captcha answer")));
    }

    [Fact]
    public void A_lost_connection_shows_the_reconnect_overlay_with_its_countdown_and_cancel_returns_to_login()
    {
        using var game = new Game();
        // Bound as GameScreen.BindReconnectUi binds it: shown over the screen while the session reconnects.
        ReconnectOverlay? overlay = null;
        // Each change reports whether reconnecting is active, the attempt number, the delay and an
        // error; an empty error means the overlay waits, otherwise it shows the failed attempt.
        game.Session.ReconnectingChanged += (active, attempt, delay, error) =>
        {
            // When reconnecting ends the overlay is freed and the field cleared, so a later
            // assertion can see it gone.
            if (!active)
            {
                overlay?.QueueFree();
                overlay = null;
                return;
            }
            // The overlay is created once and reused for each later attempt.
            if (overlay == null)
                game.Tree.Root.AddChild(overlay = new ReconnectOverlay());
            if (string.IsNullOrEmpty(error))
                overlay.SetWaiting(attempt, delay);
            else
                overlay.SetAttemptFailed(attempt, error, delay);
        };

        // Dropping the server's connections is what starts the session's reconnect.
        game.Server.DropConnections();

        Assert.True(game.Until(() => overlay != null));
        // The first report has no error, so the overlay shows the waiting text for attempt 1 with
        // a 2 s delay.
        Assert.Contains(All<Label>(overlay!), l => l.Text.StartsWith("Connection lost") && l.Text.EndsWith("Next attempt in 2 s (attempt 1)"));
        var cancel = All<StandardButton>(overlay!).Single();
        // Giving the button its minimum size gives Click a nonzero rectangle, whose centre it aims
        // at.
        cancel.Size = cancel.CustomMinimumSize;
        Click(cancel);
        // Cancel ends the reconnect at once, so the handler has already cleared the overlay.
        Assert.Null(overlay);
        game.Wait(0.3); // past the 2 s of game time the next attempt would have waited
        Assert.False(game.Session.IsReconnecting);
        Assert.False(game.World.HasEnteredWorld);
        // Cancelling leaves the world and asks the tree for the login scene.
        Assert.Equal("res://scenes/login_screen.tscn", game.Tree.RequestedScene);
    }

    [Fact]
    public void The_slide_panel_controller_opens_and_closes_panels_by_id_as_desktop_windows_and_esc_closes_the_foreground_one()
    {
        using var game = new Game();
        var layout = new SceneLessLayout();
        game.Tree.Root.AddChild(layout);
        // The controller is given the bare layout, so the panels open as separate desktop windows
        // in the root.
        var panels = new SlidePanelController(layout);

        panels.Toggle("panel.stats");
        panels.Toggle("panel.bank");
        // One step lets the new windows enter the tree before they are looked up.
        game.Tree.Step();

        var windows = All<DesktopSlideWindow>(game.Tree.Root).ToList();
        Assert.Equal(2, windows.Count);
        Assert.All(windows, w => Assert.True(w.Visible));
        // Windows are listed in the order they were opened, which the Esc step below depends on.
        Assert.IsType<StatsPanel>(windows[0].Shell.ContentControl);
        Assert.IsType<BankPanel>(windows[1].Shell.ContentControl);
        Assert.Equal("panel.bank", panels.OpenPanelId);

        // Esc goes to the window in front (the one opened last), which closes itself.
        windows[1].PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        game.Tree.Step();
        Assert.False(panels.IsOpen("panel.bank"));
        Assert.True(panels.IsOpen("panel.stats"));
        // Only the stats window is left; the bank window removed itself from the tree.
        Assert.Equal([windows[0]], All<DesktopSlideWindow>(game.Tree.Root));

        // Toggling an open panel closes it.
        panels.Toggle("panel.stats");
        game.Tree.Step();
        Assert.False(panels.HasOpenPanel);
        Assert.Empty(All<DesktopSlideWindow>(game.Tree.Root));
    }

    [Fact]
    public void On_a_phone_the_screen_flip_controller_turns_the_layout_portrait_when_the_window_turns()
    {
        // The feature flags make the controller treat the device as a phone; the finally block
        // puts "pc" back so later tests in the shared engine run as desktop.
        OS.Features.Remove("pc");
        OS.Features.Add("mobile");
        try
        {
            using var game = new Game(login: false);
            Vector2 Viewport() => game.Tree.Root.GetVisibleRect().Size;

            // A tall screen and a tall window: the orientation becomes 1 and the layout portrait.
            Turn(game, new Vector2I(1080, 1920), new Vector2I(720, 1600));
            Assert.True(game.Until(() => LoginScreenLayout.DeviceOrientation == 1));
            Assert.True(LoginScreenLayout.IsPortraitLayout(Viewport()));

            // Turning both back to wide gives orientation 2 and a landscape layout.
            Turn(game, new Vector2I(1920, 1080), new Vector2I(1600, 720));
            Assert.True(game.Until(() => LoginScreenLayout.DeviceOrientation == 2));
            Assert.False(LoginScreenLayout.IsPortraitLayout(Viewport()));
        }
        finally
        {
            OS.Features.Remove("mobile");
            OS.Features.Add("pc");
            // The screen size is also global, so it is reset to the wide desktop size.
            DisplayServer.ScreenSize = new Vector2I(1920, 1080);
        }
    }

    [Fact]
    public void A_swipe_on_the_location_image_moves_the_way_it_points_and_the_new_locations_image_slides_in()
    {
        using var game = new Game();
        game.Web.ImageIds.Add(101); // the market's picture
        var (panel, transition) = LocationImage(game);
        // Joined as the game screen joins them: a swipe moves the player, a new location's picture slides in that way.
        MoveDirection? swiped = null;
        // The swipe handler both records the direction and moves the player, so the
        // LocationChanged handler can slide the next picture in that way.
        panel.SwipeMove += direction => game.Session.MoveTo((MoveDirection)(swiped = direction));
        Texture2D? square = null;
        // The starting picture is shown without animation and kept as square, so the slide later
        // has an outgoing picture to compare against.
        ImageService.Instance.LoadPlayerLocation(game.World.Loc, t => transition.ShowInstant(square = t));
        Assert.True(game.Until(() => square != null));
        game.World.LocationChanged += () =>
            ImageService.Instance.LoadPlayerLocation(game.World.Loc, t => transition.PlaySlide(square, t, swiped!.Value));

        // Up the screen: forward, from the square to the market.
        var background = panel.GetNode<TextureRect>("LocationTransitionClip/LocationBackground");
        // The press goes to the background control and the release to the tree's input, at a point
        // 200 px higher and 10 px to the right: an upward drag.
        background.DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, GlobalPosition = new Vector2(400, 450) });
        game.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, GlobalPosition = new Vector2(410, 250) });

        Assert.Equal(MoveDirection.Forward, swiped);
        var outgoing = transition.GetNode<TextureRect>("%LocationBackgroundOutgoing");
        // After the move to 101 the background holds the market's picture while the outgoing rect
        // shows the old one.
        Assert.True(game.Until(() => game.World.Loc.ID == 101 && background.Texture != square && outgoing.Visible));
        Assert.Same(square, outgoing.Texture);
        // When the slide ends the outgoing rect is hidden and the background is back at the
        // origin.
        Assert.True(game.Until(() => !outgoing.Visible && background.Position == Vector2.Zero));
    }

    [Fact]
    public void A_diagonal_swipe_climbs_where_the_location_has_a_way_up_and_goes_sideways_where_it_has_none()
    {
        var flat = new TDSLoc();
        // The two locations differ only in their first exit, so that one entry decides between
        // climbing and going sideways.
        flat.Exits.AddRange([0, 0, 101, 0, 102, 103]);
        var stairs = new TDSLoc();
        stairs.Exits.AddRange([104, 0, 101, 0, 102, 103]);
        var upRight = new Vector2(120, -60);

        Assert.Equal(MoveDirection.Up, LocationSwipeResolver.Resolve(upRight, stairs));
        Assert.Equal(MoveDirection.Right, LocationSwipeResolver.Resolve(upRight, flat));
        // A drag of (30, -20) is too short to count, so no direction comes back.
        Assert.Null(LocationSwipeResolver.Resolve(new Vector2(30, -20), stairs)); // a tap, not a swipe
    }

    [Fact]
    public void In_the_bank_a_tap_on_the_cash_puts_the_whole_sum_in_and_its_slider_shows_it_at_once()
    {
        using var game = new Game(login: false);
        game.Server.World.Locations[103] = new StandInWorld.Location(103, "Bank", [0, 0, 0, 0, 0, 0], 11, 10, 13, true, true);
        game.Tester.LocationId = 103;
        game.Login("tester", "secret");
        var bank = (BankPanel)SlidePanelCatalog.Get("panel.bank").InstantiateContent();
        game.Tree.Root.AddChild(bank);
        // One step lets the panel enter the tree and lay out its children before they are
        // searched.
        game.Tree.Step();

        // The clickable cash label is the only label with the Stop mouse filter and the text "1
        // 000".
        var cash = All<Label>(bank).Single(l => l.MouseFilter == Control.MouseFilterEnum.Stop && l.Text == "1 000");
        Click(cash);

        // No frame has run: the slider set without animation is already at its end.
        Assert.Contains(All<LineEdit>(bank), e => e.Text == "1000");
        // The quantity slider is told apart from other sliders by a maximum above 1.
        var slider = All<FormQuantitySlider>(bank).Single(s => s.MaxValue > 1);
        Assert.Equal(slider.MaxValue, slider.Value);
        var handle = slider.GetChildren().OfType<TextureRect>().Last();
        // The slider may not have been sized yet, so its minimum size stands in for its width.
        float width = slider.Size.X > 0 ? slider.Size.X : slider.CustomMinimumSize.X;
        // The handle's right edge sits at the slider's full width, which is where a slider at its
        // maximum puts it.
        Assert.Equal(width, handle.Position.X + handle.Size.X, 0.01f);
    }

    [Fact]
    public void An_item_hints_pair_too_long_for_the_card_wraps_its_value_under_its_label()
    {
        // Only an engine and a bare tree are needed, with no server or login, since the card is
        // laid out offline.
        using var engine = new Engine();
        var tree = new SceneTree();
        // A long English text for the fire protection label makes that label too wide to share a
        // line with its value.
        Translate("ITEM_PARAM_A_FIRE", "Protection against the fire of the northern dragons");
        var info = new ItemInfo { Id = 501, Caption = "Sword", ItemType = ItemInfo.TYPE_WEAPON, Level = 3 };
        info.Params[(int)ItemParam.AFire] = 25;
        var hint = ItemHintComposer.Build(info, 0, 100);
        var card = new HintCard();
        tree.Root.AddChild(card);
        // The default font's height at size 16 is one line, the unit Lines divides by.
        float line = ThemeDB.FallbackFont.GetHeight(16);

        float Lines(HintPiece pair)
        {
            // Each pair goes alone into a document with the hint's own fixed width, so the card's
            // height comes from that pair only.
            var alone = new HintDocument { FixedOuterWidth = hint.FixedOuterWidth };
            alone.Pieces.Add(pair);
            card.Apply(alone);
            // For example a card 16 + 2 × line tall gives 2 lines.
            return (card.Size.Y - 16) / line; // less the card's top and bottom padding
        }

        Assert.Equal(2, Lines(hint.Pieces.Single(p => p.Text.StartsWith("Protection") && p.Right == "25")));
        Assert.Equal(1, Lines(hint.Pieces.Single(p => p.Right == "3"))); // the required level fits beside its label
    }

    /// <summary>The location image panel with the nodes game_screen.tscn gives it.</summary>
    private static (LocationImagePanel, LocationImageTransition) LocationImage(Game game)
    {
        var size = new Vector2(800, 600);
        // Names match the paths the panel looks its children up by, such as
        // "LocationTransitionClip/LocationBackground".
        var panel = new LocationImagePanel { Name = "LocationImagePanel", Size = size };
        var transition = new LocationImageTransition { Name = "LocationTransitionClip", Size = size };
        // The outgoing rect is added before the main background, so the main background comes
        // after it among the siblings.
        transition.AddChild(new TextureRect { Name = "LocationBackgroundOutgoing", Size = size });
        transition.AddChild(new TextureRect { Name = "LocationBackground", Size = size });
        panel.AddChild(transition);
        panel.AddChild(new TextureRect { Name = "LocationBackgroundFallback", Size = size });
        panel.AddChild(new LocationSwipeTrail { Name = "LocationSwipeTrail", Size = size });
        game.Tree.Root.AddChild(panel);
        return (panel, transition);
    }

    private static void Turn(Game game, Vector2I screen, Vector2I window)
    {
        DisplayServer.ScreenSize = screen;
        // The screen size and the root window size are set together, as they change when a phone
        // turns.
        game.Tree.Root.Size = window;
    }

    /// <summary>The game screen's layout node without its scene (game_screen.tscn is not in the sources): on a desktop
    /// the controller only needs it in the tree.</summary>
    private sealed partial class SceneLessLayout : MainScreenLayout
    {
        /// <summary>
        /// The empty override replaces the base _Ready, so the layout does no setup of its own when
        /// it enters the tree.
        /// </summary>
        public override void _Ready() { }
    }

    private static void Translate(string key, string text)
    {
        // Adding the message to the translation server makes the key read as the given text in the
        // "en" locale.
        var translation = new Translation { Locale = "en" };
        translation.AddMessage(key, text);
        TranslationServer.AddTranslation(translation);
    }

    private static T Open<T>(Game game) where T : Window
    {
        T? window = null;
        // The assignment inside the predicate keeps the first window of type T found, and polling
        // goes on until that window is visible.
        Assert.True(game.Until(() => (window = All<T>(game.Tree.Root).FirstOrDefault()) is { Visible: true }));
        return window!;
    }

    /// <summary>Drags the slider's handle to the position that puts the piece at <paramref name="x"/>.</summary>
    private static void Slide(SlideCaptchaWindow window, int x)
    {
        var slider = All<SlideCaptchaSlider>(window).Single();
        // The handle's width follows the slider's height by a fixed ratio: a 51 px tall slider has
        // a 39 px handle.
        float handle = 39f * slider.Size.Y / 51f;
        // Piece positions from 25 to 250 map linearly onto the track left over by the handle: on a
        // 300 × 51 slider, x = 25 gives 0 and x = 250 gives 261.
        var at = new Vector2((x - 25) * (slider.Size.X - handle) / 225f, slider.Size.Y / 2);
        // A press and then a release at the same point, so the slider takes it as one drag ending
        // at that position.
        foreach (bool pressed in new[] { true, false })
            slider.DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = at });
    }

    private static void Click(Control control)
    {
        // Both the local and the global position are set to the control's centre, so handlers that
        // read either one see the click land inside.
        foreach (bool pressed in new[] { true, false })
            control.DeliverGuiInput(new InputEventMouseButton
            {
                ButtonIndex = MouseButton.Left, Pressed = pressed, Position = control.Size / 2,
                GlobalPosition = control.GetGlobalRect().GetCenter(),
            });
    }

    /// <summary>
    /// Matches a chat line that contains the text anywhere.
    /// </summary>
    private static bool Said(Game game, string text) => game.World.Chat.Lines.Any(l => l.Text.Contains(text));

}
