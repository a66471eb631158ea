/*
 * Each test builds either a logged-in Game or a bare Engine, drives the client's session, stores
 * or UI nodes, and waits with Until for the client to see the result. The shared steps are Open
 * for panels, Tick for a server tick, Cast and GoToRat; W names the server world's constants
 * through the extern alias. Per-character settings are saved under the key from CharacterKey and
 * read back through fresh store or panel objects, as a restart would read them.
 */
extern alias server;
using System.Reflection;
using BeldeVex.Domain;
using BeldeVex.Protocol;
using BeldeVex.Scenes;
using BeldeVex.Storage;
using BeldeVex.UI;
using BeldeVex.UI.Hotkeys;
using Godot;
using W = server::BeldeVex.StandIn.StandInWorld;
using static BeldeVex.Tests.Game;

namespace BeldeVex.Tests;

/// <summary>Skills and macros, the quick access bar, the action slots, nearby entities and combat, affects, stats and
/// hotkeys, against the stand-in server's magic and fights.</summary>
[Collection("engine")]
public class CombatTests
{
    /// <summary>
    /// This is the PersId the tests use to find the rat among nearby entities.
    /// </summary>
    const int Rat = -5001;

    /// <summary>
    /// This key is built from the account login and the player's id and names the per-character
    /// settings that the macro, quick access and action slot stores use.
    /// </summary>
    static string CharacterKey(Game game) => ClientDataPaths.BuildCharacterKey(game.World.AccountLogin, game.World.Player.ID);

    static T Open<T>(Game game, string panelId) where T : Control
    {
        var panel = (T)SlidePanelCatalog.Get(panelId).CreateContent();
        game.Tree.Root.AddChild(panel);
        // One step of the tree runs before the panel is handed back, so it has been through a
        // frame when the test reads it.
        game.Tree.Step();
        return panel;
    }

    /// <summary>Runs a server tick and waits until the client has it.</summary>
    static void Tick(Game game)
    {
        game.Server.TickNow();
        // The tick the client last had is read before waiting, and the wait ends once
        // World.LastTick changes.
        string last = game.World.LastTick;
        Assert.True(game.Until(() => game.World.LastTick != last));
    }

    static void Cast(Game game, int magicId)
    {
        // UseMagic is only called once MagicUse.CanUseNow allows it, and must then report success.
        Assert.True(game.Until(MagicUse.CanUseNow));
        Assert.True(game.Session.UseMagic(magicId));
    }

    static EntityBrief GoToRat(Game game)
    {
        // After moving left, the rat is expected in location 102; running away from a fight is
        // expected to return to location 100.
        game.Session.MoveTo(MoveDirection.Left);
        Assert.True(game.Until(() => game.World.Entities.Any(e => e.PersId == Rat)));
        var rat = game.World.Entities.Single(e => e.PersId == Rat);
        game.World.SetSelectedEntity(rat);
        return rat;
    }

    [Fact]
    public void The_skills_panel_lists_the_known_magic_and_a_saved_macro_runs_on_server_ticks_until_toggled()
    {
        using var game = new Game();
        // The macro is saved before the panel opens, so the panel and World.Magics must read it
        // from the store.
        var guard = new SkillMacro("Guard");
        guard.SpellIds.AddRange(new uint[] { W.StoneSkin, W.Heal, W.Heal });
        SkillMacroStore.Save(CharacterKey(game), new[] { guard });

        var panel = Open<SkillsPanel>(game, SlidePanelIds.Skills);

        var spells = All<SkillListRow>(panel).Where(r => r.Visible).Select(r => r.Entry.Caption);
        // Known spells are expected in alphabetical order of caption.
        Assert.Equal(new[] { "Curse", "Fire Arrow", "Heal", "Stone Skin" }, spells);
        Assert.Equal("Guard", Assert.Single(game.World.Magics.Macros).Name);

        // Toggling returns true when it starts the macro and false when it stops it.
        Assert.True(game.Session.ToggleSkillMacro(0));
        Tick(game);
        Assert.True(game.Until(() => game.World.ActiveAffects.Contains(W.StoneSkin)));
        Tick(game);
        // The macro is expected to cast one spell per tick: after the first tick Stone Skin is
        // active, and after the second MP is at most W.MaxMp − 18 (8 for Stone Skin plus 10 for
        // Heal).
        Assert.True(game.Until(() => game.World.Player.Mp <= W.MaxMp - 8 - 10)); // stone skin, then heal

        Assert.False(game.Session.ToggleSkillMacro(0));
        Assert.False(game.Session.SkillMacroRunner.IsRunning);
        // The waits before and after the tick let any late update arrive, so unchanged mana shows
        // that the stopped macro cast nothing.
        game.Wait(0.2);
        int mana = game.World.Player.Mp;
        Tick(game);
        game.Wait(0.2);
        Assert.Equal(mana, game.World.Player.Mp);
    }

