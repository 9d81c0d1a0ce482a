/*
 * Tests of settings persistence, key rebinding, the FPS and language choices in the settings
 * screen, shot-definition storage, music contexts, model fitting and sprite extrusion. Each test
 * first sets up engine state through GameHost or EngineLoop: a fresh user folder, a started scene
 * tree with the main menu, or loaded content. Menus are driven by finding controls by their text
 * through UiTests and pressing them or emitting their signals. Most settings tests check both the
 * live effect and, after Settings.Load, the value read back from the settings file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Godot;
using QubeQraft.Audio;
using QubeQraft.Core;
using QubeQraft.Player;
using QubeQraft.UI;
using Xunit;

namespace QubeQraft.Tests;

public class CoreTests
{
    /// <summary>
    /// Reflection picks every public static Settings property that has a public setter. A new
    /// setting of that kind joins the round-trip test without any edit here.
    /// </summary>
    private static readonly PropertyInfo[] SettingValues = typeof(Settings)
        .GetProperties(BindingFlags.Public | BindingFlags.Static)
        .Where(p => p.CanWrite && p.SetMethod!.IsPublic).ToArray();

    /// <summary>
    /// Gives a value that differs from the current one: a bool is flipped, an int gets 1 added, a
    /// float gets 0.25 added, and "pl" becomes "en" while any other string gets "x" appended. For
    /// example, a view distance of 8 gives 9. Any other type throws, so that setting fails the test
    /// instead of being skipped silently.
    /// </summary>
    private static object Changed(PropertyInfo p) => p.GetValue(null) switch
    {
        bool b => !b,
        int i => i + 1,
        float f => f + 0.25f,
        string s => s == "pl" ? "en" : s + "x",
        var v => throw new InvalidOperationException(p.Name + " " + v),
    };

    [Fact]
    public void SettingsKeepEveryChangedValueAndMissingFileGivesDefaults()
    {
        GameHost.FreshUserDir();
        Settings.Load();
        Assert.False(Settings.FileExisted);
        // The changed values are all computed from the defaults just loaded, before any of them is
        // written back.
        var changed = SettingValues.ToDictionary(p => p.Name, Changed);
        foreach (var p in SettingValues) p.SetValue(null, changed[p.Name]);
        // Collections and the difficulty and model choices are changed by hand, because Changed
        // only handles bool, int, float and string values.
        Settings.Binds["inventory"] = Key.I;
        Settings.PadBinds["jump"] = JoyButton.Guide;
        Settings.MusicFavorites.Add("menu_theme");
        Difficulty.SelectedIndex = Difficulty.Hard;
        ModelStyle.Selected = 1;
        Settings.Save();

        Settings.Load();
        Assert.True(Settings.FileExisted);
        // Values come back boxed, so object.Equals compares them by value; == on two object
        // references would not.
        foreach (var p in SettingValues) Assert.True(Equals(changed[p.Name], p.GetValue(null)), p.Name);
        // The character bind was never touched and must still be C, so changing one bind leaves
        // the others alone.
        Assert.Equal((Key.I, Key.C, JoyButton.Guide), (Settings.Binds["inventory"], Settings.Binds["character"], Settings.PadBinds["jump"]));
        Assert.Contains("menu_theme", Settings.MusicFavorites);
        Assert.Equal((Difficulty.Hard, 1), (Difficulty.SelectedIndex, ModelStyle.Selected));

        // A new user folder has no file: every value is back at its default.
        GameHost.FreshUserDir();
        Settings.Load();
        Assert.False(Settings.FileExisted);
        // Each value must differ from its changed one. Nothing from the previous folder's file may
        // survive a load in a new folder.
        foreach (var p in SettingValues) Assert.False(Equals(changed[p.Name], p.GetValue(null)), p.Name);
        Assert.Equal(("pl", 8, false), (Settings.Language, Settings.ViewDistance, Settings.TutorialDone));
        Assert.Equal((Key.E, JoyButton.A), (Settings.Binds["inventory"], Settings.PadBinds["jump"]));
        Assert.Empty(Settings.MusicFavorites);
        Assert.Equal((Difficulty.Normal, 0), (Difficulty.SelectedIndex, ModelStyle.Selected));
    }

    [Fact]
    public void RebindInSettingsScreenChangesWhatMatchesAccepts()
    {
        var tree = GameHost.Start();
        var menu = UiTests.Find<MainMenu>(tree.Root);
        UiTests.Press(menu, "Ustawienia");
        var screen = UiTests.Find<SettingsScreen>(menu);
        UiTests.Press(screen, "E");   // the inventory key
        UiTests.Key(Key.I);
        var press = new InputEventKey { PhysicalKeycode = Key.I, Keycode = Key.I, Pressed = true };

        Assert.True(InputSetup.Matches(press, "inventory"));
        Assert.False(InputSetup.Matches(new InputEventKey { PhysicalKeycode = Key.E, Pressed = true }, "inventory"));
        Assert.True(InputMap.EventIsAction(press, "inventory"));
        Assert.NotNull(UiTests.Find<Button>(screen, "I"));
        // Kept in the settings file.
        Settings.Load();
        Assert.Equal(Key.I, Settings.Binds["inventory"]);
    }

    [Fact]
    public void FpsLimitChosenInSettingsCapsTheEngine()
    {
        var tree = GameHost.Start();
        var menu = UiTests.Find<MainMenu>(tree.Root);
        UiTests.Press(menu, "Ustawienia");
        // The FPS picker is the only OptionButton under the parent of the "Limit FPS" label.
        var fps = UiTests.All(UiTests.Find<Label>(menu, "Limit FPS").GetParent()).OfType<OptionButton>().Single();
        fps.Select(2);
        // Select does not emit ItemSelected, so the test emits it by hand to run the screen's
        // handler.
        fps.EmitSignal(OptionButton.SignalName.ItemSelected, 2);

        // Choice 2 must take effect in Engine.MaxFps at once as 60, and be saved as 60.
        Assert.Equal(60, Engine.MaxFps);
        Settings.Load();
        Assert.Equal(60, Settings.FpsLimit);
    }

    [Fact]
    public void LanguageChosenInSettingsTranslatesAndIsKept()
    {
        SettingsScreen Open(SceneTree tree)
        {
            UiTests.Press(UiTests.Find<MainMenu>(tree.Root), "Ustawienia");
            return UiTests.Find<SettingsScreen>(tree.Root);
        }
        void Choose(SettingsScreen screen, int idx)
        {
            var lang = UiTests.All(UiTests.Find<Label>(screen, "Język / Language").GetParent()).OfType<OptionButton>().Single();
            lang.Select(idx);
            lang.EmitSignal(OptionButton.SignalName.ItemSelected, idx);
        }
        // The one label that contains "(FOV)" shows which language is active: its wording is
        // translated, while the value 75° stays the same.
        string Fov(SettingsScreen screen) => UiTests.All(screen).OfType<Label>().Single(l => l.Text.Contains("(FOV)")).Text;

        var screen = Open(GameHost.Start());
        Assert.Equal("Pole widzenia (FOV): 75°", Fov(screen));
        Choose(screen, 1);
        Assert.Equal("Field of view (FOV): 75°", Fov(screen));

        // A restart in the same user folder comes back in English; Polski turns it back.
        var again = EngineLoop.Start(Array.Empty<string>(), Array.Empty<string>());
        again.Root.AddChild(new Main { Name = "Main" });
        screen = Open(again);
        Assert.Equal("Field of view (FOV): 75°", Fov(screen));
        Choose(screen, 0);
        Assert.Equal("Pole widzenia (FOV): 75°", Fov(screen));
    }

    [Fact]
    public void ShotDefStoreSavesAndLoadsADefinition()
    {
        GameHost.FreshUserDir();
        var def = new ShotDef
        {
            Name = "zamek nocą", Seed = -42, Dimension = 2, TimeOfDay = 0.9f, PosX = 1.5f, PosY = 70, PosZ = -3,
            Yaw = 90, Pitch = -20, ThirdPerson = true, ClassKey = "mage", Preset = 3, ItemIds = new[] { 1, 5 },
            ItemCounts = new[] { 64, 1 }, Spells = new[] { "fireball" }, RightSlot = 2, EditX = new[] { 7 },
            Mobs = new[] { new ShotDef.MobSnap { Key = "wolf", Boss = true, X = 4, Y = 65, Z = 2 } },
        };
        Assert.Equal("user://shots/zamek_nocą.json", ShotDefStore.Save(def));

        // Load takes the definition's name as given, not its file name.
        var back = ShotDefStore.Load("zamek nocą")!;
        Assert.Equal((def.Seed, def.Dimension, def.TimeOfDay, def.PosX, def.Yaw, def.ThirdPerson, def.ClassKey, def.Preset),
            (back.Seed, back.Dimension, back.TimeOfDay, back.PosX, back.Yaw, back.ThirdPerson, back.ClassKey, back.Preset));
        Assert.Equal(def.ItemIds, back.ItemIds);
        Assert.Equal(def.Spells, back.Spells);
        // LeftSlot was never set on def, and Load must give 9 for it.
        Assert.Equal(9, back.LeftSlot);
        Assert.Equal(("wolf", true, 65f), (back.Mobs[0].Key, back.Mobs[0].Boss, back.Mobs[0].Y));
        // An unknown name gives null rather than an exception.
        Assert.Null(ShotDefStore.Load("nie_ma_takiego"));
    }

    [Fact]
    public void MusicManagerPlaysATrackOfTheContext()
    {
        // Content is loaded first. The manager is then added to a bare root with no Main node.
        GameHost.LoadContent();
        var tree = EngineLoop.Start(Array.Empty<string>(), Array.Empty<string>());
        var music = new MusicManager();
        tree.Root.AddChild(music);

        music.SetContext("menu");
        Assert.Equal("menu_theme", music.NowPlayingKey);
        music.SetContext("overworld");
        // Some contexts may play any of several tracks, so the key is checked against a set.
        Assert.Contains(music.NowPlayingKey, new[] { "overworld_day", "overworld_calm" });
        // A dimension without its own tracks plays "explore".
        music.SetContext("otchlan");
        Assert.Contains(music.NowPlayingKey, new[] { "explore_far", "overworld_calm" });
        // A fight switches to the fight track, the context returns after it.
        music.CombatPing();
        Assert.Equal("battle_drums", music.NowPlayingKey);
        // The tree is advanced until the fight track stops playing, with a cap of 1500 frames (60
        // × 25).
        GameHost.RunUntil(tree, () => music.NowPlayingKey != "battle_drums", 60 * 25);
        Assert.Contains(music.NowPlayingKey, new[] { "explore_far", "overworld_calm" });
    }
    [Fact]
    public void ModelFitScalesAndCentresTheModel()
    {
        var model = new Node3D();
        // The box is 2 × 4 × 1 and sits 2 up, so it spans y 0 to 4. A height of 1 gives a scale of
        // 1/4 = 0.25. The centre then lands at 2 × 0.25 = 0.5, and a shift of -0.5 brings it back
        // to the origin. For ToMaxDim, the largest side 4 → 2 gives 0.5 on every axis, and a
        // centre at 1 needs a shift of -1.
        model.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(2, 4, 1) }, Position = new Vector3(0, 2, 0) });
        ModelFit.ToHeight(model, 1f);
        Assert.Equal(0.25f, model.Scale.Y, 4);
        Assert.Equal(-0.5f, model.Position.Y, 4);
        ModelFit.ToMaxDim(model, 2f);
        Assert.Equal(0.5f, model.Scale.X, 4);
        Assert.Equal(-1f, model.Position.Y, 4);
    }

    [Fact]
    public void SpriteExtruderBuildsASlabOfTheOpaquePixels()
    {
        var img = Image.CreateEmpty(4, 2, false, Image.Format.Rgba8);
        // An image with no pixel set has nothing to extrude, and the result is null.
        Assert.Null(SpriteExtruder.FromTexture(ImageTexture.CreateFromImage(img), "clear", 4, 0.1f));
        img.SetPixel(0, 0, new Color(1, 0, 0));
        img.SetPixel(1, 0, new Color(1, 0, 0));
        // The asserted numbers make each pixel 0.25 units, with the 4-pixel width spanning x -0.5
        // to 0.5. The two top-row pixels at x 0 and 1 then give a box 0.5 wide starting at -0.5
        // and 0.25 high starting at y 0. The 0.1 thickness is centred on z, from -0.05 to 0.05.
        var box = SpriteExtruder.FromTexture(ImageTexture.CreateFromImage(img), "two", 4, 0.1f)!.GetAabb();
        Assert.Equal(new Vector3(-0.5f, 0f, -0.05f), box.Position);
        Assert.Equal(new Vector3(0.5f, 0.25f, 0.1f), box.Size);
    }
}
