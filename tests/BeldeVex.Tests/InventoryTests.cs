extern alias server;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Items;
using BeldeVex.Scenes.Radial;
using BeldeVex.Storage;
using BeldeVex.UI;
using Godot;
using server::BeldeVex.StandIn;
using static BeldeVex.Tests.Game;

namespace BeldeVex.Tests;

/// <summary>The inventory panel, the item menu, the chest choice, flowers, the ground panel, the quantity picker and
/// the item info cache, against the stand-in server's world (tester's bag: apples, shield, ..., furnace 5, roses 6,
/// ring 7, potions 8, chest 9; a sword worn in slot 0; apples and potions on the ground of the square).</summary>
[Collection("engine")]
public class InventoryTests
{
    [Fact]
    public void The_inventory_panel_shows_the_bag_and_equipment_the_server_sent_with_the_weight()
    {
        using var game = new Game();
        var panel = OpenInventory(game);

        var bag = Bag(panel);
        // Compares cell by cell against the server's own bag. An empty server cell skips the item
        // check, and a count label appears only for stacks above one: a stack of 4 shows ×4, and a
        // stack of 1 shows an empty string.
        for (int i = 0; i < game.Tester.Bag.Length; i++)
        {
            var stack = game.Tester.Bag[i];
            Assert.True(stack == null || bag[i].MatchesItem(stack.Id, stack.Modif), $"bag {i}");
            Assert.Equal(stack is { Count: > 1 } ? "×" + stack.Count : "", CountOn(bag[i]));
        }
        Assert.True(Equipment(panel, 0).MatchesItem(501, 0));
        var weight = game.Server.World.Weight(game.Tester);
        // The weight bar holds exactly one Label. Its text is elements 1 and 2 of the server's
        // Weight result, joined by a slash.
        Assert.Equal($"{weight[1]} / {weight[2]}", All<Label>(All<InventoryWeightBar>(panel).Single()).Single().Text);
    }

    [Fact]
    public void Using_items_from_the_bag_sends_the_use_and_the_servers_answer_changes_the_bag_the_equipment_and_the_flowers()
    {
        using var game = new Game();
        var panel = OpenInventory(game);
        var flowers = All<InventoryFlowersPanel>(panel).Single();
        // Before any use exactly one flower slot is filled, and the others are placeholders.
        Assert.Equal(1, All<FlowersSlotView>(flowers).Count(s => !s.IsPlaceholder));

        // Bag 8 holds four potions (the picker test clamps nine to 4), so one use leaves three.
        panel.OnSlotDoubleClick(ItemSlotGestureContext.InventoryBag(8));
        // Until steps frames so the server's answer is read and applied, and the view's label is
        // checked only after the server's count has changed.
        Assert.True(game.Until(() => game.Tester.Bag[8]?.Count == 3));
        Assert.Equal("×3", CountOn(Bag(panel)[8]));

        // A ring is put on by the server: the client only emptied the bag cell.
        panel.OnSlotDoubleClick(ItemSlotGestureContext.InventoryBag(7));
        Assert.True(game.Until(() => Equipment(panel, 10).MatchesItem(503, 0)));
        Assert.True(game.World.Inventory.Bags[7].IsEmpty);

        // A rose joins the presents: a second flower, and the bonus the server counts.
        panel.OnSlotDoubleClick(ItemSlotGestureContext.InventoryBag(6));
        Assert.True(game.Until(() => All<FlowersSlotView>(flowers).Count(s => !s.IsPlaceholder) == 2));
        Assert.True(game.Until(() => All<Label>(panel).Any(l => l.Text == "20%")));
        // One rose is left in bag 6 after the use, so the stack held two, which matches the drop
        // of two roses in the menu test.
        Assert.Equal(1u, game.World.Inventory.Bags[6].Count);
    }

