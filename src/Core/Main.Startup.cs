/*
 * Startup entry point for the game's root node. _Ready first does global setup: crash reporting,
 * cheat and lite flags, settings, store billing, input source and locale, content, input actions,
 * video and audio. It then checks command-line flags and runs the first mode that matches:
 * dedicated server, map import parse or save tests, generator metrics, perf bench, scripted
 * screenshot, or the normal menu. Each mode returns early, so at most one of them runs. The
 * screenshot path works on the session fields (_player, _world, _net, _mobs) after StartSession
 * and null-checks each one before use. ShowMenu and OnMenuPlay hand control from the menu to a
 * session, and F1 toggles a help label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QubeQraft.Audio;
using QubeQraft.Character;
using QubeQraft.Data;
using QubeQraft.Mobs;
using QubeQraft.Player;
using QubeQraft.Structures;
using QubeQraft.Tools.Tibia;
using QubeQraft.UI;
using QubeQraft.World;

namespace QubeQraft.Core;

/// <summary>Composition root: world (local or streamed by server) + player + networking.</summary>
public partial class Main : Node3D
{
    public override void _Ready()
    {
        // Installed before anything else, so all later startup steps already run with the crash
        // reporter in place.
        InstallCrashReporter();
        // Cheats are on in any editor run, or in an exported build when --cheats is passed.
        DevFlags.CheatsEnabled = OS.HasFeature("editor") || CliHas("--cheats");
        // Lite / SKU ograniczony — w edytorze mozna wymusic --lite (podglad przyciec).
        Entitlements.SetLiteBuild(OS.HasFeature("lite") || CliHas("--lite"));
        // Windows manifest nazywa produkt "Qubelands", ale jeszcze na tej linii
        // procesu patch resource editor potrafi zostawic nazwe EXE jako titulacje.
        // Kanoniczna nazwa okna trzyma sie tego centralnego punktu startu.
        if (DisplayServer.GetName() != "headless")
            GetWindow().Title = "Qubelands";
        // Settings must load before the locale, the first-run mobile defaults and
        // ApplyVideo/ApplyAudio, because all of them read or change the loaded values.
        Settings.Load();
        Store.StoreBilling.Initialize();
        // Called after Settings.Load, so any input source chosen on the command line is applied on
        // top of the saved settings.
        ApplyInputSourceFromCli();
        TranslationServer.SetLocale(Settings.Language);
        // Pierwsze uruchomienie (brak user://settings.cfg): domyslne ustawienia mobilne.
        if (!Settings.FileExisted && (OS.HasFeature("mobile")
            || OS.GetName() is "Android" or "iOS"))
            Settings.ApplyMobileDefaults();
        // Sets the tooltip delay to a quarter of a second for every mode started below.
        ProjectSettings.SetSetting("gui/timers/tooltip_delay_sec", 0.25f);
        JsonContentLoader.LoadAll();
        InputSetup.EnsureActions();
        UiNav.EnsureUiActions();
        // First video pass with the saved settings. The bench and shot branches change settings
        // later and call ApplyVideo again.
        Settings.ApplyVideo(this);
        Settings.ApplyAudio();
        GetTree().QuitOnGoBack = false; // consumed by per-UI handling + the pause menu

        // When DevTools is enabled, a MemoryMonitor node is added instead of printing the notice.
        if (!DevTools.Enabled) GD.Print("Dev tools disabled (release build).");
        else AddChild(new MemoryMonitor(), false, Node.InternalMode.Disabled);

        // Dedicated server headless: no menu, load world, accept connections.
        if (ParseDedicatedFromCli())
        {
            // The session kind must be set before StartSession, which starts the session for that
            // kind.
            GameConfig.Kind = SessionKind.DedicatedServer;
            StartSession();
            return;
        }

        // `--tibiaparse <otbm>` — headless self-test importu:
        // raport → meta podgladu → PNG (`--tibiaout`).
        var tibiaPath = CliValue("--tibiaparse");
        // Headless import check. The report and preview metadata are printed, and the preview PNG
        // is written only when --tibiaout is non-empty. Any exception is printed, but the process
        // still prints DONE and exits with code 0.
        if (tibiaPath != null)
        {
            try
            {
                var im = new TibiaImportSession(tibiaPath, CliValue("--tibiaitems"));
                GD.Print("TIBIAPARSE report: " + im.Report());
                // Preview(1600) returns an image together with bounds, scale and tile-count
                // metadata, which the next line prints.
                var (imgp, meta) = im.Preview(1600);
                GD.Print($"TIBIAPARSE meta: x {meta.MinX}..{meta.MaxX} " +
                         $"y {meta.MinY}..{meta.MaxY} z {meta.MinZ}..{meta.MaxZ} " +
                         $"scale {meta.Scale} img {meta.ImgW}x{meta.ImgH} " +
                         $"tiles {meta.Tiles} cropped {meta.Cropped}");
                string? outp = CliValue("--tibiaout");
                if (!string.IsNullOrEmpty(outp))
                {
                    imgp.SavePng(outp);
                    GD.Print("TIBIAPARSE saved " + outp);
                }
            }
            catch (Exception e) { GD.PrintErr("TIBIAPARSE FAIL: " + e); }
            GD.Print("TIBIAPARSE DONE");
            GetTree().Quit(0);
            return;
        }

        // --tibiasavetest <otbm>: konwertuje kwadrat n x n wokol 32360,32230,
        // SAVUJE do realnego user://templates i sprawdza roundtrip load.
        // Dlugo na duzych mapach (minuta+) — normalne w headless.
        var savetest = CliValue("--tibiasavetest");
        // Converts three square selections from one import session, saves each one through a real
        // TemplateStore, and checks that it is listed and reloads.
        if (savetest != null)
        {
            try
            {
                var im = new TibiaImportSession(savetest, CliValue("--tibiaitems"));
                foreach (int n in new[] { 60, 150, 250 })
                {
                    // The selection is {x, y, width, height}, centred on fixed coordinates through
                    // integer halving. For n=60 it is {32330, 32200, 60, 60}, and for n=150 it is
                    // {32285, 32155, 150, 150}.
                    int[] sel = { 32360 - n / 2, 32230 - n / 2, n, n };
                    GD.Print($"--- selekcja {n}x{n}: {im.Report(sel)}");
                    StructureTemplate t;
                    // Convert and Save each have their own try, so a failure at one size is
                    // printed and the loop moves on to the next size.
                    try { t = im.Convert(sel, key: $"repro_{n}", name: "Repro"); }
                    catch (Exception e)
                    {
                        GD.PrintErr($"TIBIASAVETEST CONVERT THROW ({n}): {e.Message}");
                        continue;
                    }
                    // Cast to long before multiplying, so the product of three int dimensions
                    // cannot overflow int.
                    long vol = (long)t.Size.X * t.Size.Y * t.Size.Z;
                    GD.Print($"TIBIASAVETEST build {n}: size {t.Size.X}x{t.Size.Y}x{t.Size.Z} = {vol:N0}, " +
                             $"groundY {t.GroundY}, rle {t.VolumeRle?.Length}");
                    var store = new TemplateStore();
                    bool ok;
                    try { ok = store.Save(t); }
                    catch (Exception e)
                    {
                        GD.PrintErr($"TIBIASAVETEST SAVE THROW ({n}): {e.Message}");
                        continue;
                    }
                    // Both the listing check and the load use the sanitized key, because that is
                    // the key form stored and listed by TemplateStore.
                    bool listed = store.AllMeta().Exists(m => m.Key == TemplateStore.Sanitize(t.Key));
                    var back = store.Load(TemplateStore.Sanitize(t.Key));
                    GD.Print($"TIBIASAVETEST {n}: save {ok}, w liście {listed}, load {(back == null ? "NULL" : "OK")}");
                }
                GD.Print("TIBIASAVETEST ścieżka pliku: user://templates");
            }
            catch (Exception e) { GD.PrintErr("TIBIASAVETEST FAIL: " + e); }
            GD.Print("TIBIASAVETEST DONE");
            GetTree().Quit(0);
            return;
        }

        // ENVPACK-D7 — headless generator smoke/metrics:
        //   --gencheck <dim>   histogram bloków chunków deterministycznego generatora
        //                      + udział błędnych «niewidzialnych» wnętrz skał (dziura < powierzchnia).
        var gen = CliValue("--gencheck");
        // Runs only when --gencheck parses as an int. A non-numeric value skips this block and
        // startup continues with the modes below.
        if (gen != null && int.TryParse(gen, out int genDim))
        {
            try
            {
                var dd = DimensionDb.ByIndex(genDim);
                // Dimension 0 always uses the Overworld theme. Any other index looks up its
                // generator key, and an unknown dimension passes an empty key to ThemeFromKey.
                var theme = genDim == 0 ? WorldTheme.Overworld
                    : WorldGenerator.ThemeFromKey(dd?.Generator ?? "");
                // The fixed seed gives the same terrain on every run, so histograms from different
                // runs can be compared.
                var gener = new WorldGenerator(1337, theme);
                var counts = new System.Collections.Generic.Dictionary<ushort, long>();
                long solid = 0, voids = 0;
                int minSurf = int.MaxValue, maxSurf = int.MinValue;
                // Samples a 12x12 grid of chunks (gx and gz from -6 to 5), 144 chunks in total.
                // Each chunk has 16x16 columns, and the lowest 64 layers are scanned.
                for (int gx = -6; gx < 6; gx++)
                    for (int gz = -6; gz < 6; gz++)
                    {
                        var k = new Chunk(new ChunkCoord(gx, gz));
                        gener.Generate(k);
                        for (int x = 0; x < 16; x++)
                            for (int z = 0; z < 16; z++)
                            {
                                int surf = gener.SurfaceHeight(k.OriginX + x, k.OriginZ + z);
                                if (surf < minSurf) minSurf = surf;
                                if (surf > maxSurf) maxSurf = surf;
                                for (int y = 0; y < 64; y++)
                                {
                                    var b = k.GetBlock(x, y, z);
                                    // Block id 0 is left out of the histogram. Other ids are
                                    // counted, with a missing dictionary entry treated as 0.
                                    if (b != 0) counts[b] = (counts.TryGetValue(b, out var c) ? c : 0) + 1;
                                    // Only cells below the sampled surface height count as
                                    // underground. A zero block among them counts as a void.
                                    if (y < surf) { solid++; if (b == 0) voids++; }
                                }
                            }
                    }
                GD.Print($"GENCHECK dim {genDim} theme {theme}: powierzchnia {minSurf}..{maxSurf}, " +
                         $"jaskinie/kieszenie {voids} z {solid} podziemia ({100.0 * voids / Math.Max(1, solid):F1}%)");
                foreach (var kv in counts.OrderByDescending(k => k.Value))
                    GD.Print($"GENCHECK   {kv.Value,9} {(BlockId)kv.Key}");
            }
            catch (Exception e) { GD.PrintErr("GENCHECK FAIL: " + e); }
            GD.Print("GENCHECK DONE");
            GetTree().Quit(0);
            return;
        }

        // Deterministic perf-bench mode for CI: single-player, automated camera flight.
        var benchOut = BenchOutFromCli();
        // Bench mode: it forces settings for a repeatable run, starts a single-player session, and
        // attaches the benchmark.
        if (benchOut != null)
        {
            // An explicit --preset is applied first. The --view, vsync and FPS-limit overrides
            // below are set after it, so they take precedence over the preset.
            if (CliValue("--preset") is { } bp && int.TryParse(bp, out int benchPreset))
                GraphicsQuality.ApplyPreset(benchPreset);
            Settings.TutorialDone = true;               // pomin samouczek
            // --view: honoruj jawny (R5 bench na widoku 16 = realistyczny obciag)
            if (CliValue("--view") is { } bVStr && int.TryParse(bVStr, out int bView))
                Settings.ViewDistance = Mathf.Clamp(bView, 2, 16);
            else
                Settings.ViewDistance = Mathf.Min(Settings.ViewDistance, 4);
            // --res must be exactly "WxH" with two integers, as in "1280x720". A value such as
            // "1280" splits into one part and is ignored. A valid size switches off maximized and
            // sets window mode to 0.
            if (CliValue("--res") is { } rs && rs.Split('x') is var vp && vp.Length == 2 &&
                int.TryParse(vp[0], out int rw) && int.TryParse(vp[1], out int rh))
            { Settings.WindowMode = 0; Settings.WindowMaximized = false;
              Settings.WindowWidth = rw; Settings.WindowHeight = rh; }
            Settings.VsyncMode = 0;                     // benchmark odpiety od ogrodzenia okresow
            Settings.FpsLimit = 0;
            Settings.ApplyVideo(this);                  // zastosuj widok/okno już teraz
            Player.Player.DevAutoWalk = CliHas("--walk"); // V6: swiadomy marsz jak gracz
            // Pushes autosave out with a very large interval when --noautosave is given.
            if (CliHas("--noautosave")) Settings.AutosaveInterval = 100000f;
            SetupQaIsolation();
            GameConfig.Kind = SessionKind.SinglePlayer;
            StartSession();
            // Added only after StartSession, so the benchmark starts with the session already
            // built.
            AddChild(new PerfBench(BenchDurationFromCli(), benchOut), false, Node.InternalMode.Disabled);
            return;
        }

        // --shot <path> [--screen ...] [--shotdef <key|sciezka>]: zrzut gotowej sceny
        //   + opcjonalne ramy QA setupu (pory dnia / boczne kamery).
        var shot = ShotPathFromCli();
        if (shot != null)
        {
            // Deterministyczna definicja kadru (migawka .json) — nadpisuje CLI
            string? defKey = CliValue("--shotdef");
            // A named shot definition that fails to load ends the process with exit code 2 before
            // any session starts.
            if (defKey != null)
            {
                _shotDef = ShotDefStore.Load(defKey);
                if (_shotDef == null)
                { GD.PrintErr($"SHOTDEF FAIL: brak definicji '{defKey}' (data/shots/ lub user://shots/)"); GetTree().Quit(2); return; }
            }
            // A CLI --preset wins over the definition's preset. A definition preset below 0 leaves
            // the current quality alone.
            if (CliValue("--preset") is { } spr && int.TryParse(spr, out int shotPreset))
                GraphicsQuality.ApplyPreset(shotPreset);
            else if (_shotDef != null && _shotDef.Preset >= 0)
                GraphicsQuality.ApplyPreset(_shotDef.Preset);
            if (CliValue("--style") is { } shStyle && int.TryParse(shStyle, out int shotStyle))
                Settings.VisualStyle = shotStyle;
            Settings.TutorialDone = true;               // nie wsad gracza w samouczek
            // --view: honoruj jawny (AAA-blur.4 pre-gate na pelnym widoku 16)
            if (CliValue("--view") is { } vStr && int.TryParse(vStr, out int view))
                Settings.ViewDistance = Mathf.Clamp(view, 2, 16); // QA realnego dalekiego tla 1:1
            else
                Settings.ViewDistance = Mathf.Min(Settings.ViewDistance, 4);
            if (CliHas("--gi"))
            {
                Settings.GlobalIllumination = true;
            }
            if (CliHas("--noshadow"))
                Settings.Shadows = 0;   // A/B: usunac wszystkie cienie, izolacja odbic
            if (CliValue("--grain") is { } grStr &&
                float.TryParse(grStr, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float grIn))
            {
                // The strength is always stored, but grain is enabled only above 0.001. For
                // example, --grain 0.0005 stores the value and keeps grain off.
                Settings.FilmGrainStrength = grIn;
                Settings.FilmGrain = grIn > 0.001f;
            }
            // An explicit --time takes priority over the definition's time of day. Either one sets
            // _timeOfDay.
            if (CliValue("--time") is { } tStr && float.TryParse(tStr, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float tin))
            {
                _timeOfDay = tin; Settings.DayLength = 100000f;   // zamroz godzine do ref-kadru
            }
            else if (_shotDef != null)
            {
                _timeOfDay = _shotDef.TimeOfDay; Settings.DayLength = 100000f;
            }
            if (CliValue("--yaw") is { } yStr && float.TryParse(yStr,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float yawIn))
            { _shotYaw = yawIn; _shotHasLook = true; }
            if (CliValue("--pitch") is { } pStr && float.TryParse(pStr,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float pitIn))
            { _shotPitch = pitIn; _shotHasLook = true; }
            // Dockowane touch: ekran = walka 70% + strip 30% (1560x720)
            string? res2 = CliValue("--res");
            // Resolution priority: explicit --res first, then the 1560x720 touch layout when
            // --touch is given, then the definition's ResW x ResH when both are positive.
            if (CliHas("--touch") && res2 == null)
                res2 = "1560x720";
            // Definicja kadru ma deterministyczny viewport, jesli CLI go nie nadpisuje.
            if (res2 == null && _shotDef != null &&
                _shotDef.ResW > 0 && _shotDef.ResH > 0)
                res2 = $"{_shotDef.ResW}x{_shotDef.ResH}";
            if (res2 != null && res2.Split('x') is var sp2 &&
                sp2.Length == 2 && int.TryParse(sp2[0], out int w2) && int.TryParse(sp2[1], out int h2))
            {
                Settings.WindowMode = 0; Settings.WindowMaximized = false;
                Settings.WindowWidth = w2; Settings.WindowHeight = h2;
                // Switches the live window to windowed mode when it is in any other mode,
                // alongside the settings change to windowed.
                if (DisplayServer.WindowGetMode() != DisplayServer.WindowMode.Windowed)
                    DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            }
            Settings.ApplyVideo(this);
            // Runs after ApplyVideo and before StartSession, in the same position as in bench
            // mode.
            SetupQaIsolation();
            // Czysta tozsamosc + seed (f0.1/f0.2) z definicji — zanim StartSession.
            if (_shotDef != null)
            {
                // A --seed given on the command line is kept. The definition's seed applies only
                // when the CLI does not set one.
                if (CliValue("--seed") == null) GameConfig.Seed = _shotDef.Seed;
                if (!string.IsNullOrEmpty(_shotDef.ClassKey)) GameConfig.ClassKey = _shotDef.ClassKey;
                if (!string.IsNullOrEmpty(_shotDef.OutfitKey)) GameConfig.OutfitKey = _shotDef.OutfitKey;
            }
            // i18n visual QA: szybkie zrzuty li-1 — arg lokalizacji (Settings +
            // TranslationServer), zeby menu etc. rozwiazywaly sie w tym jezyku.
            if (CliValue("--lang") is { } lng && !string.IsNullOrEmpty(lng))
            {
                Settings.Language = lng;
                // The locale is set both in Settings and on TranslationServer, so UI built after
                // this line resolves in the requested language.
                TranslationServer.SetLocale(lng);
            }
            // --connect host:port → zrzut jako klient serwera.
            if (CliValue("--connect") is { } conn && conn.Length > 0)
            {
                // "host:7777" sets both address and port. A value without a colon, or with a
                // non-numeric port, keeps the existing GameConfig.Port.
                var cs = conn.Split(':');
                GameConfig.Address = cs[0];
                if (cs.Length > 1 && int.TryParse(cs[1], out int cp)) GameConfig.Port = cp;
                GameConfig.Kind = SessionKind.Client;
            }
            else
                GameConfig.Kind = SessionKind.SinglePlayer;
            // An explicit delay is clamped to 10..3000 frames, so --shotdelay 5 becomes 10. Shots
            // driven by a definition default to 300 frames.
            if (CliValue("--shotdelay") is { } sdl && int.TryParse(sdl, out int sdf))
                _shotDelayFrames = Mathf.Clamp(sdf, 10, 3000);
            else if (_shotDef != null)
                _shotDelayFrames = 300;
            GD.Print($"SHOT: preset={Settings.QualityPreset} gi={Settings.GlobalIllumination} time={_timeOfDay:0.00}");
            // Menu shots stop here and return without ever calling StartSession.
            if (CliValue("--screen") is { } menuShotScreen &&
                (menuShotScreen == "mainmenu" || menuShotScreen.StartsWith("mainmenu:")))
            {
                // Menu jest warstwa pre-session (bez swiata/postefektow) — ShowMenu
                // przed StartSession, inaczej MainMenu nie zbuduje zakladek.
                // --menurealm: wymusza prezentacje/sceny panoramy
                if (CliValue("--menurealm") is { } mr && int.TryParse(mr, out int mpr))
                    MenuPanorama.DevStartRealm = mpr;
                // Called before the section lookup below, because the MainMenu child must already
                // exist under _menuLayer.
                ShowMenu();
                // "mainmenu:settings" opens the section "settings". Plain "mainmenu", or
                // "mainmenu:" with nothing after it, only shows the menu.
                if (menuShotScreen.Length > "mainmenu:".Length)
                {
                    // otworz wskazana sekcje menu
                    foreach (var ch in _menuLayer!.GetChildren(false))
                        if (ch is MainMenu mm)
                            { mm.DevOpenSection(menuShotScreen["mainmenu:".Length..]);
                              break; }
                }
                _shotPath = shot;
                _shotFrames = 0;
                return;
            }
            // Tryb budowniczego — ustawiany PRZED StartSession (narzedzia
            // musza powstac w LocalPlayer._Ready). --builderdemo wymusza go
            // tez dla --stamptemplate (jedno wywolanie).
            if (CliHas("--builder") || CliHas("--builderdemo") ||
                CliValue("--stamptemplate") != null)
                GameConfig.BuilderMode = true;
            if (CliValue("--stamptemplate") is { } stKey)
            {
                // QA B5.1: zainstalowana templatka jako szablon budowy (ghost)
                var ts = new TemplateStore();
                var imp = ts.ImportFromOsPath(stKey);
                // The imported key is stored sanitized, so it matches the form TemplateStore uses
                // for its keys.
                if (imp != null) GameConfig.PendingImportTemplateKey = TemplateStore.Sanitize(imp.Key);
                else GD.PrintErr($"[shot] --stamptemplate: nie wczytano {stKey}");
            }
            StartSession(); // assume the valid session (see MainMenu for release flow)
            // From here on the code relies on the session fields, and every use null-checks
            // _player and the other fields.
            _player?.SetGod(true, true);
            if (CliHas("--builderdemo")) RunBuilderSelfTest();
            if (CliValue("--dim") is { } dimStr && int.TryParse(dimStr, out int dimShot)
                && dimShot != 0)
            {   // QA ENV: skok do wymiaru PRZED shotem
                // Dimension 0 is skipped. A client travels through DevClientTravel, while a local
                // session uses DevGotoDimension.
                if (GameConfig.Kind == SessionKind.Client) _player?.DevClientTravel(dimShot);
                else _player?.DevGotoDimension(dimShot);
            }
            // Applied after the dimension jump and before the --hand, --castspell and other CLI
            // overrides below, so those are applied on top of the definition.
            if (_shotDef != null) ApplyShotDef(); // definicja kadru: klasa/outfit/pozycja/mob/hand/ghost
            if (CliValue("--hand") is { } handId) _player?.DevGiveHand(handId); // QA PERF12: item w reku (--shothand)
            if (CliValue("--castspell") is { } castKey) _player?.DevCastSpell(castKey); // QA: zir wyzwalacza/spella PERF12
            if (CliHas("--magekit")) _player?.DevMageKit(); // QA PERF12.1: pas manaclash + trwajace cast-FX
            var sl = CliValue("--lspell");
            var sr = CliValue("--rblock");
            // Runs when either --lspell or --rblock is present. The missing side is passed as
            // null.
            if (sl != null || sr != null)
                _player?.DevSetHands(sl, sr); // QA PERF12.2: literowe miejsca
            // QA PERF12.4: mob obok gracza + kamera motywu na gracza/mob —
            // walka klasa przed mobem wyglada pusto bez kontekstu na ekranie.
            if (CliValue("--mob") is { } mobType && _player != null && _mobs != null)
            {
                // CLI pomiaru ma ustawiac mobba gameplayowo przy graczu.
                float farDist = 4f;
                if (CliValue("--mobdist") is { } farDistRaw)
                    float.TryParse(farDistRaw,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out farDist);
                // The count is clamped to 1..8. A value that fails to parse sets mobCount to 0,
                // which the clamp raises to 1.
                int mobCount = 1;
                if (CliValue("--mobcount") is { } mobCountRaw)
                    int.TryParse(mobCountRaw, out mobCount);
                mobCount = Mathf.Clamp(mobCount, 1, 8);
                var ptf = _player.GlobalTransform;
                // In Godot the forward vector is -Z of the basis and right is +X. The mobs are
                // placed farDist metres ahead of the player's current transform.
                var fwdf = -ptf.Basis.Z;
                var baseFar = _player.GlobalPosition + fwdf * farDist;
                var rightf = ptf.Basis.X;
                for (int i = 0; i < mobCount; i++)
                {
                    // Spreads the mobs sideways around the centre line, 2 m apart. With 3 mobs the
                    // offsets are -1, 0, 1, giving -2, 0 and +2 m to the right. Odd-indexed mobs
                    // are also pushed 1.3 m further forward.
                    float offset = mobCount == 1 ? 0f : i - (mobCount - 1) * 0.5f;
                    var pos = baseFar + rightf * (offset * 2f)
                        + fwdf * ((i % 2) * 1.3f);
                    // --boss applies only to the first mob spawned (i == 0).
                    _mobs.SpawnForDungeon(mobType, pos, 1.0f, 0,
                        CliHas("--boss") && i == 0);
                }
            }
            if (CliHas("--facecam") && _mobs != null && _player != null)
                _mobs.DevFaceTarget = _player.GlobalPosition;
            if (CliHas("--tpp")) _player?.DevThirdPerson();
            // --pos (world: x,y,z) ustawia gracza deterministycznie;
            // y<0 = powierzchnia terenu.
            if (CliValue("--pos") is { } posRaw && _player != null && _world != null)
            {
                var parts = posRaw.Split(',');
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                if (parts.Length == 3
                    && float.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out float px)
                    && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out float py)
                    && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, inv, out float pz))
                {
                    // Given "10,-1,5", a negative y is replaced by the surface height at
                    // floor(10), floor(5) plus 2. A value without exactly three numeric parts is
                    // ignored.
                    if (py < 0f)
                        py = _world.GetSurfaceY(Mathf.FloorToInt(px), Mathf.FloorToInt(pz)) + 2f;
                    _player.GlobalPosition = new Vector3(px, py, pz);
                }
            }
            _shotHitMob = CliHas("--hitmob");
            _shotCastFx = CliValue("--castfx");
            if (CliHas("--buffdemo") && _player?.Character != null)
            {
                // QA buffow: kilka aktywnych buffow na pasku statusu.
                var c = _player.Character;
                c.AddBuff("attack", 8, 10, "power_strike");
                c.AddBuff("armor", -4, 30, "curse_of_iron");
                c.AddBuff("magicpower", 6, 60, "focus");
                // Added straight to the Buffs list rather than through AddBuff, with very large
                // Remaining and Duration values.
                c.Buffs.Add(new CharacterStats.TimedBuff { Stat = "movementspeed", Amount = 3,
                    Remaining = 999999, Duration = 999999, SpellKey = "realm_haste" });
                // The status bar is given the full buff list right away, so the buffs show in the
                // shot.
                _player.StatusBar?.Show(c.Buffs);
            }
            if (CliHas("--props") && _player != null && _net != null)
            {
                // Sceny demonstracyjne propow przed graczem.
                _player.DevClearHands();
                var o = _player.GlobalPosition;
                var fwd = -_player.GlobalTransform.Basis.Z;
                // The base corner is 4 m ahead of the player, floored to block coordinates at the
                // player's floored height.
                int px = Mathf.FloorToInt(o.X + fwd.X * 4f), py = Mathf.FloorToInt(o.Y),
                    pz = Mathf.FloorToInt(o.Z + fwd.Z * 4f);
                // Each pass places one block on each of the four edges of a 5x5 square with
                // corners (px,pz) and (px+4,pz+4). Corner blocks are submitted twice.
                for (int i = 0; i <= 4; i++)
                {
                    _net.SubmitEdit(px + i, py, pz, 274);
                    _net.SubmitEdit(px + i, py, pz + 4, 274);
                    _net.SubmitEdit(px, py, pz + i, 274);
                    _net.SubmitEdit(px + 4, py, pz + i, 274);
                }
                _net.SubmitEdit(px + 2, py, pz + 4, 275);
                _net.SubmitEdit(px + 0, py, pz, 276);
                _net.SubmitEdit(px - 4, py, pz + 1, 1);
                _net.SubmitEdit(px - 2, py, pz + 1, 1);
                _net.SubmitEdit(px - 3, py, pz + 1, 20);
                _net.SubmitEdit(px - 3, py, pz + 3, 21);
                _net.SubmitEdit(px + 1, py, pz + 4, 277);
                _net.SubmitEdit(px + 1, py, pz + 1, 278);
                _net.SubmitEdit(px + 3, py, pz + 1, 279);
                _net.SubmitEdit(px + 3, py, pz + 3, 280);
                // Sign text is attached to the block position edited just above, and
                // RefreshPropsAt is called for that column afterwards.
                _world?.Signs?.Set(new Vector3I(px + 3, py, pz + 3), "Witaj w Qubelands!");
                // figurka 3 m przed graczem
                int fx = Mathf.FloorToInt(o.X + fwd.X * 3f), fz = Mathf.FloorToInt(o.Z + fwd.Z * 3f);
                // Places two-block columns at fx-1 and fx+1, and one block between them at ground
                // level.
                for (int h = 0; h <= 1; h++) { _net.SubmitEdit(fx - 1, py + h, fz, 1); _net.SubmitEdit(fx + 1, py + h, fz, 1); }
                _net.SubmitEdit(fx, py, fz, 20);
                _world?.RefreshPropsAt(px + 3, pz + 3);
                // tablica 2.5 m przed graczem
                int wax = Mathf.FloorToInt(o.X + fwd.X * 2.5f), waz = Mathf.FloorToInt(o.Z + fwd.Z * 2.5f);
                _net.SubmitEdit(wax, py, waz, 280);
                _world?.Signs?.Set(new Vector3I(wax, py, waz), "TEST ZNAK 123");
                _world?.RefreshPropsAt(wax, waz);
            }
            if (CliHas("--waterdemo") && _player != null && _net != null && _world != null)
            {
                // Akwen demonstracyjny PRZED graczem; kamera pochylona na -25°.
                _player.DevClearHands();
                var o = _player.GlobalPosition;
                var fd = -_player.GlobalTransform.Basis.Z;
                // The forward vector is flattened to the horizontal plane and normalized, so the
                // basin centre is 8 m away horizontally even when the camera is pitched.
                fd = new Vector3(fd.X, 0f, fd.Z).Normalized();
                int cx = Mathf.RoundToInt(o.X + fd.X * 8f), cz = Mathf.RoundToInt(o.Z + fd.Z * 8f);
                int gy = Mathf.FloorToInt(o.Y) - 1;
                // Fills a 15x15 layer one block below the player's feet. Rows with dz <= -2 get a
                // second layer on top, and one extra block goes two layers up at cz-5.
                for (int dx = -7; dx <= 7; dx++)
                    for (int dz = -7; dz <= 7; dz++)
                    {
                        _net.SubmitEdit(cx + dx, gy, cz + dz, 1);
                        if (dz <= -2) _net.SubmitEdit(cx + dx, gy + 1, cz + dz, 1);
                    }
                _net.SubmitEdit(cx, gy + 2, cz - 5, 10);
                float wyaw = Mathf.RadToDeg(_player.Rotation.Y);
                _player.SetLook(wyaw, -25f);
                // The same yaw and pitch are stored as the shot look, so the frame keeps the -25°
                // tilt set on the player.
                _shotYaw = wyaw; _shotPitch = -25f; _shotHasLook = true;
            }
            if (CliHas("--underwater") && _player != null && _net != null)
            {
                // Wymuszenie stanu pod woda: blok wody 5x5x4 wokol gracza.
                var p = _player.GlobalPosition;
                int bx = Mathf.FloorToInt(p.X), by = Mathf.FloorToInt(p.Y), bz = Mathf.FloorToInt(p.Z);
                // Submits 5x5x4 edits (100 in total), from the player's feet upward.
                for (int dx = -2; dx <= 2; dx++)
                    for (int dz = -2; dz <= 2; dz++)
                        for (int dy = 0; dy <= 3; dy++)
                            _net.SubmitEdit(bx + dx, by + dy, bz + dz, 10); // Water
            }
            if (CliHas("--wpnpose") && _player != null)
                _player.DevWeaponShowcase = true;
            if (CliValue("--grip") is { } gripVal)         // kalibracja uchwytu (x,y,z)
            {
                var gs = gripVal.Split(',');
                // Needs exactly three invariant-culture floats, as in "0.1,-0.2,0.3". Any other
                // form leaves the grip override unchanged.
                if (gs.Length == 3 && float.TryParse(gs[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float gx)
                    && float.TryParse(gs[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float gy2)
                    && float.TryParse(gs[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float gz2))
                    Player.Player.DevGripOverride = new Vector3(gx, gy2, gz2);
            }
            if (CliHas("--skills"))               // otworz PRZED zrzutem
                CallDeferred(nameof(OpenSkills));
            if (CliValue("--screen") is { } shotScreen)
            {
                // With ProcessMode Always this node keeps processing even while the scene tree is
                // paused.
                ProcessMode = ProcessModeEnum.Always;
                _shotScreen = shotScreen;
                _shotPreviewPng = CliValue("--previewpng");
            }
            // Storing the path and resetting the frame counter is the last step. All scene setup
            // above finishes first.
            _shotPath = shot;
            _shotFrames = 0;
            return;
        }

        // Bench, shot and the other modes return before this point, so they do not add these music
        // and sound nodes here.
        AddChild(new MusicManager { Name = "Music" }, false, Node.InternalMode.Disabled);
        AddChild(new SoundManager { Name = "Sound" }, false, Node.InternalMode.Disabled);

        // The flag is cleared before StartSession, so the automatic start happens only once.
        if (GameConfig.AutoStart) { GameConfig.AutoStart = false; StartSession(); return; }
        ShowMenu();
    }

    /// <summary>
    /// Builds the pre-session UI: a visible mouse cursor and a new CanvasLayer holding a MainMenu,
    /// whose Play event triggers OnMenuPlay.
    /// </summary>
    private void ShowMenu()
    {
        Input.MouseMode = Input.MouseModeEnum.Visible;
        _menuLayer = new CanvasLayer { Name = "Menu" };
        AddChild(_menuLayer, false, Node.InternalMode.Disabled);
        var menu = new MainMenu();
        menu.Play += OnMenuPlay;
        _menuLayer.AddChild(menu);
        // Instance is null-conditional, so no music context is set when no MusicManager exists, as
        // in the menu-shot path.
        MusicManager.Instance?.SetContext("menu");
    }

    /// <summary>
    /// Frees the menu layer and clears the field before starting the session, so the session is not
    /// built under the menu. A StartSession exception is shown in the fatal overlay and is not
    /// rethrown.
    /// </summary>
    private void OnMenuPlay()
    {
        _menuLayer!.QueueFree();
        _menuLayer = null;
        try { StartSession(); }
        catch (Exception e) { ShowFatalOverlay("StartSession\n\n" + e); }
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Echo events are ignored, so holding F1 down does not flip the help on and off. Nothing
        // happens until _helpLabel exists.
        if (@event is InputEventKey k && k.Pressed && !k.Echo &&
            k.Keycode == Key.F1 && _helpLabel != null)
        {
            bool show = !_helpLabel.Visible;
            // Rebuilt on each show, so keys rebound in game are current.
            if (show) _helpLabel.Text = ControlsHelp();
            _helpLabel.Visible = show;
            // The short hint and the full help are shown one at a time, never both.
            if (_helpHint != null) _helpHint.Visible = !show;
        }
    }
}
