/*
 * Per-frame driver and command-line helpers for the main scene node. `_Process` runs every frame
 * and does several jobs in turn: it updates the day-night lighting, adapts the view distance on
 * clients, finishes the loading screen, steps scripted screenshot sequences and, on the server,
 * runs a staged autosave. The autosave spreads its writes over consecutive frames through
 * `_autosaveStage`, which is -1 when idle and otherwise names the next stage for
 * `RunAutosaveStage`. `SetupEnvironment` builds the sky material, environment and sun that
 * `UpdateDayNight` drives afterwards. Shot definitions record a framed scene so it can be replayed
 * later, and the CLI helpers read dev and dedicated-server flags.
 */
using Godot;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using QubeQraft.Claims;
using QubeQraft.Inventory;
using QubeQraft.Mobs;
using QubeQraft.Net;
using QubeQraft.Player;
using QubeQraft.Quests;
using QubeQraft.Tools;
using QubeQraft.UI;
using QubeQraft.World;

namespace QubeQraft.Core;

public partial class Main : Godot.Node3D
{
    /// <summary>
    /// SimPause is recomputed before anything else, so `UpdateDayNight` already sees this frame's
    /// pause state. The loading, shot and autosave blocks below are independent of each other and
    /// each runs only when its own state is set.
    /// </summary>
    public override void _Process(double delta)
    {
        // Lokalna pauza: inwentarz / pauza SINGLE. Serwerowa bez zmian (jej zmienna nigdy nie wygasza).
        SimPause.Active = SimPause.DevFreeze || (GameConfig.Kind == SessionKind.Client && _player != null && _player.IsHudBlocked);

        UpdateDayNight(delta);
        // Adaptive view distance is skipped on the server side. Only the local renderer's frame
        // rate feeds it.
        if (!_serverSide)
            UpdateAdaptiveViewDistance(delta);
        if (_loadingLayer?.Visible == true)
        {
            // Counts frames while the loading layer is visible. The layer hides once more than 8
            // frames have passed and the world reports visuals ready around the player. After 600
            // frames it hides regardless, so a world that never reports ready cannot keep the
            // screen up forever.
            _loadingFrames++;
            bool visualsReady = _player != null && _world != null && _world.VisualsReadyAround(_player.GlobalPosition);
            if ((_loadingFrames > 8 && visualsReady) || _loadingFrames > 600)
            {
                HideLoading();
                // NPC-sądy nie mogą czekać na render chunków wokół — odłóż ich spawn
                // do schowania loadingu (klatka później), nie do timera na starcie.
                if (GameConfig.Kind == SessionKind.Client && !_clientNpcsPlaced
                    && !GameConfig.BuilderMode)
                {
                    // The flag is set before `PlaceNpcs`, so NPCs are placed at most once even if
                    // the loading layer is shown again later in the session.
                    _clientNpcsPlaced = true;
                    PlaceNpcs();
                }
                if (_tutorialPending) { _tutorialPending = false; ShowTutorial(); } // 1. start: po zniknięciu ekranu ładowania
            }
            else if (_loadingFrames > 90)
            {
                // Past frame 90 without hiding, the loading screen's detail line is refreshed
                // every frame. It shows the frame count, whole seconds since `_loadStartMs`, the
                // null checks and the world's own `LoadDiag` text for the player's position.
                double secs = (Godot.Time.GetTicksMsec() - _loadStartMs) / 1000.0;
                string diag = $"[diag] klatka={_loadingFrames}  czas={secs:0}s\n" +
                    $"player={_player != null} world={_world != null} ready={visualsReady}\n" +
                    (_world != null && _player != null ? _world.LoadDiag(_player.GlobalPosition) : "world/player null");
                _loadingScreen?.SetDetail(diag);
            }
        }

        if (_shotPath != null) // auto-zdjecie (--shot/--shots): chodz i zrzut ekranu
        {
            // `_shotFrames` counts frames since the shot sequence began. Each action below fires
            // on a fixed frame (1, 60, 100, 128, 138, 142), and the capture fires once the count
            // reaches `_shotDelayFrames`. Any action scheduled after that frame never runs,
            // because capture quits the tree.
            _shotFrames++;
            // PIERWSZA klatka po showie: ukryj HUD w trybie sceny (--nohud)
            // w TYM SAMYM kadrze — żadnego mignięcia (Godot rysuje literalnie
            // w następnej klatce po _Process).
            if (_shotFrames == 1 && _hudLayer != null && CliHas("--nohud"))
                _hudLayer.Visible = false;
            // Elementy UI z nazwy (też te bez "HUD"), żeby kadr nie zostawiał FPS-a/tytułu.
            if (_shotFrames == 1 && _hudLayer != null)
                foreach (string nm in new[] { "Fps", "SelectedName", "LevelLabel" })
                    if (_hudLayer.FindChild(nm, true, false) is Control c)
                        c.Visible = false;
            // Podpowiedź na start niekryjąca scenerii.
            if (_shotFrames == 1 && _helpHint != null)
                _helpHint.Visible = false;
            // Kierunek kadru ZAMROŻONY.
            if (_shotHasLook)
                _player?.SetLook(_shotYaw, _shotPitch);
            // Slad postepu: kazde 30 klatek.
            if (_shotFrames % 30 == 0)
                Godot.GD.Print($"SHOT: frame {_shotFrames}");
            // The screen opens once, at frame 100. Clearing `_shotScreen` keeps the check false on
            // every later frame.
            if (!string.IsNullOrEmpty(_shotScreen) && _shotFrames == 100)
            {
                OpenShotScreen(_shotScreen!);
                _shotScreen = null;
            }
            // --shot-hit-mob: walnij pierwszego moba z grupy.
            if (_shotHitMob && (_shotFrames == 128 || _shotFrames == 142))
            {
                // Takes the first `MobAvatar` found in the "mob" group. Two hits are sent, at
                // frames 128 and 142, each with a different value. The last argument is true only
                // for the second hit.
                MobAvatar? target = null;
                foreach (var m in GetTree().GetNodesInGroup("mob"))
                    if (m is MobAvatar ma) { target = ma; break; }
                if (target != null)
                {
                    _player?.DevSwing();
                    _net?.RequestAttackMob(target.EntityId, _shotFrames == 128 ? 7 : 23, _shotFrames == 142);
                }
            }
            // The cast effect fires twice, at frames 100 and 138, so the same run can show two
            // moments of the effect.
            if (!string.IsNullOrEmpty(_shotCastFx) && (_shotFrames == 100 || _shotFrames == 138))
                _player?.DevCastFx(_shotCastFx);
            if (_shotFrames == 60)
            {
                // At frame 60 the value after --spellhand, if any, is handed to `DevBindSpell`.
                string? hand = CliValue("--spellhand");
                if (!string.IsNullOrEmpty(hand)) _player?.DevBindSpell(hand);
            }
            if (_shotFrames >= _shotDelayFrames)
            {
                // The path is copied and `_shotPath` cleared before capturing. This disables the
                // whole block; `CaptureShot` then quits the tree anyway.
                string path = _shotPath;
                _shotPath = null;
                CaptureShot(path);
            }
        }

        if (_serverSide && _world != null)
        {
            // The timer grows only on a server that has a world. A save starts only when the
            // interval has elapsed and no save is in progress (stage -1). If a save is still
            // running, the timer keeps growing and the next save begins on the first frame after
            // the current one ends. Each following frame runs exactly one stage.
            _saveAccum += delta;
            if (_saveAccum >= Settings.AutosaveInterval && _autosaveStage < 0)
            {
                _saveAccum = 0;
                _autosaveStage = 0;
            }
            if (_autosaveStage >= 0)
            {
                RunAutosaveStage();
            }
        }
    }

