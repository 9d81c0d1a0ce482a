/*
 * Runs each start mode of Main through GameHost with host arguments, then checks what the mode
 * prints, the exit code and any files it writes. Run redirects stdout and stderr into one log and
 * steps frames until the game quits; a code of -1 means the game was still running. Frame-stepping
 * tests check which screens are visible with Nodes, Shown and Visible, and drive the menu with
 * Press. Otbm builds small map files in memory so the map parse and save-test modes get known
 * input with known results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;
using QubeQraft.Core;
using QubeQraft.UI;
using Xunit;

namespace QubeQraft.Tests;

/// <summary>Every mode Main offers, started as the host starts it, read from what it prints or writes.</summary>
public class ModeTests
{
    // ---- gencheck

    [Fact]
    public void GencheckPrintsTheDimensionsHistogramAndDone()
    {
        // Three frames are enough for the mode to finish and quit; if it hasn't, the code is -1
        // and the check fails.
        var (log, code) = Run(3, "--gencheck", "1");
        Assert.Equal(0, code);
        // The header gives the surface height range and the count of cave cells out of all
        // underground cells; both must be in order.
        var head = Regex.Match(log, @"GENCHECK dim 1 theme Shadow: powierzchnia (\d+)\.\.(\d+), jaskinie/kieszenie (\d+) z (\d+) podziemia");
        Assert.True(head.Success, log);
        Assert.True(int.Parse(head.Groups[1].Value) <= int.Parse(head.Groups[2].Value));
        Assert.True(long.Parse(head.Groups[3].Value) < long.Parse(head.Groups[4].Value));
        // The realm's ores come from data/dimensions; the histogram runs from the commonest block down.
        var rows = Regex.Matches(log, @"GENCHECK\s+(\d+) (\w+)").Select(m => (N: long.Parse(m.Groups[1].Value), Block: m.Groups[2].Value)).ToList();
        // Stone is the most common block, and the realm's own ore must appear in the histogram.
        Assert.Equal("Stone", rows[0].Block);
        Assert.Contains(rows, r => r.Block == "VoidOre");
        Assert.Equal(rows.OrderByDescending(r => r.N).Select(r => r.N), rows.Select(r => r.N));
        Assert.EndsWith("GENCHECK DONE", log.TrimEnd());

        // A value that is not a number skips the mode: the normal start shows the menu.
        (log, code) = Run(5, "--gencheck", "x");
        // With a non-numeric argument the mode never starts, and after 5 frames the game is still
        // running, hence -1.
        Assert.DoesNotContain("GENCHECK", log);
        Assert.Equal(-1, code);
    }

    // ---- tibiaparse / tibiasavetest

    [Fact]
    public void TibiaparseReportsMetaAndWritesThePreview()
    {
        // Every file goes into the fresh user folder, so runs don't see each other's output.
        string dir = GameHost.FreshUserDir();
        string map = Path.Combine(dir, "maly.otbm"), items = Path.Combine(dir, "items.xml"), png = Path.Combine(dir, "podglad.png");
        // Base 32510×32509 and house id 255 hold 0xFE/0xFD/0xFF bytes, so the escapes are read too.
        var tiles = new List<byte[]>();
        // A 4×3 grid at z 7 plus one tile at z 6 gives the 13 tiles and the x 32510..32513, y
        // 32509..32511 span reported below.
        for (int x = 0; x < 4; x++)
            for (int y = 0; y < 3; y++)
                tiles.Add(x == 1 && y == 1 ? Otbm.HouseTile(x, y, 255, 4526)
                    : Otbm.Tile(x, y, x == 0 && y == 0 ? 1u : 0u, 4526, x == 3 ? new ushort[] { 1027 } : Array.Empty<ushort>()));
        // The tile at (0,0) carries flag 1 and (1,1) is a house tile; these produce "PZ 1" and
        // "domy 1". Column x 3 stacks item 1027.
        File.WriteAllBytes(map, Otbm.Map("Wyspa testowa", Otbm.Area(32510, 32509, 7, tiles.ToArray()), Otbm.Area(32510, 32509, 6, Otbm.Tile(0, 0, 0, 4526))));
        // Id 1027 gets its name from the fromid..toid range, so both ids used in the map have
        // names: "2 z 2".
        File.WriteAllText(items, "<items><item id=\"4526\" name=\"grass\"/><item fromid=\"1027\" toid=\"1030\" name=\"stone wall\"/></items>");

        var (log, code) = Run(3, "--tibiaparse", map, "--tibiaitems", items, "--tibiaout", png);
        Assert.Equal(0, code);
        // The header node written by Otbm.Map gives version 2, 2048×2048 and items 3.57 in this
        // line.
        Assert.Contains("TIBIAPARSE report: [b]Mapa[/b] maly.otbm: OTBM v2, 2048×2048, items 3.57", log);
        Assert.Contains("Opis: Wyspa testowa", log);
        Assert.Contains("(cała mapa): 13 · x 32510..32513, y 32509..32511, z 6..7 · PZ 1 · domy 1", log);
        Assert.Contains("items.xml: nazwy dla 2 z 2 różnych id w obszarze.", log);
        // Only the scale and image size are left open, and the saved PNG must match that size
        // exactly.
        var meta = Regex.Match(log, @"TIBIAPARSE meta: x 32510\.\.32513 y 32509\.\.32511 z 6\.\.7 scale (\d+) img (\d+)x(\d+) tiles 13 cropped False");
        Assert.True(meta.Success, log);
        Assert.Contains("TIBIAPARSE saved " + png, log);
        var img = Image.LoadFromFile(png);
        Assert.Equal(int.Parse(meta.Groups[2].Value), img.GetWidth());
        Assert.Equal(int.Parse(meta.Groups[3].Value), img.GetHeight());
        Assert.EndsWith("TIBIAPARSE DONE", log.TrimEnd());

        // A file that is not a map, or one cut short, is reported with the reason; the exit code stays 0.
        var good = File.ReadAllBytes(map);
        foreach (var (bytes, reason) in new[] { (Encoding.ASCII.GetBytes("NOPE-not-a-map"), "To nie jest plik OTBM"), (good[..(good.Length / 2)], "ucięty") })
        {
            File.WriteAllBytes(map, bytes);
            (log, code) = Run(3, "--tibiaparse", map);
            Assert.Equal(0, code);
            // Both a file with the wrong signature and one cut in half must fail with
            // InvalidDataException and its reason while the mode still exits normally.
            Assert.Contains("TIBIAPARSE FAIL: System.IO.InvalidDataException: ", log);
            Assert.Contains(reason, log);
            Assert.EndsWith("TIBIAPARSE DONE", log.TrimEnd());
        }
    }

    [Fact]
    public void TibiasavetestSavesAndReloadsEachSelection()
    {
        // The user folder also receives the templates that this mode saves.
        string dir = GameHost.FreshUserDir(), map = Path.Combine(dir, "miasto.otbm");
        // 16×16 ground walled round, east of the 60×60 selection around 32360,32230 but inside the larger ones.
        var tiles = new List<byte[]>();
        // Border tiles carry the wall item, so the 16×16 ground gets walls all round.
        for (int x = 0; x < 16; x++)
            for (int y = 0; y < 16; y++)
                tiles.Add(Otbm.Tile(x, y, 0, 4526, x is 0 or 15 || y is 0 or 15 ? new ushort[] { 1027 } : Array.Empty<ushort>()));
        File.WriteAllBytes(map, Otbm.Map("", Otbm.Area(32400, 32222, 7, tiles.ToArray())));

        // Each selection size is built, saved, listed and reloaded; the log reports each one.
        var (log, code) = Run(3, "--tibiasavetest", map);
        Assert.Equal(0, code);
        // An empty selection fails alone; the other sizes still run.
        Assert.Contains("TIBIASAVETEST CONVERT THROW (60)", log);
        // The 150 and 250 selections cover the ground, so each builds 16 wide and 16 deep, and the
        // height comes from the log.
        foreach (int n in new[] { 150, 250 })
        {
            var build = Regex.Match(log, $@"TIBIASAVETEST build {n}: size 16x(\d+)x16");
            Assert.True(build.Success, log);
            Assert.Contains($"TIBIASAVETEST {n}: save True, w liście True, load OK", log);
            // Reads back the template that was written and checks its size against the logged
            // build.
            var t = Structures.TemplateJson.Deserialize(File.ReadAllText(ProjectSettings.GlobalizePath($"user://templates/repro_{n}.json")));
            Assert.Equal(new Vector3I(16, int.Parse(build.Groups[1].Value), 16), t.Size);
        }
        Assert.EndsWith("TIBIASAVETEST DONE", log.TrimEnd());
    }

    // ---- dedicated server

    [Fact]
    public void ServerAnswersTheStdinConsoleAndStopsWithCodeZero()
    {
        // FreePort also checks that the UDP port and the one above it are free, so the server can
        // bind every socket it needs.
        int port = GameHost.FreePort();
        var oldIn = Console.In;
        // What an operator types into the server's terminal; the console thread reads Console.In.
        Console.SetIn(new StringReader("list\nsave\nstop\n"));
        try
        {
            // The stop command ends the run with code 0 well before the 600-frame limit.
            var (log, code) = Run(600, "--server", "--port", port.ToString(), "--world", "konsola");
            Assert.Equal(0, code);
            Assert.Contains($"Server listening on port {port}.", log);
            Assert.Contains("Dedicated server ready (seed 1337). Waiting for players.", log);
            Assert.Contains("Gracze online: 0", log);
            Assert.Contains("Zapisano świat.", log);
            // The console answers in input order: list comes before save.
            Assert.True(log.IndexOf("Gracze online: 0") < log.IndexOf("Zapisano świat."));
            Assert.True(File.Exists(ProjectSettings.GlobalizePath("user://saves/konsola.dat")));
        }
        finally { Console.SetIn(oldIn); }
    }

    // ---- shots

    [Fact]
    public void ShotOfEachScreenOpensItAndWritesTheImage()
    {
        // An 8×8 PNG with a JSON sidecar of bounds is the preview that the tibia screen loads
        // through --previewpng.
        string dir = GameHost.FreshUserDir(), preview = Path.Combine(dir, "podglad.png");
        var pimg = Image.CreateEmpty(8, 8, false, Image.Format.Rgb8);
        pimg.SavePng(preview);
        File.WriteAllText(preview + ".json", "{\"min_x\":100,\"min_y\":200,\"max_x\":107,\"max_y\":207,\"min_z\":7,\"max_z\":7,\"scale\":1,\"img_w\":8,\"img_h\":8,\"tiles\":64}");
        // Each screen name maps to the control type that must be visible when the shot is taken;
        // cheats and admincon both open AdminConsole.
        var screens = new (string Name, Type Screen)[]
        {
            ("inventory", typeof(InventoryScreen)), ("recipes", typeof(RecipeBookPanel)), ("recipefill", typeof(InventoryScreen)),
            ("skills", typeof(SkillTreeScreen)), ("quests", typeof(QuestScreen)), ("wardrobe", typeof(OutfitScreen)),
            ("settings", typeof(SettingsScreen)), ("music", typeof(MusicScreen)), ("pause", typeof(PauseMenu)),
            ("death", typeof(DeathScreen)), ("shop", typeof(ShopScreen)), ("chest", typeof(ChestScreen)),
            ("character", typeof(CharacterPanel)), ("cheats", typeof(AdminConsole)), ("builder", typeof(BuilderToolbar)),
            ("palette", typeof(BlockPaletteScreen)), ("tibia", typeof(MapPreviewSelector)), ("dialogue", typeof(DialogueScreen)),
            ("tutorial", typeof(TutorialScreen)), ("tibiaimport", typeof(TibiaImportScreen)), ("admincon", typeof(AdminConsole)),
            ("mainmenu", typeof(MainMenu)),
        };
        foreach (var (name, type) in screens)
        {
            string jpg = Path.Combine(dir, name + ".jpg");
            // With a shot delay of 101, the screen is checked at frames 1, 99 and 100: only 100
            // may show it, and the main menu must show at all three.
            var args = new List<string> { "--shot", jpg, "--screen", name, "--shotdelay", "101", "--view", "2" };
            // The builder toolbar and palette need builder mode, so the --builder flag is added
            // for those two.
            if (name is "builder" or "palette") args.Add("--builder");
            if (name == "tibia") args.AddRange(new[] { "--previewpng", preview });
            var shownAt = new List<int>();
            var (log, code) = Run(() =>
            {
                GameConfig.BuilderMode = false;
                var tree = GameHost.Start(args.ToArray());
                // Steps frames until Iteration reports that the game has quit; this happens after
                // the shot.
                for (int frame = 1; EngineLoop.Iteration(tree, 1.0 / 60.0); frame++)
                    if ((frame is 1 or 99 or 100) && Shown(tree, type)) shownAt.Add(frame);
                return EngineLoop.GetExitCode(tree);
            });
            Assert.Equal(0, code);
            // The screen opens on shot frame 100 (the menu is there from the start), the shot follows.
            Assert.True(name == "mainmenu" ? shownAt.Count == 3 : shownAt.SequenceEqual(new[] { 100 }), $"{name}: shown at {string.Join(",", shownAt)}\n{log}");
            // The shot is always 1152×648, and the file must begin with the JPEG start-of-image
            // marker.
            Assert.Contains($"SHOT OK: {jpg} (1152x648)", log);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, File.ReadAllBytes(jpg)[..3]);
        }
    }

    [Fact]
    public void ShotOptionsSetTheSceneBeforeTheShot()
    {
        string png = Path.Combine(GameHost.FreshUserDir(), "scena.png");
        var (log, code) = Run(() =>
        {
            GameConfig.BuilderMode = false;
            // Dimension, mana and camera are already set when Start returns; the mobs only show up
            // after 15 frames.
            var tree = GameHost.Start("--shot", png, "--shotdelay", "20", "--view", "2", "--dim", "1", "--mob", "wolf", "--mobcount", "3", "--castspell", "fireball", "--tpp");
            var p = tree.Root.GetNode<Player.Player>("Main/Player");
            Assert.Equal(1, tree.Root.GetNode<World.World>("Main/World").Dimension);
            // Casting fireball once leaves max mana minus its cost, checked to 3 decimal places.
            Assert.Equal(p.Character.MaxMana - Spells.SpellDb.Get("fireball").ManaCost, p.Character.Mana, 3);
            Assert.True(p.IsThirdPerson);
            GameHost.RunUntil(tree, () => false, 15);
            Assert.Equal(3, tree.GetNodesInGroup("mob").Count);
            // Gives the shot up to 10 more frames to quit.
            GameHost.RunUntil(tree, () => EngineLoop.IsQuitRequested(tree), 10);
            return EngineLoop.GetExitCode(tree);
        });
        Assert.Equal(0, code);
        Assert.Contains($"SHOT OK: {png} (1152x648)", log);
        var img = Image.LoadFromFile(png);
        Assert.Equal((1152, 648), (img.GetWidth(), img.GetHeight()));
    }

    [Fact]
    public void ShotWithoutItsDefinitionQuitsWithCodeTwo()
    {
        // An unknown shot definition ends the game with code 2 and writes no image.
        var (log, code) = Run(3, "--shot", "user://x.png", "--shotdef", "brak_takiej");
        Assert.Equal(2, code);
        Assert.Contains("SHOTDEF FAIL: brak definicji 'brak_takiej'", log);
        Assert.False(File.Exists(ProjectSettings.GlobalizePath("user://x.png")));
    }

    // ---- bench

    [Fact]
    public void BenchWritesTheMeasuredFrameTimesAndQuits()
    {
        // The stopwatch sets an upper bound for the measured seconds, since the bench can't run
        // longer than the test does.
        string dir = GameHost.FreshUserDir(), json = Path.Combine(dir, "pomiar.json");
        var wall = System.Diagnostics.Stopwatch.StartNew();
        // The host's own loop: frames get the real time since the previous one.
        var (log, code) = Run(() => EngineLoop.Run(GameHost.Start("--bench", "1", json, "--noautosave")));
        // EngineLoop.Run uses real frame times, so one second of bench runs at least one wall
        // second.
        Assert.Equal(0, code);
        Assert.Contains($"BENCH: start 1 s → {json} (walk=False)", log);
        Assert.Matches(@"BENCH DONE: \d+ klatek", log);
        var r = JsonDocument.Parse(File.ReadAllText(json)).RootElement;
        double seconds = r.GetProperty("seconds").GetDouble();
        Assert.InRange(seconds, 1.0, wall.Elapsed.TotalSeconds);
        // avgFps must agree with frames divided by seconds to within 0.5.
        Assert.Equal(r.GetProperty("frames").GetInt32() / seconds, r.GetProperty("avgFps").GetDouble(), 0.5);
        Assert.True(r.GetProperty("maxFrameMs").GetDouble() > r.GetProperty("p50FrameMs").GetDouble());
        // With no walk option the bench flies, at view distance 4.
        Assert.Equal("fly", r.GetProperty("mode").GetString());
        Assert.Equal(4, r.GetProperty("viewDistance").GetInt32());
    }

    // ---- plain start

    [Fact]
    public void PlainStartShowsTheMenuAndSinglePlayerStandsInAGeneratedWorld()
    {
        Run(() =>
        {
            GameConfig.BuilderMode = false;
            // AutoStart is off, so the menu appears and no world exists until one is created.
            GameConfig.AutoStart = false;
            var tree = GameHost.Start();
            Assert.True(GameHost.RunUntil(tree, () => Shown(tree, typeof(MainMenu)), 5));
            Assert.Null(tree.Root.GetNodeOrNull("Main/World"));
            // The character's name and class, then a new world's name and seed.
            Press(tree, "Postać");
            // Setting Text or calling Select doesn't emit the change signals, so the test emits
            // them to update the menu's choice.
            var name = Visible<LineEdit>(tree).First();
            name.Text = "Zbyszko";
            name.EmitSignal(LineEdit.SignalName.TextChanged, name.Text);
            var cls = Visible<OptionButton>(tree).First();
            // Class index 3 is the one that ends up as "mage" in GameConfig below.
            cls.Select(3);
            cls.EmitSignal(OptionButton.SignalName.ItemSelected, 3);
            Press(tree, "Graj");
            Press(tree, "Nowy świat");
            // The new-world form shows the name field first and the seed field second.
            var fields = Visible<LineEdit>(tree).ToList();
            (fields[0].Text, fields[1].Text) = ("Dolina", "12345");
            Press(tree, "Utwórz i graj");
            // Creating the world writes the menu's choices into GameConfig and switches to the
            // loading screen.
            Assert.Equal((SessionKind.SinglePlayer, "Dolina", 12345L, "Zbyszko", "mage"),
                (GameConfig.Kind, GameConfig.WorldName, GameConfig.Seed, GameConfig.CharacterName, GameConfig.ClassKey));
            Assert.False(Shown(tree, typeof(MainMenu)));
            Assert.True(Shown(tree, typeof(LoadingScreen)));
            // The loading screen gives way to the first-start tutorial, which pauses a single-player game.
            Assert.True(GameHost.RunUntil(tree, () => Shown(tree, typeof(TutorialScreen)), 600));
            // The tutorial pauses the tree; after it is skipped and 60 frames have passed, play
            // resumes.
            Assert.True(tree.Paused);
            Press(tree, "Pomiń");
            GameHost.RunUntil(tree, () => false, 60);
            Assert.False(tree.Paused);
            var p = tree.Root.GetNode<Player.Player>("Main/Player");
            float y = p.GlobalPosition.Y;
            // Over 30 more frames the player stays on the floor and moves less than 0.01
            // vertically.
            GameHost.RunUntil(tree, () => false, 30);
            Assert.True(p.IsOnFloor());
            Assert.InRange(p.GlobalPosition.Y - y, -0.01f, 0.01f);
            var feet = p.GlobalPosition;
            // The block half a unit below the feet must be solid, so the player is standing on
            // ground.
            ushort below = tree.Root.GetNode<World.World>("Main/World").GetBlock(Mathf.FloorToInt(feet.X), Mathf.FloorToInt(feet.Y - 0.5f), Mathf.FloorToInt(feet.Z));
            Assert.True(World.Blocks.IsSolid(below), $"block {below} under {feet}");
            return 0;
        });
    }

    // ---- helpers

    /// <summary>Starts Main with args (session state left by earlier tests cleared, as in a new process),
    /// runs until the game quits or maxFrames; printed output and exit code (-1 = still running).</summary>
    private static (string Log, int Code) Run(int maxFrames, params string[] args) => Run(() =>
    {
        // Both flags are cleared for each run, so no builder mode or automatic start from an
        // earlier test changes which mode Main picks.
        GameConfig.BuilderMode = false;
        GameConfig.AutoStart = false;
        var tree = GameHost.Start(args);
        // Stops as soon as a quit is requested; if maxFrames runs out first, the result is -1.
        return GameHost.RunUntil(tree, () => EngineLoop.IsQuitRequested(tree), maxFrames) ? EngineLoop.GetExitCode(tree) : -1;
    });

    private static (string Log, int Code) Run(Func<int> body)
    {
        // stdout and stderr share one writer, so the log keeps their relative order; both are
        // restored in finally, even when an assertion fails.
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var log = new StringWriter();
        Console.SetOut(log);
        Console.SetError(log);
        try
        {
            // The count of exceptions in game callbacks must not change during body; a failure
            // prints the log.
            int errors = EngineLoop.CallbackExceptionCount;
            int code = body();
            // A mode that runs leaves no exception in the game's callbacks.
            Assert.True(errors == EngineLoop.CallbackExceptionCount, log.ToString());
            return (log.ToString(), code);
        }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    /// <summary>
    /// Yields a node, then all its descendants depth-first.
    /// </summary>
    private static IEnumerable<Node> Nodes(Node n)
    {
        yield return n;
        for (int i = 0; i < n.GetChildCount(); i++)
            foreach (var d in Nodes(n.GetChild(i))) yield return d;
    }

    /// <summary>
    /// A control counts as shown only when it is visible in the tree; the builder toolbar also
    /// needs its UI mode open.
    /// </summary>
    private static bool Shown(SceneTree tree, Type type) =>
        Nodes(tree.Root).Any(n => type.IsInstanceOfType(n) && (n is not Control c || c.IsVisibleInTree())
            && (n is not BuilderToolbar b || b.UiModeOpen));

    private static IEnumerable<T> Visible<T>(SceneTree tree) where T : Control => Nodes(tree.Root).OfType<T>().Where(c => c.IsVisibleInTree());

    /// <summary>
    /// Presses the first visible button with that text, then flushes so the signal's effects are
    /// applied before the next step.
    /// </summary>
    private static void Press(SceneTree tree, string text)
    {
        Nodes(tree.Root).OfType<Button>().First(b => b.Text == text && b.IsVisibleInTree()).EmitSignal(BaseButton.SignalName.Pressed);
        EngineLoop.Flush(tree);
    }


    /// <summary>Writes OTBM: "OTBM", then nodes 0xFE type props children 0xFF, with 0xFD/0xFE/0xFF in props escaped by 0xFD.</summary>
    private static class Otbm
    {
        /// <summary>
        /// The description is stored with a 16-bit length prefix inside the map-data node, whose
        /// children are the areas.
        /// </summary>
        public static byte[] Map(string description, params byte[][] areas)
        {
            var d = Encoding.Latin1.GetBytes(description);
            var mapData = Node(2, Cat(new byte[] { 1 }, U16(d.Length), d), areas);
            // The root node's values come out as "OTBM v2, 2048×2048, items 3.57" in the parse
            // report.
            return Cat(Encoding.ASCII.GetBytes("OTBM"), Node(0, Cat(U32(2), U16(2048), U16(2048), U32(3), U32(57)), mapData));
        }

        /// <summary>
        /// An area is a node holding its base x and y as 16-bit values and z as one byte, with its
        /// tiles as children.
        /// </summary>
        public static byte[] Area(int x, int y, int z, params byte[][] tiles) => Node(4, Cat(U16(x), U16(y), new[] { (byte)z }), tiles);

        /// <summary>
        /// Tile offsets are single bytes; the flags are written only when nonzero, then the ground
        /// id, and each stacked item holds a nested item child.
        /// </summary>
        public static byte[] Tile(int ox, int oy, uint flags, ushort ground, params ushort[] stacked) =>
            Node(5, Cat(new[] { (byte)ox, (byte)oy }, flags != 0 ? Cat(new byte[] { 3 }, U32(flags)) : Array.Empty<byte>(), new byte[] { 9 }, U16(ground)),
                stacked.Select(id => Node(6, Cat(U16(id), new byte[] { 15, 1 }), Node(6, U16(2000)))).ToArray());

        public static byte[] HouseTile(int ox, int oy, uint house, ushort ground) =>
            Node(14, Cat(new[] { (byte)ox, (byte)oy }, U32(house), new byte[] { 9 }, U16(ground)));

        /// <summary>
        /// Only the props bytes are escaped; children are already complete nodes, so they are
        /// appended as they are.
        /// </summary>
        private static byte[] Node(byte type, byte[] props, params byte[][] children)
        {
            var b = new List<byte> { 0xFE, type };
            foreach (var x in props)
            {
                // 0xFD, 0xFE and 0xFF in props get a 0xFD prefix: a base x of 32510 is written as
                // FE 7E, which becomes FD FE 7E.
                if (x >= 0xFD) b.Add(0xFD);
                b.Add(x);
            }
            foreach (var c in children) b.AddRange(c);
            b.Add(0xFF);
            return b.ToArray();
        }

        /// <summary>
        /// BitConverter writes in host byte order; U16 keeps only the low 16 bits of v.
        /// </summary>
        private static byte[] U16(int v) => BitConverter.GetBytes((ushort)v);
        private static byte[] U32(uint v) => BitConverter.GetBytes(v);
        private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    }
}