    [Fact]
    public void Moving_part_of_a_stack_asks_the_count_through_the_picker_and_a_stack_dropped_leaves_the_bag()
    {
        using var game = new Game();
        var panel = OpenInventory(game);
        var bag = Bag(panel);
        // Without this, every cell would sit at the same position, so the centre of the third cell
        // would not be a distinct drop point.
        LayOutGrid(All<BagSlotGrid>(panel).Single());

        // Four potions dragged onto the empty third cell: the picker asks how many, more than the stack is not offered.
        Drag(game, panel, 8, Center(bag[2]));
        // The picker opens under the root, outside the panel, so it is searched from the root.
        var picker = All<ShopItemCountDialog>(game.Tree.Root).Single();
        // One frame is run before the count field is looked up.
        game.Tree.Step(0.05);
        var count = All<FormTextInput>(picker).Single();
        Type(count, "9");
        // The typed 9 is cut back to the stack size of 4 by the field's handler.
        Assert.Equal("4", count.Text);
        Type(count, "3");
        Click(All<StandardButton>(picker).Single(b => b.Text == "SHOP_ACCEPT"));
        // Three of the four potions go to bag 2, and one stays in bag 8.
        Assert.True(game.Until(() => game.Tester.Bag[2]?.Count == 3 && game.Tester.Bag[8]?.Count == 1));
        // Cells 3 and 4 show no count, so the three went only to cell 2. Cell 8 shows nothing
        // because a single item gets no label.
        Assert.Equal(["×3", "", "", ""], new[] { 2, 3, 4, 8 }.Select(i => CountOn(bag[i])));

        // The three dragged onto the drop zone lie on the ground.
        Drag(game, panel, 2, All<InventoryDropZone>(panel).Single().GetGlobalRect().GetCenter());
        // Two potions already lay on the ground, and 2 + 3 dropped gives the 5 awaited here.
        Assert.True(game.Until(() => game.World.LocationGround.Entries.Any(e => e.Id == 505 && e.Count == 5)));
        Assert.Null(game.Tester.Bag[2]);
        Assert.True(game.World.Inventory.Bags[2].IsEmpty);
    }

    [Fact]
    public void The_item_menu_lists_its_actions_and_they_use_equip_drop_and_smelt_all()
    {
        using var game = new Game();
        // Waits for the item info of every occupied slot, because the menu builder reads the info
        // of the cell it opens for.
        game.Until(() => game.World.Inventory.AllOccupiedSlots().All(s => game.World.Items.TryGet(s.Id, s.Modif, out _)));
        var world = game.World;
        var actions = new InventoryItemMenuActions(game.Tree.Root, world, CharacterKey(world), () => { });

        // Cell 20 is bag 8, the potions. The expected hints fix both which actions appear and
        // their order.
        var potion = Menu(world, actions, 20);
        Assert.Equal(["INV_MENU_SMELT_ONE", "INV_MENU_USE", "INV_MENU_COPY_HINT", "INV_MENU_DROP", "INV_MENU_FAVORITE_ADD"],
            potion.Select(i => i.Hint));
        Activate(potion, "INV_MENU_USE");
        Assert.True(game.Until(() => world.Inventory.Bags[8].Count == 3 && game.Tester.Bag[8]?.Count == 3));

        // Cell 19 is bag 7, the ring. Equipping it on the left puts it in equipment slot 11, not
        // the slot 10 that a plain use chose in the bag test.
        Activate(Menu(world, actions, 19), "INV_MENU_EQUIP_LEFT");
        Assert.True(game.Until(() => world.Inventory.Equipment[11].Id == 503 && world.Inventory.Bags[7].IsEmpty));

        // Cell 18 is bag 6: both roses go to the ground as one entry with a count of two.
        Activate(Menu(world, actions, 18), "INV_MENU_DROP");
        Assert.True(game.Until(() => world.LocationGround.Entries.Any(e => e.Id == 506 && e.Count == 2)));
        Assert.True(world.Inventory.Bags[6].IsEmpty);

        // A drop of none is not sent (the server would refuse it aloud); then the furnace smelts the bag's equipment.
        actions.DropItem(20, 0);
        // Cell 17 is bag 5, the furnace. Its menu warns that smelting here gives no bonus.
        var furnace = Menu(world, actions, 17);
        Assert.Contains("INV_MENU_SMELT_ALL_NO_BONUS", furnace.Select(i => i.Hint));
        Activate(furnace, "INV_MENU_SMELT_ALL");
        // One frame is run before the confirmation's UI_YES button is looked up from the root.
        game.Tree.Step(0.05);
        Click(All<StandardButton>(game.Tree.Root).Single(b => b.Text == "UI_YES"));
        // Smelting empties the first two bag cells.
        Assert.True(game.Until(() => world.Inventory.Bags[0].IsEmpty && world.Inventory.Bags[1].IsEmpty));
        Assert.True(game.Tester.Gold > 1000);
        // Currency 0 in the client's catalog must catch up with the server's new gold.
        Assert.True(game.Until(() => world.CurrencyCatalog.Find(0)?.Value == game.Tester.Gold));
        Assert.DoesNotContain(world.Chat.Lines, l => l.Text.Contains("Cannot drop"));
    }