    /// <summary>
    /// Builder self-test. It forces a 4×4 floor plus one block into the world, captures that box as
    /// a template, then runs WFC assembly over a larger area using the same template group and
    /// prints both results. It ends by deleting the template. It bails out with FAIL if the
    /// builder, net or world is missing.
    /// </summary>
    private void RunBuilderSelfTest()
    {
        Godot.GD.Print("=== BUILDERDEMO START ===");
        if (_builderController == null || _net == null || _world == null)
        {
            Godot.GD.Print("BUILDERDEMO: FAIL — brak buildera/net/world");
            Godot.GD.Print("=== BUILDERDEMO END ===");
            return;
        }
        int dim = _world.Dimension;

        // A) capture: podłoga 4×4 + jeden blok wyżej (24..27, 8..9, 24..27).
        var capOrigin = new Vector3I(24, 8, 24);
        // Chunk data around each origin is ensured before the test edits or selects anything
        // there.
        _world.EnsureDataAround(new Vector3(capOrigin.X, capOrigin.Y, capOrigin.Z), 1);
        for (int dx = 0; dx < 4; dx++)
            for (int dz = 0; dz < 4; dz++)
                _net.ForceEditInDim(dim, capOrigin.X + dx, capOrigin.Y, capOrigin.Z + dz, 257);
        _net.ForceEditInDim(dim, capOrigin.X + 1, capOrigin.Y + 1, capOrigin.Z + 1, 263);
        // Corners span X+3, Y+1 and Z+3, a 4×2×4 box that holds the floor layer and the single
        // block one layer above it.
        _builderController.DevSetCorners(capOrigin, new Vector3I(capOrigin.X + 3,
            capOrigin.Y + 1, capOrigin.Z + 3));
        Godot.GD.Print("BUILDERDEMO capture: " + _builderController.CaptureSelection("selftest_mod", true, "selftest"));

        // B) WFC: 12×2×12 złożony z własnego szablonu.
        var wfcOrigin = new Vector3I(capOrigin.X, capOrigin.Y, capOrigin.Z + 8);
        _world.EnsureDataAround(new Vector3(wfcOrigin.X, wfcOrigin.Y, wfcOrigin.Z), 1);
        _builderController.DevSetCorners(wfcOrigin, new Vector3I(wfcOrigin.X + 11,
            wfcOrigin.Y + 1, wfcOrigin.Z + 11));
        Godot.GD.Print("BUILDERDEMO wfc: " + _builderController.AssembleWfc("selftest", false));

        // SPRZĄTANIE — nie zostawiamy szablonu-śmiecia w module.
        _builderController.DeleteTemplate("selftest_mod");
        Godot.GD.Print("=== BUILDERDEMO END ===");
    }