    [Fact]
    public void Ten_saved_macros_and_a_macro_of_eleven_spells_load_in_their_order()
    {
        using var engine = new Engine();
        string characterKey = ClientDataPaths.BuildCharacterKey("tester", 1);
        var macros = Enumerable.Range(1, 10).Select(i => new SkillMacro("Macro " + i)).ToList();
        // The tenth macro holds eleven spell ids, 1 to 11, and both the macro order and its spell
        // order must survive saving and loading.
        macros[9].SpellIds.AddRange(Enumerable.Range(1, 11).Select(i => (uint)i));
        SkillMacroStore.Save(characterKey, macros);

        var magics = new PlayerMagicList();
        magics.BindCharacter(characterKey);
        Assert.Equal(macros.Select(m => m.Name), magics.Macros.Select(m => m.Name));
        Assert.Equal(macros[9].SpellIds, magics.Macros[9].SpellIds);
    }

    [Fact]
    public void A_spell_dropped_on_the_quick_access_bar_is_kept_for_the_character_and_cast_from_it()
    {
        using var game = new Game();
        var bar = new QuickAccessPanel();
        game.Tree.Root.AddChild(bar);
        game.Tree.Step();
        // The layout gives the slots a place on screen, so the centre of the first slot's global
        // rect hits that slot.
        bar.ApplyRegionLayout(0f, 0f, 400f, 400f); // as the game screen's layout places it

        var slot = All<QuickAccessSlotView>(bar).First();
        Assert.True(QuickAccessPanel.TryDropSpellOnHit(slot.GetGlobalRect().GetCenter(), default, false, W.StoneSkin));
        // The bar is queued for freeing and one step frees it, so the store is read back with no
        // bar alive.
        bar.QueueFree();
        game.Tree.Step();

        var stored = QuickAccessStore.Load(CharacterKey(game)).GetSlot(0, slot.SlotIndex);
        Assert.True(QuickAccessSkillRef.TryParseSpellId(stored, out uint spellId));
        Assert.Equal((uint)W.StoneSkin, spellId);
        // Another character's key must still have that slot empty, so quick access bindings are
        // kept per character.
        Assert.True(QuickAccessStore.Load(ClientDataPaths.BuildCharacterKey("alice", 1002)).GetSlot(0, slot.SlotIndex).IsEmpty);

        // A new panel must load the stored spell on its own, and activating the slot casts it.
        var restarted = new QuickAccessPanel();
        game.Tree.Root.AddChild(restarted);
        game.Tree.Step();
        Assert.True(game.Until(MagicUse.CanUseNow));
        Assert.True(restarted.TryActivateSlot(slot.SlotIndex));
        Assert.True(game.Until(() => game.World.ActiveAffects.Contains(W.StoneSkin)));
    }

    [Fact]
    public void The_bottom_action_slots_keep_their_bindings_across_a_restart_and_drop_an_unknown_id()
    {
        using var engine = new Engine();
        string key = ClientDataPaths.BuildCharacterKey("tester", 1001);
        var bindings = ActionButtonSlotStore.Load(key);
        bindings.SetPanelId(2, SlidePanelIds.Stats);
        ActionButtonSlotStore.Save(key, bindings);

        var config = new ConfigFile();
        config.Load(ClientDataPaths.CharacterSettingsConfig(key));
        // An unknown panel id is written straight into the settings file under "slot3".
        config.SetValue("action_buttons", "slot3", "panel.nowhere");
        config.Save(ClientDataPaths.CharacterSettingsConfig(key));

        var restarted = ActionButtonSlotStore.Load(key);
        Assert.Equal(SlidePanelIds.Stats, restarted.GetPanelId(2));
        // Index 3 is expected to fall back to the default bindings' value, index 2 to keep Stats,
        // and index 1, never changed, to stay Skills.
        Assert.Equal(new ActionButtonBindings().GetPanelId(3), restarted.GetPanelId(3));
        Assert.Equal(SlidePanelIds.Skills, restarted.GetPanelId(1));
    }

