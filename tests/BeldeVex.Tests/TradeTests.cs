/*
 * Drives the shop, private shop, bank and inn panels end to end against the in-process server,
 * checking gold, bag contents and panel cards after each gesture. Each test builds a Game, walks
 * to a building with Walk, then presses enter through the nested Screen class. Screen subscribes
 * to the world's shop, inn and location events and opens panels through SlidePanelCatalog only
 * when a pending building enter is consumed. Cards and CardIndex read the visible item slot views
 * by their item id metadata, so a test can aim a double click at an item without knowing its slot
 * position. Gold starts at 1000, which fixes the sums asserted below.
 */
extern alias server;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using BeldeVex.Protocol;
using BeldeVex.UI;
using Godot;
using server::BeldeVex.StandIn;
using static BeldeVex.Tests.Game;

namespace BeldeVex.Tests;

/// <summary>Shop, private shops, bank and inn through their panels, against the stand-in server's market (Square →
/// forward), its bank (left), inn (right), bazaar of two private shops (forward) and alley of one (forward again).</summary>
[Collection("engine")]
public class TradeTests
{
    [Fact]
    public void The_shop_panel_opens_only_after_the_enter_and_shows_the_servers_goods_and_prices()
    {
        using var game = new Game();
        var screen = new Screen(game);
        Walk(game, MoveDirection.Forward);

        // An enter command that no press of the enter button asked for: the shop answers, no panel opens.
        LocationEnterCommands.TrySend(game.Session.ConnectDialog, game.World.Loc.LocType);
        Assert.True(game.Until(() => game.World.Shop.IsOpen));
        // Gives a wrongly opened panel time to show up, so the null check below is meaningful.
        game.Wait(0.2);
        Assert.Null(screen.Shop);

        screen.Enter();
        // The panel appears only once the server's reply raises ShopChanged, so nothing exists
        // straight after Enter.
        Assert.Null(screen.Shop);
        Assert.True(game.Until(() => screen.Shop != null && Cards(screen.Shop, ItemSlotGestureZone.ShopCatalog).Count == 4));
        // Market prices as the cards render them; only the 5000 item goes through FormatShop, the
        // others are plain digits.
        var prices = new Dictionary<uint, string> { [500] = "10", [501] = "50", [502] = "40", [530] = ShopMoneyFormat.FormatShop(5000) };
        Assert.Equal(prices, Cards(screen.Shop!, ItemSlotGestureZone.ShopCatalog));
    }

    [Fact]
    public void Buying_within_the_gold_fills_the_bag_and_buying_beyond_it_is_refused()
    {
        using var game = new Game();
        var panel = EnterShop(game);

        panel.OnSlotDoubleClick(ItemSlotGestureContext.ShopCatalog(CardIndex(panel, ItemSlotGestureZone.ShopCatalog, 501)));
        Assert.True(game.Until(() => game.World.Inventory.Bags.Any(s => s.Id == 501)));
        // 1000 starting gold minus the price of 50 for item 501 gives 950.
        Assert.True(game.Until(() => Gold(game) == 950));

        panel.OnSlotDoubleClick(ItemSlotGestureContext.ShopCatalog(CardIndex(panel, ItemSlotGestureZone.ShopCatalog, 530)));
        // The refusal arrives only as a chat line, and the asserts after it confirm that neither
        // gold nor bag changed.
        Assert.True(game.Until(() => game.World.Chat.Lines.Any(l => l.Text.Contains("cannot afford"))));
        Assert.Equal(950, Gold(game));
        Assert.DoesNotContain(game.World.Inventory.Bags, s => s.Id == 530);
    }

