/*
 * Checks the voxel world end to end: generator output per seed and theme, the block id table, JSON
 * content loading and hot reload, chunk streaming with edits, spawn search, water flow, return
 * portals built alone and on a dedicated server, safe zones, and chest and sign saves. Most world
 * tests build a bare tree through NewWorld, advance it with Frames and finish with Quit plus one
 * iteration. Content is static: LoadContent runs before use, and tests that change shared
 * registries or the project root restore them.
 */
#nullable disable
using System;
using System.IO;
using System.Linq;
using Godot;
using QubeQraft.Character;
using QubeQraft.Cosmetics;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.Spells;
using QubeQraft.World;
using Xunit;
using WorldNode = QubeQraft.World.World;

namespace QubeQraft.Tests;

public class WorldTests
{
    /// <summary>
    /// Generates one chunk from scratch; two calls with the same arguments give separate chunks
    /// whose raw data can be compared.
    /// </summary>
    private static Chunk Gen(int seed, WorldTheme theme, int cx, int cz)
    {
        var c = new Chunk(new ChunkCoord(cx, cz));
        new WorldGenerator(seed, theme).Generate(c);
        return c;
    }

    [Fact]
    public void GeneratorFillsChunksPerSeedAndThemeWithOresInTheirLayers()
    {
        // Block and ore data must be loaded before generating.
        GameHost.LoadContent();
        // Same seed and theme give identical raw data; another seed or another theme changes it.
        Assert.Equal(Gen(42, WorldTheme.Overworld, 3, -2).Raw, Gen(42, WorldTheme.Overworld, 3, -2).Raw);
        Assert.NotEqual(Gen(42, WorldTheme.Overworld, 3, -2).Raw, Gen(43, WorldTheme.Overworld, 3, -2).Raw);
        Assert.NotEqual(Gen(42, WorldTheme.Overworld, 3, -2).Raw, Gen(42, WorldTheme.Frost, 3, -2).Raw);

        // A chunk regenerated in place (RevertRegion) loses whatever was written into it.
        var again = Gen(42, WorldTheme.Overworld, 3, -2);
        again.SetBlock(5, 62, 5, (ushort)BlockId.Planks);
        // The one-argument constructor is expected to reproduce the Overworld result.
        new WorldGenerator(42).Generate(again);
        Assert.Equal(Gen(42, WorldTheme.Overworld, 3, -2).Raw, again.Raw);

        var ores = WorldParams.Ores;
        Assert.NotEmpty(ores);
        var frost = DimensionDb.All().First(d => d.Generator == "frost");
        var frostOres = frost.Ores.Select(o => (Block: Blocks.IdFromName(o.Block), o.MinY, o.MaxY)).ToList();
        // Four chunks, cx and cz in −1..0, give 1024 columns, each checked in both the overworld
        // and the frost realm.
        int oresSeen = 0, realmOresSeen = 0, caveMouths = 0;
        var gen = new WorldGenerator(7);
        var realmGen = new WorldGenerator(7, WorldTheme.Frost);
        for (int cx = -1; cx < 1; cx++)
            for (int cz = -1; cz < 1; cz++)
            {
                var c = Gen(7, WorldTheme.Overworld, cx, cz);
                var realm = Gen(7, WorldTheme.Frost, cx, cz);
                for (int x = 0; x < 16; x++)
                    for (int z = 0; z < 16; z++)
                    {
                        // The overworld surface lies in 1..63 and the frost surface in 4..52, and
                        // y 0 of the overworld is obsidian.
                        int h = gen.SurfaceHeight(c.OriginX + x, c.OriginZ + z);
                        Assert.InRange(h, 1, 63);
                        Assert.InRange(realmGen.SurfaceHeight(c.OriginX + x, c.OriginZ + z), 4, 52);
                        Assert.Equal((ushort)BlockId.Obsidian, c.GetBlock(x, 0, z));
                        // Frost: snow on top, unless a cave mouth opens the column.
                        ushort top = realm.GetBlock(x, realmGen.SurfaceHeight(c.OriginX + x, c.OriginZ + z), z);
                        Assert.True(top is (ushort)BlockId.Snow or 0, ((BlockId)top).ToString());
                        if (top == 0) caveMouths++;
                        for (int y = 1; y < 64; y++)
                        {
                            ushort b = c.GetBlock(x, y, z);
                            // Above the surface only sea, trees and plants.
                            if (y > h)
                                Assert.True(b is 0 or 5 or 6 or 10 || Blocks.IsPlant(b), $"{(BlockId)b} above surface {h} at y {y}");
                            // Every ore block found, in either world, must sit inside its
                            // configured y range.
                            foreach (var o in ores.Where(o => o.Block == b))
                            {
                                Assert.InRange(y, o.MinY, o.MaxY);
                                oresSeen++;
                            }
                            foreach (var o in frostOres.Where(o => o.Block == realm.GetBlock(x, y, z)))
                            {
                                Assert.InRange(y, o.MinY, o.MaxY);
                                realmOresSeen++;
                            }
                        }
                    }
            }
        // Ores must show up in quantity, the realm must have at least one, and fewer than a
        // quarter of the 1024 frost columns may open as cave mouths.
        Assert.True(oresSeen > 50 && realmOresSeen > 0 && caveMouths < 256, $"ores {oresSeen}, realm ores {realmOresSeen}, mouths {caveMouths}");
    }