    [Fact]
    public void A_nearby_rat_is_listed_attacked_examined_and_run_away_from_only_in_combat()
    {
        using var game = new Game();
        var rat = GoToRat(game);

        // Running away outside a fight is expected to give a "not in a fight" chat line and leave
        // the player in location 102.
        game.Session.ConnectDialog.RunAway();
        Assert.True(game.Until(() => game.World.Chat.Lines.Any(l => l.Text.Contains("not in a fight"))));
        Assert.Equal(102, game.World.Loc.ID);

        game.Session.AttackEntity(rat);
        Assert.True(game.Until(() => game.World.InCombat));
        Assert.Equal(EntityIdentity.From(rat), game.World.AttackTargetIdentity);
        game.Session.ExamineEntity(rat);
        Assert.True(game.Until(() => game.World.Chat.Lines.Any(l => l.Text.Contains("Rat: level 1, health 30/30"))));

        Tick(game);
        // One tick of the fight must lower both the player's HP and the rat's shown HP.
        Assert.True(game.Until(() => game.World.Player.Hp < W.MaxHp
            && game.World.Entities.Single(e => e.PersId == Rat).DisplayHp < 73));

        game.Session.ConnectDialog.RunAway();
        Assert.True(game.Until(() => game.World.Loc.ID == 100));
        Assert.False(game.World.InCombat);
    }

    [Fact]
    public void Beating_the_rat_gives_experience_ends_the_fight_and_the_bars_show_the_servers_pools()
    {
        using var game = new Game();
        var rat = GoToRat(game);
        game.Session.AttackEntity(rat);
        Assert.True(game.Until(() => game.World.InCombat));

        // At most ten ticks are run, stopping early once the fight has ended; the rat is expected
        // to be beaten within them and to give 10 experience.
        for (int round = 0; round < 10 && game.World.InCombat; round++)
            Tick(game);
        Assert.False(game.World.InCombat);
        Assert.True(game.Until(() => game.World.Player.Experience == 10));

        var bar = new StatTextureBar();
        game.Tree.Root.AddChild(bar);
        var view = CombatantView.FromPlayer(game.World.Player, null);
        bar.SetStatText(view.StatHp, view.StatMaxHp);
        // The bar shows current and maximum HP as "hp / max", with the server's values for the
        // tester.
        Assert.Equal($"{game.Tester.Hp} / {W.MaxHp}", All<Label>(bar).Single().Text);
    }

    [Fact]
    public void Affects_appear_with_their_time_in_the_grid_and_the_stats_panel_and_expire()
    {
        using var game = new Game();
        var stats = Open<StatsPanel>(game, SlidePanelIds.Stats);
        var grid = new AffectGridView();
        game.Tree.Root.AddChild(grid);
        // Before any affect the AC row shows "-" for base and magic and 0 as the total, and the HP
        // total is 100.
        Assert.Equal(new[] { "-", "-", "0" }, StatCells(stats, "STATS_AC"));
        Assert.Equal("100", StatCells(stats, "STATS_HP")[2]);

        Cast(game, W.StoneSkin);
        Assert.True(game.Until(() => game.World.ActiveAffects.Contains(W.StoneSkin)));
        var slot = All<AffectIconView>(grid).First(s => s.AffectId == W.StoneSkin);
        Assert.Equal(6, StoneSkin(game).InitialRemainingSeconds);
        // Remaining seconds are shown with two digits: the 6 seconds at cast give "Stone Skin
        // [1]\n00:06".
        Assert.Equal($"Stone Skin [1]\n00:{StoneSkin(game).RemainingSeconds:D2}", slot.TooltipText);
        // Stone Skin is expected to add 3 to the magic AC cell.
        Assert.True(game.Until(() => StatCells(stats, "STATS_AC")[1] == "+3"));

        int remaining = StoneSkin(game).RemainingSeconds;
        Tick(game);
        Assert.True(StoneSkin(game).RemainingSeconds < remaining);
        Assert.Equal($"Stone Skin [1]\n00:{StoneSkin(game).RemainingSeconds:D2}", slot.TooltipText);
        // Up to three more ticks are run, stopping early once the affect is gone; then the grid
        // and the stats panel must both drop it.
        for (int tick = 0; tick < 3 && game.World.ActiveAffects.Contains(W.StoneSkin); tick++)
            Tick(game);
        Assert.True(game.Until(() => !game.World.ActiveAffects.Contains(W.StoneSkin)));
        Assert.True(game.Until(() => All<AffectIconView>(grid).All(s => s.AffectId != W.StoneSkin)));
        Assert.True(game.Until(() => StatCells(stats, "STATS_AC")[1] == "-"));
    }

