using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.Core;

/// <summary>
/// Player preferences, persisted in user://settings.cfg. Load starts every member from its default,
/// so a missing file (FileExisted false) gives the defaults. Video changes take effect through
/// ApplyVideo, the master volume through ApplyAudio; the other readers pick values up live.
/// </summary>
public static class Settings
{
    /// <summary>
    /// Load and Save use the same sections and key names. A key renamed in only one of them makes
    /// Load fall back to the default for that value.
    /// </summary>
    private const string Path = "user://settings.cfg";

    /// <summary>True when Load found a settings file; false on the very first run.</summary>
    public static bool FileExisted { get; private set; }

    // ---- game ----
    public static string Language { get; set; }
    /// <summary>"" = frame chosen by class, "panel" = plain panel, "frame_&lt;class&gt;" = that class's frame.</summary>
    public static string UiFrame { get; set; }
    public static string TibiaOtbmPath { get; set; }
    public static string TibiaItemsPath { get; set; }
    public static bool TutorialDone { get; set; }
    public static float AutosaveInterval { get; set; }
    public static float DayLength { get; set; }
    /// <summary>
    /// The set is getter-only and ignores case. Defaults clears this same instance and Load refills
    /// it, so references held elsewhere stay valid, and "Song" and "song" count as one favourite.
    /// </summary>
    public static HashSet<string> MusicFavorites { get; } = new(StringComparer.OrdinalIgnoreCase);

    // ---- window ----
    /// <summary>0 window, 1 fullscreen, 2 borderless.</summary>
    public static int WindowMode { get; set; }
    /// <summary>
    /// ApplyVideo uses these only in plain windowed mode, and CaptureWindow writes them only while
    /// the window is windowed. A zero or negative size is stored but never handed to the window.
    /// </summary>
    public static int WindowWidth { get; set; }
    public static int WindowHeight { get; set; }
    public static bool WindowMaximized { get; set; }
    /// <summary>0 off, 1 on, 2 adaptive.</summary>
    public static int VsyncMode { get; set; }
    /// <summary>0 = unlimited.</summary>
    public static int FpsLimit { get; set; }

    // ---- picture ----
    public static int ViewDistance { get; set; }
    public static float Fov { get; set; }
    public static int VisualStyle { get; set; }
    public static float DisplayBrightness { get; set; }
    public static float NightBrightness { get; set; }
    public static bool FilmGrain { get; set; }
    public static float FilmGrainStrength { get; set; }
    public static bool CombatVfx { get; set; }

    // ---- quality (the defaults are the High preset of GraphicsQuality) ----
    /// <summary>0..6 = GraphicsQuality preset, 7 = custom.</summary>
    public static int QualityPreset { get; set; }
    /// <summary>0 = blob shadows only, 1 = sun shadows, 2 = full shadows.</summary>
    public static int Shadows { get; set; }
    /// <summary>0 off, 1 FXAA, 2 MSAA 2x, 3 MSAA 4x.</summary>
    public static int AntiAliasing { get; set; }
    public static float RenderScale3D { get; set; }
    public static bool Ssao { get; set; }
    public static bool Bloom { get; set; }
    public static bool DistanceFog { get; set; }
    public static bool VolumetricFog { get; set; }
    public static bool GlobalIllumination { get; set; }
    public static bool Taa { get; set; }
    public static bool Ssil { get; set; }
    public static bool FancyWater { get; set; }
    /// <summary>Read by the chunk mesh jobs on worker threads.</summary>
    public static bool VoxelDetail { get; set; }
    public static bool DetailedModels { get; set; }
    public static int SpriteDetail { get; set; }
    public static int DynamicLights { get; set; }
    public static int WeatherParticles { get; set; }

    // ---- audio (linear 0..1) ----
    public static float MasterVolume { get; set; }
    public static float SfxVolume { get; set; }
    public static float MusicVolume { get; set; }

    // ---- input ----
    /// <summary>0 = all devices, 1 = keyboard and mouse only, 2 = only the pad GamepadDevice.</summary>
    public static int InputMode { get; set; }
    public static int GamepadDevice { get; set; }
    /// <summary>Radians per mouse pixel (the settings slider shows 1..10 × 0.0005).</summary>
    public static float MouseSensitivity { get; set; }
    public static float TouchLookSensitivity { get; set; }
    public static bool InvertMouseY { get; set; }
    public static bool SwapHands { get; set; }
    public static bool AutoJump { get; set; }
    public static float PadDeadzone { get; set; }
    /// <summary>Radians per second at full stick.</summary>
    public static float PadLookSpeed { get; set; }