    [Fact]
    public void Selling_pays_four_fifths_of_the_cost_and_selling_all_empties_the_bag()
    {
        using var game = new Game();
        var panel = EnterShop(game);
        // Item 502 costs 40 and the shop bag card offers 32 for it, four fifths of the cost.
        Assert.True(game.Until(() => Cards(panel, ItemSlotGestureZone.ShopBag).GetValueOrDefault(502u) == "32"));

        panel.OnSlotDoubleClick(ItemSlotGestureContext.ShopBag(CardIndex(panel, ItemSlotGestureZone.ShopBag, 502)));
        // 1000 + 32 = 1032, and the sold stack must be gone from the client's bag as well.
        Assert.True(game.Until(() => Gold(game) == 1032 && game.World.Inventory.Bags.All(s => s.Id != 502)));

        var world = game.Server.World;
        // A server-side bag stack counts only if it is non-null and shop 101 buys its item type.
        bool bought(StandInWorld.Stack? s) => s != null && StandInWorld.ShopBuys(world.Shops[101].ShopType, world.Items[s.Id].Type);
        // Computed from the server's bag before Sell All, summing SellPrice times count over every
        // stack the shop would buy.
        long worth = game.Tester.Bag.Where(bought).Sum(s => StandInWorld.SellPrice(world.Items[s!.Id]) * s.Count);
        // Ensures item 500 is among the sellable stacks, so the check that 500 leaves the bag
        // tests something.
        Assert.Contains(game.Tester.Bag, s => s?.Id == 500 && bought(s));
        Click(All<StandardButton>(panel).Single(b => b.Text == GameLocale.Tr("SHOP_SELL_ALL")));
        Assert.True(game.Until(() => Gold(game) == 1032 + worth && game.World.Inventory.Bags.All(s => s.Id != 500)));
        // Checked on the server's own bag, not on the client's copy.
        Assert.DoesNotContain(game.Tester.Bag, bought);
    }

    [Fact]
    public void Two_private_shops_are_offered_by_the_chooser_and_a_lone_one_opens_at_once()
    {
        using var game = new Game();
        var screen = new Screen(game);
        Walk(game, MoveDirection.Forward, MoveDirection.Forward);

        screen.Enter();
        Assert.True(game.Until(() => All<SelectPrivateShopDialog>(game.Tree.Root).Any()));
        var choices = All<StandardButton>(All<SelectPrivateShopDialog>(game.Tree.Root).Single())
            .Where(b => !string.IsNullOrEmpty(b.Text)).ToList();
        // The chooser's buttons carry the shop names; buttons with empty text are left out of the
        // choices.
        Assert.Equal(["Alice's Goods", "Tester's Stall"], choices.Select(b => b.Text));
        Click(choices[0]);
        Assert.True(game.Until(() => screen.Shop != null && Cards(screen.Shop, ItemSlotGestureZone.ShopCatalog).Count == 2));
        Assert.Equal("Alice's Goods", game.World.Shop.ShopName);
        Assert.Contains("12", Cards(screen.Shop!, ItemSlotGestureZone.ShopCatalog)[500]);
        Assert.Contains("60", Cards(screen.Shop!, ItemSlotGestureZone.ShopCatalog)[501]);

        // Walking on raises LocationChanged, and Screen closes the shop, so the first panel must
        // be gone.
        Walk(game, MoveDirection.Forward);
        Assert.Null(screen.Shop);
        screen.Enter();
        Assert.True(game.Until(() => screen.Shop != null && Cards(screen.Shop, ItemSlotGestureZone.ShopCatalog).ContainsKey(530)));
        Assert.Equal("Corner Stall", game.World.Shop.ShopName);
        // A single private shop yields an auto index, so it opens without the chooser dialog.
        Assert.Empty(All<SelectPrivateShopDialog>(game.Tree.Root));
    }

    [Fact]
    public void The_owner_puts_an_item_up_for_sale_at_his_price_and_withdraws_the_till()
    {
        using var game = new Game();
        var screen = new Screen(game);
        Walk(game, MoveDirection.Forward, MoveDirection.Forward);
        screen.Enter();
        Assert.True(game.Until(() => All<SelectPrivateShopDialog>(game.Tree.Root).Any()));
        Click(All<StandardButton>(game.Tree.Root).Single(b => b.Text == "Tester's Stall"));
        // Waits for the panel to accept gestures and for item 500 to show in the owner's bag zone
        // before the double click.
        Assert.True(game.Until(() => screen.Shop is ITradeSlotHost { IsCatalogReadyForGestures: true } &&
                                     Cards(screen.Shop, ItemSlotGestureZone.ShopBag).ContainsKey(500)));
        var panel = (ShopPanel)screen.Shop!;

        panel.OnSlotDoubleClick(ItemSlotGestureContext.ShopBag(CardIndex(panel, ItemSlotGestureZone.ShopBag, 500)));
        Assert.True(game.Until(() => All<ShopPutItemDialog>(game.Tree.Root).Any()));
        // Gives the dialog a moment before its fields are read.
        game.Wait(0.1);
        var put = All<ShopPutItemDialog>(game.Tree.Root).Single();
        // The first field takes the count and the second the price, matching the asserted entry of
        // 2 items at 15.
        var fields = All<FormTextInput>(put).ToList();
        fields[0].Text = "2";
        fields[1].Text = "15";
        Click(All<StandardButton>(put).Single(b => b.Text == GameLocale.Tr("UI_OK")));
        Assert.True(game.Until(() => game.World.Shop.ActiveEntries.Any(e => e.Id == 500 && e.Count == 2 && e.Sale == 15)));
        // The bag held 5 of item 500; putting 2 up for sale leaves 3.
        Assert.Equal(3u, game.World.Inventory.Bags.Single(s => s.Id == 500).Count);

        Click(All<StandardButton>(panel).Single(b => b.Text == GameLocale.Tr("SHOP_OWNER_TITLE")));
        var owner = All<ShopOwnerPanel>(game.Tree.Root).Single();
        // The till holds 200 before the withdrawal.
        Assert.Contains(All<Label>(owner), l => l.Text == ShopMoneyFormat.FormatGroupedText("200"));
        All<FormTextInput>(owner).First().Text = "150";
        Click(All<StandardButton>(owner).Single(b => b.Text == GameLocale.Tr("SHOP_OWNER_TAKE")));
        // Taking 150 from the till of 200 gives 1000 + 150 = 1150 gold and leaves 50 in the till.
        Assert.True(game.Until(() => Gold(game) == 1150 &&
                                     All<Label>(owner).Any(l => l.Text == ShopMoneyFormat.FormatGroupedText("50"))));
    }