    [Fact]
    public void A_curse_on_the_rat_shows_in_the_targets_affect_grid()
    {
        using var game = new Game();
        GoToRat(game);
        var grid = new AffectGridView { ShowSelectedTarget = true };
        game.Tree.Root.AddChild(grid);

        Cast(game, W.Curse);
        // Find may return null before the rat's affects arrive, hence the comparison with true.
        Assert.True(game.Until(() => game.World.EntityAffects.Find(Rat)?.Contains(W.Curse) == true));
        Assert.True(game.Until(() => All<AffectIconView>(grid).Any(s => s.AffectId == W.Curse)));
    }

    static PlayerAffect StoneSkin(Game game)
    {
        var affects = new List<PlayerAffect>();
        // Single throws unless exactly one visible affect has Stone Skin's id.
        game.World.ActiveAffects.CopyVisible(affects, 18);
        return affects.Single(a => a.Id == W.StoneSkin);
    }

    /// <summary>Base, magic and total of the stats panel's row named by the locale key.</summary>
    static string[] StatCells(StatsPanel panel, string nameKey)
    {
        // The row is found by its first label's text, the translated name; its labels are then
        // read by position, so base, magic and total must stay at label indexes 1, 4 and 6.
        var row = All<HBoxContainer>(panel).First(r =>
            r.GetChildren().OfType<Label>().FirstOrDefault()?.Text == Autoload.GameLocale.Tr(nameKey));
        var cells = row.GetChildren().OfType<Label>().Select(l => l.Text).ToArray();
        return new[] { cells[1], cells[4], cells[6] };
    }

    [Fact]
    public void The_desktop_hotkeys_route_from_a_window_to_attack_and_run_away()
    {
        using var game = new Game();
        GoToRat(game);
        // The game screen's scene (game_screen.tscn) is not here, so its _Ready does not run: its desktop map is
        // configured as _Ready does it, and the router handed its handler as _EnterTree does.
        var screen = new GameScreen();
        typeof(GameScreen).GetMethod("ConfigureGameHotkeys", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(screen, null);
        GameHotkeyRouter.Handler = screen.TryHandleHotkey;
        var window = new Window();
        // The forwarder is given its expected node name inside a separate Window, so the keys
        // pushed next reach the game's handler from a window other than the screen.
        window.AddChild(new GameHotkeyForwarder { Name = GameHotkeyForwarder.NodeName });
        game.Tree.Root.AddChild(window);

        game.Tree.PushInput(new InputEventKey { Keycode = Key.A, Pressed = true });
        Assert.True(game.Until(() => game.World.InCombat));

        // Ctrl+R is expected not to run away: after the wait the player is still in location 102,
        // while a plain R then leads back to location 100 and out of combat.
        game.Tree.PushInput(new InputEventKey { Keycode = Key.R, Pressed = true, CtrlPressed = true });
        game.Wait(0.2);
        Assert.Equal(102, game.World.Loc.ID);
        game.Tree.PushInput(new InputEventKey { Keycode = Key.R, Pressed = true });
        Assert.True(game.Until(() => game.World.Loc.ID == 100 && !game.World.InCombat));
        // The router's handler is static, so it is reset here to stop it pointing at the screen
        // that is freed next.
        GameHotkeyRouter.Handler = null;
        screen.Free();
    }
}
