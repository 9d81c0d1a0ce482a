/*
 * Builds a full-screen, tabbed Godot settings overlay whose controls take their start values from
 * Settings and write each change straight back to it. _Ready assembles a dimmed backdrop, a tab
 * container sized to the viewport, five tab builders, an optional purchase button and a back
 * button. The tab builders rely on shared row helpers that wire each control to a callback, and
 * every change ends in Commit, CommitVideo or CommitAudio, which call Settings.Save and then
 * reapply what that group needs. Quality controls register refresh closures so a chosen preset can
 * be pushed into them silently, while any manual quality change marks the profile as custom.
 * Rebinding takes two steps: a bind button arms a pending action, and _Input captures the next key
 * or pad button for it.
 */
using System.Collections.Generic;
using Godot;
using QubeQraft.Core;
using QubeQraft.Player;

namespace QubeQraft.UI;

public partial class SettingsScreen : Control
{
    /// <summary>
    /// Invoked after Commit and CommitVideo so the host can reapply changed settings at once;
    /// CommitAudio and the interface-frame picker do not invoke it.
    /// </summary>
    public System.Action? LiveApply;
    /// <summary>
    /// Action waiting for a keyboard key after its bind button was clicked, or null when no key
    /// rebind is pending. BeginRebind and BeginRebindPad each clear the other field, so at most one
    /// of this and _awaitingPad is set at a time.
    /// </summary>
    private string? _awaiting;
    private string? _awaitingPad;
    private OptionButton? _presetPicker;
    /// <summary>
    /// The value is also the index of the eighth preset-picker entry, "Własne", in BuildQuality, so
    /// it is used both as the stored preset and as the picker selection.
    /// </summary>
    private const int QualityCustom = 7;   // przy profilach 0..6
    /// <summary>
    /// Raised by the back button and by ui_cancel, in both cases after Settings.Save has run.
    /// </summary>
    public event System.Action? Closed;
    /// <summary>
    /// Read only in _Ready, so it must be set before the node enters the tree. Indices follow the
    /// order the tabs are added: 0 controls, 1 gameplay, 2 video, 3 quality, 4 audio. Values
    /// outside that range leave the container's default tab.
    /// </summary>
    public int InitialTab = -1;   // która zakładka otwarta (-1 = domyślna)

    /// <summary>
    /// Maps each action to its bind button, filled while BuildControls runs, so _Input can relabel
    /// the right button once a key is captured.
    /// </summary>
    private readonly Dictionary<string, Button> _bindButtons = new();
    private readonly Dictionary<string, Button> _padBindButtons = new();

    /// <summary>
    /// Keyboard-rebindable actions with their displayed labels. BuildControls builds one row per
    /// entry and reads that action's current key from Settings.Binds[action].
    /// </summary>
    private static readonly (string action, string label)[] Bindable =
    {
        ("move_forward", "Naprzód"), ("move_back", "Wstecz"), ("move_left", "Lewo"), ("move_right", "Prawo"),
        ("jump", "Skok"), ("sprint", "Bieg"), ("crouch", "Kucanie"), ("inventory", "Ekwipunek"),
        ("interact", "Interakcja / handel"), ("swap_hand", "Zmień rękę"), ("character", "Panel postaci"),
        ("skills", "Drzewko umiejętności"), ("wardrobe", "Szafa (stroje)"), ("camera_view", "Widok kamery (1/3 os.)"),
        ("toggle_mode", "Tryb gry (przetrwanie/kreatywny)"), ("claim_post", "Słupek działki"),
        ("drop_item", "Wyrzuć przedmiot"), ("quick_heal", "Szybka mikstura"), ("target_lock", "Namierz cel"),
        ("quest_log", "Dziennik zadań"), ("party_invite", "Zaproś do drużyny"), ("party_leave", "Opuść drużynę"),
    };

    /// <summary>
    /// Pad-rebindable actions, built the same way but read from Settings.PadBinds. The sticks and
    /// L2/R2 triggers have no entries here.
    /// </summary>
    private static readonly (string action, string label)[] BindablePad =
    {
        ("jump", "Skok"), ("crouch", "Kucanie"), ("sprint", "Bieg"), ("swap_hand", "Zmień rękę"),
        ("inventory", "Ekwipunek"), ("character", "Panel postaci"), ("slot_prev", "Slot poprzedni"),
        ("slot_next", "Slot następny"), ("pause", "Menu / pauza"),
    };

    /// <summary>
    /// Parallel to the "Limit FPS" labels in BuildVideo: label i stands for FpsOptions[i], and 0
    /// goes with "Bez limitu".
    /// </summary>
    private static readonly int[] FpsOptions = { 0, 30, 60, 120, 144, 240 };

