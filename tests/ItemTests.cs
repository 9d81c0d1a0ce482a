/*
 * Checks item, progression and combat rules by calling the game's static registries and classes
 * directly after loading data/ content. The last test instead starts a real session through
 * GameHost and watches the player's inventory while monsters die. Entitlements and GameConfig are
 * static, so any test that changes them must put them back or set them again before it runs.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using Godot;
using QubeQraft.Character;
using QubeQraft.Combat;
using QubeQraft.Core;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.World;
using Xunit;
using Inv = QubeQraft.Inventory.Inventory;

namespace QubeQraft.Tests;

public class ItemTests
{
    [Fact]
    public void InventoryAddStacksFillsHotbarsBeforeBackpackAndReturnsLeftover()
    {
        // The registries this test reads (items, blocks, stack sizes) are filled from data/ here;
        // without this call the lookups below have nothing to read.
        GameHost.LoadContent();
        var inv = new Inv();
        // A spell in slot 0 leaves that slot without an item, so Add skips it: 100 dirt goes 64
        // into slot 1 and 36 into slot 2.
        inv.SetSpell(0, "fireball");
        Assert.Equal(0, inv.Add(ItemStack.Of(ItemId.Dirt, 100)));
        Assert.Equal("fireball", inv.GetSpell(0));
        Assert.Equal((ItemId.Dirt, 64), (inv.Get(1).Id, inv.Get(1).Count));
        Assert.Equal(36, inv.Get(2).Count);
        // The 30 new dirt tops slot 2 up with 28 and puts the remaining 2 into slot 3.
        Assert.Equal(0, inv.Add(ItemStack.Of(ItemId.Dirt, 30)));
        Assert.Equal((64, 2), (inv.Get(2).Count, inv.Get(3).Count));

        // Hotbars (0..17) fill before the backpack (18..44); a full inventory hands back the rest.
        Assert.Equal(0, inv.Add(ItemStack.Of(ItemId.Cobblestone, 64 * 14)));
        // The 14 stacks of 64 cobblestone exactly fill slots 4 through HotbarSize - 1, so the
        // first backpack slot is still empty.
        Assert.True(inv.Get(Inv.HotbarSize - 1).Count == 64 && inv.Get(Inv.HotbarSize).IsEmpty);
        Assert.Equal(0, inv.Add(ItemStack.Of(ItemId.IronPickaxe, 1)));
        Assert.Equal(ItemId.IronPickaxe, inv.Get(Inv.HotbarSize).Id);
        // Free space is 64 in every backpack slot except the pickaxe's, plus 62 in slot 3, which
        // holds 2 dirt; adding 5 more than that returns 5.
        int room = 64 * (Inv.TotalSize - Inv.HotbarSize - 1) + 62;
        Assert.Equal(5, inv.Add(ItemStack.Of(ItemId.Dirt, room + 5)));
        Assert.Equal(64, inv.Get(3).Count);
        // Once every slot is full, even a single pickaxe comes back as leftover.
        Assert.Equal(1, inv.Add(ItemStack.Of(ItemId.IronPickaxe, 1)));
    }

    [Fact]
    public void BreakTimeAndDropsFollowTheBlocksTool()
    {
        GameHost.LoadContent();
        var pick = ItemsDb.Get(ItemId.WoodenPickaxe);
        var axe = ItemsDb.Get(ItemId.WoodenAxe);
        var stone = Blocks.Get(BlockId.Stone);
        // A pickaxe speeds up stone, but an axe counts as no tool for it; the iron pickaxe is
        // faster still.
        Assert.True(ItemsDb.BreakTime(stone, pick) < ItemsDb.BreakTime(stone, null));
        Assert.Equal(ItemsDb.BreakTime(stone, null), ItemsDb.BreakTime(stone, axe));
        Assert.True(ItemsDb.BreakTime(stone, ItemsDb.Get(ItemId.IronPickaxe)) < ItemsDb.BreakTime(stone, pick));
        Assert.True(ItemsDb.BreakTime(Blocks.Get(BlockId.Wood), axe) < ItemsDb.BreakTime(Blocks.Get(BlockId.Wood), null));
        // Tall grass breaks instantly, with a break time of zero.
        Assert.Equal(0f, ItemsDb.BreakTime(Blocks.Get(BlockId.TallGrass), null));

        // Blocks that need a tool drop nothing without it.
        Assert.True(ItemsDb.DropFor(BlockId.Stone, null).IsEmpty);
        // The wrong tool on an ore gives the same empty drop as having no tool.
        Assert.True(ItemsDb.DropFor(BlockId.IronOre, axe).IsEmpty);
        Assert.Equal(ItemId.Cobblestone, ItemsDb.DropFor(BlockId.Stone, pick).Id);
        Assert.Equal(ItemId.IronOre, ItemsDb.DropFor(BlockId.IronOre, pick).Id);
        Assert.Equal(ItemId.Dirt, ItemsDb.DropFor(BlockId.Grass, null).Id);
        Assert.Equal(ItemId.Wood, ItemsDb.DropFor(BlockId.Wood, null).Id);
        // An open door drops the door item, not a block of its own; water and tall grass drop
        // nothing at all.
        Assert.Equal(ItemId.Door, ItemsDb.DropFor(BlockId.DoorOpen, null).Id);
        Assert.True(ItemsDb.DropFor(BlockId.Water, null).IsEmpty);
        Assert.True(ItemsDb.DropFor(BlockId.TallGrass, null).IsEmpty);
    }

    [Fact]
    public void ExpLevelsUpAndLiteBuildBanksExpAtTheCapUntilPurchased()
    {
        GameHost.LoadContent();
        // Resets the static entitlements so this character levels as in a full, non-lite build.
        Entitlements.SetPurchased(false);
        Entitlements.SetLiteBuild(false);
        var c = CharacterStats.CreateForClass("knight", "Test");
        int hp1 = c.MaxHealth, levels = 0;
        c.LevelUp += () => levels++;
        c.Health = 10;
        // One point short of ExpToNext keeps the character at level 1.
        c.AddExp(c.ExpToNext - 1);
        Assert.Equal(1, c.Level);
        c.AddExp(1);
        // The last point raises the level to 2, grants one skill point, resets Exp to 0 and fires
        // LevelUp once.
        Assert.Equal((2, 1, 0L, 1), (c.Level, c.SkillPoints, c.Exp, levels));
        // Max health grows by the class's maxHealth growth value, and health is refilled from 10
        // to the new maximum.
        Assert.Equal(hp1 + (int)ClassDb.Get("knight").GrowthPerLevel["maxHealth"], c.MaxHealth);
        Assert.Equal(c.MaxHealth, c.Health);
        long two = c.ExpToNext;
        // Adding the whole threshold plus 3 reaches level 3 and carries the 3 over; the next
        // threshold is higher.
        c.AddExp(two + 3);
        Assert.Equal((3, 3L), (c.Level, c.Exp));
        Assert.True(c.ExpToNext > two);

        // The finally block clears both static flags, so later tests don't inherit a lite or
        // purchased build.
        try
        {
            Entitlements.SetLiteBuild(true);
            var lite = CharacterStats.CreateForClass("mage", "Lite");
            int capped = 0;
            lite.LiteCapReached += () => capped++;
            // A million exp stops at the lite cap, and the surplus stays in Exp at or above
            // ExpToNext.
            lite.AddExp(1_000_000);
            Assert.Equal(Entitlements.LiteLevelCap, lite.Level);
            Assert.True(lite.Exp >= lite.ExpToNext);
            long banked = lite.Exp;
            lite.AddExp(500);
            // More exp at the cap adds to the banked amount without a level-up, and LiteCapReached
            // has fired only once.
            Assert.Equal((Entitlements.LiteLevelCap, banked + 500, 1), (lite.Level, lite.Exp, capped));
            // Banked exp can't be spent until the purchase is set; after that, ApplyBankedExp
            // levels past the cap and grants one skill point for each level above 1.
            Assert.False(lite.ApplyBankedExp());

            Entitlements.SetPurchased(true);
            Assert.True(lite.ApplyBankedExp());
            Assert.True(lite.Level > Entitlements.LiteLevelCap);
            Assert.True(lite.Exp < lite.ExpToNext || lite.ExpToNext == 0);
            Assert.Equal(lite.Level - 1, lite.SkillPoints);
        }
        finally
        {
            Entitlements.SetPurchased(false);
            Entitlements.SetLiteBuild(false);
        }
    }

    [Fact]
    public void MitigationElementsAndThreat()
    {
        GameHost.LoadContent();
        // These pairs show the rules: 100 against 50 gives 50, negative armour doesn't raise
        // damage, positive damage never drops below 1, and 0 stays 0.
        Assert.Equal(50, Combat.Combat.Mitigate(100, 50));
        Assert.Equal(100, Combat.Combat.Mitigate(100, -20));
        Assert.Equal(1, Combat.Combat.Mitigate(3, 10000));
        Assert.Equal(0, Combat.Combat.Mitigate(0, 0));

        // Element keys: enum names in lower case, as monsters, classes and realms store them.
        var ember = DimensionDb.All().First(d => d.Key == "ember");
        // Only the elements that the ember realm lists change damage: fire gets 1.3, and an
        // unlisted element such as physical stays at 1.
        Assert.Equal(1.3f, ember.ElementMul(DamageType.Fire.ToString().ToLowerInvariant()));
        Assert.Equal(1f, ember.ElementMul(DamageType.Physical.ToString().ToLowerInvariant()));
        Assert.Equal(DamageType.Fire, Spells.SpellDb.Get("fireball").Element);
        Assert.Equal(DamageType.Magic, Spells.SpellDb.Get("chain_lightning").Element);
        var druid = CharacterStats.CreateForClass("druid", "D");
        // Druid resistance values act as multipliers: poison gets 0.7 and fire is left at 1.
        Assert.Equal(0.7f, druid.ResistanceTo(DamageType.Poison));
        Assert.Equal(1f, druid.ResistanceTo(DamageType.Fire));
        Assert.Equal(0.5f, MonsterDb.Get("skeleton").Resistances[DamageType.Poison.ToString().ToLowerInvariant()]);

        var t = new ThreatTable();
        // An empty table reports no top entry.
        Assert.False(t.Top(out _));
        t.Add(1, ThreatRules.FromDamage(10));
        t.Add(2, ThreatRules.FromDamage(30));
        // Threat from negative damage doesn't outrank entry 2's threat from 30 damage.
        t.Add(3, ThreatRules.FromDamage(-5));
        Assert.True(t.Top(out int top) && top == 2);
        // A taunt puts entry 1 on top with a lead: 150 more threat for entry 2 isn't enough to
        // pass it, but a further 100 is.
        t.ForceTop(1, ThreatRules.TauntLead);
        Assert.True(t.Top(out top) && top == 1);
        t.Add(2, 150);
        Assert.True(t.Top(out top) && top == 1);
        t.Add(2, 100);
        Assert.True(t.Top(out top) && top == 2);
        // Reducing entry 2 by far more than it holds drops it below entry 1.
        t.Reduce(2, 1000);
        Assert.True(t.Top(out top) && top == 1);
        // A large decay step clears every entry, so the table has no top again.
        t.Decay(100f, ThreatRules.DecayRate);
        Assert.False(t.Top(out _));
    }

    /// <summary>
    /// Collects buttons depth-first through the whole subtree, so the tutorial's skip button is
    /// found however deeply it is nested.
    /// </summary>
    private static IEnumerable<Button> Buttons(Node n) =>
        n.GetChildren().OfType<Button>().Concat(n.GetChildren().SelectMany(Buttons));

    [Fact]
    public void KilledMonsterDropsLootWithinItsMinMax()
    {
        // The session settings are set before Start so Main goes straight into a single-player
        // world without the menu.
        GameConfig.Kind = SessionKind.SinglePlayer;
        GameConfig.AutoStart = true;
        GameConfig.WorldName = "loot";
        GameConfig.CharacterName = "looter";
        var tree = GameHost.Start();
        Player.Player player = null;
        Assert.True(GameHost.RunUntil(tree, () => (player = tree.Root.GetNodeOrNull<Player.Player>("Main/Player")) != null
            && player.Inventory != null, 600));
        // The first-run tutorial pauses a single-player world until the player skips it.
        Assert.True(GameHost.RunUntil(tree, () => tree.Root.GetNodeOrNull("Main/Tutorial") != null, 300));
        Buttons(tree.Root.GetNode("Main/Tutorial")).First(b => b.Text == "Pomiń").EmitSignal(BaseButton.SignalName.Pressed);
        var mobs = tree.Root.GetNode<MobManager>("Main/Mobs");
        // Turns off ambient spawning, so only the spawned warlords can put items into the
        // inventory.
        mobs.DevNoAmbientSpawn = true;

        var def = MonsterDb.Get("goblin_warlord");
        // For each loot item, records the size of every inventory change, so each kill's drop can
        // be checked on its own.
        var gains = new Dictionary<int, List<int>>();
        foreach (var l in def.Loot) gains[l.ItemId] = new List<int>();
        // Totals an item across every inventory slot; used for both the baseline and each later
        // recount.
        int Count(int id) => Enumerable.Range(0, player.Inventory.Size).Select(player.Inventory.Get)
            .Where(s => (int)s.Id == id).Sum(s => s.Count);
        var last = gains.Keys.ToDictionary(k => k, Count);
        player.Inventory.Changed += () =>
        {
            foreach (int id in gains.Keys)
            {
                int n = Count(id);
                if (n != last[id]) gains[id].Add(n - last[id]);
                last[id] = n;
            }
        };
        // Spawns 16 warlords at the player and kills each with one hit from attacker 1.
        for (int i = 0; i < 16; i++)
        {
            int mob = mobs.SpawnForDungeon(def.Key, player.GlobalPosition, 1f, 0);
            mobs.DamageTyped(mob, 1, 100000, (int)DamageType.Physical);
        }
        // Waits until all 16 kills have credited rubies.
        Assert.True(GameHost.RunUntil(tree, () => gains[(int)ItemId.Ruby].Count == 16, 600));
        foreach (var l in def.Loot)
        {
            Assert.All(gains[l.ItemId], n => Assert.InRange(n, l.Min, l.Max));
            // Loot with a chance of 1 or more must show up after every kill.
            if (l.Chance >= 1f) Assert.Equal(16, gains[l.ItemId].Count);
        }
        // Max is a possible roll, not an exclusive bound.
        Assert.Contains(1, gains[(int)ItemId.Ruby]);
        Assert.Contains(2, gains[(int)ItemId.Ruby]);
        // An area hit spares the attacker's own pet, so it pays no exp for it.
        mobs.SummonPet(1, "wolf", 60f, 1);
        long exp = player.Character.Exp;
        mobs.DamageArea(player.GlobalPosition, 5f, 100000, (int)DamageType.Physical, 1);
        Assert.Equal(exp, player.Character.Exp);
        // Quit only takes effect on the next iteration, so one more frame is run to end the
        // session.
        tree.Quit();
        EngineLoop.Iteration(tree, 1.0 / 60);
    }
}