    /// <summary>
    /// Returns early if a builder already exists or there is no player, so repeated calls are
    /// no-ops. The UI layer uses ProcessMode Always so builder UI keeps processing while the tree
    /// is paused. `Setup` receives `_world` and `_net` with null-forgiving operators, so both are
    /// expected to exist when this runs.
    /// </summary>
    private void EnterBuilderMode()
    {
        if (_builderController != null || _player == null)
            return;
        GameConfig.BuilderMode = true;
        _player.SetMode(GameMode.Creative);
        var ui = new CanvasLayer { Name = "BuilderUI", Layer = 9, ProcessMode = ProcessModeEnum.Always };
        AddChild(ui);
        _builderController = new Tools.BuilderController { Name = "BuilderController" };
        AddChild(_builderController);
        _builderController.Setup(_player, _world!, _net!, ui, _mobs);
        // NPC reużyte z edytora świata; klienci dostają je
        // przez zwykły stan mobów. Spawn tylko na serwerze.
        _builderController.SpawnNpcHook = SpawnMetaNpc;
        // After zone edits, the hook rebuilds the boundary view child named "SafeZones", if one is
        // present.
        _builderController.ZonesChangedHook = () => GetNodeOrNull<World.SafeZoneBoundaryView>("SafeZones")?.Rebuild();
        if (_serverSide)
            PlaceMetaNpcs();
        // Import moda: szablon ląduje w podglądzie na pozycję gracza.
        // Po _Ready — trafi po 1. klatce.
        if (!string.IsNullOrEmpty(GameConfig.PendingImportTemplateKey))
            Godot.Callable.From(_builderController.StampPendingImport).CallDeferred();
    }

    // ---------------- Autosave: mały krok co klatkę ----------------

    private void RunAutosaveStage()
    {
        // Harness QA: niezależne dev-sesje (świat/postać plikowo podmieniane) —
        // autosave zapisałby half-restorowany stan. Gasimy go na starcie (bez I/O).
        if (_qaHarness) { _autosaveStage = -1; return; }
        // The post-increment gives this call the current stage and advances the counter, so each
        // frame runs exactly one case. Stages 0 through 5 each do a group of saves. The next call
        // lands in default, which resets the stage to -1, giving seven frames per autosave.
        int stage = _autosaveStage++;
        switch (stage)
        {
            case 0:
                // Only the world save is requested with `async: true`. The other stages call their
                // savers directly on this frame.
                if (_serverSide && _world != null) Persistence.SaveManager.Save(_world, GameConfig.WorldName, async: true);
                break;
            case 1:
                if (_serverSide) _claims?.Save(GameConfig.WorldName);
                break;
            case 2:
                if (_serverSide) _signs?.Save(GameConfig.WorldName);
                break;
            case 3:
                if (_serverSide) _chests?.Save(GameConfig.WorldName);
                if (_serverSide) _mobs?.SaveSpawners(GameConfig.WorldName);
                break;
            case 4:
                // Character-bound data (inventory with equipment, wallet, reputation) is saved
                // under `CharacterName` without a server-side check. The same holds for the
                // character file in stage 5 and the quest and profession saves in default.
                if (_character != null)
                {
                    if (_inventory != null) Persistence.InventorySave.Save(GameConfig.CharacterName, _inventory, _character.Equipment);
                    Persistence.WalletSave.Save(GameConfig.CharacterName, _character);
                    Persistence.ReputationSave.Save(GameConfig.CharacterName, _character);
                }
                break;
            case 5:
                // Player position and dimension are stored per world and character only on the
                // server, and only when world, player and character all exist.
                if (_serverSide && _world != null && _player != null && _character != null) Persistence.PlayerStateSave.Save(GameConfig.WorldName, GameConfig.CharacterName, _player.GlobalPosition, _world.Dimension);
                if (_character != null) Persistence.CharacterSaveManager.Save(_character);
                break;
            default:
                if (_questLog != null) Persistence.QuestSave.Save(GameConfig.CharacterName, _questLog);
                if (_professions != null) Persistence.ProfessionSave.Save(GameConfig.CharacterName, _professions);
                _autosaveStage = -1;
                break;
        }
    }

    /// <summary>
    /// Measures the average frame rate over windows of at least 2 seconds. Below 24 fps the view
    /// distance drops by one, down to a minimum of 3; above 45 fps it rises by one, up to
    /// Settings.ViewDistance. For example, 50 frames in 2.1 s gives 23.8 fps, so the distance goes
    /// from 8 to 7. Changing the setting resets the adapted value to it.
    /// </summary>
    private void UpdateAdaptiveViewDistance(double delta)
    {
        if (_world == null)
            return;
        if (_advLastSetting != Settings.ViewDistance)
        {
            _advLastSetting = Settings.ViewDistance;
            _advView = Settings.ViewDistance;
        }
        _advTimer += delta;
        _advFrames++;
        if (_advTimer < 2.0)
            return;
        double fps = _advFrames / _advTimer;
        _advTimer = 0;
        _advFrames = 0;
        int max = Settings.ViewDistance;
        int old = _advView;
        if (fps < 24 && _advView > 3)
            _advView--;
        else if (fps > 45 && _advView < max)
            _advView++;
        // The clamp keeps the result within 3..Settings.ViewDistance. The world is written only
        // when the value actually changed, so a steady frame rate causes no reassignments.
        _advView = Mathf.Clamp(_advView, 3, max);
        if (_advView != old)
            _world.ViewDistance = _advView;
    }

    public void SetTimeOfDay(float t)
    {
        // `PosMod` wraps any input into 0..1, so 1.25 becomes 0.25 and -0.25 becomes 0.75.
        _timeOfDay = Mathf.PosMod(t, 1f);
    }

    public float TimeOfDay => (float)_timeOfDay;