    [Fact]
    public void BlockTableAgreesWithRawIdsAndDataNames()
    {
        GameHost.LoadContent();
        // Every enum value fits under MaxId and either has its own entry or falls back to Air.
        foreach (BlockId id in Enum.GetValues<BlockId>())
        {
            Assert.True((ushort)id <= Blocks.MaxId, id.ToString());
            var t = Blocks.Get(id);
            Assert.True(t.Id == id || t.Id == BlockId.Air, id.ToString());
        }
        // Raw numbers written by the generator, mesher, fluids, world and network code.
        var raw = new (ushort Id, BlockId Name)[]
        {
            (0, BlockId.Air), (1, BlockId.Stone), (2, BlockId.Dirt), (3, BlockId.Grass), (4, BlockId.Sand),
            (5, BlockId.Wood), (6, BlockId.Leaves), (7, BlockId.Planks), (9, BlockId.Cobblestone),
            (10, BlockId.Water), (11, BlockId.Obsidian), (12, BlockId.Portal), (13, BlockId.Snow),
            (14, BlockId.EmberStone), (15, BlockId.FrostStone), (20, BlockId.Door), (21, BlockId.DoorOpen),
            (22, BlockId.Chest), (258, BlockId.Ice), (260, BlockId.CrackedStone), (265, BlockId.Lava),
            (267, BlockId.LeafSpray), (278, BlockId.Torch),
        };
        foreach (var (id, name) in raw) Assert.Equal(name, Blocks.Get(id).Id);
        // The named constants used for loot chests and return portals are the same ids as the enum
        // entries.
        Assert.Equal(Blocks.LootChest, (ushort)BlockId.Chest);
        Assert.Equal(Blocks.ReturnPortal, (ushort)BlockId.Portal);
        // Water (10) and lava (265) are not solid, and leaf spray counts as a plant.
        Assert.False(Blocks.IsSolid(10) || Blocks.IsSolid(265));
        Assert.True(Blocks.IsPlant(267));

        // Block names in the realm data resolve to registered blocks.
        foreach (string n in DimensionDb.All().SelectMany(d => d.Ores.Select(o => o.Block).Append(d.FrameBlock)))
            Assert.NotEqual(BlockId.Air, Blocks.Get(Blocks.IdFromName(n)).Id);
    }

    private static string LoadAllErrors()
    {
        // Console.Error is redirected to collect loader messages and restored in finally, even
        // when LoadAll throws; an empty string means a clean load.
        var err = new StringWriter();
        var old = Console.Error;
        Console.SetError(err);
        try { Data.JsonContentLoader.LoadAll(); }
        finally { Console.SetError(old); }
        return err.ToString();
    }

