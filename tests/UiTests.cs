/*
 * Exercises menus, inventory and editor screens, and the in-game HUD and input overlays, either in
 * a full game session or on a bare scene tree. Bare starts the engine loop with content loaded and
 * no session, so a test can add a single screen to the root and drive it. Session launches
 * single-player play past the tutorial. Helpers walk the whole node tree with All and pick visible
 * nodes by type and text with Find. They simulate presses, keys, clicks and drags by emitting
 * signals or by calling the controls' input and drag-and-drop overrides directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;
using QubeQraft.Character;
using QubeQraft.Core;
using QubeQraft.Items;
using QubeQraft.UI;
using Xunit;

namespace QubeQraft.Tests;

public class UiTests : IDisposable
{
    // The session settings are static: each test leaves them as it found them.
    private readonly (FieldInfo F, object? V)[] _config = typeof(GameConfig)
        .GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (f, f.GetValue(null))).ToArray();

    public void Dispose()
    {
        foreach (var (f, v) in _config) f.SetValue(null, v);
    }

    /// <summary>
    /// Pre-order walk: the node itself first, then each child subtree in turn, with internal
    /// children included through GetChildren(true).
    /// </summary>
    internal static IEnumerable<Node> All(Node n) => n.GetChildren(true).SelectMany(All).Prepend(n);

    /// <summary>The first visible node of type T (with that button or label text).</summary>
    internal static T Find<T>(Node root, string? text = null) where T : Node => All(root).OfType<T>().First(n =>
        (n is not CanvasItem c || c.IsVisibleInTree())
        && (text == null || (n is Button b ? b.Text : n is Label l ? l.Text : null) == text));

    /// <summary>
    /// Find's First throws when no visible button has that exact text, which fails the test at the
    /// press.
    /// </summary>
    internal static void Press(Node root, string text) => Find<Button>(root, text).EmitSignal(BaseButton.SignalName.Pressed);

    /// <summary>
    /// Sends a press, then a release; the release leaves Pressed at its default of false.
    /// </summary>
    internal static void Key(Key k)
    {
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = k, PhysicalKeycode = k });
    }

    /// <summary>
    /// Calls _GuiInput directly at the control's centre in local coordinates, which skips the
    /// viewport's hit testing, then sends the release at the same point.
    /// </summary>
    private static void Click(Control c, MouseButton button = MouseButton.Left)
    {
        var at = c.Size / 2;
        c._GuiInput(new InputEventMouseButton { ButtonIndex = button, Pressed = true, Position = at });
        c._GuiInput(new InputEventMouseButton { ButtonIndex = button, Position = at });
    }

    /// <summary>A drag from one control to another, as the viewport joins them.</summary>
    private static void Drag(Control from, Control to)
    {
        var data = from._GetDragData(Vector2.Zero);
        // If the target refuses the data, the test stops here, before _DropData is called.
        Assert.True(to._CanDropData(Vector2.Zero, data));
        to._DropData(Vector2.Zero, data);
    }

    private static SceneTree Bare()
    {
        // Content is loaded before the engine loop starts, which is given no arguments.
        GameHost.LoadContent();
        return EngineLoop.Start(Array.Empty<string>(), Array.Empty<string>());
    }

    /// <summary>A single-player session in a fresh user folder, past the first-run tutorial.</summary>
    private static (SceneTree, Player.Player) Session(params string[] args)
    {
        GameConfig.AutoStart = true;
        GameConfig.Kind = SessionKind.SinglePlayer;
        GameConfig.WorldName = "test";
        GameConfig.BuilderMode = false;
        // Clears both template keys so the new world does not start from a template or a pending
        // import.
        GameConfig.WorldTemplateKey = GameConfig.PendingImportTemplateKey = null;
        var tree = GameHost.Start(args);
        Assert.True(GameHost.RunUntil(tree, () => All(tree.Root).OfType<TutorialScreen>().Any(), 600));
        Press(tree.Root, "Pomiń");
        // A predicate that is always false makes RunUntil simply advance the loop for its whole
        // bound. Tests use this pattern as a plain wait.
        GameHost.RunUntil(tree, () => false, 2);
        return (tree, Find<Player.Player>(tree.Root));
    }

    [Fact]
    public void MainMenuCopiesAndDeletesWorlds()
    {
        var tree = GameHost.Start();
        System.IO.Directory.CreateDirectory(EngineLoop.UserDir + "/saves");
        // Writes a save file directly: two 32-bit unsigned values, then the 64-bit value 777,
        // which the world list shows on the second line of the entry.
        using (var w = new System.IO.BinaryWriter(System.IO.File.Create(EngineLoop.UserDir + "/saves/Dolina.dat")))
        { w.Write(0x51514B31u); w.Write(2u); w.Write(777UL); }
        var menu = Find<MainMenu>(tree.Root);
        Press(menu, "Graj");
        // Pressing Graj lists the worlds as toggle-mode buttons. The first one's text starts with
        // the file's name, then 777 on the next line.
        Assert.StartsWith("Dolina\nziarno 777", All(menu).OfType<Button>().First(b => b.ToggleMode).Text);

        Press(menu, "Kopiuj");
        // Confirms the most recently added ConfirmationDialog by emitting Confirmed, in place of
        // clicking its OK button.
        All(menu).OfType<ConfirmationDialog>().Last().EmitSignal(AcceptDialog.SignalName.Confirmed);
        Assert.Equal(new[] { "Dolina", "Dolina_kopia" }, Persistence.SaveManager.ListWorlds().OrderBy(n => n));
        // The copy adds a second visible world entry, which the following delete acts on.
        Assert.Equal(2, All(menu).OfType<Button>().Count(b => b.ToggleMode && b.IsVisibleInTree()));
        Press(menu, "Usuń");   // the copy is selected
        All(menu).OfType<ConfirmationDialog>().Last().EmitSignal(AcceptDialog.SignalName.Confirmed);
        Assert.Equal(new[] { "Dolina" }, Persistence.SaveManager.ListWorlds());
    }

    [Fact]
    public void JoinErrorIsShownOnceAndCleared()
    {
        var tree = GameHost.Start();
        Press(Find<MainMenu>(tree.Root), "Gra wieloosobowa");
        // Submitting host:port text sets the client kind and splits the address and port into
        // GameConfig.
        Find<LineEdit>(tree.Root).EmitSignal(LineEdit.SignalName.TextSubmitted, "127.0.0.1:1");
        Assert.Equal((SessionKind.Client, "127.0.0.1", 1), (GameConfig.Kind, GameConfig.Address, GameConfig.Port));

        // The failed join reloads into the menu, which shows the reason.
        Assert.True(GameHost.RunUntil(tree, () => All(tree.Root).OfType<AcceptDialog>().Any(), 60 * 20));
        // Once the dialog shows, the stored JoinError is null again, so a reload does not show it
        // a second time, as the following lines check.
        Assert.Null(GameConfig.JoinError);
        Assert.Contains("Nie udało się dołączyć", Find<AcceptDialog>(tree.Root).Title);
        tree.ReloadCurrentScene();
        GameHost.RunUntil(tree, () => false, 3);
        Assert.Single(All(tree.Root).OfType<MainMenu>());
        Assert.Empty(All(tree.Root).OfType<AcceptDialog>());
    }

    [Fact]
    public void JoinThatCannotStartReloadsToACleanMenuWithTheReason()
    {
        // A host name under .invalid cannot resolve, so the dialog must appear within a bound of
        // 10.
        var tree = GameHost.Start();
        Press(Find<MainMenu>(tree.Root), "Gra wieloosobowa");
        Find<LineEdit>(tree.Root).EmitSignal(LineEdit.SignalName.TextSubmitted, "nie-ma-takiego-hosta.invalid:7777");
        Assert.True(GameHost.RunUntil(tree, () => All(tree.Root).OfType<AcceptDialog>().Any(), 10));
        Assert.Contains("Nie udało się połączyć", Find<AcceptDialog>(tree.Root).DialogText);
        // No World or NetSync node may remain once the menu comes back.
        Assert.DoesNotContain(All(tree.Root), n => n is World.World or Net.NetSync);
    }

    [Fact]
    public void SlotDragMovesTheStackThroughInventoryScreen()
    {
        var tree = Bare();
        var inv = new Inventory.Inventory();
        inv.Set(20, ItemStack.Of(ItemId.Stone, 5));
        inv.Set(30, ItemStack.Of(ItemId.Stone, 60));
        var screen = new InventoryScreen();
        tree.Root.AddChild(screen);
        screen.Bind(inv);
        screen.Open();
        // Picks the visible backpack-region slot with the given index, so chest or hotbar slots
        // sharing that index are skipped.
        SlotControl Slot(int i) => All(screen).OfType<SlotControl>().First(s => s.Index == i && s.Kind == SlotControl.Region.Inventory && s.Visible);

        Drag(Slot(20), Slot(25));
        Assert.True(inv.Get(20).IsEmpty);
        Assert.Equal((ItemId.Stone, 5), (inv.Get(25).Id, inv.Get(25).Count));
        // Onto a full-ish stack: what does not fit goes back to the source.
        Drag(Slot(25), Slot(30));
        // Five onto sixty would make 65. The target stops at 64, and the 1 left over stays in slot
        // 25.
        Assert.Equal(64, inv.Get(30).Count);
        Assert.Equal(1, inv.Get(25).Count);
        // An empty slot cannot be dragged.
        Assert.Equal(Variant.Type.Nil, Slot(20)._GetDragData(Vector2.Zero).VariantType);
    }

    [Fact]
    public void ChestScreenMovesAStackIntoTheChest()
    {
        var tree = Bare();
        var inv = new Inventory.Inventory();
        inv.Set(20, ItemStack.Of(ItemId.Dirt, 12));
        // The screen works on this 27-slot array, so the test reads chest contents straight from
        // it.
        var chest = new ItemStack[27];
        chest[5] = ItemStack.Of(ItemId.IronPickaxe, 1) with { Durability = 7 };
        int closed = 0;
        var screen = new ChestScreen(chest, inv);
        screen.Closed += () => closed++;
        tree.Root.AddChild(screen);
        var slots = All(screen).OfType<SlotControl>().Where(s => s.Visible).ToList();   // chest first, then backpack
        // Shift-click takes a worn tool into the backpack with its wear.
        Input.ParseInputEvent(new InputEventKey { Keycode = Godot.Key.Shift, Pressed = true });
        Click(slots[5]);
        Input.ParseInputEvent(new InputEventKey { Keycode = Godot.Key.Shift });
        // The pickaxe lands in backpack slot 18 and keeps its durability of 7.
        Assert.Equal((ItemId.IronPickaxe, 7), (inv.Get(18).Id, inv.Get(18).Durability));

        // A chest of 27 also has a slot 20. The slots list puts the backpack after the chest, so
        // Last picks the backpack slot; the click lifts the dirt onto the cursor.
        Click(slots.Last(s => s.Index == 20));
        // Clicking chest slot 3 drops all 12 dirt there.
        Click(slots[3]);
        Assert.Equal((ItemId.Dirt, 12), (chest[3].Id, chest[3].Count));
        Assert.True(inv.Get(20).IsEmpty);
        // Half back with the right button; closing returns what the cursor holds.
        Click(slots[3], MouseButton.Right);
        // A right-click takes half of 12, leaving 6 in the chest and 6 on the cursor.
        Assert.Equal(6, chest[3].Count);
        Press(screen, "✕");
        Assert.Equal(1, closed);
        // After closing, the 6 the cursor held are back somewhere in the backpack.
        Assert.Equal(6, Enumerable.Range(0, inv.Size).Sum(i => inv.Get(i).Id == ItemId.Dirt ? inv.Get(i).Count : 0));
    }

    [Fact]
    public void DataEditorKeepsAnItemPickedForALootDropWhenItRebuilds()
    {
        var tree = Bare();
        var editor = new Tools.DataEditorScreen();
        tree.Root.AddChild(editor);
        editor.Toggle();
        static void Choose(OptionButton pick, Func<string, bool> match)
        {
            // Select changes the shown text without emitting ItemSelected. Each index is tried
            // until the text matches, then the signal is emitted by hand.
            int i = Enumerable.Range(0, pick.ItemCount).First(i => { pick.Select(i); return match(pick.Text); });
            pick.EmitSignal(OptionButton.SignalName.ItemSelected, i);
        }
        // The first visible OptionButton in the editor is the category picker.
        Choose(Find<OptionButton>(editor), t => t == "monsters");
        // The first monster's loot drop names its item in a dropdown; the raw mode switch rebuilds it.
        var item = All(editor).OfType<OptionButton>().First(o => o.Text.StartsWith("1530 "));
        Choose(item, t => !t.StartsWith("1530 "));
        string picked = item.Text;
        var raw = Find<CheckButton>(editor);
        // Switching raw mode on and off rebuilds the fields, and the chosen item text must survive
        // the rebuild.
        raw.EmitSignal(BaseButton.SignalName.Toggled, true);
        raw.EmitSignal(BaseButton.SignalName.Toggled, false);
        Assert.Contains(All(editor).OfType<OptionButton>(), o => o.Text == picked);
    }

    [Fact]
    public void SkillTreeEditorKeepsADraggedNodeWhenASkillIsAdded()
    {
        var tree = Bare();
        var editor = new Tools.DataEditorScreen();
        tree.Root.AddChild(editor);
        editor.Toggle();
        Press(editor, "Drzewka skilli");
        // One engine step after opening the tab, before the graph nodes are looked up.
        EngineLoop.Iteration(tree, 1.0 / 60);
        var node = All(editor).OfType<GraphNode>().First();
        string key = node.Name;
        var from = node.PositionOffset;
        var to = from + new Vector2(240, 80);
        node.PositionOffset = to;
        // Moves the node and emits Dragged, as the graph view does when a drag ends.
        node.EmitSignal(GraphElement.SignalName.Dragged, from, to);
        // The drag marks the data as changed, so a save button labelled with a trailing asterisk
        // appears.
        Assert.NotNull(Find<Button>(editor, "Zapisz *"));
        // A new skill stores its tier as a number and rebuilds the graph.
        Press(editor, "Nowy skill");
        Assert.Contains(All(editor).OfType<GraphNode>(), n => n.Title == "Nowy skill  (T1)");
        // After the rebuild, the dragged node keeps its new offset.
        Assert.Equal(to, All(editor).OfType<GraphNode>().Single(n => n.Name == key).PositionOffset);
    }

    [Fact]
    public void SkillTreeSpendsPointsOnlyWhenPrerequisitesAreMet()
    {
        var tree = Bare();
        var c = CharacterStats.CreateForClass("knight", "test");
        c.SkillPoints = 3;
        int hp = c.MaxHealth, changed = 0;
        var screen = new SkillTreeScreen(c, () => changed++);
        tree.Root.AddChild(screen);

        Press(screen, "Odblokuj (2 pkt)");   // Wódz needs Hart first
        // The refused 2-point unlock leaves the points at 3 and never calls the change callback.
        Assert.Equal((3, 0), (c.SkillPoints, changed));
        Assert.DoesNotContain("kn_warlord", c.UnlockedNodes);
        Press(screen, "Odblokuj (1 pkt)");
        // The 1-point unlock spends one point, calls the callback once and adds 20 to MaxHealth.
        Assert.Equal((2, 1), (c.SkillPoints, changed));
        Assert.Equal(hp + 20, c.MaxHealth);
        // The prerequisite is now met, so 2 - 2 = 0 points remain and the battle_cry skill is
        // known.
        Press(screen, "Odblokuj (2 pkt)");
        Assert.Equal(0, c.SkillPoints);
        Assert.True(c.Knows("battle_cry"));
    }

    [Fact]
    public void BlockPalettePicksAPlaceableItemAndCloses()
    {
        var tree = Bare();
        var picked = new List<ItemType>();
        int closed = 0;
        // picked.Add records each item chosen; the palette starts hidden until Open.
        var palette = new BlockPaletteScreen(picked.Add) { Visible = false };
        palette.Closed += () => closed++;
        tree.Root.AddChild(palette);
        palette.Open();
        var slots = All(palette).OfType<SlotControl>().ToList();
        // Each slot's tooltip must name an ItemsDb entry that is placeable.
        Assert.All(slots, s => Assert.True(ItemsDb.All().First(t => t?.Name == s.TooltipText)!.IsPlaceable));

        var search = Find<LineEdit>(palette);
        search.Text = "kamień";
        // Setting Text does not emit TextChanged, so the signal is emitted by hand to run the
        // filter.
        search.EmitSignal(LineEdit.SignalName.TextChanged, search.Text);
        var hits = All(palette).OfType<SlotControl>().ToList();
        Assert.True(hits.Count < slots.Count);
        Click(hits.First(s => s.TooltipText == "Kamień"));
        Assert.Equal(ItemId.Stone, picked.Single().Id);
        Assert.Equal(1, closed);
        Assert.False(palette.IsOpen);

        // The creative palette lists every item.
        palette.AllItems = true;
        palette.Open();
        // With AllItems set, the slot count equals every non-null item type except Air.
        Assert.Equal(ItemsDb.All().Count(t => t != null && t.Id != ItemId.Air), All(palette).OfType<SlotControl>().Count());
    }

    [Fact]
    public void StatusBarFollowsTheBuffList()
    {
        var tree = Bare();
        var bar = new StatusBar();
        tree.Root.AddChild(bar);
        var buffs = new List<CharacterStats.TimedBuff> { new() { Stat = "attack", Amount = 5, Remaining = 75 } };
        // Seventy-five seconds remaining is shown as 1:15.
        bar.Show(buffs);
        Assert.NotNull(Find<Label>(bar, "Atak +5"));
        Assert.NotNull(Find<Label>(bar, "1:15"));
        buffs[0].Remaining = 9.2f;
        GameHost.RunUntil(tree, () => false, 1);
        // After one step, 9.2 seconds is shown as 10 s, rounded up, without Show being called
        // again. The bar follows the same list, so clearing it removes every label.
        Assert.NotNull(Find<Label>(bar, "10 s"));
        buffs.Clear();
        GameHost.RunUntil(tree, () => false, 2);
        Assert.Empty(All(bar).OfType<Label>());
    }

    [Fact]
    public void FirstRunTutorialPausesUntilReadAndIsRemembered()
    {
        GameConfig.AutoStart = true;
        GameConfig.Kind = SessionKind.SinglePlayer;
        var tree = GameHost.Start();
        Assert.True(GameHost.RunUntil(tree, () => All(tree.Root).OfType<TutorialScreen>().Any(), 600));
        var player = Find<Player.Player>(tree.Root);
        // While the tutorial is up, the tree is paused and player input is blocked.
        Assert.True(tree.Paused && player.InputBlocked);
        var screen = Find<TutorialScreen>(tree.Root);
        // Presses Dalej at most ten times, stopping as soon as the finishing button is present.
        for (int i = 0; i < 10 && All(screen).OfType<Button>().All(b => b.Text != "Zaczynamy!"); i++)
            Press(screen, "Dalej");
        Press(screen, "Zaczynamy!");
        GameHost.RunUntil(tree, () => false, 2);

        Assert.Empty(All(tree.Root).OfType<TutorialScreen>());
        Assert.False(tree.Paused || player.InputBlocked);
        // Reloads the settings from storage to check that the flag was saved, not just held in
        // memory.
        Settings.Load();
        Assert.True(Settings.TutorialDone);
    }

    [Fact]
    public void CheatConsoleRunsCheatsOnlyWhenEnabled()
    {
        var (tree, player) = Session();
        var console = All(tree.Root).OfType<CheatConsole>().Single();
        void Run(string line)
        {
            var input = All(console).OfType<LineEdit>().Single();
            input.Text = line;
            // Presses the execute button by signal, so the line runs even while the console panel
            // is closed.
            All(console).OfType<Button>().Single(b => b.Text == "Wykonaj").EmitSignal(BaseButton.SignalName.Pressed);
        }
        int points = player.Character.SkillPoints;

        DevFlags.CheatsEnabled = false;
        console.Toggle();
        Assert.False(console.IsOpen);
        Run("punkty 3");
        Assert.Equal(points, player.Character.SkillPoints);

        DevFlags.CheatsEnabled = true;
        // DevFlags is not among the GameConfig fields restored on Dispose, so the finally block
        // turns cheats off again.
        try
        {
            console.Toggle();
            Assert.True(console.IsOpen);
            Run("punkty 3");
            Run("daj kamień 7");
            Assert.Equal(points + 3, player.Character.SkillPoints);
            Assert.Contains(Enumerable.Range(0, player.Inventory.Size), i => player.Inventory.Get(i) is { Id: ItemId.Stone, Count: 7 });
        }
        finally { DevFlags.CheatsEnabled = false; }
    }

    [Fact]
    public void F1HelpShowsAKeyReboundInGame()
    {
        var (tree, _) = Session();
        // After the rebind, F1 shows help whose label, starting with WASD, must name the new key
        // J.
        Player.InputSetup.Rebind("inventory", Godot.Key.J);   // as the settings screen does
        Key(Godot.Key.F1);
        Assert.Contains("J ekwipunek", All(tree.Root).OfType<Label>().Single(l => l.IsVisibleInTree() && l.Text.StartsWith("WASD")).Text);
    }

    [Fact]
    public void TouchButtonsDriveThePlayer()
    {
        var (tree, player) = Session("--touch");
        var touch = Find<TouchControls>(tree.Root);
        var hit = new List<string>();
        // A finger on the button's centre, as the viewport hands it on.
        void Tap(string text)
        {
            // The label's parent is the touch pad. A GuiInput handler records the label text, and
            // finger 3 then presses and releases at the pad's centre.
            var pad = (Control)Find<Label>(touch, text).GetParent();
            pad.GuiInput += _ => hit.Add(text);
            var at = pad.GlobalPosition + pad.Size / 2;
            Input.ParseInputEvent(new InputEventScreenTouch { Index = 3, Pressed = true, Position = at });
            Input.ParseInputEvent(new InputEventScreenTouch { Index = 3, Position = at });
        }
        Tap("≡");
        // The menu tap opened the pause menu; Wznów closes it and one step passes before the next
        // taps.
        Press(tree.Root, "Wznów");
        GameHost.RunUntil(tree, () => false, 1);
        // None lies under the hotbar's side columns, whose layer is above the buttons.
        foreach (string text in new[] { "Cel", "Kam", "‹", "›", "Eq" }) Tap(text);
        Assert.True(player.InventoryUI.IsOpen);
        // The Eq tap opened the inventory; this closes it before the last tap.
        player.TouchToggleInventory();
        Tap("Użyj");   // last: a nearby NPC's dialogue may open
        // Distinct drops repeated GuiInput events from one tap, and the remaining order must match
        // the order of the taps.
        Assert.Equal(new[] { "≡", "Cel", "Kam", "‹", "›", "Eq", "Użyj" }, hit.Distinct());
    }

    [Fact]
    public void MinimapShowsTheSurfaceBlock()
    {
        var (tree, player) = Session();
        var world = Find<World.World>(tree.Root);
        GameHost.RunUntil(tree, () => false, 40);
        var img = ((Texture2D)Find<TextureRect>(Find<Minimap>(tree.Root)).Texture).GetImage();
        var p = player.GlobalPosition;
        // GetSurfaceY gives the height above the top block, so the block compared is the one at
        // top - 1 in the player's column.
        int x = Mathf.FloorToInt(p.X), z = Mathf.FloorToInt(p.Z), top = world.GetSurfaceY(x, z);
        var block = World.Blocks.Get(world.GetBlock(x, top - 1, z));
        Assert.True(block.IsSolid);
        var px = img.GetPixel(32, 32);
        // The pixel at (32, 32) must be fully opaque, to two decimal places.
        Assert.Equal(1f, px.A, 2);
        // The height shade blends at most a quarter towards white or black.
        Assert.True(Math.Abs(px.R - block.TopColor.R) <= 0.26f && Math.Abs(px.G - block.TopColor.G) <= 0.26f);
    }
}