    private void UpdateDayNight(double delta)
    {
        if (_sun == null)
            return;
        if (!SimPause.Active)
        {
            // Time advances only while not paused. A `DayLength` below 1 is treated as 1 second
            // per full cycle, which guards against division by zero or negatives. With `DayLength`
            // 1200 at 60 fps, each frame adds 1/72000. The subtraction wraps the cycle back into
            // 0..1.
            _timeOfDay += delta / (Settings.DayLength < 1f ? 1.0 : Settings.DayLength);
            if (_timeOfDay >= 1.0)
                _timeOfDay -= 1.0;
        }
        // Time 0 gives cos = 1, so `sunHeight` is -1 (midnight). Time 0.5 gives noon with height
        // +1, and 0.25 and 0.75 sit on the horizon. The direction's Y is scaled by 0.82 and a
        // constant Z of 0.47 tilts the arc before normalizing.
        float angle = (float)(_timeOfDay * Mathf.Tau);
        float sunHeight = -Mathf.Cos(angle);
        Vector3 sunDir = new Vector3(Mathf.Sin(angle) * 0.9f, sunHeight * 0.82f, 0.47f).Normalized();
        // Below the horizon the same light acts as the moon. It is aimed along `sunDir` instead of
        // `-sunDir`, so it shines from the opposite, above-horizon side, with night energy.
        bool moonUp = sunHeight < 0f;
        // `dayFactor` ramps 0 to 1 as `sunHeight` goes from -0.02 to 0.10. `nightFactor` ramps as
        // the height goes from -0.02 to -0.14, which leaves a dim band near the horizon where both
        // are small.
        float dayFactor = Mathf.SmoothStep(-0.02f, 0.10f, sunHeight);
        float nightFactor = Mathf.SmoothStep(0.02f, 0.14f, -sunHeight);

        _sun.LookAtFromPosition(Vector3.Zero, moonUp ? sunDir : -sunDir, Vector3.Up);
        float daylight = Mathf.Max(0f, sunHeight);
        // Zmierzch ("złota godzina"): im ~0 przy horyzoncie, tym cieplej/lżej cień.
        bool baseDim = (_world?.Dimension ?? 0) == 0;
        VisualStyle.Params vp = VisualStyle.Current;
        float brightness = Settings.NightBrightness;
        // At noon `daylight` is 1, so `daySun` is 1.36. At `sunHeight` 0.1, 0.1^0.7 ≈ 0.20, giving
        // about 0.27. In dimension 0 the result is further multiplied by `SunEnergyMul`.
        float daySun = 1.36f * Mathf.Pow(daylight, 0.7f) * dayFactor; // słońce lekko zeszło — wciąż pewnie górą
        float nightLight = (baseDim ? vp.MoonEnergy : 0.2f) * nightFactor * brightness; // wymiary: stały, dobór na biomie
        _sun.LightEnergy = moonUp ? nightLight : (baseDim ? daySun * vp.SunEnergyMul : daySun);
        // Twilight is 0 at night and at heights above 0.38, and peaks near the horizon. At height
        // 0.05 the inner smoothstep is 0 and `dayFactor` is about 0.62, so twilight ≈ 0.62. That
        // warms the sun glow and fog.
        float twilight = moonUp ? 0f : (1f - Mathf.SmoothStep(0.10f, 0.38f, sunHeight)) * dayFactor;
        if (baseDim)
        {
            _sun.LightColor = moonUp
                ? new Color(0.68f, 0.76f, 0.95f, 1f)
                : SunColorForElevation(sunHeight, vp.SunColor);
            _sun.ShadowOpacity = moonUp ? vp.ShadowOpacity * 0.85f : vp.ShadowOpacity;
            _skyMat?.SetShaderParameter("sun_glow", vp.SunGlow * (1f + twilight * 0.9f));
            // Atmosfera: krzywa zmierzchu barwi mgłę.
            if (_env != null && _env.FogEnabled)
                _env.FogLightColor = vp.FogColor.Lerp(new Color(0.95f, 0.72f, 0.50f, 1f), twilight * 0.5f);
        }

        if (_env != null && baseDim)
        {
            // NA ZERO: wierny tryb dzienno-nocny (światło widzi to, co gracz!).
            float hemi = Mathf.SmoothStep(-0.08f, 0.25f, sunHeight);
            _env.AmbientLightColor = vp.AmbientNight; // granatowa noc (niebo nadal z `night`)
            _env.AmbientLightSkyContribution = Mathf.Lerp(0.30f, 1.0f, hemi);
            // `hemi` blends ambient energy from night ambient × brightness up to day ambient +
            // 0.16, then scales it by the GI ambient factor. Saturation drops to 82% at night.
            _env.AmbientLightEnergy = Mathf.Lerp(vp.NightAmbient * brightness, vp.AmbientEnergy + 0.16f, hemi) * GraphicsQuality.GiAmbientFactor;
            _env.AdjustmentSaturation = Mathf.Lerp(vp.Saturation * 0.82f, vp.Saturation, hemi);
        }

        // Pod dachem/jaskinią nieba nie widać — ograniczamy jego wkład w otoczenie.
        if (_env != null && _player != null && _world != null)
        {
            Vector3 ppos = _player.GlobalPosition;
            // The surface height in the player's column serves as the roof. `indoor` ramps 0 to 1
            // as the player is 3 to 9 units below it. With surface 70 and player y 62, indoor ≈
            // 0.83, so sky contribution is ×0.17. Depth ≈ 0.21, and the ambient floor is about
            // 0.595 × 0.83 ≈ 0.50.
            int roofTop = _world.GetSurfaceY(Mathf.FloorToInt(ppos.X), Mathf.FloorToInt(ppos.Z));
            float indoor = Mathf.Clamp((roofTop - ppos.Y - 3f) / 6f, 0f, 1f);
            if (indoor > 0f)
            {
                _env.AmbientLightSkyContribution *= 1f - indoor;
                // Nie zamykaj w ciemnicy: minimalne światło otoczenia, słabsze w głębi.
                float depth = Mathf.Clamp((roofTop - ppos.Y - 3f) / 24f, 0f, 1f);
                _env.AmbientLightEnergy = Mathf.Max(_env.AmbientLightEnergy,
                    Mathf.Lerp(0.62f, 0.50f, depth) * indoor);
                _env.AmbientLightColor = _env.AmbientLightColor.Lerp(new Color(0.38f, 0.39f, 0.45f, 1f), indoor);
            }
        }

        if (_skyMat != null)
        {
            _skyMat.SetShaderParameter("sun_dir", sunDir);
            float night;
            // `aside` is the horizontal perpendicular to `sunDir`. The second sun sits 0.60 to one
            // side and slightly lower; the third, set only when `_extraSuns` > 1, sits 0.52 to the
            // other side and lower still.
            if (_extraSuns > 0)
            {
                // Słońca towarzyszące: rozstawione wokół głównego, z lekkim opadem.
                Vector3 aside = new Vector3(sunDir.Z, 0f, -sunDir.X).Normalized();
                _skyMat.SetShaderParameter("sun2_dir",
                    (sunDir + aside * 0.60f - Vector3.Up * 0.14f).Normalized());
                if (_extraSuns > 1)
                    _skyMat.SetShaderParameter("sun3_dir",
                        (sunDir - aside * 0.52f - Vector3.Up * 0.2f).Normalized());
            }
            // Height 1 gives night 0, the horizon gives 0.5, and heights at or below about -0.56
            // give 1. The same value goes to the sky shader and to the world's water.
            night = Mathf.Clamp(0.5f - (float)sunHeight * 0.9f, 0f, 1f);
            _skyMat.SetShaderParameter("night", night);
            _world?.SetWaterNight(night);
        }
        // The world receives the direction of the light actually shining: `sunDir` by day and
        // `-sunDir` for the moon at night, with `daylight` 0 at night.
        _world?.SetSunUniforms(moonUp ? -sunDir : sunDir, daylight);
    }