    [Fact]
    public void ContentLoadsFromDataAndReloadsWithoutDuplicatesOrStaleEntries()
    {
        // A clean user directory, so the first load sees only the project data.
        GameHost.FreshUserDir();
        Assert.Equal("", LoadAllErrors());

        // Sizes of fourteen registries; equal counts after a second LoadAll show that reloading
        // neither duplicates nor drops entries.
        int[] Counts() => new[]
        {
            ItemsDb.All().Count(), MonsterDb.Ordered.Count, NpcDb.Ordered.Count(), DimensionDb.All().Count(),
            SpellDb.All.Count(), ClassDb.All().Count, OutfitDb.All().Count(), SkillTreeDb.ForClass("knight").Count(),
            WorldParams.Ores.Count, Economy.CurrencyDb.All().Count, Crafting.RecipeBook.All.Count(),
            Quests.QuestDb.ForGiver("capt_marek").Count(), Professions.ProfessionDb.All.Count(), Dungeons.DungeonDb.Dungeons.Count,
        };
        int[] first = Counts();
        Assert.All(first, n => Assert.True(n > 0));
        Data.JsonContentLoader.LoadAll();
        Assert.Equal(first, Counts());

        // What the game looks up by number or key is in the data.
        foreach (var t in ItemsDb.All()) Assert.True(Enum.IsDefined(t.Id), $"item {(int)t.Id} without ItemId name");
        foreach (ItemId id in Enum.GetValues<ItemId>())
            if (id != ItemId.Air) Assert.True(ItemsDb.Get(id) != null, $"no item {id}");
        // Loot and starting items must point at existing items.
        foreach (var m in MonsterDb.Ordered.Where(m => m.Loot != null))
            foreach (var l in m.Loot) Assert.NotNull(ItemsDb.Get((ItemId)(ushort)l.ItemId));
        foreach (var c in ClassDb.All().Where(c => c.StartingItems != null))
            foreach (var s in c.StartingItems) Assert.NotNull(ItemsDb.Get((ItemId)(ushort)s.Id));
        foreach (string cls in new[] { "archer", "barbarian", "builder", "druid", "knight", "mage" })
            Assert.NotNull(ClassDb.Get(cls));
        Assert.Contains(MonsterDb.Ordered, m => m.IsHostile && m.SpawnWeight > 0);
        Assert.Equal("default", Rules.RulesetDb.Default.Key);
        Assert.NotNull(OutfitDb.Default());
        foreach (string frame in new[] { "Obsidian", "EmberStone", "FrostStone" })
            Assert.NotNull(DimensionDb.ByFrame(frame));

        // Hot reload after the data changed (editors write res://data): removed entries go, a
        // broken file is reported and skipped, the other files still load.
        string root = Path.Combine(Path.GetTempPath(), "qq-tests", Guid.NewGuid().ToString("N"));
        foreach (string f in Directory.GetFiles(Path.Combine(GameHost.Root, "data"), "*.json", SearchOption.AllDirectories))
        {
            string to = Path.Combine(root, Path.GetRelativePath(GameHost.Root, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        // The monsters file is removed and the weapons file cut short into invalid JSON.
        File.Delete(Path.Combine(root, "data/monsters/monsters.json"));
        File.WriteAllText(Path.Combine(root, "data/items/weapons.json"), "[{\"id\": 1101,");
        // LoadAll reads from ProjectRoot, so pointing it at the copy loads the changed data.
        EngineLoop.ProjectRoot = root;
        try
        {
            // The error names the broken file; monsters vanish, a weapon from that file is
            // missing, and another item still loads.
            Assert.Contains("weapons.json", LoadAllErrors());
            Assert.Empty(MonsterDb.Ordered);
            Assert.Null(ItemsDb.Get(ItemId.SteelLongsword));
            Assert.NotNull(ItemsDb.Get(ItemId.IronPickaxe));
        }
        finally
        {
            // Restores the project root and reloads, so later tests see the full content again.
            EngineLoop.ProjectRoot = GameHost.Root;
            Data.JsonContentLoader.LoadAll();
        }
    }

    /// <summary>A world as Main.StartSession builds it, with a viewer node standing in for the player.</summary>
    private static (SceneTree Tree, WorldNode World, Node3D Viewer) NewWorld(long seed, WorldTheme theme)
    {
        GameHost.LoadContent();
        // A bare engine loop without Main; the World is added to the root with view distance 2.
        var tree = EngineLoop.Start(Array.Empty<string>(), Array.Empty<string>());
        var world = new WorldNode { Name = "World", ViewDistance = 2 };
        tree.Root.AddChild(world);
        world.SetSeed(seed, theme);
        var viewer = new Node3D { Name = "Viewer" };
        tree.Root.AddChild(viewer);
        world.SetViewer(viewer);
        return (tree, world, viewer);
    }

    private static void Frames(SceneTree tree, int n)
    {
        // Each iteration advances 0.2 s; n sets how long streaming, fluids or loading get to run.
        for (int i = 0; i < n; i++) EngineLoop.Iteration(tree, 0.2);
    }

    [Fact]
    public void WorldStreamsChunksAroundViewerAndKeepsEdits()
    {
        var (tree, world, viewer) = NewWorld(99, WorldTheme.Overworld);
        // Chunk 12, −8: FloorDiv(−120, 16) is −8, and −120 & 15 gives local 8.
        viewer.Position = new Vector3(200, 40, -120);
        Frames(tree, 30);
        // Every column within two chunks of the viewer is loaded; one five chunks away is not.
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
                Assert.True(world.IsColumnLoaded(200 + dx * 16, -120 + dz * 16));
        Assert.False(world.IsColumnLoaded(200 + 5 * 16, -120));

        // Loaded terrain is the generator's.
        var expect = Gen(99, WorldTheme.Overworld, WorldNode.FloorDiv(200, 16), WorldNode.FloorDiv(-120, 16));
        // Each block of column 200, −120 matches a freshly generated chunk at local (8, 8).
        for (int y = 0; y < 64; y++) Assert.Equal(expect.GetBlock(200 & 15, y, -120 & 15), world.GetBlock(200, y, -120));

        // The edit must survive the unload and reload below.
        Assert.True(world.ApplyEdit(201, 50, -121, (ushort)BlockId.Planks));
        Assert.Equal((ushort)BlockId.Planks, world.GetBlock(201, 50, -121));
        // Beyond ViewDistance + 1 the chunk unloads; back again it is generated with the edit laid over.
        viewer.Position = new Vector3(200 + 4 * 16, 40, -120);
        Frames(tree, 20);
        Assert.False(world.IsColumnLoaded(201, -121));
        viewer.Position = new Vector3(200, 40, -120);
        Frames(tree, 20);
        Assert.True(world.IsColumnLoaded(201, -121));
        Assert.Equal((ushort)BlockId.Planks, world.GetBlock(201, 50, -121));
        // Quit, then one more iteration, lets the tree shut down before the next test.
        tree.Quit();
        EngineLoop.Iteration(tree, 0.2);
    }

    [Fact]
    public void NewWorldSpawnStandsOnTheTopBlockUnderOpenSky()
    {
        foreach (long seed in new long[] { 4242, 2024 })
        {
            // As Main.StartSession finds the spawn.
            var (tree, world, _) = NewWorld(seed, WorldTheme.Overworld);
            // Chunks within radius 2 of (8, 0, 8) are loaded before the search.
            world.PreloadAround(new Vector3(8, 0, 8), 2);
            var at = world.FindSafeSpawn(8, 8);
            int x = Mathf.FloorToInt(at.X), y = Mathf.FloorToInt(at.Y), z = Mathf.FloorToInt(at.Z);
            // The block under the feet is solid and every block from the feet up to y 63 is air.
            Assert.True(Blocks.IsSolid(world.GetBlock(x, y - 1, z)), $"seed {seed}: {at}");
            for (int up = y; up < 64; up++) Assert.Equal(Blocks.Air, world.GetBlock(x, up, z));
            tree.Quit();
            EngineLoop.Iteration(tree, 0.2);
        }
    }

    [Fact]
    public void WaterSpreadsFromSourceAndDriesWhenSourceIsRemoved()
    {
        // Sandbox: flat grass at y 8, no caves or sea.
        var (tree, world, viewer) = NewWorld(5, WorldTheme.Sandbox);
        viewer.Position = new Vector3(8, 10, 8);
        Frames(tree, 30);
        Assert.Equal((ushort)BlockId.Grass, world.GetBlock(8, 8, 8));
        Assert.True(world.ApplyEdit(8, 9, 8, (ushort)BlockId.Water));
        // After 60 frames the flow has settled, and only the placed cell is a source.
        Frames(tree, 60);
        Assert.True(world.IsFluidSource(8, 9, 8));
        Assert.Equal((ushort)BlockId.Water, world.GetBlock(9, 9, 8));
        Assert.False(world.IsFluidSource(9, 9, 8));
        // Water reaches 7 cells along an axis but not 8, and the diagonal cell (12, 12), 4 + 4 = 8
        // steps away, stays dry, so the reach counts steps along X plus Z.
        Assert.Equal((ushort)BlockId.Water, world.GetBlock(8 + 7, 9, 8));
        Assert.Equal((ushort)BlockId.Water, world.GetBlock(8, 9, 8 - 7));
        Assert.Equal((ushort)BlockId.Air, world.GetBlock(8 + 8, 9, 8));
        Assert.Equal((ushort)BlockId.Air, world.GetBlock(8 + 4, 9, 8 + 4));

        // Removing the source must dry the whole layer at y 9 over x and z 0..16 within 80 frames.
        Assert.True(world.ApplyEdit(8, 9, 8, (ushort)BlockId.Air));
        Frames(tree, 80);
        for (int x = 0; x <= 16; x++)
            for (int z = 0; z <= 16; z++)
                Assert.Equal((ushort)BlockId.Air, world.GetBlock(x, 9, z));
        tree.Quit();
        EngineLoop.Iteration(tree, 0.2);
    }

    [Fact]
    public void ReturnPortalStandsOnItsPadAboveTheRealmsSea()
    {
        GameHost.LoadContent();
        foreach (var def in DimensionDb.All())
        {
            // Feet height per realm for seed 1337; the terrain uses that seed XOR the realm's salt
            // and the theme of the realm's generator key.
            int feet = ReturnPortalBuilder.FeetY(1337, def);
            var terrain = Gen((int)(1337 ^ def.SeedSalt), WorldGenerator.ThemeFromKey(def.Generator), 0, 0);
            // The cell at (8, feet, 11) of chunk 0,0 is neither water (10) nor lava (265).
            Assert.False(terrain.GetBlock(8, feet, 11) is 10 or 265, def.Key);
            var cells = new System.Collections.Generic.Dictionary<Vector3I, ushort>();
            // Build writes through a callback, here into a dictionary keyed by cell, so the layout
            // can be checked without a world.
            ReturnPortalBuilder.Build((x, y, z, id) => cells[new Vector3I(x, y, z)] = id, feet, ReturnPortalBuilder.FrameId(def));
            var probe = ReturnPortalBuilder.ProbeCell(feet);
            // The probe cell is portal with frame to its west; the hub column has frame under the
            // feet and air above them.
            Assert.Equal(Blocks.ReturnPortal, cells[probe]);
            Assert.Equal(Blocks.IdFromName(def.FrameBlock), cells[probe + new Vector3I(-1, 0, 0)]);
            Assert.Equal(Blocks.IdFromName(def.FrameBlock), cells[new Vector3I(WorldNode.HubX, feet - 1, WorldNode.HubZ)]);
            Assert.Equal(Blocks.Air, cells[new Vector3I(WorldNode.HubX, feet + 1, WorldNode.HubZ)]);
        }
    }

    [Fact]
    public void DedicatedServerBuildsAPortalPerDimensionAtTheHub()
    {
        // A dedicated server on a free port with world name hub; Main/World appears once it has
        // started.
        var tree = GameHost.Start("--server", "--port", GameHost.FreePort().ToString(), "--world", "hub");
        WorldNode world = null;
        Assert.True(GameHost.RunUntil(tree, () => (world = tree.Root.GetNodeOrNull<WorldNode>("Main/World")) != null, 300));
        int i = 0;
        foreach (var def in DimensionDb.All())
        {
            // One portal per dimension in a row along X, 6 apart, at HubZ + 6: px is HubX − 6,
            // HubX, HubX + 6 for i = 0, 1, 2.
            int px = WorldNode.HubX - 6 + 6 * i++, z = WorldNode.HubZ + 6;
            // FirstOrDefault gives 0 when no portal is found in y 1..62, which the next assert
            // rejects.
            int feet = Enumerable.Range(1, 62).FirstOrDefault(y => world.EditAtInDim(0, px + 1, y, z) == Blocks.ReturnPortal);
            Assert.True(feet > 0, def.Key);
            // Frame at px, frame under the portal column, portal two up at px + 2, and marble in
            // the next row of z.
            Assert.Equal(ReturnPortalBuilder.FrameId(def), world.EditAtInDim(0, px, feet, z));
            Assert.Equal(ReturnPortalBuilder.FrameId(def), world.EditAtInDim(0, px + 1, feet - 1, z));
            Assert.Equal(Blocks.ReturnPortal, world.EditAtInDim(0, px + 2, feet + 2, z));
            Assert.Equal((ushort)BlockId.Marble, world.EditAtInDim(0, px + 1, feet - 1, z + 1));
        }
        tree.Quit();
        EngineLoop.Iteration(tree, 1.0 / 60);
    }

    [Fact]
    public void SafeZonesCoverTheirCellsInTheirDimension()
    {
        // The zone registry is static, so it is cleared before and after.
        SafeZoneDb.ClearWorldZones();
        // Exact makes this zone a plain box; the other one loses its corners.
        var box = new SafeZone { Name = "a", Dimension = 0, MinX = 0, MaxX = 9, MinY = 0, MaxY = 63, MinZ = 0, MaxZ = 9, Exact = true };
        var oct = new SafeZone { Name = "b", Dimension = 2, MinX = 100, MaxX = 109, MinY = 0, MaxY = 63, MinZ = 0, MaxZ = 9 };
        SafeZoneDb.RegisterWorldZone(box);
        SafeZoneDb.RegisterWorldZone(oct);
        // Registering the same zone twice still leaves two zones in total.
        SafeZoneDb.RegisterWorldZone(oct);
        Assert.Equal(2, SafeZoneDb.WorldZones.Count);
        // Cells 0..9 cover coordinates up to 10: 9.9 is inside and 10.1 outside; dimension 1 has
        // no zone.
        Assert.True(SafeZoneDb.Contains(0, 9.9f, 30f, 0.2f));
        Assert.False(SafeZoneDb.Contains(0, 10.1f, 30f, 5f));
        Assert.False(SafeZoneDb.Contains(1, 5f, 30f, 5f));
        Assert.True(SafeZoneDb.Contains(2, 105, 30, 5));
        Assert.False(SafeZoneDb.Contains(2, 100, 30, 0)); // cut corner
        // Removal returns true, and the box's cells are no longer covered.
        Assert.True(SafeZoneDb.RemoveWorldZone(box));
        Assert.False(SafeZoneDb.Contains(0, 5f, 30f, 5f));
        SafeZoneDb.ClearWorldZones();
    }

    [Fact]
    public void ChestsAndSignsSaveAndLoadPerWorld()
    {
        GameHost.LoadContent();
        var chests = new ChestStore();
        var cell = new Vector3I(-3, 20, 41);
        // GetOrCreate hands out 27 slots for a new cell; the array is written directly.
        var slots = chests.GetOrCreate(cell);
        Assert.Equal(27, slots.Length);
        slots[0] = ItemStack.Of(ItemId.Cobblestone, 12);
        slots[5] = ItemStack.Of(ItemId.IronPickaxe, 1);
        slots[5].Durability -= 7;
        // Saved under the world name, spaces and Polish letters included.
        chests.Save("Mój świat 1");

        var signs = new SignStore();
        signs.Set(cell, "Witaj, wędrowcze");
        signs.Set(new Vector3I(1, 2, 3), "x");
        // Setting an empty text clears the sign; after loading, Get returns "" for that cell.
        signs.Set(new Vector3I(1, 2, 3), "");
        signs.Save("Mój świat 1");

        var chests2 = new ChestStore();
        chests2.Load("Mój świat 1");
        var back = chests2.GetOrCreate(cell);
        Assert.Equal((ItemId.Cobblestone, 12), (back[0].Id, back[0].Count));
        // Durability, lowered by 7, survives the round trip.
        Assert.Equal((ItemId.IronPickaxe, slots[5].Durability), (back[5].Id, back[5].Durability));
        Assert.True(back[1].IsEmpty);
        // RemoveAndDrain yields the two non-empty stacks and forgets the chest; a second call
        // yields nothing.
        var drained = chests2.RemoveAndDrain(cell).ToList();
        Assert.Equal(2, drained.Count);
        Assert.Empty(chests2.RemoveAndDrain(cell));
        // Loading another world's name gives an empty chest at the same cell.
        chests2.Load("inny świat");
        Assert.True(chests2.GetOrCreate(cell)[0].IsEmpty);

        var signs2 = new SignStore();
        signs2.Load("Mój świat 1");
        Assert.Equal("Witaj, wędrowcze", signs2.Get(cell));
        Assert.Equal("", signs2.Get(new Vector3I(1, 2, 3)));
    }
}