    [Fact]
    public void The_bank_moves_gold_both_ways_and_an_empty_amount_sends_nothing()
    {
        using var game = new Game();
        var screen = new Screen(game);
        Walk(game, MoveDirection.Forward, MoveDirection.Left);
        screen.Enter();
        var bank = screen.Bank!;
        // 1000 gold carried and 0 in the bank, each found as a formatted label.
        Assert.True(game.Until(() => Shows(bank, 1000) && Shows(bank, 0)));
        var withdraw = All<StandardButton>(bank).Single(b => b.Text == GameLocale.Tr("BANK_WITHDRAW"));
        var deposit = All<StandardButton>(bank).Single(b => b.Text == GameLocale.Tr("BANK_DEPOSIT"));

        // Nothing in the bank and no amount: Withdraw sends nothing (the stand-in answers an empty tm "Enter an amount.").
        Click(withdraw);
        game.Wait(0.3);
        // The absence of the server's "Enter an amount." line is the proof that no request went
        // out.
        Assert.DoesNotContain(game.World.Chat.Lines, l => l.Text.Contains("amount"));

        Type(All<FormTextInput>(bank).Single(), "300");
        Click(deposit);
        // Depositing 300 out of 1000 leaves 700 carried and 300 banked.
        Assert.True(game.Until(() => Shows(bank, 700) && Shows(bank, 300)));
        Assert.Equal(300, game.Tester.BankGold);

        Type(All<FormTextInput>(bank).Single(), "100");
        Click(withdraw);
        // Withdrawing 100 gives 800 carried and 200 banked.
        Assert.True(game.Until(() => Shows(bank, 800) && Shows(bank, 200)));
        Assert.Equal(800, game.Tester.Gold);
    }

    [Fact]
    public void The_inn_shows_its_stock_takes_and_puts_items_and_a_saved_loadout_restores()
    {
        using var game = new Game();
        var screen = new Screen(game);
        Walk(game, MoveDirection.Forward, MoveDirection.Right);
        screen.Enter();
        // The inn stores two kinds of item, and its cards show their counts.
        Assert.True(game.Until(() => screen.Inn != null && Cards(screen.Inn, ItemSlotGestureZone.InnStorage).Count == 2));
        var inn = (InnPanel)screen.Inn!;
        Assert.Equal("x 10", Cards(inn, ItemSlotGestureZone.InnStorage)[500]);

        inn.OnSlotDoubleClick(ItemSlotGestureContext.InnStorage(CardIndex(inn, ItemSlotGestureZone.InnStorage, 501)));
        Assert.True(game.Until(() => game.World.Inventory.Bags.Any(s => s.Id == 501) &&
                                     !Cards(inn, ItemSlotGestureZone.InnStorage).ContainsKey(501)));
        Assert.True(game.Until(() => Cards(inn, ItemSlotGestureZone.InnBag).ContainsKey(502)));
        inn.OnSlotDoubleClick(ItemSlotGestureContext.InnBag(CardIndex(inn, ItemSlotGestureZone.InnBag, 502)));
        Assert.True(game.Until(() => Cards(inn, ItemSlotGestureZone.InnStorage).ContainsKey(502) &&
                                     game.World.Inventory.Bags.All(s => s.Id != 502)));

        // Slot 1 of the loadout rows (hidden in this build: InnPanel.ShowLoadoutUi): load, add, save.
        var slot1 = All<TextureButton>(inn).Take(3).ToList();
        // Snapshot taken before saving, so the later load can be compared against it.
        var saved = BagContents(game);
        slot1[2].EmitSignal("Pressed");
        Click(All<StandardButton>(inn).Single(b => b.Text == GameLocale.Tr("INN_STORE_ALL")));
        // Store All must empty every bag slot, so the load that follows has to fetch everything
        // back.
        Assert.True(game.Until(() => game.World.Inventory.Bags.All(s => s.IsEmpty)));
        slot1[0].EmitSignal("Pressed");
        Assert.True(game.Until(() => BagContents(game).SequenceEqual(saved)));
        // Item 501 is in the snapshot because it was taken out of the inn earlier in this test.
        Assert.Contains((500u, 5u), saved);
        Assert.Contains((501u, 1u), saved);

        // Adding the loadout fetches only what the bag lacks: nothing now.
        slot1[1].EmitSignal("Pressed");
        // Gives a wrongly sent fetch time to land before the count is checked.
        game.Wait(0.3);
        Assert.Equal(5u, game.World.Inventory.Bags.Single(s => s.Id == 500).Count);
    }