    /// <summary>Keyboard binding of every bindable action (stored as physical keys).</summary>
    public static Dictionary<string, Key> Binds { get; } = new();
    /// <summary>Pad button of every pad action; the sticks and triggers are fixed.</summary>
    public static Dictionary<string, JoyButton> PadBinds { get; } = new();

    /// <summary>
    /// Defaults runs on the first touch of the class, so code that reads a setting before Load
    /// still gets defaults, not null strings or zeroes. It also sets Difficulty.SelectedIndex and
    /// ModelStyle.Selected.
    /// </summary>
    static Settings() => Defaults();

    /// <summary>Every value at its default; Load starts from here, so a missing file gives these.</summary>
    private static void Defaults()
    {
        Language = "pl";
        UiFrame = "";
        TibiaOtbmPath = "";
        TibiaItemsPath = "";
        TutorialDone = false;
        AutosaveInterval = 60f;
        DayLength = 600f;
        WindowMode = 0;
        WindowWidth = 1280;
        WindowHeight = 720;
        WindowMaximized = false;
        VsyncMode = 1;
        FpsLimit = 0;
        ViewDistance = 8;
        Fov = 75f;
        VisualStyle = 0;
        DisplayBrightness = 1f;
        NightBrightness = 1f;
        FilmGrain = true;
        FilmGrainStrength = 0.1f;
        CombatVfx = true;
        QualityPreset = GraphicsQuality.High;
        Shadows = 1;
        AntiAliasing = 1;
        RenderScale3D = 1f;
        Ssao = true;
        Bloom = true;
        DistanceFog = true;
        VolumetricFog = false;
        GlobalIllumination = false;
        Taa = false;
        Ssil = false;
        FancyWater = true;
        VoxelDetail = true;
        DetailedModels = true;
        SpriteDetail = 64;
        DynamicLights = 16;
        WeatherParticles = 450;
        MasterVolume = 1f;
        SfxVolume = 0.8f;
        MusicVolume = 0.6f;
        InputMode = 0;
        GamepadDevice = 0;
        // 0.0025 rad per pixel is step 5 on the settings slider (5 × 0.0005).
        MouseSensitivity = 0.0025f;
        TouchLookSensitivity = 0.005f;
        InvertMouseY = false;
        SwapHands = false;
        AutoJump = false;
        PadDeadzone = 0.2f;
        // At full stick this turns 3 rad, about 172°, per second.
        PadLookSpeed = 3f;
        // Difficulty and model style live in their own classes. They are reset here, so Load also
        // restores them when their keys are missing from the file.
        Difficulty.SelectedIndex = Difficulty.Normal;
        // The ModelStyle setter raises Changed only when the value differs. During Load this line
        // first drops a non-zero style to 0, and the file then sets it back, so ModelStyle.Changed
        // can fire twice for one reload even when the stored style is unchanged.
        ModelStyle.Selected = 0;
        MusicFavorites.Clear();
        // Both tables are cleared and refilled from fresh copies, so rebinding at runtime never
        // alters the default tables.
        Binds.Clear();
        foreach (var kv in DefaultBinds()) Binds[kv.Key] = kv.Value;
        PadBinds.Clear();
        foreach (var kv in DefaultPadBinds()) PadBinds[kv.Key] = kv.Value;
    }

    /// <summary>
    /// A new dictionary is built on each call, so Binds never shares an instance with it. Its keys
    /// are the action names Save writes under the binds section.
    /// </summary>
    private static Dictionary<string, Key> DefaultBinds() => new()
    {
        ["move_forward"] = Key.W, ["move_back"] = Key.S, ["move_left"] = Key.A, ["move_right"] = Key.D,
        ["jump"] = Key.Space, ["sprint"] = Key.Shift, ["crouch"] = Key.Ctrl,
        ["inventory"] = Key.E, ["interact"] = Key.F, ["swap_hand"] = Key.R, ["character"] = Key.C,
        ["skills"] = Key.K, ["wardrobe"] = Key.O, ["camera_view"] = Key.F5, ["toggle_mode"] = Key.G,
        ["claim_post"] = Key.P, ["drop_item"] = Key.Q, ["quick_heal"] = Key.H, ["target_lock"] = Key.Tab,
        ["quest_log"] = Key.J, ["party_invite"] = Key.Y, ["party_leave"] = Key.L,
    };