    /// <summary>
    /// A two-step blend. Rust at the horizon turns golden by elevation 0.12, then the golden colour
    /// turns to the noon colour between 0.10 and 0.38. At 0.05, `lowT` ≈ 0.38 and `midT` is 0,
    /// giving a mostly rust colour.
    /// </summary>
    private static Color SunColorForElevation(float elevation, Color noon)
    {
        Color horizon = new Color(1.0f, 0.50f, 0.24f, 1f);   // rdzawa godzina
        Color twilight = new Color(1.0f, 0.78f, 0.52f, 1f);  // złota godzina
        float lowT = Mathf.SmoothStep(0.0f, 0.12f, elevation);
        float midT = Mathf.SmoothStep(0.10f, 0.38f, elevation);
        return horizon.Lerp(twilight, lowT).Lerp(noon, midT);
    }

    /// <summary>
    /// Unsubscribes from the static `ModelStyle.Changed` event, so the event no longer references
    /// this node after it leaves the tree.
    /// </summary>
    public override void _ExitTree() => ModelStyle.Changed -= OnModelStyleChanged;

    public override void _Notification(int what)
    {
        // Systemowy przycisk "wstecz" działa jak Esc (poza serwerem).
        if (what == NotificationWMGoBackRequest)
        {
            if (!_serverSide)
            {
                // A press and a release are both injected, so handlers that react to either edge
                // of `ui_cancel` see a complete action.
                Godot.Input.ParseInputEvent(new InputEventAction { Action = "ui_cancel", Pressed = true });
                Godot.Input.ParseInputEvent(new InputEventAction { Action = "ui_cancel", Pressed = false });
            }
            return;
        }
        // Zamknięcie okna: ustawienia okna zapisujemy tylko u gracza (nie w harnessie QA),
        // postęp zawsze.
        if (what == NotificationWMCloseRequest)
        {
            if (!_serverSide && !_qaHarness)
            {
                Settings.CaptureWindow();
                Settings.Save();
            }
            // Progress is saved and pending world saves flushed on every close request, whether
            // server, client or harness.
            SaveProgress(false);
            Persistence.SaveManager.FlushPending();
        }
    }

    // -------------------------- CLI ------------------------------------

    private static string[] AllCliArgs()
    {
        // Concatenates user args first and engine args after. `CliHas` and `CliValue` search this
        // combined array, so a flag is found in either group.
        string[] u = OS.GetCmdlineUserArgs();
        string[] a = OS.GetCmdlineArgs();
        string[] all = new string[u.Length + a.Length];
        u.CopyTo(all, 0);
        a.CopyTo(all, u.Length);
        return all;
    }