    [Fact]
    public void A_chest_offers_its_rewards_and_the_chosen_one_is_used()
    {
        using var game = new Game();
        var panel = OpenInventory(game);

        // A double click on the chest opens the choice dialog at once, so the dialog is found
        // without waiting for frames.
        panel.OnSlotDoubleClick(ItemSlotGestureContext.InventoryBag(9));
        var dialog = All<ChestChoiceDialog>(game.Tree.Root).Single();
        var rewards = All<ChestRewardSlot>(dialog).ToList();
        // Only the first four reward slots are checked, and the fourth holds no item.
        Assert.Equal([505u, 503u, 600u, 0u], rewards.Take(4).Select(r => r.ItemId));
        Assert.Equal([3, 1, 2, 0], rewards.Take(4).Select(r => r.Count));
        var apply = All<StandardButton>(dialog).Single(b => b.Text == "CHEST_APPLY");
        // Apply stays disabled until a reward is chosen.
        Assert.True(apply.Disabled);

        // A left press alone selects the third reward, 2 of item 600; no release is sent.
        rewards[2].DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        Click(apply);

        // The chosen reward may land in any bag cell, so every cell is searched. The chest is then
        // gone on both the client and the server.
        Assert.True(game.Until(() => game.World.Inventory.Bags.Any(b => b.Id == 600 && b.Count == 2)));
        Assert.True(game.World.Inventory.Bags[9].IsEmpty);
        Assert.Null(game.Tester.Bag[9]);
    }

