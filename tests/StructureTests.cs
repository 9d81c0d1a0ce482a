/*
 * Covers the structure pipeline: a small binary OTBM map and an items.xml are written to a temp
 * folder, parsed by OtbmMap, converted by TibiaImportSession into a StructureTemplate, stored
 * through TemplateStore and assembled by WfcSolver. The later tests start the game through
 * GameHost and drive the builder demo, the Tibia import screen and world population, checking
 * blocks and safe zones in the live World. BuilderMode is static, so tests that turn it on reset
 * it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Godot;
using QubeQraft.Core;
using QubeQraft.Structures;
using QubeQraft.Tools.Tibia;
using QubeQraft.UI;
using QubeQraft.World;
using Xunit;

namespace QubeQraft.Tests;

public class StructureTests
{
    // ---- a small OTBM map written by the test ----

    private static byte[] U8(int v) => new[] { (byte)v };
    /// <summary>
    /// BitConverter writes in the machine's byte order, little-endian on the usual platforms, so
    /// multi-byte fields come out low byte first.
    /// </summary>
    private static byte[] U16(int v) => BitConverter.GetBytes((ushort)v);
    private static byte[] U32(uint v) => BitConverter.GetBytes(v);
    /// <summary>
    /// Length-prefixed string: a 16-bit count, then Latin-1 bytes; Latin-1 is one byte per char, so
    /// the count equals the byte length.
    /// </summary>
    private static byte[] Str(string s) => [.. U16(s.Length), .. Encoding.Latin1.GetBytes(s)];

    /// <summary>OTBM node writer: 0xFE type props… children… 0xFF, with 0xFD/0xFE/0xFF escaped in props.</summary>
    private sealed class Otbm
    {
        private readonly MemoryStream _s = new();
        /// <summary>
        /// Every map starts with the four magic bytes before the first node.
        /// </summary>
        public Otbm() => _s.Write("OTBM"u8);
        /// <summary>
        /// Opens a node and leaves it open: each Open needs a matching Close, and children are
        /// written between the two.
        /// </summary>
        public Otbm Open(int type, params byte[][] props)
        {
            // The start marker and the type byte go out unescaped; only property bytes are
            // escaped, which holds while types stay below 0xFD.
            _s.WriteByte(0xFE);
            _s.WriteByte((byte)type);
            foreach (var p in props)
                foreach (var b in p)
                {
                    // Any byte of 0xFD or more gets a 0xFD prefix, so x offset 253 is written as
                    // FD FD and is not read as a marker.
                    if (b >= 0xFD) _s.WriteByte(0xFD);
                    _s.WriteByte(b);
                }
            return this;
        }
        public Otbm Close() { _s.WriteByte(0xFF); return this; }
        public Otbm Tile(int x, int y, int ground, params int[] items) => Tile(x, y, 0, ground, items);
        public Otbm Tile(int x, int y, uint flags, int ground, params int[] items)
        {
            // Tile node type 5 with its x and y offsets, an attribute 3 with the flags only when
            // they are non-zero, and attribute 9 with the ground id; flag 1 makes the first tile
            // the PZ tile in the parse test.
            Open(5, U8(x), U8(y), flags != 0 ? [3, .. U32(flags)] : [], [9, .. U16(ground)]);
            foreach (int id in items) Open(6, U16(id), U8(15), U8(1)).Close(); // item + a count attribute
            return Close();
        }
        public byte[] Bytes => _s.ToArray();
    }

    /// <summary>
    /// Writes a map: area 768,512 at offsets 253..255 (escaped bytes) on floor 7 — a PZ tile, a wall (1027), a door,
    /// stairs up, an unmapped id 10239 (0x27FF, escaped), a house tile with a chest holding an item — and two floor
    /// tiles on floor 6 above. Plus items.xml naming door, stairs, chest and the unmapped item.
    /// </summary>
    private static (string Otbm, string Items) WriteTestMap(string dir, string name)
    {
        Directory.CreateDirectory(dir);
        // Root type 0 (version 2, 1024×1024), map data type 2 with description attribute 1, then a
        // type 4 area at 768,512 floor 7, so offsets 253..255 and 10..11 land on 1021..1023 and
        // 522..523. The type 14 house tile holds chest 2000, which holds item 3000; its two Closes
        // end 3000 and 2000, the next two the house tile and the area. A floor 6 area follows,
        // then a type 12 node with one type 13 child, and the last two Closes end the map data and
        // the root.
        var m = new Otbm()
            .Open(0, U32(2), U16(1024), U16(1024), U32(3), U32(57))
            .Open(2, U8(1), Str("Mapa testowa"))
            .Open(4, U16(768), U16(512), U8(7))
            .Tile(253, 10, 1u, 4526)
            .Tile(254, 10, 4526, 1027)
            .Tile(255, 10, 4526, 5000)
            .Tile(253, 11, 4526, 6000)
            .Tile(254, 11, 4526, 10239)
            .Open(14, U8(255), U8(11), U32(77), [9, .. U16(4526)])
            .Open(6, U16(2000)).Open(6, U16(3000)).Close().Close()
            .Close()
            .Close()
            .Open(4, U16(768), U16(512), U8(6))
            .Tile(253, 10, 431)
            .Tile(254, 10, 431)
            .Close()
            .Open(12).Open(13, U32(1), Str("Miasto"), U16(1000), U16(1000), U8(7)).Close().Close()
            .Close()
            .Close();
        string otbm = Path.Combine(dir, name + ".otbm"), items = Path.Combine(dir, "items.xml");
        File.WriteAllBytes(otbm, m.Bytes);
        // The stairs entry covers 6000..6001 through fromid and toid; the wall id 1027 has no
        // entry here.
        File.WriteAllText(items, """
            <?xml version="1.0"?>
            <items>
              <item id="5000" name="wooden door"/>
              <item fromid="6000" toid="6001" name="stairs"/>
              <item id="2000" name="chest"/>
              <item id="10239" name="odd trinket"/>
            </items>
            """);
        return (otbm, items);
    }

    /// <summary>
    /// A fresh GUID-named folder under the system temp directory per call, so tests never share map
    /// files.
    /// </summary>
    private static string TempDir() => Path.Combine(Path.GetTempPath(), "qq-tests", Guid.NewGuid().ToString("N"));

    [Fact]
    public void OtbmMapParsesTilesFloorsFlagsAndHouses()
    {
        var (path, _) = WriteTestMap(TempDir(), "mapa");
        var map = OtbmMap.Load(path);

        Assert.Equal((2u, 1024, 1024, "Mapa testowa"), (map.Version, map.Width, map.Height, map.Description));
        // Each tile becomes x,y,z:ground/items with " pz" for the flagged tile and " h" plus the
        // house id; the expected list shows only the chest, not item 3000 nested inside it.
        var got = map.Tiles.Select(t => $"{t.X},{t.Y},{t.Z}:{string.Join("/", t.Items)}{(t.Pz ? " pz" : "")}{(t.HouseId != 0 ? " h" + t.HouseId : "")}");
        Assert.Equal(new[]
        {
            "1021,522,7:4526 pz", "1022,522,7:4526/1027", "1023,522,7:4526/5000", "1021,523,7:4526/6000",
            "1022,523,7:4526/10239", "1023,523,7:4526/2000 h77", "1021,522,6:431", "1022,522,6:431",
        }, got);

        // Cutting the file to its first 40 bytes ends it inside a node, which Load must reject
        // with InvalidDataException.
        File.WriteAllBytes(path, File.ReadAllBytes(path)[..40]);
        Assert.Throws<InvalidDataException>(() => OtbmMap.Load(path));
    }

    [Fact]
    public void TibiaImportSessionReportsUnmappedIdAndConvertsWithPzZone()
    {
        var (otbm, items) = WriteTestMap(TempDir(), "mapa");
        var s = new TibiaImportSession(otbm, items);

        // The report lists ids without a block mapping as id, count and items.xml name; the wall
        // 1027 and door 5000 convert to blocks, so they are absent.
        string report = s.Report();
        Assert.Contains("10239 ×1 odd trinket", report);
        Assert.DoesNotContain("1027 ×", report);
        Assert.DoesNotContain("5000 ×", report);

        // Area x 1021, y 522, 3 wide and 2 deep takes the six floor-7 tiles and both floor-6
        // tiles; each floor is three block layers, so two floors give height 6, and map y becomes
        // template Z.
        var t = s.Convert(new[] { 1021, 522, 3, 2 }, key: "mapa", name: "Mapa");
        Assert.Equal(new Vector3I(3, 6, 2), t.Size);
        Assert.Equal(0, t.GroundY);
        // The one PZ tile becomes a single zone covering its cell at X 0, Z 0 through the full
        // three-layer height of its floor.
        var z = Assert.Single(t.Zones);
        Assert.Equal((0, 0, 0, 2, 0, 0), (z.MinX, z.MaxX, z.MinY, z.MaxY, z.MinZ, z.MaxZ));
        var dense = StructureVolume.Decode(t.Palette, t.VolumeRle, t.Size);
        // The wall tile at 1022,522 lands at X 1 in the top layer, and the door at 1023,522 at X 2
        // one layer lower, both in Z 0.
        Assert.Equal((ushort)BlockId.TibiaCzerwonyMur1027, dense[StructureVolume.Index(1, 2, 0, t.Size)]);
        Assert.Equal((ushort)BlockId.Door, dense[StructureVolume.Index(2, 1, 0, t.Size)]);

        // Only floor 7 of the area: one floor high.
        Assert.Equal(new Vector3I(3, 3, 2), s.Convert(new[] { 1021, 522, 3, 2, 7, 7 }, "parter").Size);
        // An area with no tiles leaves nothing to convert and throws.
        Assert.Throws<ArgumentException>(() => s.Convert(new[] { 0, 0, 5, 5 }, "pusto"));
    }

    [Fact]
    public void TemplateStoreSavesAndLoadsTemplateUnchanged()
    {
        // A clean user directory, so the store holds only this template and AllMeta finds exactly
        // one.
        GameHost.FreshUserDir();
        var dense = new ushort[4 * 3 * 2];
        dense[StructureVolume.Index(1, 0, 1, new Vector3I(4, 3, 2))] = (ushort)BlockId.StoneBricks;
        dense[StructureVolume.Index(3, 2, 0, new Vector3I(4, 3, 2))] = 600; // id outside the enum
        // Encode packs the 24 dense cells into a palette and run-length data; Decode must give all
        // 24 values back, 600 included.
        StructureVolume.Encode(dense, out var palette, out var rle);
        var t = new StructureTemplate
        {
            Key = "wieza", DisplayName = "Wieża", Author = "test", TileSet = "zamek", IsModule = true,
            Size = new Vector3I(4, 3, 2), Palette = palette, VolumeRle = rle, GroundY = 1,
            Spawns = new[] { new TemplateSpawn { X = 1, Y = 1, Z = 0, Keys = new[] { "skeleton" }, Interval = 30f } },
            Zones = new[] { new TemplateZone { Name = "PZ", MinX = 0, MaxX = 3, MinY = 1, MaxY = 2, MinZ = 0, MaxZ = 1 } },
            MobGroups = new[] { new TemplateMobGroup { Keys = new[] { "cave_bat" }, Count = 2, MinY = 0, MaxY = 2, Interval = 12.5f } },
        };
        var store = new TemplateStore();
        Assert.True(store.Save(t));

        var back = store.Load("wieza");
        // Strict equivalence compares every public member, the nested spawn, zone and mob group
        // arrays included.
        Assert.Equivalent(t, back, strict: true);
        Assert.Equal(dense, StructureVolume.Decode(back.Palette, back.VolumeRle, back.Size));
        // AllMeta filters by tile set, and this template is the only one in that set.
        var meta = Assert.Single(store.AllMeta("zamek"));
        Assert.Equal(("wieza", true, t.Size), (meta.Key, meta.IsModule, meta.Size));
    }

    /// <summary>
    /// A 2×1×1 module whose two cells are given west then east; 0 is an empty cell.
    /// </summary>
    private static StructureTemplate Module(string key, params ushort[] cells)
    {
        StructureVolume.Encode(cells, out var palette, out var rle);
        return new StructureTemplate { Key = key, IsModule = true, Size = new Vector3I(2, 1, 1), Palette = palette, VolumeRle = rle };
    }

    [Fact]
    public void WfcSolverFillsGridWithCompatibleModulesAndGivesUpOnIncompatible()
    {
        // 2×1×1 modules solid on the west or on the east cell: only mirror images may stand side by side in X.
        var modules = new List<StructureTemplate> { Module("w", 1, 0), Module("e", 0, 9) };
        // A 4×2×3 grid with seed 7 must be filled completely: 24 placements, each at its own tile
        // coordinate.
        var placed = WfcSolver.Solve(modules, new Vector3I(4, 2, 3), 7, new WfcSolver.Options());
        Assert.Equal(24, placed.Count);
        var at = placed.ToDictionary(p => p.TileCoord, p => p.TemplateKey);
        Assert.Equal(24, at.Count);
        // A w,e pair touches empty to empty and an e,w pair solid to solid, so rows alternate and
        // no module has a copy of itself to its east.
        foreach (var (c, key) in at)
            if (at.TryGetValue(c + new Vector3I(1, 0, 0), out var east)) Assert.NotEqual(key, east);

        // Both modules are solid west and empty east, so any pair side by side in X puts an empty
        // cell against a solid one; a 2-wide grid has no solution and Solve returns an empty list
        // instead of throwing.
        var same = new List<StructureTemplate> { Module("a", 1, 0), Module("b", 9, 0) };
        Assert.Empty(WfcSolver.Solve(same, new Vector3I(2, 1, 1), 7, new WfcSolver.Options()));
        // With no modules at all Solve throws, here with null options.
        Assert.Throws<ArgumentException>(() => WfcSolver.Solve(new List<StructureTemplate>(), new Vector3I(2, 1, 1), 7, null));
    }

    // ---- jobs through Main ----

    private static T? Find<T>(Node root) where T : class
    {
        // Depth-first, internal children included, returning the first node of type T, or null
        // when none matches.
        if (root is T hit) return hit;
        foreach (var c in root.GetChildren(true))
            if (Find<T>(c) is { } found) return found;
        return null;
    }

    /// <summary>
    /// First throws when no button has that exact text, which fails the test at once.
    /// </summary>
    private static Button FindButton(Node root, string text) => FindAll<Button>(root).First(b => b.Text == text);

    /// <summary>
    /// Lazy depth-first enumeration in the same order as Find.
    /// </summary>
    private static IEnumerable<T> FindAll<T>(Node root) where T : class
    {
        if (root is T hit) yield return hit;
        foreach (var c in root.GetChildren(true))
            foreach (var f in FindAll<T>(c)) yield return f;
    }

    [Fact]
    public void BuilderModeCapturesAndAssemblesWfcInWorld()
    {
        // BuilderMode is static; the finally turns it off so later tests start in normal mode.
        try
        {
            // Assigned inside the Capture lambda; null! only quiets the nullable check until then.
            SceneTree tree = null!;
            // Capture returns what was written to the console while the builder demo captured its
            // module and ran WFC with it.
            string log = GameHost.Capture(() => tree = GameHost.Start("--shot", Path.Combine(TempDir(), "b.png"), "--builderdemo", "--shotdelay", "3000"));
            Assert.Contains("BUILDERDEMO capture: Zapisano 'selftest_mod'  (4×2×4, moduł).", log);
            Assert.Contains("BUILDERDEMO wfc: WFC: 9 kafli, 153 bloków (3×1×3 siatka).", log);
            // The captured module (4×4 floor of 257, one 263 above it) repeated 3×3 from (24, 8, 32).
            var world = tree.CurrentScene.GetNode<QubeQraft.World.World>("World");
            int floor = 0, lights = 0;
            // Nine 4×4 modules in a 3×3 grid span x 24..35 and z 32..43: 144 floor cells at y 8
            // and one light per module, 9 at y 9.
            for (int x = 24; x < 36; x++)
                for (int z = 32; z < 44; z++)
                {
                    if (world.GetBlock(x, 8, z) == 257) floor++;
                    if (world.GetBlock(x, 9, z) == 263) lights++;
                }
            Assert.Equal((144, 9), (floor, lights));
        }
        finally { GameConfig.BuilderMode = false; }
    }

    [Fact]
    public void TibiaImportScreenConvertsAndBuilderStampsTemplateWithZone()
    {
        try
        {
            var tree = GameHost.Start();
            var (otbm, items) = WriteTestMap(TempDir(), "wioska");
            // The import screen reads both paths from Settings, so they are set before its section
            // is opened.
            Settings.TibiaOtbmPath = otbm;
            Settings.TibiaItemsPath = items;
            var menu = Find<MainMenu>(tree.CurrentScene)!;
            menu.DevOpenSection("tibia");
            var screen = Find<TibiaImportScreen>(menu)!;

            FindButton(screen, "Konwertuj i zapisz szablon").EmitSignal(BaseButton.SignalName.Pressed);
            var enter = FindButton(screen, "Wejdź do gry i postaw");
            // The enter button becomes enabled once conversion has finished; the template is saved
            // under the map's file name.
            Assert.True(GameHost.RunUntil(tree, () => !enter.Disabled, 600));
            Assert.NotNull(new TemplateStore().Load("wioska"));

            // Entering the game stamps the template and registers its PZ as a world zone named
            // from the key with index 1, which the test waits for.
            enter.EmitSignal(BaseButton.SignalName.Pressed);
            SafeZone? zone = null;
            Assert.True(GameHost.RunUntil(tree, () => (zone = SafeZoneDb.WorldZones.FirstOrDefault(z => z.Name == "wioska PZ 1")) != null, 600));
            Assert.True(GameConfig.BuilderMode);
            // The PZ tile is template cell (0, 0..2, 0): the zone's corner is the stamp origin.
            var world = tree.CurrentScene.GetNode<QubeQraft.World.World>("World");
            var o = new Vector3I(zone!.MinX, zone.MinY, zone.MinZ);
            // The zone is one cell in X and Z and three layers high, as in the Convert test.
            Assert.Equal((zone.MaxX, zone.MaxY, zone.MaxZ), (o.X, o.Y + 2, o.Z));
            // Checked at the same relative cells as the Convert test: ground at the origin, the
            // wall at (1, 2, 0) and the door at (2, 1, 0).
            Assert.Equal((ushort)BlockId.TibiaTrawa4526, world.GetBlock(o.X, o.Y, o.Z));
            Assert.Equal((ushort)BlockId.TibiaCzerwonyMur1027, world.GetBlock(o.X + 1, o.Y + 2, o.Z));
            Assert.Equal((ushort)BlockId.Door, world.GetBlock(o.X + 2, o.Y + 1, o.Z));
        }
        finally { GameConfig.BuilderMode = false; }
    }

    [Fact]
    public void WorldPopulationPlacesDungeonWherePredictedAndStructuresNearPlayer()
    {
        // Cleared first, since the flag is static and other tests set it.
        GameConfig.BuilderMode = false;
        // Seed 1337 fixes the world, so the dungeon prediction and the template plans repeat from
        // run to run.
        var tree = GameHost.Start("--shot", Path.Combine(TempDir(), "w.png"), "--shotdelay", "3000", "--seed", "1337");
        var main = tree.CurrentScene;
        QubeQraft.Player.Player? player = null;
        // The player node appears some frames after start; RunUntil gives up after its limit and
        // the assert then fails.
        Assert.True(GameHost.RunUntil(tree, () => (player = main.GetNodeOrNull<QubeQraft.Player.Player>("Player")) != null, 600));
        var world = main.GetNode<QubeQraft.World.World>("World");
        var pop = main.GetNode<WorldPopulationDriver>("WorldPop");

        // /dungeon locate: the driver builds the dungeon under the predicted entrance (shaft down to the cobblestone floor).
        Assert.True(pop.Dungeon.TryPredictNearest(player!.GlobalPosition, out var def, out var at));
        player.CheatLocateDungeon();
        int x = Mathf.FloorToInt(at.X), z = Mathf.FloorToInt(at.Z);
        // Highest non-air block in a column, scanning down from y 63; 0 when the whole column is
        // air.
        int Top(int bx, int bz) { int y = 63; while (y > 0 && world.GetBlock(bx, y, bz) == 0) y--; return y; }
        // Done when the top block at the entrance lies more than half the dungeon depth below the
        // predicted point and is cobblestone.
        Assert.True(GameHost.RunUntil(tree, () => Top(x, z) < at.Y - def.Depth / 2 && world.GetBlock(x, Top(x, z), z) == (ushort)BlockId.Cobblestone, 600));

        // WFC ruins: the nearest planned cell on level ground is built once the player stands there; its floor
        // layer covers the footprint.
        bool Level(TemplatePlanner.TemplatePlan p)
        {
            // The footprint is square, n = GridTiles.X × TileSize.X on both axes; a plan counts as
            // level only if no column rises above the origin's surface.
            int n = p.GridTiles.X * p.TileSize.X, g = world.GroundSurfaceY(p.OriginXZ.X, p.OriginXZ.Y);
            for (int dx = 0; dx < n; dx++)
                for (int dz = 0; dz < n; dz++)
                    if (world.GroundSurfaceY(p.OriginXZ.X + dx, p.OriginXZ.Y + dz) > g) return false;
            return true;
        }
        // Plans cells −3..3 on both axes (49 cells) at level 0, keeps the level ones and takes the
        // one nearest the world origin.
        var plan = Enumerable.Range(-3, 7).SelectMany(cx => Enumerable.Range(-3, 7).Select(cz =>
                TemplatePlanner.PlanCell(world.BaseSeed, cx, cz, 0, TileSetDb.Sets, TemplateDb.Get)))
            .Where(p => p.HasValue).Select(p => p!.Value).Where(Level)
            .OrderBy(p => new Vector2(p.OriginXZ.X, p.OriginXZ.Y).Length()).First();
        int gy = world.GroundSurfaceY(plan.OriginXZ.X, plan.OriginXZ.Y);
        int side = plan.GridTiles.X * plan.TileSize.X;
        // Teleports to the middle of the origin block, 6 above the ground, so the driver sees the
        // player inside the plan.
        player.CheatTeleport(plan.OriginXZ.X + 0.5f, gy + 6f, plan.OriginXZ.Y + 0.5f);
        // Every footprint column must be non-air at the origin's ground height.
        bool Covered() => Enumerable.Range(0, side).All(dx => Enumerable.Range(0, side).All(dz =>
            world.GetBlock(plan.OriginXZ.X + dx, gy, plan.OriginXZ.Y + dz) != 0));
        Assert.True(GameHost.RunUntil(tree, Covered, 600));

        // Pre-made structures (not modules): a placer stamps one with its PZ zone; a fresh placer (next session) leaves it be.
        var net = main.GetNode<QubeQraft.Net.NetSync>("Net");
        var mobs = main.GetNode<QubeQraft.Mobs.MobManager>("Mobs");
        // 24 probes along X from 1024 to 3968 in steps of 128, at y 30, z 0.
        var probes = Enumerable.Range(8, 24).Select(i => new Vector3(i * 128, 30, 0)).ToList();
        // A new placer per call; each probe is ticked once with 2.5 and the captured log is
        // returned.
        string TickAll() => GameHost.Capture(() => { var sp = new StructurePlacer(net, world, mobs); foreach (var p in probes) sp.Tick(p, 2.5f); });
        var line = TickAll().Split('\n').First(l => l.StartsWith("[structure] 'kapliczka' @ "));
        // The coordinates follow " @ " as x,y,z up to the next space.
        var c = line.Split(" @ ")[1].Split(' ')[0].Split(',').Select(int.Parse).ToArray();
        var k = TemplateDb.Get("kapliczka");
        var kd = StructureVolume.Decode(k.Palette, k.VolumeRle, k.Size);
        // The decoded volume runs x fastest, then z, then y, for this 5-wide, 5-deep template: i =
        // 37 gives x 2, z 2, y 1; only non-air cells are compared.
        for (int i = 0; i < kd.Length; i++)
            if (kd[i] != 0)
                Assert.Equal(kd[i], world.GetBlock(c[0] + i % 5, c[1] + i / 25, c[2] + i / 5 % 5));
        // A point in the middle of the 5×5 footprint, 1.5 up, must lie in a safe zone in dimension
        // 0.
        Assert.True(SafeZoneDb.Contains(0, c[0] + 2.5f, c[1] + 1.5f, c[2] + 2.5f));
        Assert.DoesNotContain($"@ {c[0]},{c[1]},{c[2]} ", TickAll());
    }
}