    public override void _Ready()
    {
        Theme = UiTheme.Get();
        // Keeps the screen processing while the scene tree is paused, so it still responds when
        // opened from a pause menu.
        ProcessMode = ProcessModeEnum.Always;
        SetAnchorsPreset(LayoutPreset.FullRect);
        Size = GetViewportRect().Size;
        // Stop keeps mouse clicks on the overlay from reaching controls underneath it.
        MouseFilter = MouseFilterEnum.Stop;

        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.7f) };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var center = new CenterContainer();
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var panel = new PanelContainer();
        center.AddChild(panel);

        var margin = new MarginContainer();
        foreach (var m in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            margin.AddThemeConstantOverride(m, 16);
        panel.AddChild(margin);

        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 10);
        margin.AddChild(v);

        var title = new Label { Text = "Ustawienia", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 28);
        v.AddChild(title);

        var tabs = new TabContainer();
        // wysokość okna dopasowana do ekranu
        void FitSize()
        {
            // Height is viewport height minus 280, kept within 380..600. At 1080 px that gives
            // 800, clamped to 600. At 720 px it gives 440. At 600 px it gives 320, raised to 380.
            tabs.CustomMinimumSize = new Vector2(500,
                Mathf.Clamp(GetViewportRect().Size.Y - 280f, 380f, 600f));
        }
        FitSize();
        GetViewport().SizeChanged += FitSize;
        // The viewport outlives this screen, so the handler is detached on exit. Otherwise it
        // would keep resizing a tab container that is gone.
        TreeExiting += () => GetViewport().SizeChanged -= FitSize;
        v.AddChild(tabs);

        // The call order sets the tab indices that InitialTab refers to. Each tab's title is the
        // Name given to its ScrollContainer in NewTab.
        tabs.AddChild(BuildControls());
        tabs.AddChild(BuildGameplay());
        tabs.AddChild(BuildVideo());
        tabs.AddChild(BuildQuality());
        tabs.AddChild(BuildAudio());
        if (InitialTab >= 0 && InitialTab < tabs.GetTabCount()) tabs.CurrentTab = InitialTab;

        if (StorePurchaseDialog.ShouldOffer)
        {
            var purchase = new Button { Text = "💎 Kup pełną wersję", CustomMinimumSize = new Vector2(0, 40) };
            purchase.AddThemeColorOverride("font_color", new Color(1.0f, 0.88f, 0.45f));
            purchase.Pressed += () => StorePurchaseDialog.Open(this);
            v.AddChild(purchase);
        }

        var back = new Button { Text = "Wróć", CustomMinimumSize = new Vector2(0, 40) };
        back.Pressed += () =>
        {
            // Saves and closes exactly as ui_cancel does in _UnhandledInput.
            Settings.Save();
            Closed?.Invoke();
        };
        v.AddChild(back);

        UiNav.FocusFirst(this);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // ui_accept is consumed only when UiNav.TryAccept reports that it handled the event;
        // otherwise the event keeps propagating.
        if (e.IsActionPressed("ui_accept") && UiNav.TryAccept(GetViewport(), e))
        {
            AcceptEvent();
            return;
        }
        // Because this runs as unhandled input, an Escape pressed during a key rebind never gets
        // here: _Input accepts it first and binds it.
        if (e.IsActionPressed("ui_cancel"))
        {
            Settings.Save();
            Closed?.Invoke();
            AcceptEvent();
        }
    }

    // ---------------- zakładki ----------------

    private Control BuildControls()
    {
        var (root, v) = NewTab("Sterowanie");

        // The slider shows a 1..10 scale, with each step worth 0.0005. A stored 0.0021 gives 4.2,
        // which rounds to 4, and moving the slider to 4 saves 0.002.
        v.AddChild(SliderRow("Czułość myszy", 1, 10, 1, Mathf.Round(Settings.MouseSensitivity / 0.0005f),
            val => { Settings.MouseSensitivity = val * 0.0005f; Commit(); },
            val => $"{(int)val}"));

        v.AddChild(CheckRow("Odwróć oś Y myszy", Settings.InvertMouseY, on => { Settings.InvertMouseY = on; Commit(); }));
        v.AddChild(CheckRow("Zamień ręce (LPM↔PPM)", Settings.SwapHands, on => { Settings.SwapHands = on; Commit(); }));
        v.AddChild(CheckRow("Autoskok (wchodź na półki 1-bloku)", Settings.AutoJump, on => { Settings.AutoJump = on; Commit(); }));
        v.AddChild(SliderRow("Czułość kamery pada", 1f, 6f, 0.2f, Settings.PadLookSpeed,
            val => { Settings.PadLookSpeed = val; Commit(); }, val => $"{val:0.0}"));
        // Touch uses steps of 0.001 and its start value is not rounded. For example, 0.0035 shows
        // as 3.5 and the slider step of 1 snaps it.
        v.AddChild(SliderRow("Czułość kamery dotyk", 1, 10, 1, Settings.TouchLookSensitivity / 0.001f,
            val => { Settings.TouchLookSensitivity = val * 0.001f; Commit(); }, val => $"{(int)val}"));
        v.AddChild(SliderRow("Martwa strefa pada", 0.05f, 0.5f, 0.05f, Settings.PadDeadzone,
            val => { Settings.PadDeadzone = val; Commit(); }, val => $"{Mathf.RoundToInt(val * 100)}%"));

        v.AddChild(new Label { Text = "Źródło wejścia (to okno):" });
        var input = new NoScrollOption();   // koło myszy nie zmienia wartości listy
        // Parallel to the picker items: index k maps to (mode, device). Mode 0 is all inputs, 1 is
        // keyboard and mouse only, and 2 is a single pad, with one entry added per connected
        // joypad.
        var inputDevices = new List<(int mode, int dev)> { (0, 0), (1, 0) };
        input.AddItem("Wszystkie (klawiatura + pady)");
        input.AddItem("Tylko klawiatura + mysz");
        foreach (var dev in Input.GetConnectedJoypads())
        {
            // The template goes through Loc.T before its {0}/{1} placeholders are replaced with
            // the joypad's name and id, so translations must keep both placeholders.
            input.AddItem(Loc.T("Tylko pad: {0} (#{1})").Replace("{0}", Input.GetJoyName(dev)).Replace("{1}", dev.ToString()));
            inputDevices.Add((2, dev));
        }
        // Modes 0 and 1 match on mode alone. Mode 2 also needs the saved GamepadDevice to match,
        // so if the saved pad is not connected, this loop selects nothing.
        for (int k = 0; k < inputDevices.Count; k++)
        {
            if (inputDevices[k].mode != Settings.InputMode) continue;
            if (Settings.InputMode != 2 || inputDevices[k].dev == Settings.GamepadDevice)
                input.Selected = k;
        }
        input.ItemSelected += idx =>
        {
            // Stores both values; picking mode 0 or 1 sets GamepadDevice to 0.
            var (mode, dev) = inputDevices[(int)idx];
            Settings.InputMode = mode;
            Settings.GamepadDevice = dev;
            Commit();
        };
        v.AddChild(input);

        v.AddChild(new HSeparator());
        v.AddChild(new Label { Text = "Klawisze (kliknij, potem wciśnij klawisz):" });
        foreach (var (action, label) in Bindable)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            row.AddChild(new Label { Text = label, CustomMinimumSize = new Vector2(140, 0) });
            var btn = new Button { Text = KeyName(Settings.Binds[action]), SizeFlagsHorizontal = SizeFlags.ExpandFill };
            var captured = action;
            // The click only arms the rebind and shows a prompt; _Input completes it with the next
            // key press.
            btn.Pressed += () => BeginRebind(captured, btn);
            _bindButtons[action] = btn;
            row.AddChild(btn);
            v.AddChild(row);
        }

        v.AddChild(new HSeparator());
        v.AddChild(new Label { Text = "Pad — przyciski (kliknij, potem wciśnij przycisk pada):" });
        v.AddChild(new Label { Text = "Gałki (ruch/kamera) i spusty L2/R2 (ręce) są stałe.", Modulate = new Color(1, 1, 1, 0.6f) });
        foreach (var (action, label) in BindablePad)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            row.AddChild(new Label { Text = label, CustomMinimumSize = new Vector2(140, 0) });
            var btn = new Button { Text = PadButtonName(Settings.PadBinds[action]), SizeFlagsHorizontal = SizeFlags.ExpandFill };
            var captured = action;
            btn.Pressed += () => BeginRebindPad(captured, btn);
            _padBindButtons[action] = btn;
            row.AddChild(btn);
            v.AddChild(row);
        }
        return root;
    }

    private Control BuildGameplay()
    {
        var (root, v) = NewTab("Rozgrywka");
        var diffBlock = new VBoxContainer();
        diffBlock.AddChild(new Label { Text = "Poziom trudności (ten gracz)" });
        var diff = new NoScrollOption();
        foreach (var lvl in Difficulty.Levels) diff.AddItem(lvl.DisplayName);
        // Clamped so that a saved index outside the level list still selects a valid item.
        diff.Selected = Mathf.Clamp(Difficulty.SelectedIndex, 0, Difficulty.Levels.Length - 1);
        var diffDesc = new Label { Text = Difficulty.Current.Description, AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(320, 0), Modulate = new Color(1, 1, 1, 0.6f) };
        // The description label is updated together with the index, so it always describes the
        // chosen level.
        diff.ItemSelected += idx =>
        {
            Difficulty.SelectedIndex = (int)idx;
            diffDesc.Text = Difficulty.Current.Description;
            Commit();
        };
        diffBlock.AddChild(diff);
        diffBlock.AddChild(diffDesc);
        diffBlock.AddChild(new Label { Text = "W multiplayerze każdy gracz ma własny poziom trudności.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(320, 0), Modulate = new Color(1, 1, 1, 0.6f) });
        diffBlock.AddChild(new HSeparator());
        v.AddChild(diffBlock);

        // Day length in seconds from 60 to 1800, in steps of 30.
        v.AddChild(SliderRow("Długość doby", 60, 1800, 30, Settings.DayLength,
            val => { Settings.DayLength = val; Commit(); }, val => $"{(int)val} s"));
        v.AddChild(SliderRow("Autozapis co", 10, 300, 10, Settings.AutosaveInterval,
            val => { Settings.AutosaveInterval = val; Commit(); }, val => $"{(int)val} s"));
        return root;
    }

    private Control BuildVideo()
    {
        var (root, v) = NewTab("Wideo");
        // Any value other than "en" shows Polish. Switching calls Loc.SetLanguage and reloads the
        // theme; slider labels re-translate through Loc.LanguageChanged, and Commit is not called
        // here.
        v.AddChild(OptionRow("Język / Language", new[] { "Polski", "English" },
            Settings.Language == "en" ? 1 : 0,
            idx => { Loc.SetLanguage(idx == 1 ? "en" : "pl"); Theme = UiTheme.Get(); }));
        v.AddChild(OptionRow("Tryb okna", new[] { "Okno", "Pełny ekran", "Bez ramki" }, Settings.WindowMode,
            idx => { Settings.WindowMode = idx; CommitVideo(); }));
        v.AddChild(OptionRow("VSync", new[] { "Wyłączony", "Włączony", "Adaptacyjny" }, Mathf.Clamp(Settings.VsyncMode, 0, 2),
            idx => { Settings.VsyncMode = idx; CommitVideo(); }));
        // IndexOf returns -1 for a limit that is not listed, which falls back to "Bez limitu". For
        // example, 144 gives index 4.
        int fpsIdx = System.Array.IndexOf(FpsOptions, Settings.FpsLimit);
        v.AddChild(OptionRow("Limit FPS", new[] { "Bez limitu", "30", "60", "120", "144", "240" },
            fpsIdx < 0 ? 0 : fpsIdx,
            idx => { Settings.FpsLimit = FpsOptions[idx]; CommitVideo(); }));
        v.AddChild(SliderRow("Pole widzenia (FOV)", 60, 110, 1, Settings.Fov,
            val => { Settings.Fov = val; Commit(); }, val => $"{(int)val}°"));
        v.AddChild(SliderRow("Jasność nocy", 0.8f, 1.6f, 0.05f, Settings.NightBrightness,
            val => { Settings.NightBrightness = val; Commit(); }, val => $"{Mathf.RoundToInt(val * 100)}%"));
        v.AddChild(SliderRow("Jasność ekranu (kalibracja)", 0.6f, 1.6f, 0.05f, Settings.DisplayBrightness,
            val => { Settings.DisplayBrightness = val; Commit(); }, val => $"{Mathf.RoundToInt(val * 100)}%"));
        return root;
    }

    /// <summary>
    /// Pushes the current Settings values into every registered quality control after a preset has
    /// changed them.
    /// </summary>
    private void RefreshQuality()
    {
        foreach (var r in _qualityRefreshers) r();
    }

    private void MarkCustom()
    {
        // Setting Selected from code does not raise ItemSelected in Godot, so this does not
        // re-enter the preset handler.
        Settings.QualityPreset = QualityCustom;
        if (_presetPicker != null) _presetPicker.Selected = QualityCustom;
    }

    private Control BuildQuality()
    {
        var (root, v) = NewTab("Jakość");

        var presetBlock = new VBoxContainer();
        presetBlock.AddChild(new Label { Text = "Profil jakości" });
        _presetPicker = new NoScrollOption();
        foreach (var n in new[] { "Bardzo niska", "Niska", "Średnia", "Wysoka", "Ultra", "Ekstremalna", "Szalona (RTX)", "Własne" })
            _presetPicker.AddItem(n);
        _presetPicker.Selected = Mathf.Clamp(Settings.QualityPreset, 0, 7);
        _presetPicker.ItemSelected += idx =>
        {
            // Items 0..6 apply that preset, then RefreshQuality shows the new values in the
            // controls. Item 7 leaves every value as it is and only records the custom profile.
            if (idx <= 6)
            {
                GraphicsQuality.ApplyPreset((int)idx);
                RefreshQuality();
                CommitVideo();
            }
            else
            {
                Settings.QualityPreset = QualityCustom;
                CommitVideo();
            }
        };
        presetBlock.AddChild(_presetPicker);
        v.AddChild(presetBlock);

        // ---- Styl wizualny ----
        var styleBlock = new VBoxContainer();
        styleBlock.AddChild(new Label { Text = "Styl wizualny (wygląd)" });
        var styleOpt = new NoScrollOption();
        foreach (var n in VisualStyle.Names()) styleOpt.AddItem(n);
        // The saved style is clamped to 0..2 before it is selected.
        styleOpt.Selected = Mathf.Clamp(Settings.VisualStyle, 0, 2);
        styleOpt.ItemSelected += idx => { Settings.VisualStyle = (int)idx; CommitVideo(); };
        styleBlock.AddChild(styleOpt);
        v.AddChild(styleBlock);

        // ---- Styl modeli postaci ----
        var modelBlock = new VBoxContainer();
        modelBlock.AddChild(new Label { Text = "Styl modeli postaci" });
        var modelOpt = new NoScrollOption();
        foreach (var n in ModelStyle.Names()) modelOpt.AddItem(n);
        modelOpt.Selected = ModelStyle.CurrentIndex;
        modelOpt.ItemSelected += idx => { ModelStyle.Selected = (int)idx; CommitVideo(); };
        modelBlock.AddChild(modelOpt);
        v.AddChild(modelBlock);

        // ---- Ramka interfejsu wg klasy ----
        var frameBlock = new VBoxContainer();
        frameBlock.AddChild(new Label { Text = "Ramka interfejsu" });
        var frameOpts = new (string label, string key)[]
        {
            ("Auto (wg klasy)", ""), ("Neutralna (drewno)", "panel"),
            ("Łucznik", "frame_archer"), ("Barbarzyńca", "frame_barbarian"),
            ("Budowniczy", "frame_builder"), ("Druid", "frame_druid"),
            ("Rycerz", "frame_knight"), ("Mag", "frame_mage"),
        };
        var frameOpt = new NoScrollOption();
        foreach (var o in frameOpts) frameOpt.AddItem(o.label);
        // A null UiFrame counts as "", which is the Auto entry. A key not found in frameOpts falls
        // back to index 0.
        int curFrame = System.Array.FindIndex(frameOpts, o => o.key == (Settings.UiFrame ?? ""));
        frameOpt.Selected = curFrame < 0 ? 0 : curFrame;
        frameOpt.ItemSelected += idx =>
        {
            Settings.UiFrame = frameOpts[(int)idx].key;
            // This option saves directly rather than through Commit, reapplies the frame and
            // reloads the theme, and does not invoke LiveApply.
            Settings.Save();
            UiTheme.ApplyFrameFromSettings();
            Theme = UiTheme.Get();
        };
        frameBlock.AddChild(frameOpt);
        v.AddChild(frameBlock);

        v.AddChild(new HSeparator());
        v.AddChild(new Label { Text = "Zaawansowane:" });
        // Every QualitySlider, QualityOption and QualityCheck row from here on registers a
        // refresher, and any manual change to it switches the preset to custom.
        v.AddChild(QualitySlider("Zasięg widzenia", 2, 16, 1,
            () => Settings.ViewDistance,
            val => { Settings.ViewDistance = (int)val; CommitVideo(); },
            val => $"{(int)val}"));
        v.AddChild(QualitySlider("Skala renderu 3D", 0.5f, 1.5f, 0.05f,
            () => Settings.RenderScale3D,
            val => { Settings.RenderScale3D = val; CommitVideo(); },
            val => $"{Mathf.RoundToInt(val * 100)}%"));
        v.AddChild(QualityOption("Cienie", new[] { "Wyłączone", "Niskie", "Wysokie" },
            () => Settings.Shadows,
            idx => { Settings.Shadows = idx; CommitVideo(); }));
        v.AddChild(QualityOption("Antyaliasing", new[] { "Wyłączony", "FXAA", "MSAA 2×", "MSAA 4×" },
            () => Settings.AntiAliasing,
            idx => { Settings.AntiAliasing = idx; CommitVideo(); }));
        v.AddChild(QualityCheck("Okluzja otoczenia (SSAO)",
            () => Settings.Ssao, on => { Settings.Ssao = on; CommitVideo(); }));
        v.AddChild(QualityCheck("Poświata (bloom)",
            () => Settings.Bloom, on => { Settings.Bloom = on; CommitVideo(); }));
        v.AddChild(QualityCheck("Mgła dystansowa",
            () => Settings.DistanceFog, on => { Settings.DistanceFog = on; CommitVideo(); }));
        v.AddChild(QualityCheck("Efektowna woda (fale, refleksy)",
            () => Settings.FancyWater, on => { Settings.FancyWater = on; CommitVideo(); }));
        v.AddChild(QualityCheck("Detale bloków (kontur + AO + relief)",
            () => Settings.VoxelDetail, on => { Settings.VoxelDetail = on; CommitVideo(); }));
        v.AddChild(QualityCheck("Modele 3D (postacie/moby/przedmioty; wył = sprite dla słabych telefonów)",
            () => Settings.DetailedModels, on => { Settings.DetailedModels = on; CommitVideo(); }));
        v.AddChild(QualityCheck("Efekty walki (iskry + liczby obrażeń)",
            () => Settings.CombatVfx, on => { Settings.CombatVfx = on; CommitVideo(); }));
        v.AddChild(QualitySlider("Jakość modeli w ręce", 16, 128, 16,
            () => Settings.SpriteDetail,
            val => { Settings.SpriteDetail = (int)val; CommitVideo(); },
            val => $"{(int)val} px"));
        v.AddChild(QualitySlider("Światła dynamiczne (max)", 0, 64, 4,
            () => Settings.DynamicLights,
            val => { Settings.DynamicLights = (int)val; CommitVideo(); },
            val => $"{(int)val}"));
        v.AddChild(QualityCheck("Mgła wolumetryczna (god rays)",
            () => Settings.VolumetricFog, on => { Settings.VolumetricFog = on; CommitVideo(); }));
        v.AddChild(QualitySlider("Cząsteczki pogody", 0, 1600, 50,
            () => Settings.WeatherParticles,
            val => { Settings.WeatherParticles = (int)val; CommitVideo(); },
            val => $"{(int)val}"));
        v.AddChild(QualityCheck("Global illumination (SDFGI, eksperymentalne)",
            () => Settings.GlobalIllumination, on => { Settings.GlobalIllumination = on; CommitVideo(); }));
        v.AddChild(QualityCheck("Ziarno filmowe",
            () => Settings.FilmGrain, on => { Settings.FilmGrain = on; CommitVideo(); }));
        // The label shows strength relative to the 0.5 maximum. For example, 0.2 gives 0.2 / 0.5 *
        // 100 = 40%.
        v.AddChild(QualitySlider("Siła ziarna", 0f, 0.5f, 0.02f,
            () => Settings.FilmGrainStrength,
            val => { Settings.FilmGrainStrength = val; CommitVideo(); },
            val => $"{Mathf.RoundToInt(val / 0.5f * 100)}%"));
        return root;
    }

    private Control BuildAudio()
    {
        var (root, v) = NewTab("Dźwięk");
        // The slider works in percent and the setting in 0..1. For example, 75 is stored as 0.75
        // and a stored 0.5 shows as 50.
        v.AddChild(SliderRow("Głośność ogólna", 0, 100, 1, Settings.MasterVolume * 100f,
            val => { Settings.MasterVolume = val / 100f; CommitAudio(); }, val => $"{(int)val}%"));
        v.AddChild(SliderRow("Efekty (SFX)", 0, 100, 1, Settings.SfxVolume * 100f,
            val => { Settings.SfxVolume = val / 100f; CommitAudio(); }, val => $"{(int)val}%"));
        v.AddChild(SliderRow("Muzyka", 0, 100, 1, Settings.MusicVolume * 100f,
            val => { Settings.MusicVolume = val / 100f; CommitAudio(); }, val => $"{(int)val}%"));
        return root;
    }

    /// <summary>
    /// Used for changes that need no engine reconfiguration: it saves, then lets the host reapply
    /// live.
    /// </summary>
    private void Commit()
    {
        Settings.Save();
        LiveApply?.Invoke();
    }

    private void CommitVideo()
    {
        Settings.Save();
        // Video changes go through Settings.ApplyVideo with this node, after saving and before the
        // LiveApply hook.
        Settings.ApplyVideo(this);
        LiveApply?.Invoke();
    }

    private void CommitAudio()
    {
        Settings.Save();
        Settings.ApplyAudio();
        // Music volume is reapplied only when a MusicManager instance exists.
        Audio.MusicManager.Instance?.ApplyVolume();
    }

    // ---------------- kontrolki ----------------

    private static (Control root, VBoxContainer v) NewTab(string name)
    {
        // TabContainer takes a child's Name as its tab title, so this string is the tab caption.
        var scroll = new ScrollContainer { Name = name };
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        var margin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        foreach (var m in new[] { "margin_left", "margin_right", "margin_top" })
            margin.AddThemeConstantOverride(m, 10);
        // The bottom margin is larger than the other three (26 against 10).
        margin.AddThemeConstantOverride("margin_bottom", 26);
        var v = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        v.AddThemeConstantOverride("separation", 10);
        margin.AddChild(v);
        scroll.AddChild(margin);
        return (scroll, v);
    }

    private Control SliderRow(string label, float min, float max, float step, float value,
        System.Action<float> onChange, System.Func<float, string> fmt)
    {
        var block = new VBoxContainer();
        var lbl = new Label();
        // The label is rebuilt through Loc.T on each refresh, so it always follows the current
        // language.
        void Refresh(float val) => lbl.Text = Loc.T(label) + ": " + fmt(val);
        var slider = new HSlider
        {
            MinValue = min,
            MaxValue = max,
            Step = step,
            Value = value,
            CustomMinimumSize = new Vector2(320, 0),
            Scrollable = false,
        };
        Refresh(value);
        // The label is refreshed before onChange runs, so the shown value updates even if the
        // callback does more work.
        slider.ValueChanged += val => { Refresh((float)val); onChange((float)val); };
        // A language switch re-translates the label at once.
        System.Action relabel = () => Refresh((float)slider.Value);
        Loc.LanguageChanged += relabel;
        // The language handler is removed when the label leaves the tree, so a closed screen is
        // not relabelled.
        lbl.TreeExiting += () => Loc.LanguageChanged -= relabel;
        block.AddChild(lbl);
        block.AddChild(slider);
        return block;
    }

    private static Control CheckRow(string label, bool value, System.Action<bool> onChange)
    {
        var cb = new CheckBox { Text = label, ButtonPressed = value };
        cb.Toggled += on => onChange(on);
        return cb;
    }

    private static Control OptionRow(string label, string[] items, int selected, System.Action<int> onChange)
    {
        var block = new VBoxContainer();
        block.AddChild(new Label { Text = label });
        var opt = new NoScrollOption();
        foreach (var it in items) opt.AddItem(it);
        // Clamps the start index into the item range, so a bad saved value still selects a valid
        // entry.
        opt.Selected = Mathf.Clamp(selected, 0, items.Length - 1);
        opt.ItemSelected += idx => onChange((int)idx);
        block.AddChild(opt);
        return block;
    }

    /// <summary>
    /// One closure per quality control, added while BuildQuality runs and executed in order by
    /// RefreshQuality.
    /// </summary>
    private readonly List<System.Action> _qualityRefreshers = new();

    private partial class NoScrollOption : OptionButton
    {
        // Koło myszy na liście wyboru NIE zmienia przypadkowo wartości —
        // opcję zmienia się tylko kliknięciem.
        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton mb && (mb.ButtonIndex == MouseButton.WheelUp
                                                   || mb.ButtonIndex == MouseButton.WheelDown))
                return; // koło przewija ScrollContainer ekranu ustawień
            base._GuiInput(e);
        }
    }

    // Suwak z etykietą nad nim, która odświeża się przy zmianie; każda zmiana przełącza profil na "Własne".
    private Control QualitySlider(string label, float min, float max, float step,
        System.Func<float> getter, System.Action<float> onChange, System.Func<float, string> fmt)
    {
        var block = new VBoxContainer();
        var lbl = new Label();
        void RefreshLbl(float val) => lbl.Text = Loc.T(label) + ": " + fmt(val);
        var slider = new HSlider
        {
            MinValue = min,
            MaxValue = max,
            Step = step,
            Value = getter(),
            CustomMinimumSize = new Vector2(320, 0),
            Scrollable = false,
        };
        RefreshLbl(getter());
        // MarkCustom runs after onChange, so any manual change records the custom profile and
        // shows it in the picker.
        slider.ValueChanged += val => { RefreshLbl((float)val); onChange((float)val); MarkCustom(); };
        System.Action relabel = () => RefreshLbl((float)slider.Value);
        Loc.LanguageChanged += relabel;
        lbl.TreeExiting += () => Loc.LanguageChanged -= relabel;
        block.AddChild(lbl);
        block.AddChild(slider);

        _qualityRefreshers.Add(() =>
        {
            var nv = getter();
            // SetValueNoSignal skips ValueChanged, so a preset refresh neither calls onChange nor
            // marks the profile custom.
            slider.SetValueNoSignal(nv); RefreshLbl(nv);
        });
        return block;
    }

    private Control QualityOption(string label, string[] items,
        System.Func<int> getter, System.Action<int> onChange)
    {
        var block = new VBoxContainer();
        block.AddChild(new Label { Text = label });
        var opt = new NoScrollOption();
        foreach (var it in items) opt.AddItem(it);
        opt.Selected = Mathf.Clamp(getter(), 0, items.Length - 1);
        opt.ItemSelected += idx => { onChange((int)idx); MarkCustom(); };
        block.AddChild(opt);
        // Setting Selected from code raises no ItemSelected, so a refresh does not trigger
        // onChange or MarkCustom.
        _qualityRefreshers.Add(() => opt.Selected = Mathf.Clamp(getter(), 0, items.Length - 1));
        return block;
    }

    private Control QualityCheck(string label, System.Func<bool> getter, System.Action<bool> onChange)
    {
        var cb = new CheckBox { Text = label, ButtonPressed = getter() };
        cb.Toggled += on => { onChange(on); MarkCustom(); };
        // SetPressedNoSignal skips Toggled, for the same reason as the slider and option
        // refreshers.
        _qualityRefreshers.Add(() => cb.SetPressedNoSignal(getter()));
        return cb;
    }

    private void BeginRebind(string action, Button btn)
    {
        _awaiting = action;
        _awaitingPad = null;
        // The prompt stays on the button until _Input captures a key and replaces it with the
        // key's name.
        btn.Text = "<wciśnij klawisz>";
    }

    private void BeginRebindPad(string action, Button btn)
    {
        _awaitingPad = action;
        _awaiting = null;
        btn.Text = "<wciśnij przycisk pada>";
    }

    public override void _Input(InputEvent @event)
    {
        // _Input runs before GUI and unhandled input. While a key rebind is armed, the next key
        // press, even Escape or an accept key, is bound and accepted instead of acting. Key
        // releases and non-key events pass through.
        if (_awaiting != null && @event is InputEventKey kb && kb.Pressed)
        {
            // Przypisz klawisz po POZYCJI (Physical), a gdy jej brak — po keycode.
            var key = kb.PhysicalKeycode != Key.None ? kb.PhysicalKeycode : kb.Keycode;
            InputSetup.Rebind(_awaiting, key);
            _bindButtons[_awaiting].Text = KeyName(key);
            _awaiting = null;
            AcceptEvent();
            return;
        }
        if (_awaitingPad != null && @event is InputEventJoypadButton jb && jb.Pressed)
        {
            // Only pad button presses complete a pad rebind. Keyboard keys are ignored while
            // _awaitingPad is set, because BeginRebindPad cleared _awaiting.
            InputSetup.RebindPad(_awaitingPad, jb.ButtonIndex);
            _padBindButtons[_awaitingPad].Text = PadButtonName(jb.ButtonIndex);
            _awaitingPad = null;
            AcceptEvent();
        }
    }

    // Nazwa klawisza z OS.GetKeycodeString; gdy pusta — nazwa wartości Key.
    private static string KeyName(Key key)
    {
        // Falls back to the enum value's name when the OS has no string for the key.
        var name = OS.GetKeycodeString(key);
        return string.IsNullOrEmpty(name) ? key.ToString() : name;
    }
    // Nazwa przycisku pada
    private static string PadButtonName(JoyButton b) => b switch
    {
        JoyButton.A => "A",
        JoyButton.B => "B",
        JoyButton.X => "X",
        JoyButton.Y => "Y",
        JoyButton.LeftShoulder => "LB",
        JoyButton.RightShoulder => "RB",
        JoyButton.LeftStick => "L3",
        JoyButton.RightStick => "R3",
        JoyButton.Back => "Back",
        JoyButton.Start => "Start",
        JoyButton.Guide => "Guide",
        JoyButton.DpadUp => "D-Up",
        JoyButton.DpadDown => "D-Down",
        JoyButton.DpadLeft => "D-Left",
        JoyButton.DpadRight => "D-Right",
        _ => b.ToString(),
    };
}