    // The pad layout of the controls help: A jump, B crouch, L3 sprint, Y swap hand, LB/RB slots,
    // X inventory, Back character, Start pause, D-pad view/drop/target/wardrobe, R3 interact.
    private static Dictionary<string, JoyButton> DefaultPadBinds() => new()
    {
        ["jump"] = JoyButton.A, ["crouch"] = JoyButton.B, ["sprint"] = JoyButton.LeftStick,
        ["swap_hand"] = JoyButton.Y, ["inventory"] = JoyButton.X, ["character"] = JoyButton.Back,
        ["slot_prev"] = JoyButton.LeftShoulder, ["slot_next"] = JoyButton.RightShoulder,
        ["pause"] = JoyButton.Start,
        ["camera_view"] = JoyButton.DpadUp, ["drop_item"] = JoyButton.DpadDown,
        ["target_lock"] = JoyButton.DpadLeft, ["wardrobe"] = JoyButton.DpadRight,
        ["interact"] = JoyButton.RightStick,
    };

    /// <summary>Linear volume (0..1) to decibels; 0 gives -80 dB (silent).</summary>
    public static float ToDb(float linear)
        => linear <= 0.0001f ? -80f : Mathf.Max(-80f, 20f * MathF.Log10(linear));

    public static void Load()
    {
        // Resetting first means a key absent from the file, or a missing file, gives the default.
        // Without it, a value left in memory by an earlier Load or by the settings menu would
        // survive.
        Defaults();
        var cfg = new ConfigFile();
        // Any load error counts as no file, not only a missing file. The defaults stay and
        // FileExisted is false, which is the state ApplyMobileDefaults is meant for.
        FileExisted = cfg.Load(Path) == Error.Ok;
        if (!FileExisted) return;

        // Each helper passes the current default as its fallback, so a missing key leaves that
        // value unchanged. For example, a file without view_distance keeps ViewDistance at 8.
        Language = Str(cfg, "game", "language", Language);
        UiFrame = Str(cfg, "game", "ui_frame", UiFrame);
        TibiaOtbmPath = Str(cfg, "game", "tibia_otbm", TibiaOtbmPath);
        TibiaItemsPath = Str(cfg, "game", "tibia_items", TibiaItemsPath);
        TutorialDone = Bool(cfg, "game", "tutorial_done", TutorialDone);
        AutosaveInterval = Float(cfg, "game", "autosave_interval", AutosaveInterval);
        DayLength = Float(cfg, "game", "day_length", DayLength);
        Difficulty.SelectedIndex = Int(cfg, "game", "difficulty", Difficulty.SelectedIndex);
        // File entries are added to the set Defaults just cleared. Entries that differ only in
        // case collapse to one.
        foreach (var key in cfg.GetValue("game", "music_favorites", Array.Empty<string>()).AsStringArray())
            MusicFavorites.Add(key);

        WindowMode = Int(cfg, "window", "mode", WindowMode);
        WindowWidth = Int(cfg, "window", "width", WindowWidth);
        WindowHeight = Int(cfg, "window", "height", WindowHeight);
        WindowMaximized = Bool(cfg, "window", "maximized", WindowMaximized);
        VsyncMode = Int(cfg, "window", "vsync", VsyncMode);
        FpsLimit = Int(cfg, "window", "fps_limit", FpsLimit);

        ViewDistance = Int(cfg, "video", "view_distance", ViewDistance);
        Fov = Float(cfg, "video", "fov", Fov);
        VisualStyle = Int(cfg, "video", "visual_style", VisualStyle);
        // This goes through ModelStyle.Selected, so a stored style different from the current one
        // raises ModelStyle.Changed.
        ModelStyle.Selected = Int(cfg, "video", "model_style", ModelStyle.Selected);
        DisplayBrightness = Float(cfg, "video", "display_brightness", DisplayBrightness);
        NightBrightness = Float(cfg, "video", "night_brightness", NightBrightness);
        FilmGrain = Bool(cfg, "video", "film_grain", FilmGrain);
        FilmGrainStrength = Float(cfg, "video", "film_grain_strength", FilmGrainStrength);
        CombatVfx = Bool(cfg, "video", "combat_vfx", CombatVfx);

        QualityPreset = Int(cfg, "quality", "preset", QualityPreset);
        Shadows = Int(cfg, "quality", "shadows", Shadows);
        AntiAliasing = Int(cfg, "quality", "anti_aliasing", AntiAliasing);
        RenderScale3D = Float(cfg, "quality", "render_scale", RenderScale3D);
        Ssao = Bool(cfg, "quality", "ssao", Ssao);
        Bloom = Bool(cfg, "quality", "bloom", Bloom);
        DistanceFog = Bool(cfg, "quality", "distance_fog", DistanceFog);
        VolumetricFog = Bool(cfg, "quality", "volumetric_fog", VolumetricFog);
        GlobalIllumination = Bool(cfg, "quality", "gi", GlobalIllumination);
        Taa = Bool(cfg, "quality", "taa", Taa);
        Ssil = Bool(cfg, "quality", "ssil", Ssil);
        FancyWater = Bool(cfg, "quality", "fancy_water", FancyWater);
        VoxelDetail = Bool(cfg, "quality", "voxel_detail", VoxelDetail);
        DetailedModels = Bool(cfg, "quality", "detailed_models", DetailedModels);
        SpriteDetail = Int(cfg, "quality", "sprite_detail", SpriteDetail);
        DynamicLights = Int(cfg, "quality", "dynamic_lights", DynamicLights);
        WeatherParticles = Int(cfg, "quality", "weather_particles", WeatherParticles);

        MasterVolume = Float(cfg, "audio", "master", MasterVolume);
        SfxVolume = Float(cfg, "audio", "sfx", SfxVolume);
        MusicVolume = Float(cfg, "audio", "music", MusicVolume);

        InputMode = Int(cfg, "input", "mode", InputMode);
        GamepadDevice = Int(cfg, "input", "gamepad_device", GamepadDevice);
        MouseSensitivity = Float(cfg, "input", "mouse_sensitivity", MouseSensitivity);
        TouchLookSensitivity = Float(cfg, "input", "touch_look", TouchLookSensitivity);
        InvertMouseY = Bool(cfg, "input", "invert_y", InvertMouseY);
        SwapHands = Bool(cfg, "input", "swap_hands", SwapHands);
        AutoJump = Bool(cfg, "input", "auto_jump", AutoJump);
        PadDeadzone = Float(cfg, "input", "pad_deadzone", PadDeadzone);
        PadLookSpeed = Float(cfg, "input", "pad_look_speed", PadLookSpeed);

        // Only the actions stored in the file are overridden; actions added since keep their
        // defaults.
        if (cfg.HasSection("binds"))
            foreach (var action in cfg.GetSectionKeys("binds"))
                Binds[action] = (Key)cfg.GetValue("binds", action).AsInt64();
        // Pad buttons are stored as integer enum values, like keys. An action in the file that has
        // no default entry is still added to the table.
        if (cfg.HasSection("pad_binds"))
            foreach (var action in cfg.GetSectionKeys("pad_binds"))
                PadBinds[action] = (JoyButton)cfg.GetValue("pad_binds", action).AsInt64();
    }

