/*
 * Runs quests, crafting, party experience, professions and claims through the game's own objects.
 * Some tests start a full single-player scene tree via StartSinglePlayer and act through the UI,
 * finding screens and buttons with Descendants and RowButton. The party test builds a listen host
 * and a client in this process and steps both trees frame by frame. Expected experience is
 * computed by Plus, which feeds the reward through AddExp on a throwaway character, so level-ups
 * follow the game's own rules. Tests that start a tree quit it and run two more frames so the quit
 * is processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QubeQraft.Character;
using QubeQraft.Core;
using QubeQraft.Items;
using QubeQraft.Quests;
using QubeQraft.UI;
using Xunit;

namespace QubeQraft.Tests;

public class QuestTests
{
    /// <summary>
    /// Walks the tree depth first, yielding each child before its own descendants; the starting
    /// node itself is not yielded.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node n)
    {
        foreach (Node c in n.GetChildren())
        {
            yield return c;
            foreach (var d in Descendants(c)) yield return d;
        }
    }

    /// <summary>Level and EXP of c, and what they become with amount more EXP.</summary>
    private static (int, long) Exp(CharacterStats c) => (c.Level, c.Exp);
    /// <summary>
    /// Builds a character of the same class at the given level and EXP and lets AddExp apply the
    /// amount, so the expected result includes any level-up exactly as the game computes it.
    /// </summary>
    private static (int, long) Plus((int Level, long Exp) at, string classKey, int amount)
    {
        var t = CharacterStats.CreateForClass(classKey, "t");
        (t.Level, t.Exp) = at;
        t.AddExp(amount);
        return Exp(t);
    }

    /// <summary>A single-player session as the menu starts it, up to the local player.</summary>
    private static (SceneTree Tree, Main Main, Player.Player Player) StartSinglePlayer()
    {
        (GameConfig.Kind, GameConfig.AutoStart, GameConfig.CharacterName) = (SessionKind.SinglePlayer, true, "hero");
        // The tree is assigned inside the captured lambda; RunUntil must see the local player
        // appear within 600 frames or the assertion fails.
        SceneTree tree = null!;
        GameHost.Capture(() =>
        {
            tree = GameHost.Start();
            Assert.True(GameHost.RunUntil(tree, () => tree.Root.GetNodeOrNull("Main/Player") != null, 600));
        });
        var main = tree.Root.GetNode<Main>("Main");
        return (tree, main, main.GetNode<Player.Player>("Player"));
    }

    /// <summary>The button of the screen's row whose label starts with the given text.</summary>
    private static Button RowButton(Node root, string label, string action) =>
        Descendants(root).OfType<Button>().Last(b => b.Text == action
            && b.GetParent().GetChildren().OfType<Label>().Any(l => l.Text.StartsWith(label)));

    [Fact]
    public void KillQuestCompletesAfterItsKillsAndItsRewardIsPaidOnce()
    {
        var (tree, main, player) = StartSinglePlayer();
        var giver = main.GetNode<World.QuestGiver>("Npc_capt_marek");
        var mobs = main.GetNode<Mobs.MobManager>("Mobs");
        var quests = player.Quests;
        var c = player.Character;
        QuestScreen OpenGiver()
        {
            player.OpenQuestGiverRequested(giver);
            // Last picks the newest quest screen, since a closed one can still be in the tree
            // until the frame ends.
            return Descendants(main).OfType<QuestScreen>().Last();
        }
        var screen = OpenGiver();
        RowButton(screen, "Wilki pod palisadą", "Przyjmij").EmitSignal(BaseButton.SignalName.Pressed);
        var wolves = quests.Active.Single(q => q.Def.Key == "marek_wolves");

        // Kills reach the quest through the mob manager, as in play.
        void KillWolf() => mobs.Damage(mobs.SpawnForDungeon("wolf", player.GlobalPosition + new Vector3(3, 0, 0), 1f, 0), 1, 100000);
        for (int i = 0; i < 4; i++) KillWolf();
        Assert.Equal(4, wolves.Progress[0]);
        // TurnIn returns null while the quest is incomplete.
        Assert.Null(quests.TurnIn("marek_wolves"));
        KillWolf();
        KillWolf();
        // Six kills leave progress at 5, so it stops at the objective's count.
        Assert.Equal(5, wolves.Progress[0]);
        Assert.True(wolves.IsComplete);

        (long Gold, (int, long) Exp, int Potions) Wealth() =>
            (c.Balance("gold"), Exp(c), player.Inventory.CountItem((ushort)ItemId.HealthPotion));
        var before = Wealth();
        screen.EmitSignal("Closed");
        screen = OpenGiver();
        var turnIn = RowButton(screen, "Wilki pod palisadą", "Oddaj");
        turnIn.EmitSignal(BaseButton.SignalName.Pressed);
        var after = Wealth();
        // The reward is 30 gold and ScaleExp(120) EXP passed through Plus, with one or two health
        // potions.
        Assert.Equal(before.Gold + 30, after.Gold);
        Assert.Equal(Plus(before.Exp, c.ClassKey, Difficulty.ScaleExp(120)), after.Exp);
        Assert.InRange(after.Potions - before.Potions, 1, 2);
        Assert.Contains(quests.Active, q => q.Def.Key == "marek_timber");   // the follow-up

        // The same button again (still on screen until the frame ends) pays nothing.
        turnIn.EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal(after, Wealth());
        // Even with 50 as the second argument, the finished quest cannot be accepted again.
        Assert.False(quests.CanAccept(QuestDb.Get("marek_wolves"), 50));
        tree.Quit();
        GameHost.RunUntil(tree, () => false, 2);
    }

    [Fact]
    public void CraftingGridMakesOnlyThePatternsItemAndConsumesItsInputs()
    {
        var (tree, _, player) = StartSinglePlayer();
        var inv = player.Inventory;
        // The inventory is emptied first, so stick and plank counts come only from the grid.
        for (int i = 0; i < inv.Size; i++) inv.Set(i, ItemStack.Empty);
        inv.Set(20, ItemStack.Of(ItemId.Planks, 2));
        var screen = player.InventoryUI;
        screen.Open();
        var slots = Descendants(screen).OfType<SlotControl>().ToList();
        void RightClick(SlotControl.Region kind, int index) => slots.First(s => s.Kind == kind && s.Index == index)
            ._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true });
        long craftExp0 = player.Professions.Exp("crafting");
        // The crafting profession's perk may put a bonus stick straight into the inventory
        // (Player.OnCrafted); the grid's own output is counted without it.
        int bonus = 0;
        var onCrafted = screen.Crafted;
        // The wrapper measures the sticks added while the original Crafted callback runs and sums
        // them into bonus, so that amount can be taken off the final count.
        screen.Crafted = s => { int n = inv.CountItem((ushort)ItemId.Stick); onCrafted(s); bonus += inv.CountItem((ushort)ItemId.Stick) - n; };

        // Two planks side by side are not the sticks' column: nothing to take.
        RightClick(SlotControl.Region.Inventory, 20);
        // Each right-click on slot 20 picks up a plank and the next one on the grid puts it down,
        // so the grid holds one plank in slot 0 and one in slot 1.
        RightClick(SlotControl.Region.Crafting, 0);
        RightClick(SlotControl.Region.Inventory, 20);
        RightClick(SlotControl.Region.Crafting, 1);
        RightClick(SlotControl.Region.Result, 0);
        Assert.Equal(0, inv.CountItem((ushort)ItemId.Stick));

        // Moved under the first one, they make four sticks once and are used up.
        RightClick(SlotControl.Region.Crafting, 1);
        // Slot 1's plank is picked up and put into slot 3, under slot 0.
        RightClick(SlotControl.Region.Crafting, 3);
        RightClick(SlotControl.Region.Result, 0);
        // The second take from the result slot yields nothing, since the first one used up both
        // planks.
        RightClick(SlotControl.Region.Result, 0);
        screen.Close();
        Assert.Equal(4, inv.CountItem((ushort)ItemId.Stick) - bonus);
        Assert.Equal(0, inv.CountItem((ushort)ItemId.Planks));
        Assert.True(player.Professions.Exp("crafting") > craftExp0);
        tree.Quit();
        GameHost.RunUntil(tree, () => false, 2);
    }

    [Fact]
    public void PartySharesKillExpAmongMembersInRange()
    {
        // A listen host and a client in this process, on a free loopback port.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        (GameConfig.Port, GameConfig.Address) = (((System.Net.IPEndPoint)probe.LocalEndpoint).Port, "127.0.0.1");
        probe.Stop();
        // Settings are written to a fresh folder before either tree starts, with the tutorial
        // marked done, since open screens set SimPause for both trees here.
        System.IO.File.WriteAllText(System.IO.Path.Combine(GameHost.FreshUserDir(), "settings.cfg"),
            "[game]\ntutorial_done=true\n[video]\nview_distance=2\n");
        SceneTree StartAs(SessionKind kind, string character)
        {
            (GameConfig.Kind, GameConfig.AutoStart, GameConfig.CharacterName) = (kind, true, character);
            var tree = EngineLoop.Start(Array.Empty<string>(), Array.Empty<string>());
            var main = new Main { Name = "Main" };
            tree.Root.AddChild(main);
            tree.CurrentScene = main;
            return tree;
        }
        SceneTree host = null!, client = null!;
        void Frames(int n) => GameHost.Capture(() =>
        {
            // Each frame advances the host and then the client by one sixtieth of a second.
            for (int i = 0; i < n; i++) { EngineLoop.Iteration(host, 1.0 / 60); EngineLoop.Iteration(client, 1.0 / 60); }
        });
        try
        {
            GameHost.Capture(() =>
            {
                host = StartAs(SessionKind.Host, "gospodarz");
                client = StartAs(SessionKind.Client, "gosc");
            });
            bool Until(Func<bool> done)
            {
                // Up to 600 frames, then done is checked once more.
                for (int i = 0; i < 600 && !done(); i++) Frames(1);
                return done();
            }
            // The host sees only one remote player, so its first RemoteAvatar is the guest's.
            Net.RemoteAvatar GuestAvatar() => Descendants(host.Root).OfType<Net.RemoteAvatar>().FirstOrDefault()!;
            Assert.True(Until(() => GuestAvatar() != null && Descendants(client.Root).OfType<Net.RemoteAvatar>().Any()));
            var hostPlayer = host.Root.GetNode<Player.Player>("Main/Player");
            var guest = client.Root.GetNode<Player.Player>("Main/Player");
            var mobs = host.Root.GetNode<Mobs.MobManager>("Main/Mobs");
            var (h, g) = (hostPlayer.Character, guest.Character);
            int share = Difficulty.ScaleExp(10);
            void KillWolf() => mobs.Damage(mobs.SpawnForDungeon("wolf", hostPlayer.GlobalPosition, 1f, 0), 1, 100000);
            float Apart() => GuestAvatar().GlobalPosition.DistanceTo(hostPlayer.GlobalPosition);

            guest.GlobalPosition = hostPlayer.GlobalPosition + new Vector3(2, 0, 0);
            Assert.True(Until(() => Apart() < 4));
            host.Root.GetNode<Net.NetSync>("Main/Net").RequestPartyInvite();
            // After the invite, the party of peer 1 has two members.
            Assert.Equal(2, host.Root.GetNode<Parties.PartyManager>("Main/Party").GetParty(1)?.Members.Count);
            var guest0 = Exp(g);
            // Both expected results are computed before the kill: each member gains share EXP.
            var (host1, guest1) = (Plus(Exp(h), h.ClassKey, share), Plus(guest0, g.ClassKey, share));
            KillWolf();
            // The guest's EXP arrives over the network, so the test waits for it to change.
            Until(() => Exp(g) != guest0);
            Assert.Equal((host1, guest1), (Exp(h), Exp(g)));

            // Out of range the killer keeps the whole reward.
            guest.GlobalPosition = hostPlayer.GlobalPosition + new Vector3(200, 0, 0);
            Assert.True(Until(() => Apart() > 100));
            KillWolf();
            // The guest's EXP should not change, so a fixed ten frames are run instead of waiting
            // for a change.
            Frames(10);
            // With the guest 200 away, only the host gains share again and the guest stays at
            // guest1.
            Assert.Equal((Plus(host1, h.ClassKey, share), guest1), (Exp(h), Exp(g)));
        }
        finally
        {
            // The null check covers trees that never started if the start threw.
            foreach (var t in new[] { client, host })
                if (t != null) { t.Quit(); GameHost.Capture(() => GameHost.RunUntil(t, () => false, 2)); }
            // GameConfig is static, so the character name and port are set back for later tests.
            GameConfig.CharacterName = "hero";
            GameConfig.Port = 7777;
        }
    }

    [Fact]
    public void GatherProgressCountsOnlyItsItemAndBoardOffersSurviveASave()
    {
        GameHost.LoadContent();
        var log = new QuestLog();
        int changes = 0;
        log.Changed += () => changes++;
        log.Accept(QuestDb.Get("marek_timber"));
        var timber = log.Active[0];
        log.OnItemGained((ushort)ItemId.Cobblestone, 5);
        log.OnMobKilled("wolf", false);
        log.OnItemGained((ushort)ItemId.Wood, 0);
        // Cobblestone, a wolf kill and zero wood leave progress at 0, and changes counts 1 in all,
        // including the Accept.
        Assert.Equal((0, 1), (timber.Progress[0], changes));
        log.OnItemGained((ushort)ItemId.Wood, 15);
        Assert.False(timber.IsComplete);
        log.OnItemGained((ushort)ItemId.Wood, 10);
        // 25 wood leaves progress at 20, so it stops at the objective's amount.
        Assert.Equal(20, timber.Progress[0]);
        Assert.True(timber.IsComplete);

        // A notice board shows the same offers again; a taken offer comes back from its key.
        var offer = QuestGenerator.Board(4242, 3, 0, 7).First();
        Assert.Equal(offer.DisplayName, QuestGenerator.Board(4242, 3, 0, 7).First().DisplayName);
        log.Accept(offer);
        var o = offer.Objectives[0];
        // A collect objective's target is parsed as an item id; otherwise it is taken as a mob
        // key.
        if (o.IsCollect) log.OnItemGained(int.Parse(o.Target), 2);
        else log.OnMobKilled(o.Target, false);
        // Turning in the timber quest takes it off the active list, leaving only the board offer,
        // which Single below relies on.
        Assert.NotNull(log.TurnIn("marek_timber"));
        Persistence.QuestSave.Save("hero", log);
        var loaded = new QuestLog();
        Persistence.QuestSave.Load("hero", loaded);
        var back = Assert.Single(loaded.Active);
        Assert.Equal((offer.DisplayName, offer.Reward.Gold), (back.Def.DisplayName, back.Def.Reward.Gold));
        Assert.Equal(log.Active[0].Progress, back.Progress);
        // The loaded log also keeps the timber quest as done, so it cannot be accepted again.
        Assert.False(loaded.CanAccept(QuestDb.Get("marek_timber"), 50));
    }

    [Fact]
    public void ProfessionLevelsRiseWithHarvestsAndAreSaved()
    {
        GameHost.LoadContent();
        var prof = new Professions.ProfessionState();
        var rng = new Random(1);
        // Dirt does not match any profession.
        Assert.False(prof.OnHarvest(nameof(World.BlockId.Dirt), rng).Matched);
        int harvests = 0;
        Professions.HarvestResult r;
        do { r = prof.OnHarvest(nameof(World.BlockId.Wood), rng); harvests++; }
        while (!r.Leveled && harvests < 1000);
        // Only woodcutting rises to level 2, mining stays at 1, and the level-up took more than
        // one harvest.
        Assert.Equal(("woodcutting", 2, 1, true), (r.ProfessionKey, prof.Level("woodcutting"), prof.Level("mining"), harvests > 1));
        for (int i = 0; i < 400; i++) prof.OnHarvest(nameof(World.BlockId.Wood), rng);
        Assert.True(prof.Level("woodcutting") > 2);
        Assert.True(prof.BreakTimeMul(nameof(World.BlockId.Wood)) < 1f);
        // Stone break time is unchanged because mining stayed at level 1.
        Assert.Equal(1f, prof.BreakTimeMul(nameof(World.BlockId.Stone)));

        Persistence.ProfessionSave.Save("hero", prof);
        var loaded = new Professions.ProfessionState();
        Persistence.ProfessionSave.Load("hero", loaded);
        Assert.Equal((prof.Level("woodcutting"), prof.Exp("woodcutting")), (loaded.Level("woodcutting"), loaded.Exp("woodcutting")));
    }

    [Fact]
    public void ClaimAllowsItsOwnerAndRefusesOthers()
    {
        GameHost.LoadContent();
        var claims = new Claims.ClaimManager();
        // A single post makes no plot, so its out value is null.
        claims.AddOrTogglePost(1, 0, 10, 40, 10, out var none);
        Assert.Null(none);
        // The second post at (19,42,19) completes a plot with the first, which takes in
        // (15,41,15); (25,41,15) lies outside it and dimension 1 has no claim.
        claims.AddOrTogglePost(1, 0, 19, 42, 19, out var plot);
        Assert.NotNull(plot);
        Assert.True(claims.CanEdit(1, 0, 15, 41, 15));
        Assert.False(claims.CanEdit(2, 0, 15, 41, 15));
        Assert.True(claims.CanEdit(2, 0, 25, 41, 15));
        Assert.True(claims.CanEdit(2, 1, 15, 41, 15));

        // Another player can neither post inside nor close a plot over it.
        claims.AddOrTogglePost(2, 0, 15, 41, 15, out var inside);
        // The post at (5,40,5) is outside the plot; pairing it with (12,40,12) would close a plot
        // over the owner's, so that one is refused too.
        claims.AddOrTogglePost(2, 0, 5, 40, 5, out _);
        claims.AddOrTogglePost(2, 0, 12, 40, 12, out var over);
        Assert.Equal((null, null), (inside, over));
        var door = new Vector3I(12, 41, 12);
        // Only the owner can toggle the door's privacy; for anyone else the call returns null.
        Assert.Null(claims.ToggleDoorPrivate(2, 0, door));
        Assert.True(claims.ToggleDoorPrivate(1, 0, door));
        Assert.Equal((true, false), (claims.CanUseDoor(1, 0, door), claims.CanUseDoor(2, 0, door)));
        // Only the unpaired post at (5,40,5) is listed: the two posts that formed the plot and the
        // refused posts are not.
        Assert.Equal(new[] { new Vector3I(5, 40, 5) }, claims.AllPostsIn(0));
    }
}