    /// <summary>
    /// "--input KBD|ALL|N" wymusza źródło wejścia dla gracza, nadpisuje zapisane
    /// ustawienia (do nagrań / graczek testujących to, co widzi gracz).
    /// Świadomie nie zapisuje do settings.cfg — test to sesja, nie preferencja.
    /// </summary>
    private static void ApplyInputSourceFromCli()
    {
        // "kbd", "keyboard" or "klawiatura" selects mode 1, and "all" or "wszystkie" selects mode
        // 0. Anything else selects mode 2, with the device number taken after stripping "pad:" and
        // "pad". So "pad:2" gives device 2, while "pad" leaves an empty string, the parse fails
        // and the device is 0.
        string? raw = CliValue("--input");
        if (string.IsNullOrEmpty(raw)) return;
        string v = raw.Trim().ToLowerInvariant();
        if (v == "kbd" || v == "keyboard" || v == "klawiatura")
            Settings.InputMode = 1;
        else if (v == "all" || v == "wszystkie")
            Settings.InputMode = 0;
        else
        {
            string dev = v.Replace("pad:", "").Replace("pad", "").Trim();
            _ = int.TryParse(dev, out int dn);
            Settings.InputMode = 2;
            Settings.GamepadDevice = dn;
        }
        GD.Print($"[input] Źródło wejścia z CLI ('--input {v}'): mode={Settings.InputMode} device={Settings.GamepadDevice}");
    }

    private static bool CliHas(string flag) => Array.IndexOf(AllCliArgs(), flag) >= 0;

    private static string? CliValue(string flag)
    {
        string[] all = AllCliArgs();
        // The loop stops before the last element, so a flag in last position has no value and
        // yields null. Only the first occurrence counts.
        for (int i = 0; i < all.Length - 1; i++)
            if (all[i] == flag)
                return all[i + 1];
        return null;
    }

    /// <summary>--shot [plik] = jeden zrzut ekranu (dev/dokumentacja).</summary>
    private static string? ShotPathFromCli()
    {
        string? value = CliValue("--shot");
        if (value == null)
            return CliHas("--shot") ? "user://shot.png" : null;
        return value;
    }