    /// <summary>
    /// Save builds a fresh ConfigFile instead of editing the loaded one. Keys that Load does not
    /// read are therefore dropped from the file on the next save.
    /// </summary>
    public static void Save()
    {
        var cfg = new ConfigFile();
        // A null string is written as its default value, so every key exists in the file and reads
        // back as a string.
        cfg.SetValue("game", "language", Language ?? "pl");
        cfg.SetValue("game", "ui_frame", UiFrame ?? "");
        cfg.SetValue("game", "tibia_otbm", TibiaOtbmPath ?? "");
        cfg.SetValue("game", "tibia_items", TibiaItemsPath ?? "");
        cfg.SetValue("game", "tutorial_done", TutorialDone);
        cfg.SetValue("game", "autosave_interval", AutosaveInterval);
        cfg.SetValue("game", "day_length", DayLength);
        cfg.SetValue("game", "difficulty", Difficulty.SelectedIndex);
        // The set is copied to a string array, the form Load reads back with AsStringArray.
        cfg.SetValue("game", "music_favorites", new List<string>(MusicFavorites).ToArray());

        cfg.SetValue("window", "mode", WindowMode);
        cfg.SetValue("window", "width", WindowWidth);
        cfg.SetValue("window", "height", WindowHeight);
        cfg.SetValue("window", "maximized", WindowMaximized);
        cfg.SetValue("window", "vsync", VsyncMode);
        cfg.SetValue("window", "fps_limit", FpsLimit);

        cfg.SetValue("video", "view_distance", ViewDistance);
        cfg.SetValue("video", "fov", Fov);
        cfg.SetValue("video", "visual_style", VisualStyle);
        cfg.SetValue("video", "model_style", ModelStyle.Selected);
        cfg.SetValue("video", "display_brightness", DisplayBrightness);
        cfg.SetValue("video", "night_brightness", NightBrightness);
        cfg.SetValue("video", "film_grain", FilmGrain);
        cfg.SetValue("video", "film_grain_strength", FilmGrainStrength);
        cfg.SetValue("video", "combat_vfx", CombatVfx);

        cfg.SetValue("quality", "preset", QualityPreset);
        cfg.SetValue("quality", "shadows", Shadows);
        cfg.SetValue("quality", "anti_aliasing", AntiAliasing);
        cfg.SetValue("quality", "render_scale", RenderScale3D);
        cfg.SetValue("quality", "ssao", Ssao);
        cfg.SetValue("quality", "bloom", Bloom);
        cfg.SetValue("quality", "distance_fog", DistanceFog);
        cfg.SetValue("quality", "volumetric_fog", VolumetricFog);
        cfg.SetValue("quality", "gi", GlobalIllumination);
        cfg.SetValue("quality", "taa", Taa);
        cfg.SetValue("quality", "ssil", Ssil);
        cfg.SetValue("quality", "fancy_water", FancyWater);
        cfg.SetValue("quality", "voxel_detail", VoxelDetail);
        cfg.SetValue("quality", "detailed_models", DetailedModels);
        cfg.SetValue("quality", "sprite_detail", SpriteDetail);
        cfg.SetValue("quality", "dynamic_lights", DynamicLights);
        cfg.SetValue("quality", "weather_particles", WeatherParticles);

        cfg.SetValue("audio", "master", MasterVolume);
        cfg.SetValue("audio", "sfx", SfxVolume);
        cfg.SetValue("audio", "music", MusicVolume);

        cfg.SetValue("input", "mode", InputMode);
        cfg.SetValue("input", "gamepad_device", GamepadDevice);
        cfg.SetValue("input", "mouse_sensitivity", MouseSensitivity);
        cfg.SetValue("input", "touch_look", TouchLookSensitivity);
        cfg.SetValue("input", "invert_y", InvertMouseY);
        cfg.SetValue("input", "swap_hands", SwapHands);
        cfg.SetValue("input", "auto_jump", AutoJump);
        cfg.SetValue("input", "pad_deadzone", PadDeadzone);
        cfg.SetValue("input", "pad_look_speed", PadLookSpeed);

        // Enum values are widened to long to match the AsInt64 reads in Load.
        foreach (var kv in Binds) cfg.SetValue("binds", kv.Key, (long)kv.Value);
        foreach (var kv in PadBinds) cfg.SetValue("pad_binds", kv.Key, (long)kv.Value);

        // On failure only a warning is logged and FileExisted keeps its old value. On success it
        // becomes true, even when Load had found no file.
        var err = cfg.Save(Path);
        if (err != Error.Ok) GD.PushWarning($"Settings: zapis {Path} nieudany ({err})");
        else FileExisted = true;
    }