    [Fact]
    public void The_ground_panel_lists_what_lies_here_and_picking_up_moves_it_to_the_bag()
    {
        using var game = new Game();
        // The panel is made by hand and filled from the current ground with Refresh. Refresh is
        // called again after the first pick-up so the panel lists what is left.
        var ground = new LocationGroundPanel();
        game.Tree.Root.AddChild(ground);
        ground.Refresh(game.World.LocationGround);
        var icons = All<GroundEntryIcon>(ground).ToList();
        // The entries are the apples (500) and then the potions (505), in that order.
        Assert.Equal([500, 505], icons.Select(i => i.Entry!.Id));

        icons[0].DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, DoubleClick = true });
        Assert.True(game.Until(() => game.World.LocationGround.Entries.Count == 1));
        // The three apples from the ground now form a bag stack of 3.
        Assert.Contains(game.World.Inventory.Bags, b => b.Id == 500 && b.Count == 3);

        ground.Refresh(game.World.LocationGround);
        // The panel's only button picks up everything left, here the two potions, so bag 8 goes
        // from 4 to 6.
        Click(All<StandardButton>(ground).Single());
        Assert.True(game.Until(() => !game.World.LocationGround.HasEntries));
        Assert.Equal(6u, game.World.Inventory.Bags[8].Count);
        // The server's ground list under key 100 is empty as well.
        Assert.Empty(game.Server.World.Ground[100]);
    }

    [Fact]
    public void The_item_info_cache_asks_for_unknown_items_in_batches_and_keeps_the_answers_on_disk()
    {
        using var game = new Game();
        // The login's own requests (bag, equipment, ground) answered first.
        game.Until(() => game.World.Inventory.AllOccupiedSlots().Select(s => (s.Id, s.Modif))
            .Concat(game.World.LocationGround.Entries.Select(e => ((uint)e.Id, e.Modif)))
            .All(k => game.World.Items.TryGet(k.Item1, k.Item2, out _)));
        // The server's log may be called off the test thread, so the batch sizes go into a
        // concurrent queue.
        var batches = new System.Collections.Concurrent.ConcurrentQueue<int>();
        game.Server.Log = line =>
        {
            var m = System.Text.RegularExpressions.Regex.Match(line, @"item info for (\d+) items");
            if (m.Success)
                batches.Enqueue(int.Parse(m.Groups[1].Value));
        };

        // Twelve unknown ids, 600 to 611, requested in a row go out as one request of 10 and one
        // of 2. This holds only because the wait above let the login's own requests finish first.
        for (uint gem = 600; gem < 612; gem++)
            game.World.Items.GetOrRequest(gem);
        Assert.True(game.Until(() => game.World.Items.TryGet(611, 0, out _) && game.World.Items.TryGet(600, 0, out _)));
        Assert.Equal([10, 2], batches);

        game.World.Items.FlushPersistBlocking();
        var restarted = new ItemCatalog();
        restarted.Initialize(GameLocale.Instance.CurrentLocale);
        Assert.True(restarted.TryGet(611, 0, out var gem12));
        // Id 611 is the twelfth gem counted from 600, hence Gem 12.
        Assert.Equal("Gem 12", gem12.Caption);
    }

    /// <summary>The inventory as SlidePanelCatalog creates it, in the tree, once the bag's item infos are in.</summary>
    static InventoryPanel OpenInventory(Game game)
    {
        // The catalog key gives the same content the slide panel would show.
        var panel = (InventoryPanel)SlidePanelCatalog.Get("panel.inventory").CreateContent();
        game.Tree.Root.AddChild(panel);
        Assert.True(game.Until(() => game.World.Inventory.AllOccupiedSlots().All(s => game.World.Items.TryGet(s.Id, s.Modif, out _))));
        // One more frame lets the slot views show the item infos that just arrived.
        game.Tree.Step(0.05);
        return panel;
    }

    static IReadOnlyList<ItemSlotView> Bag(InventoryPanel panel) => All<BagSlotGrid>(panel).Single().Slots;

    static ItemSlotView Equipment(InventoryPanel panel, int slot) => All<EquipmentSlotPanel>(panel).Single()[slot];

    /// <summary>
    /// Joins the texts of all labels in the slot, so an empty slot or a single item gives an empty
    /// string.
    /// </summary>
    static string CountOn(ItemSlotView slot) => string.Concat(All<Label>(slot).Select(l => l.Text));

    /// <summary>
    /// The per-character key for the client's data paths, built from the login and the player id.
    /// </summary>
    static string CharacterKey(WorldState world) => ClientDataPaths.BuildCharacterKey(world.AccountLogin, world.Player.ID);

    /// <summary>The menu GameScreen opens for an inventory cell (its scene, action_menu.tscn, is not written).</summary>
    static List<RadialMenuItem> Menu(WorldState world, InventoryItemMenuActions actions, int cell)
    {
        // Cells 0 to 11 are equipment and cells from 12 on are the bag, so cell 20 reads bag 8.
        var stack = cell < 12 ? world.Inventory.Equipment[cell] : world.Inventory.Bags[cell - 12];
        // TryBuild must succeed for every cell the tests open, or the test fails here.
        Assert.True(InventoryItemMenuBuilder.TryBuild(new InventoryItemMenuBuilder.MenuContext
        {
            World = world,
            InventoryCell = cell,
            Stack = stack,
            Info = world.Items.GetOrRequest(stack.Id, stack.Modif),
            CharacterKey = CharacterKey(world),
            Actions = actions,
        }, out var items));
        return items;
    }

    /// <summary>
    /// Runs the action of the single item with that hint, and fails if there is none or more than
    /// one.
    /// </summary>
    static void Activate(List<RadialMenuItem> menu, string hint) => menu.Single(i => i.Hint == hint).OnActivated!();

    /// <summary>What the engine's GridContainer does: cells in rows of its column count, 2 px apart.</summary>
    static void LayOutGrid(GridContainer grid)
    {
        var cells = grid.GetChildren().OfType<Control>().ToList();
        for (int i = 0; i < cells.Count; i++)
            cells[i].Position = new Vector2(i % grid.Columns * 77, i / grid.Columns * 77);
    }

    static Vector2 Center(Control control) => control.GetGlobalRect().GetCenter();

    /// <summary>A bag cell held until the long press starts the drag (the slot's gesture tracker), then the mouse
    /// moved to <paramref name="to"/> and let go.</summary>
    static void Drag(Game game, InventoryPanel panel, int bagIndex, Vector2 to)
    {
        var from = Center(Bag(panel)[bagIndex]);
        // The press is pushed through the tree before the long press is reported, so the drag
        // starts with the button held.
        Mouse(game, from, pressed: true);
        panel.OnSlotLongPressDrag(ItemSlotGestureContext.InventoryBag(bagIndex), from);
        // A frame passes before the release at the target ends the drag.
        game.Tree.Step(0.05);
        Mouse(game, to, pressed: false);
    }

    /// <summary>
    /// ButtonMask reports the left button held on press and none on release, and Position and
    /// GlobalPosition are set to the same root point.
    /// </summary>
    static void Mouse(Game game, Vector2 at, bool pressed) => game.Tree.PushInput(new InputEventMouseButton
        { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = at, GlobalPosition = at, ButtonMask = pressed ? MouseButtonMask.Left : 0 });

    static void Type(FormTextInput field, string text)
    {
        field.Input.Text = text;
        // Setting Text on a Godot LineEdit does not emit TextChanged, so the signal is emitted by
        // hand to run the field's handler, which clamps the count.
        field.Input.EmitSignal("TextChanged", text);
    }

    /// <summary>A press and release inside the button, laid out at its minimum size as a container would.</summary>
    static void Click(Control button)
    {
        // Unlike Game.Click, which this one hides inside the class, the size is always set. It is
        // one pixel over the minimum so the press at (1, 1) falls inside even when the minimum
        // size is zero.
        button.Size = button.GetCombinedMinimumSize() + Vector2.One;
        button.DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = Vector2.One });
        button.DeliverGuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = Vector2.One });
    }
}