    /// <summary>
    /// Sorted tuples of id and count, so two snapshots compare equal whatever slots the items
    /// landed in.
    /// </summary>
    private static List<(uint Id, uint Count)> BagContents(Game game) =>
        game.World.Inventory.Bags.Where(s => !s.IsEmpty).Select(s => (s.Id, s.Count)).OrderBy(x => x).ToList();

    /// <summary>
    /// Currency 0 is gold; -1 when it is absent, so no expected amount can match by accident.
    /// </summary>
    private static long Gold(Game game) => game.World.CurrencyCatalog.Find(0)?.Value ?? -1;

    private static bool Shows(Node panel, long amount) =>
        All<Label>(panel).Any(l => l.Text == ShopMoneyFormat.FormatAmount(amount));

    /// <summary>A left click on a project button, as the engine delivers it (no container layout here sizes it).</summary>
    private static void Click(Control button)
    {
        // A button left at zero size has no area around the press point, so it is given a size
        // first.
        if (button.Size.X < 1 || button.Size.Y < 1)
            button.Size = new Vector2(100, 48);
        // Press and release at the same point inside the button, as one left click.
        var at = new Vector2(1, 1);
        button.DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at });
        button.DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at });
    }

    /// <summary>Typing into a field: its text, then the engine's text_changed.</summary>
    private static void Type(FormTextInput field, string text)
    {
        field.Text = text;
        // Setting the text from code does not raise text_changed, so the signal is emitted by hand
        // for the panel's listeners.
        field.Input.EmitSignal("TextChanged", text);
    }

    /// <summary>
    /// Moves one step at a time and waits until the location id changes, so a step that moves
    /// nowhere fails the test.
    /// </summary>
    private static void Walk(Game game, params MoveDirection[] steps)
    {
        foreach (var step in steps)
        {
            int from = game.World.Loc.ID;
            game.Session.MoveTo(step);
            Assert.True(game.Until(() => game.World.Loc.ID != from));
        }
    }

    /// <summary>
    /// Opens the market shop panel and returns it once its catalog accepts gestures.
    /// </summary>
    private static ShopPanel EnterShop(Game game)
    {
        var screen = new Screen(game);
        Walk(game, MoveDirection.Forward);
        screen.Enter();
        Assert.True(game.Until(() => screen.Shop is ITradeSlotHost { IsCatalogReadyForGestures: true }));
        return (ShopPanel)screen.Shop!;
    }

    /// <summary>The item cards a panel shows in a zone, by item id: the texts written on each.</summary>
    private static Dictionary<uint, string> Cards(Node panel, ItemSlotGestureZone zone) =>
        All<ShopTradeSlotView>(panel)
            .Where(s => s.Visible && s.GestureZone == zone && s.HasMeta("ds_hint_kind"))
            .ToDictionary(s => (uint)(long)s.GetMeta("ds_item_id"),
                s => string.Join(" ", All<Label>(s).Where(l => l.Visible && !string.IsNullOrEmpty(l.Text)).Select(l => l.Text)));

    /// <summary>
    /// Slot index of the first visible card in the zone holding the given item; First throws when
    /// no such card exists.
    /// </summary>
    private static int CardIndex(Node panel, ItemSlotGestureZone zone, uint id) =>
        All<ShopTradeSlotView>(panel)
            .First(s => s.Visible && s.GestureZone == zone && s.HasMeta("ds_hint_kind") && (long)s.GetMeta("ds_item_id") == id)
            .SlotIndex;

    /// <summary>
    /// What the game screen does for these jobs and cannot do here (its scene is missing): the enter button
    /// (GameScreen.cs OnLocationEnterPressed), and the shop and inn watchers (GameScreen.3.cs OnShopStateChanged,
    /// GameScreen.2.cs OnInnStateChanged) that open the panels, as SlidePanelCatalog creates them, only for a pending enter.
    /// </summary>
    private sealed class Screen
    {
        /// <summary>
        /// Holds the game whose world events drive the panels this screen opens.
        /// </summary>
        private readonly Game _game;

        public Screen(Game game)
        {
            _game = game;
            // All three handlers stay subscribed for the game's lifetime; nothing unsubscribes
            // them.
            game.World.ShopChanged += OnShopStateChanged;
            game.World.InnChanged += OnInnStateChanged;
            game.World.LocationChanged += OnShopLocationChanged;
        }

        /// <summary>
        /// Null while no panel of that kind is open; each is added straight under the tree root.
        /// </summary>
        public Control? Shop { get; private set; }
        public Control? Inn { get; private set; }
        public Control? Bank { get; private set; }

        public void Enter()
        {
            var session = _game.Session;
            int locType = session.World.Loc.LocType;
            // For these location types the shop is marked as new and a pending enter is set before
            // the command goes out, so the reply finds the flag waiting.
            if (locType is (>= 4 and <= 11) or (>= 22 and <= 25) or 35 or 36)
            {
                session.World.Shop.MarkNewShop();
                session.SetPendingBuildingEnter();
            }
            else if (locType is 14 or 15)
                session.SetPendingBuildingEnter();
            else if (locType is 31 or 32)
                session.World.Shop.MarkNewShop();
            LocationEnterCommands.TrySend(session.ConnectDialog, locType);
            // The bank panel opens at once, without waiting for any reply.
            if (locType == 13)
                Bank = Open("panel.bank");
        }

        private void OnShopLocationChanged()
        {
            // Closing the shop on every move lets OnShopStateChanged free the panel when the
            // player walks away.
            if (_game.World.Shop.IsOpen)
                _game.World.Shop.Close();
        }

        private void OnShopStateChanged()
        {
            var session = _game.Session;
            var shop = session.World.Shop;
            // Private shop choices take precedence: a non-negative auto index opens that shop
            // directly, otherwise the chooser is shown, and either way this change opens no panel.
            if (session.TryConsumePendingPrivateShopChoices(out var choices, out int autoIndex))
            {
                if (autoIndex >= 0)
                    OpenPrivateShop(choices[autoIndex]);
                else
                    SelectPrivateShopDialog.Show(_game.Tree.Root, choices, OpenPrivateShop);
                return;
            }

            if (!shop.IsOpen)
            {
                // A closed shop frees any open panel and clears the reference.
                Shop?.QueueFree();
                Shop = null;
                return;
            }

            // The panel opens only when an enter is pending and it is consumed here, which is why
            // the first test's unasked enter opens nothing.
            if (Shop == null && session.ConsumePendingBuildingEnter())
                Shop = Open("panel.shop");
        }

        private void OpenPrivateShop(PrivateShopChoice choice)
        {
            var session = _game.Session;
            // The name is set before the request, so ShopName matches the chosen button once the
            // shop opens.
            session.World.Shop.SetShopName(choice.Name);
            // Marks the reply to this request as one that should open the panel.
            session.SetPendingBuildingEnter();
            ShopCommands.OpenPrivateShop(session.ConnectDialog, choice.Id);
        }

        private void OnInnStateChanged()
        {
            // Like the shop, the inn panel opens only once per pending enter.
            if (_game.World.Inn.IsOpen && Inn == null && _game.Session.ConsumePendingBuildingEnter())
                Inn = Open("panel.inn");
        }

        private Control Open(string panelId)
        {
            // Builds the panel content the same way the panel catalog does and attaches it to the
            // root, so its nodes can be found.
            var content = SlidePanelCatalog.Get(panelId).CreateContent();
            _game.Tree.Root.AddChild(content);
            return content;
        }
    }
}