    /// <summary>
    /// Lighter defaults for phones and tablets, used on the first run without a settings file:
    /// the Low preset, a 60 FPS cap, auto jump on and no film grain. Saved at once, so the next
    /// start reads them from the file.
    /// </summary>
    public static void ApplyMobileDefaults()
    {
        // The preset goes first, so the four assignments after it win over anything the preset
        // call sets for those values.
        GraphicsQuality.ApplyPreset(GraphicsQuality.Low);
        FpsLimit = 60;
        VsyncMode = 1;
        FilmGrain = false;
        AutoJump = true;
        Save();
    }

    // Last window state ApplyVideo handed to the display server; the window is changed only when
    // the settings differ from it, so other video changes do not undo a manual resize.
    private static int _appliedWindowMode = -1;
    private static bool _appliedMaximized;
    private static Vector2I _appliedSize;

    /// <summary>
    /// Window mode and size, vsync and the frame cap, then render scale and anti-aliasing on the
    /// viewport of <paramref name="node"/> (GraphicsQuality.ApplyViewport).
    /// </summary>
    public static void ApplyVideo(Node node)
    {
        // This also runs on headless runs. A negative FpsLimit is clamped to 0, which means no
        // cap.
        Engine.MaxFps = Mathf.Max(0, FpsLimit);
        // The headless display server has no window, so vsync and window mode are skipped there.
        // The viewport step at the end still runs.
        if (DisplayServer.GetName() != "headless")
        {
            // Any value other than 0 or 2 gives normal vsync, so an out-of-range stored value
            // still maps to a valid mode.
            DisplayServer.WindowSetVsyncMode(VsyncMode switch
            {
                0 => DisplayServer.VSyncMode.Disabled,
                2 => DisplayServer.VSyncMode.Adaptive,
                _ => DisplayServer.VSyncMode.Enabled,
            });
            var size = new Vector2I(WindowWidth, WindowHeight);
            // _appliedWindowMode starts at -1, so the first call always sets the window. Later
            // calls reapply only when the mode, the maximized flag or the size has changed, for
            // example after CaptureWindow stored a new size.
            if (WindowMode != _appliedWindowMode || WindowMaximized != _appliedMaximized || size != _appliedSize)
            {
                _appliedWindowMode = WindowMode;
                _appliedMaximized = WindowMaximized;
                _appliedSize = size;
                switch (WindowMode)
                {
                    // Exclusive fullscreen ignores WindowWidth and WindowHeight. The stored size
                    // is kept for a later switch back to windowed.
                    case 1:
                        DisplayServer.WindowSetMode(DisplayServer.WindowMode.ExclusiveFullscreen);
                        break;
                    case 2:
                        // Godot's non-exclusive fullscreen is a borderless window covering the screen.
                        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
                        break;
                    default:
                        // Maximized takes precedence over the stored size. The size is applied
                        // only to a plain window.
                        if (WindowMaximized)
                        {
                            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Maximized);
                        }
                        else
                        {
                            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
                            // A zero or negative stored size skips the resize and keeps the
                            // current window size.
                            if (size.X > 0 && size.Y > 0) DisplayServer.WindowSetSize(size);
                        }
                        break;
                }
            }
        }
        // The viewport step runs on every call, headless or not, and after the window change.
        // Render scale and anti-aliasing follow the viewport of the given node, and a null node
        // passes a null viewport.
        GraphicsQuality.ApplyViewport(node?.GetViewport());
    }

    /// <summary>Master volume on the Master bus; effects and music apply their own volume when
    /// they play.</summary>
    public static void ApplyAudio()
    {
        // GetBusIndex returns -1 when no bus has that name, and then nothing is changed.
        int master = AudioServer.GetBusIndex("Master");
        if (master < 0) return;
        // For example, MasterVolume 0.5 gives 20·log10(0.5) ≈ -6.02 dB. 0.0002 gives about -74 dB,
        // still above the -80 dB floor.
        AudioServer.SetBusVolumeDb(master, ToDb(MasterVolume));
        // Muting uses the same 0.0001 threshold as ToDb, so a slider at zero both mutes the bus
        // and sets -80 dB.
        AudioServer.SetBusMute(master, MasterVolume <= 0.0001f);
    }

    /// <summary>Stores the window size and maximized state before the game closes (windowed mode
    /// only; fullscreen keeps the stored size).</summary>
    public static void CaptureWindow()
    {
        // Fullscreen and borderless keep the size last stored in windowed mode. Headless has no
        // window to read.
        if (DisplayServer.GetName() == "headless" || WindowMode != 0) return;
        var mode = DisplayServer.WindowGetMode();
        // A minimized window counts as not maximized. In the maximized or minimized state the size
        // is not read, so the last windowed size stays stored for the next restore.
        WindowMaximized = mode == DisplayServer.WindowMode.Maximized;
        if (mode == DisplayServer.WindowMode.Windowed)
        {
            var size = DisplayServer.WindowGetSize();
            WindowWidth = size.X;
            WindowHeight = size.Y;
        }
    }

    /// <summary>
    /// ConfigFile.GetValue returns the fallback when the section or key is missing. A null fallback
    /// becomes "", so AsString never gets a null default.
    /// </summary>
    private static string Str(ConfigFile c, string section, string key, string fallback)
        => c.GetValue(section, key, fallback ?? "").AsString();

    private static int Int(ConfigFile c, string section, string key, int fallback)
        => c.GetValue(section, key, fallback).AsInt32();

    private static float Float(ConfigFile c, string section, string key, float fallback)
        => c.GetValue(section, key, fallback).AsSingle();

    private static bool Bool(ConfigFile c, string section, string key, bool fallback)
        => c.GetValue(section, key, fallback).AsBool();
}