    /// <summary>--bench [plik.json] [sekundy]: anonimowy pomiar wydajności na sprzęcie gracza.</summary>
    private static string? BenchOutFromCli()
    {
        // A bare --bench gives the default path, and "--bench out.json" uses that file. "--bench
        // 30 out.json" takes the argument two after the flag. "--bench 30" at the end of the args
        // falls back to the default.
        string[] all = AllCliArgs();
        int i = Array.IndexOf(all, "--bench");
        if (i < 0) return null;
        if (i + 1 >= all.Length) return "user://bench.json";
        string next = all[i + 1];
        if (next.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return next;
        if (i + 2 < all.Length) return all[i + 2]; // np. "--bench 30 raport.json"
        return "user://bench.json";
    }

    private static double BenchDurationFromCli()
    {
        string[] all = AllCliArgs();
        int i = Array.IndexOf(all, "--bench");
        if (i < 0 || i + 1 >= all.Length) return 30;
        // Parses the argument after --bench with invariant culture, so "12.5" reads the same under
        // any locale. A non-number such as "out.json" gives the 30-second default.
        return double.TryParse(all[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 30;
    }

    /// <summary>Tablica barwna 256×1 do korekcji koloru: rozszczepienie
    /// cień/światło (warm) i wypłaszczenie czerni (crush).</summary>
    public static ImageTexture BuildGradeLut(float warm, float crush)
    {
        var img = Image.CreateEmpty(256, 1, false, Image.Format.Rgbf);
        for (int i = 0; i < 256; i++)
        {
            float x = i / 255f;
            // The crush term x(1-x)²·1.6·crush lowers darks most, peaking at x = 1/3, and leaves 0
            // and 1 unchanged. With crush 0.5 at x = 0.25, 0.1125 is subtracted, giving 0.1375.
            x = Mathf.Clamp(x - crush * x * (1f - x) * (1f - x) * 1.6f, 0f, 1f);
            // `s` runs from -1 in blacks to +1 in whites. Positive `warm` raises red and lowers
            // blue in highlights and does the reverse in shadows. With warm 0.1, black becomes (0,
            // 0, 0.1), leaning blue. Green moves only 15% as much.
            float s = (x - 0.5f) * 2f;
            float r = Mathf.Clamp(x + s * warm, 0f, 1f);
            float b = Mathf.Clamp(x - s * warm, 0f, 1f);
            float g = Mathf.Clamp(x + s * warm * 0.15f, 0f, 1f);
            img.SetPixel(i, 0, new Color(r, g, b, 1f));
        }
        return ImageTexture.CreateFromImage(img);
    }

    private void CaptureShot(string path)
    {
        try
        {
            Godot.Image? img = GetViewport()?.GetTexture()?.GetImage();
            if (img == null)
            {
                GD.Print("SHOT FAIL: null image");
            }
            else
            {
                // A .jpg or .jpeg extension, in any case, saves JPEG at quality 0.92; every other
                // path saves PNG. The print reports OK or the error name along with the image
                // size.
                Error saveErr = (path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    ? img.SaveJpg(path, 0.92f)
                    : img.SavePng(path);
                GD.Print($"SHOT {(saveErr == Error.Ok ? "OK" : saveErr.ToString())}: {path} ({img.GetWidth()}x{img.GetHeight()})");
            }
        }
        catch (Exception ex)
        {
            GD.Print("SHOT EXC: " + ex.Message);
        }
        // The tree quits after every attempt, including a null image or an exception, so a shot
        // run never hangs.
        GetTree().Quit();
    }

    private void MarkShotDef(string rawName)
    {
        // `Sanitize` yielding null, or a missing player or world, aborts with a toast. Otherwise
        // the def records seed, dimension, time of day, pose, view mode, class and outfit, quality
        // preset (7 stored as -1), window size, nearby block edits, loadout and live mobs.
        string? name = ShotDefStore.Sanitize(rawName);
        if (name == null || _player == null || _world == null)
        {
            _player?.ShowToast("Kadr NIE zapisany — podaj nazwę (np. town, boss).");
            return;
        }
        Vector3 pos = _player.GlobalPosition;
        var def = new ShotDef
        {
            Name = name,
            Seed = _world.BaseSeed,
            Dimension = _world.Dimension,
            TimeOfDay = (float)_timeOfDay,
            PosX = pos.X, PosY = pos.Y, PosZ = pos.Z,
            Yaw = _player.LookYawDeg, Pitch = _player.LookPitchDeg,
            ThirdPerson = _player.IsThirdPerson,
            ClassKey = _character?.ClassKey,
            OutfitKey = _character?.OutfitKey,
            Preset = Settings.QualityPreset == 7 ? -1 : Settings.QualityPreset,
            ResW = DisplayServer.WindowGetSize().X,
            ResH = DisplayServer.WindowGetSize().Y,
            EditRadius = ShotDefEditRadius,
        };
        _player.DevCaptureShotLoadout(out def.ItemIds, out def.ItemCounts, out def.Spells,
            out def.RightSlot, out def.LeftSlot);
        // Block edits are snapshotted within `ShotDefEditRadius` of the player's column, and the
        // radius itself is stored in the def.
        _world.EditsSnapshotNear(Mathf.FloorToInt(pos.X), Mathf.FloorToInt(pos.Z), ShotDefEditRadius,
            out def.EditX, out def.EditY, out def.EditZ, out def.EditId);
        if (_mobs != null)
        {
            List<(string Key, Vector3 Pos, float Yaw, bool Boss)> mobs = _mobs.DevSnapshotMobs();
            def.Mobs = new ShotDef.MobSnap[mobs.Count];
            for (int i = 0; i < mobs.Count; i++)
                def.Mobs[i] = new ShotDef.MobSnap
                {
                    Key = mobs[i].Key, Boss = mobs[i].Boss, Yaw = mobs[i].Yaw,
                    X = mobs[i].Pos.X, Y = mobs[i].Pos.Y, Z = mobs[i].Pos.Z,
                };
        }
        string? path = ShotDefStore.Save(def);
        _player.ShowToast(path != null
            ? $"📸 Kadr '{name}' zapisany ({def.EditX.Length} bloków, {def.Mobs?.Length ?? 0} mobów)"
            : "Kadr NIE zapisany — patrz log.");
        GD.Print(path != null ? "SHOTDEF SAVED: " + path : "SHOTDEF SAVE FAILED");
    }

    /// <summary>
    /// Replays a stored def. Ambient spawning is switched off and all mobs despawned first, so only
    /// the pinned mobs from the def appear. The dimension switch happens before edits are imported
    /// and the area preloaded. Preloading with radius 2 precedes the teleport.
    /// </summary>
    private void ApplyShotDef()
    {
        ShotDef? d = _shotDef;
        if (d == null || _player == null || _world == null)
            return;
        // Stan świata scenerii — żywe moby nie mogą psuć zamrożonego kadru.
        if (_mobs != null)
        {
            _mobs.DevNoAmbientSpawn = true;
            _mobs.DespawnAll();
        }
        if (d.Dimension != 0)
            _player.DevGotoDimension(d.Dimension);
        if (d.EditX != null && d.EditX.Length > 0)
            _world.ImportEdits(d.EditX, d.EditY, d.EditZ, d.EditId);
        var spot = new Vector3(d.PosX, d.PosY, d.PosZ);
        _world.PreloadAround(spot, 2);
        _player.CheatTeleport(d.PosX, d.PosY, d.PosZ);
        if (d.ThirdPerson)
            _player.DevThirdPerson();
        _player.DevApplyShotLoadout(d.ItemIds, d.ItemCounts, d.Spells, d.RightSlot, d.LeftSlot);
        if (d.Mobs != null && _mobs != null)
            foreach (ShotDef.MobSnap m in d.Mobs)
                _mobs.DevSpawnPinned(m.Key, new Vector3(m.X, m.Y, m.Z), m.Yaw, m.Boss);
        // The def's look angles are used only when no look was set earlier. `_Process` then
        // re-applies the angles every shot frame, freezing the camera.
        if (!_shotHasLook)
        {
            _shotYaw = d.Yaw;
            _shotPitch = d.Pitch;
            _shotHasLook = true;
        }
        GD.Print($"SHOTDEF: '{d.Name}' dim={d.Dimension} pos=({d.PosX:0.#},{d.PosY:0.#},{d.PosZ:0.#}) " +
            $"edits={d.EditX?.Length ?? 0} mobs={d.Mobs?.Length ?? 0} tpp={d.ThirdPerson}");
    }

    /// <summary>Konsola komend administratora na serwerze (stdin): każda linia
    /// trafia do NetSync w wątku głównym, odpowiedź do logu.</summary>
    private void StartServerStdinConsole()
    {
        // A background thread blocks on `Console.ReadLine` until end of input. Each line is sent
        // to the main thread with `CallDeferred`, so `RunAdminCommand` never runs on this thread.
        // `IsBackground` keeps the thread from holding the process open on exit.
        var t = new Thread(() =>
        {
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                // A per-iteration copy is made because `line` is declared outside the loop. A
                // closure capturing it directly could see a later line by the time the deferred
                // call runs.
                string cmd = line;
                Godot.Callable.From(() =>
                {
                    string? reply = _net?.RunAdminCommand(1, cmd);
                    if (!string.IsNullOrEmpty(reply))
                        GD.Print(reply);
                }).CallDeferred();
            }
        }) { IsBackground = true, Name = "AdminStdin" };
        t.Start();
    }

    private static bool ParseDedicatedFromCli()
    {
        // Reads only the engine arguments. --server or --dedicated makes the return value true.
        // Numbers that fail to parse leave `GameConfig` unchanged. --maxplayers is clamped to
        // 1..64, so 100 becomes 64 and 0 becomes 1. A blank --world value is ignored.
        string[] args = OS.GetCmdlineArgs();
        bool dedicated = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--server":
                case "--dedicated":
                    dedicated = true;
                    break;
                case "--port":
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out int port)) GameConfig.Port = port;
                    break;
                case "--maxplayers":
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out int mp)) GameConfig.MaxPlayers = Math.Clamp(mp, 1, 64);
                    break;
                case "--seed":
                    if (i + 1 < args.Length && long.TryParse(args[i + 1], out long sd)) GameConfig.Seed = sd;
                    break;
                case "--world":
                    if (i + 1 < args.Length && !string.IsNullOrWhiteSpace(args[i + 1])) GameConfig.WorldName = args[i + 1].Trim();
                    break;
            }
        }
        return dedicated;
    }

    // ---------------- Scena ----------------

    private void SetupEnvironment()
    {
        // `_skyMat`, `_env` and `_sun` are kept in fields because `UpdateDayNight` rewrites their
        // parameters each frame. This setup must run before that method can do anything, since it
        // returns early while `_sun` is null.
        _skyMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://assets/shaders/sky.gdshader") };
        _skyMat.SetShaderParameter("sky_rich", GraphicsQuality.SkyRich);
        var sky = new Sky { SkyMaterial = _skyMat };
        VisualStyle.Params vp = VisualStyle.Current;
        _env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Sky,
            Sky = sky,
            AmbientLightSource = Godot.Environment.AmbientSource.Sky,
            AmbientLightEnergy = 0.6f,
            TonemapMode = vp.Tonemap,
            TonemapExposure = vp.Exposure,
            TonemapWhite = vp.White,
            AdjustmentEnabled = true,
            AdjustmentBrightness = vp.Brightness * Settings.DisplayBrightness,
            AdjustmentContrast = vp.Contrast,
            AdjustmentSaturation = vp.Saturation,
            // The 256×1 LUT does the grading: shadows/highlights split (warm/cool)
            // and soft black crush. One sample.
            AdjustmentColorCorrection = BuildGradeLut(vp.GradeWarm, vp.GradeCrush),
        };

        AddChild(new WorldEnvironment { Environment = _env });

        _sun = new DirectionalLight3D { Name = "Sun", ShadowEnabled = true, LightEnergy = 1.1f };
        // This rotation holds only until the first `UpdateDayNight`, which re-aims the light with
        // `LookAtFromPosition`.
        _sun.RotationDegrees = new Vector3(-55f, -45f, 0f);
        AddChild(_sun);
        GraphicsQuality.ApplyEnvironment(_env, _sun);
        ApplyDimensionMood(0);
        ApplyFilmGrain();
    }

    /// <summary>Ciała niebieskie wymiaru: baza (null) — jedno słońce,
    /// bez dodatkowych słońc i ciał na niebie.</summary>
    private void SetSkyCelestials(DimensionDefinition? d)
    {
        // `_extraSuns` is reset first, so it is 0 even when `_skyMat` is null. A null definition
        // restores one visible sun with no extras and no sky body. `ExtraSuns` is clamped to 0..2,
        // so 5 becomes 2 and at most `sun2_dir` and `sun3_dir` are driven. A body size of 0 or
        // less falls back to 0.22.
        _extraSuns = 0;
        if (_skyMat == null) return;
        if (d == null)
        {
            _skyMat.SetShaderParameter("sun_visible", 1f);
            _skyMat.SetShaderParameter("extra_suns", 0f);
            _skyMat.SetShaderParameter("body_enabled", 0f);
            return;
        }
        _skyMat.SetShaderParameter("sun_visible", d.NoSun ? 0f : 1f);
        _extraSuns = Mathf.Clamp(d.ExtraSuns, 0, 2);
        _skyMat.SetShaderParameter("extra_suns", (float)_extraSuns);
        bool hasBody = !string.IsNullOrEmpty(d.SkyBody);
        _skyMat.SetShaderParameter("body_enabled", hasBody ? 1f : 0f);
        if (hasBody)
        {
            _skyMat.SetShaderParameter("body_color", Rgb(d.SkyBodyColor, new Color(0.22f, 0.42f, 0.85f, 1f)));
            _skyMat.SetShaderParameter("body_size", d.SkyBodySize > 0f ? d.SkyBodySize : 0.22f);
            _skyMat.SetShaderParameter("body_dir", new Vector3(0.22f, 0.84f, 0.5f).Normalized());
        }
    }
}
