/*
 * Builds and tears down a game session on the root node, and opens the in-game overlay screens.
 * StartSession reads the static GameConfig, decides from the session kind whether this process is
 * the authority, then creates the world, networking, server-only managers, the stores, the local
 * character and player, in that order. The later steps depend on fields set by the earlier ones.
 * SaveProgress writes world-wide data only on the authority and per-character data wherever a
 * character exists. QuitToMenu, OpenToMultiplayer and the connection-loss paths drop the peer,
 * unpause the tree and reload the scene.
 */
namespace QubeQraft.Core;

using System;
using System.IO;
using Godot;
using Godot.Collections;
using QubeQraft.Character;
using QubeQraft.Claims;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.Net;
using QubeQraft.Parties;
using QubeQraft.Persistence;
using QubeQraft.Player;
using QubeQraft.Professions;
using QubeQraft.Quests;
using QubeQraft.Rules;
using QubeQraft.UI;
using QubeQraft.World;

public partial class Main
{
    private void OpenSkills()
    {
        // Opens only when a player and character exist; the screen's callback lets the player
        // react to skill changes while it is open.
        if (_player is null || _character is null) return;
        // Layer 9 draws over the HUD, and ProcessMode Always keeps the screen responsive even if
        // the tree is paused.
        var layer = new CanvasLayer { Name = "Skills", Layer = 9, ProcessMode = ProcessModeEnum.Always };
        AddChild(layer);
        var screen = new SkillTreeScreen(_character, () => _player?.OnSkillTreeChanged());
        // Closing frees the whole layer, which also frees the screen, then gives input and mouse
        // capture back to the player if it still exists.
        screen.Closed += () => { layer.QueueFree(); if (_player is not null) { _player.InputBlocked = false; _player.RecaptureMouse(); } };
        layer.AddChild(screen);
        // Input is blocked and the cursor shown only after the screen is attached, so the player
        // cannot act through the open overlay.
        _player.InputBlocked = true;
        Godot.Input.MouseMode = Godot.Input.MouseModeEnum.Visible;
    }

    private void OpenWardrobe()
    {
        if (_player is null || _character is null) return;
        var layer = new CanvasLayer { Name = "Wardrobe", Layer = 9, ProcessMode = ProcessModeEnum.Always };
        AddChild(layer);
        // The two callbacks let outfit changes rebuild the player's body model and purchases
        // refresh the wallet HUD right away.
        var screen = new OutfitScreen(_character,
            () => _player?.RebuildBodyModel(),
            () => _player?.RefreshWalletHud());
        screen.Closed += () => { layer.QueueFree(); if (_player is not null) { _player.InputBlocked = false; _player.RecaptureMouse(); } };
        layer.AddChild(screen);
        _player.InputBlocked = true;
        Godot.Input.MouseMode = Godot.Input.MouseModeEnum.Visible;
    }

    private void OpenMusicBrowser()
    {
        // Needs only a player, since the music screen takes no character data.
        if (_player is null) return;
        var layer = new CanvasLayer { Name = "Music", Layer = 9, ProcessMode = ProcessModeEnum.Always };
        AddChild(layer);
        var screen = new MusicScreen();
        screen.Closed += () => { layer.QueueFree(); if (_player is not null) { _player.InputBlocked = false; _player.RecaptureMouse(); } };
        layer.AddChild(screen);
        _player.InputBlocked = true;
        Godot.Input.MouseMode = Godot.Input.MouseModeEnum.Visible;
    }

    /// <summary>
    /// -1 is passed as the initial tab when no particular tab is requested.
    /// </summary>
    private void OpenInGameSettings() => OpenInGameSettings(-1);

    private void OpenInGameSettings(int initialTab)
    {
        if (_pauseMenu is null) return;
        // The pause menu is hidden rather than freed, so closing settings can show it again
        // without rebuilding it.
        _pauseMenu.Visible = false;
        // LiveApply lets the settings screen push changed values into the running game through
        // ApplyLiveSettings.
        var screen = new SettingsScreen { LiveApply = ApplyLiveSettings, InitialTab = initialTab };
        screen.Closed += () =>
        {
            screen.QueueFree();
            if (_pauseMenu is not null) _pauseMenu.Visible = true;
        };
        // Added to the pause layer so it shares that layer's drawing order with the hidden pause
        // menu.
        _pauseLayer.AddChild(screen);
    }

    /// <summary>Re-applies the settings that can change mid-game.</summary>
    private void ApplyLiveSettings()
    {
        if (_world is not null)
        {
            // The view distance is copied from Settings before ApplyVisualQuality, so quality is
            // applied with the new distance.
            _world.ViewDistance = Settings.ViewDistance;
            _world.ApplyVisualQuality();
        }

        if (_env is not null)
        {
            VisualStyle.Params vs = VisualStyle.Current;
            _env.TonemapMode = vs.Tonemap;
            _env.TonemapExposure = vs.Exposure;
            _env.TonemapWhite = vs.White;
            // Display brightness scales the style's base brightness, e.g. style 1.1 with a user
            // setting of 0.9 gives 0.99.
            _env.AdjustmentBrightness = vs.Brightness * Settings.DisplayBrightness;
            _env.AdjustmentColorCorrection = BuildGradeLut(vs.GradeWarm, vs.GradeCrush);
        }
        GraphicsQuality.ApplyEnvironment(_env, _sun);
        _skyMat?.SetShaderParameter("sky_rich", GraphicsQuality.SkyRich);
        // Re-applied after the environment values above, with dimension 0 used when there is no
        // world.
        ApplyDimensionMood(_world?.Dimension ?? 0);

        _player?.ApplyLiveSettings();
        ApplyFilmGrain();
        Audio.MusicManager.Instance?.ApplyVolume();
    }

    /// <summary>Film-grain + vignette + damage pulse (film_grain.gdshader). The
    /// grain can be disabled in settings while the vignette stays.</summary>
    private void ApplyFilmGrain()
    {
        if (_grainLayer is null)
        {
            // The overlay is built lazily on first call; if the shader fails to load, nothing is
            // created and _grainMat stays null, which also turns PulseHurt into a no-op.
            var shader = GD.Load<Shader>("res://assets/shaders/film_grain.gdshader");
            if (shader is null) return;
            _grainMat = new ShaderMaterial { Shader = shader };
            // Ignoring the mouse lets clicks pass through the full-screen rect to the game and UI.
            var rect = new ColorRect { Material = _grainMat, MouseFilter = Control.MouseFilterEnum.Ignore };
            rect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            // Layer -1 draws beneath the default canvas layer 0, so the grain sits under HUD
            // controls.
            _grainLayer = new CanvasLayer { Name = "FilmGrain", Layer = -1 };
            _grainLayer.AddChild(rect);
            AddChild(_grainLayer);
        }
        float vignette = VisualStyle.Current.Vignette;
        // Grain strength is the user strength times the style multiplier, e.g. 0.5 × 0.8 = 0.4;
        // with film grain off it is 0 while the vignette is still sent.
        _grainMat.SetShaderParameter("strength", Settings.FilmGrain
            ? Settings.FilmGrainStrength * VisualStyle.Current.GrainMul
            : 0f);
        _grainMat.SetShaderParameter("vignette", vignette);
        // The layer stays visible if grain, vignette or a running hurt pulse needs it, with 0.001
        // treating tiny values as zero.
        _grainLayer.Visible = Settings.FilmGrain || vignette > 0.001f || _hurtPulse > 0.001f;
    }

    /// <summary>Flash the red tint on taking damage (called by the player).</summary>
    public void PulseHurt(float strength)
    {
        if (_grainMat is null || _grainLayer is null) return;
        // Capped at 0.7 so a large hit cannot fully tint the screen, e.g. 1.2 becomes 0.7 and
        // negative values become 0.
        _hurtPulse = Mathf.Clamp(strength, 0f, 0.7f);
        _grainMat.SetShaderParameter("hurt", _hurtPulse);
        _grainLayer.Visible = true;
        // Killing the previous tween means a new hit restarts the fade from its own strength
        // instead of two fades fighting over the shader value.
        _hurtTween?.Kill();
        _hurtTween = CreateTween();
        // Fades the hurt value to 0 over 0.45 seconds with a sine ease-in, so the tint lingers and
        // then drops faster near the end.
        _hurtTween.TweenMethod(
            Callable.From<float>(v => { _hurtPulse = v; _grainMat.SetShaderParameter("hurt", v); }),
            _hurtPulse, 0f, 0.45f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
        // After the fade the layer is hidden again unless grain or vignette still need it; the
        // pulse is 0 by then, so it is left out of this check.
        _hurtTween.TweenCallback(Callable.From(() =>
            _grainLayer.Visible = Settings.FilmGrain || VisualStyle.Current.Vignette > 0.001f));
    }

    /// <summary>Points the QA harness at reserved world/character names and deletes
    /// their leftover files so every harness run starts fresh.</summary>
    private void SetupQaIsolation()
    {
        _qaHarness = true;
        // Keeps the automated run from grabbing the mouse.
        QubeQraft.Player.Player.SuppressMouseCapture = true;
        GameConfig.WorldName = "_qa_harness";
        GameConfig.CharacterName = "_qa_hero";
        string seed = CliValue("--seed");
        // A missing or non-numeric seed argument leaves the configured seed unchanged.
        if (seed is not null && long.TryParse(seed, out long qaSeed))
            GameConfig.Seed = qaSeed;
        try
        {
            // Only the top level of each directory is searched, and the pattern matches the
            // reserved world and character name prefixes.
            foreach (string dirV in new[] { "user://saves", "user://characters", "user://" })
            {
                string dir = ProjectSettings.GlobalizePath(dirV);
                if (!Directory.Exists(dir)) continue;
                // Matching files are removed so loading finds no save and the harness begins with
                // a new world and character.
                foreach (string f in Directory.GetFiles(dir, "_qa_h*"))
                    File.Delete(f);
            }
        }
        catch (Exception e) { GD.Print($"QA isolation cleanup skipped: {e.Message}"); }
    }

    private void SaveProgress(bool asyncWorld = false)
    {
        // Harness runs never write saves, which keeps them from leaving files behind.
        if (_qaHarness) return;
        if (_serverSide && _world is not null)
            SaveManager.Save(_world, GameConfig.WorldName, asyncWorld);
        if (_serverSide)
        {
            _claims?.Save(GameConfig.WorldName);
            _chests?.Save(GameConfig.WorldName);
            _signs?.Save(GameConfig.WorldName);
            _mobs?.SaveSpawners(GameConfig.WorldName);
        // World-wide files (claims, chests, signs, spawners, meta) are written only by the
        // authority, because clients hold no authoritative copy.
        WorldMetaStore.Save(GameConfig.WorldName, WorldMetaStore.Current);
            if (!asyncWorld && _world is not null)
                WorldThumbnail.Render(_world, GameConfig.WorldName, _player?.GlobalPosition ?? new Vector3(SpawnX, 0, SpawnZ));
        }
        if (_serverSide && _world is not null && _player is not null && _character is not null)
            PlayerStateSave.Save(GameConfig.WorldName, GameConfig.CharacterName,
                _player.GlobalPosition, _world.Dimension);
        if (_serverSide)
            _net?.SaveAllPlayerPositions();
        // Character, inventory, wallet and reputation are saved on every side that has a local
        // character, clients included.
        if (_character is not null)
        {
            CharacterSaveManager.Save(_character);
            if (_inventory is not null)
                InventorySave.Save(GameConfig.CharacterName, _inventory, _character.Equipment);
            WalletSave.Save(GameConfig.CharacterName, _character);
            ReputationSave.Save(GameConfig.CharacterName, _character);
        }
        if (_questLog is not null)
            QuestSave.Save(GameConfig.CharacterName, _questLog);
        if (_professions is not null)
            ProfessionSave.Save(GameConfig.CharacterName, _professions);
    }

    private void QuitToMenu()
    {
        // Saving comes first, while the world and player nodes still exist.
        SaveProgress();
        Multiplayer.MultiplayerPeer = null;
        // SceneTree.Paused belongs to the tree, not the scene, so it would stay set across the
        // reload without this.
        GetTree().Paused = false;
        GetTree().ReloadCurrentScene();
    }

    private void OnConnectionLost()
    {
        // The flag guards against running the teardown twice if loss is reported more than once.
        if (_connectionLostHandled) return;
        _connectionLostHandled = true;
        // An error already set elsewhere is kept; only a missing one gets the generic
        // connection-failure message for the menu.
        if (GameConfig.JoinError is null) GameConfig.JoinError = "Nie udało się połączyć z serwerem (sprawdź adres IP).";
        Multiplayer.MultiplayerPeer = null;
        GetTree().Paused = false;
        // Deferred so the reload runs after the current callback returns rather than inside it.
        CallDeferred(MethodName.ReloadToMenu);
    }

    private void ReloadToMenu() => GetTree().ReloadCurrentScene();

    /// <summary>Leave a session that never started (rejected character): drop the
    /// peer, unpause and go back to the menu.</summary>
    private void AbortSessionToMenu()
    {
        // Nothing is saved here, since the session never produced state worth keeping.
        Multiplayer.MultiplayerPeer = null;
        GetTree().Paused = false;
        ReloadToMenu();
    }

    /// <summary>Save this world and restart it as a LAN host session (seed + characters
    /// persist), so the pause menu can open a solo game to friends.</summary>
    private void OpenToMultiplayer()
    {
        SaveProgress();
        // The static config outlives the reload, so the new scene's StartSession reads Host and
        // AutoStart and reopens the same world for others.
        GameConfig.Kind = SessionKind.Host;
        GameConfig.AutoStart = true;
        Multiplayer.MultiplayerPeer = null;
        GetTree().Paused = false;
        GetTree().ReloadCurrentScene();
    }

    private void StartSession()
    {
        SessionKind kind = GameConfig.Kind;
        // Progression rules for the session kind are applied before anything else is built.
        ProgressionPolicy.Apply(kind);
        SimPause.DevFreeze = false;
        // The --official flag makes the character loader refuse saves it does not trust, which is
        // handled further down.
        if (CliHas("--official")) CharacterSaveManager.RejectUntrusted = true;
        bool dedicated = kind == SessionKind.DedicatedServer;
        // No loading overlay on a dedicated host.
        if (_shotPath is null && kind != SessionKind.DedicatedServer)
            ShowLoading("Ładowanie świata");
        bool networked = kind != SessionKind.Offline;
        // Offline counts as server-side: single player runs its own authority, so it is not
        // networked but does generate and simulate the world.
        bool serverSide = kind is SessionKind.Offline or SessionKind.Host or SessionKind.DedicatedServer;
        _serverSide = serverSide;            // worldgen/physics only on the authority

        _world = new World { Name = "World", ViewDistance = Settings.ViewDistance };
        AddChild(_world);
        if (serverSide)
        {
            // Dedicated hosts boot from the reset hand-off file (new world after /reset).
            if (dedicated && ServerWorldConfig.TryLoad(out string wName, out long wSeed))
            {
                GameConfig.WorldName = wName;
                GameConfig.Seed = wSeed;
                GD.Print($"Server world (from reset): '{wName}' seed {wSeed}.");
            }
            if (!string.IsNullOrEmpty(GameConfig.WorldTemplateKey))
            {
                // A template is copied only when the target world has no save yet, so an existing
                // world is never overwritten.
                if (SaveManager.PeekSeed(GameConfig.WorldName) is null)
                {
                    if (WorldTemplateStore.Materialize(GameConfig.WorldTemplateKey, GameConfig.WorldName))
                        GD.Print($"World template '{GameConfig.WorldTemplateKey}' -> '{GameConfig.WorldName}'.");
                    // The key is cleared whether or not copying happened, so later sessions load
                    // the world itself rather than the template.
                    GameConfig.WorldTemplateKey = null;
                }
            }
            // A world with no save, or one that fails to load, starts fresh from the configured
            // seed.
            if (!SaveManager.Load(_world, GameConfig.WorldName))
                _world.SetSeed(GameConfig.Seed);
            _world.Active = true;

            WorldMetaStore.Current = WorldMetaStore.Load(GameConfig.WorldName);
            // Zones from a previous session are cleared before this world's zones are registered.
            SafeZoneDb.ClearWorldZones();
            if (WorldMetaStore.Current.Zones is not null)
                foreach (var z in WorldMetaStore.Current.Zones) SafeZoneDb.RegisterWorldZone(z);
            if (serverSide && GameConfig.BuilderMode)
            {
                // Builder worlds are forced to the sandbox theme on dimension 0 and record that
                // theme in the meta.
                _world.SwitchDimension(0, GameConfig.Seed, WorldTheme.Sandbox, Vector3.Zero);
                WorldMetaStore.Current.Theme = nameof(WorldTheme.Sandbox);
            }
            else if (WorldMetaStore.Current.ThemeOrDefault != WorldTheme.Overworld)
                _world.SwitchDimension(0, _world.BaseSeed, WorldMetaStore.Current.ThemeOrDefault, Vector3.Zero);
        }
        else
        {
            _world.Active = false;
            // Client: the world stays inactive and the meta starts empty.
            WorldMetaStore.Current = new();   // client: server pushes world-meta later
            SafeZoneDb.ClearWorldZones();
        }

        _net = new NetSync { Name = "Net" };
        AddChild(_net);                       // before peer creation
        _net.Setup(_world, networked, !dedicated, serverSide);
        if (!serverSide)
        {
            // Only clients react to connection loss; the authority has no server to lose.
            _net.ConnectionLost = OnConnectionLost;
        }
        if (serverSide)
        {
            AdminAuth.InitForServer();
            // These callbacks let network commands save, stop the server with exit code 0, or
            // reset the world.
            _net.SaveAll = () => SaveProgress();
            _net.StopServer = () => { SaveProgress(); GetTree().Quit(0); };
            _net.ResetWorld = (long seed, string name) =>
            {
                SaveProgress();   // flush the current world before swapping files out
                // A blank name becomes "world-" followed by the current Unix seconds; any other
                // name is trimmed.
                string n = string.IsNullOrWhiteSpace(name) ? $"world-{(long)Time.GetUnixTimeFromSystem()}" : name.Trim();
                // The new name and seed are written for the next dedicated boot, which reads them
                // through ServerWorldConfig.TryLoad above.
                ServerWorldConfig.Save(n, seed);
                GD.Print($"World reset: new world '{n}' seed {seed}. Restarting…");
                GetTree().Quit(42);  // wrapper relaunches with the new world
            };
        }
        if (networked)
        {
            // On failure the session is reloaded to the menu, which shows the reason. A
            // dedicated host gets no menu and only the pushed error.
            if (!NetworkManager.Start(kind, Multiplayer))
            {
                GD.PushError("Could not start networking; aborting session.");
                // A dedicated host just returns and leaves the partly built session as it is.
                if (dedicated) return;
                GameConfig.JoinError = kind == SessionKind.Client
                    ? "Nie udało się połączyć z serwerem (sprawdź adres IP)."
                    : $"Nie udało się uruchomić serwera na porcie {GameConfig.Port} (port zajęty?).";
                // The message depends on whether this side was joining or hosting, so the menu can
                // show the reason.
                AbortSessionToMenu();
                return;
            }
            // LAN discovery beacon (authority only).
            if (Multiplayer.IsServer())
            {
                var disc = new ServerDiscovery { Name = "Discovery" };
                AddChild(disc);
                // The reported player count is the connected peers plus, on a listen host, its own player.
                disc.Start(GameConfig.WorldName, () => Multiplayer.GetPeers().Length + (dedicated ? 0 : 1));
            }
        }

        if (serverSide)
        {
            _mobs = new MobManager { Name = "Mobs" };
            AddChild(_mobs);
            // Mobs, world population and parties exist only on the authority; clients get their
            // state over NetSync.
            _mobs.Setup(_world, _net);
            _mobs.LoadSpawners(GameConfig.WorldName);
            _net.SetMobManager(_mobs);
            // Architect worlds are an empty diorama — no naturally spawning monsters.
            if (!GameConfig.BuilderMode)
            {
                _worldPop = new WorldPopulationDriver { Name = "WorldPop" };
                AddChild(_worldPop);
                _worldPop.Setup(_net, _world, _mobs);
            }
            var party = new PartyManager { Name = "Party" };
            AddChild(party);
            _net.SetPartyManager(party);
        }

        // Claims, chests and signs are created on every side so NetSync has stores to fill, but
        // only the authority loads them from disk.
        _claims = new ClaimManager();
        if (serverSide) _claims.Load(GameConfig.WorldName);
        _net.SetClaimManager(_claims);
        _chests = new ChestStore();
        if (serverSide) _chests.Load(GameConfig.WorldName);
        _net.SetChestStore(_chests);
        _signs = new SignStore();
        if (serverSide) _signs.Load(GameConfig.WorldName);
        // The world gets the sign store so it can reach sign data directly.
        if (_world is not null) _world.Signs = _signs;
        _net.SetSignStore(_signs);
        _net.SetRuleset(RulesetDb.GetOrDefault(GameConfig.RulesetKey));

        if (dedicated)
        {
            GD.Print($"Dedicated server ready (seed {GameConfig.Seed}). Waiting for players.");
            if (!GameConfig.BuilderMode)
            {
                // The hub position is used only when the meta holds exactly two values; otherwise
                // nulls are passed.
                int[] portalHub = WorldMetaStore.Current.PortalHub;
                SpawnPortalHub.Build(_net, _world, portalHub is { Length: 2 } ? portalHub[0] : null,
                    portalHub is { Length: 2 } ? portalHub[1] : null);
            }
            StartServerStdinConsole();
            // A dedicated host stops here: no character, HUD or local player is built.
            return;
        }

        bool touchMode = OS.HasFeature("mobile") || OS.GetName() is "Android" or "iOS" || CliHas("--touch");
        // Existence is checked before loading, so a failed load can be told apart from a name that
        // has no save.
        bool hadSave = CharacterSaveManager.Exists(GameConfig.CharacterName);
        _character = CharacterSaveManager.Load(GameConfig.CharacterName);
        if (_character is null)
        {
            // Online, a save that exists but can't be loaded aborts the session instead
            // of silently starting a fresh character under that name.
            if (hadSave && kind != SessionKind.Offline)
            {
                GD.PushWarning("Character '" + GameConfig.CharacterName + "' rejected (untrusted save).");
                GameConfig.JoinError = "Nie można wczytać postaci — plik zapisu jest uszkodzony lub " +
                                       "zmodyfikowany. Na serwerach oficjalnych niezaufane postacie są odrzucane.";
                AbortSessionToMenu();
                return;
            }
            if (hadSave)
                GD.PushWarning("Character '" + GameConfig.CharacterName + "' save unreadable — starting fresh (SP).");
            _character = CharacterStats.CreateForClass(GameConfig.ClassKey, GameConfig.CharacterName);
            _character.OutfitKey = GameConfig.OutfitKey;
            // The chosen starting outfit is also added to owned outfits, so the wardrobe treats it
            // as owned.
            _character.OwnedOutfits.Add(GameConfig.OutfitKey);
            CharacterSaveManager.Save(_character);   // persist immediately so the file exists from the start
        }
        UiTheme.CurrentClassKey = _character?.ClassKey;
        UiTheme.ApplyFrameFromSettings();

        // Flush before the in-HUD update-restart.
        UpdateChecker.BeforeRestart = () => { if (GodotObject.IsInstanceValid(this)) SaveProgress(); };

        // Environment, HUD and inventory are built before the player because the player's
        // initializer reads their fields.
        SetupEnvironment();
        SetupHud();
        SetupInventory();
        Vector3 spawn;
        if (serverSide)
        {
            _world.PreloadAround(new Vector3(SpawnX, 0, SpawnZ), 2);
            // Spawn on the preloaded area.
            spawn = _world.FindSafeSpawn(SpawnX, SpawnZ);
            float[] metaSpawn = WorldMetaStore.Current.Spawn;
            if (metaSpawn is { Length: 3 })
            {
                spawn = new Vector3(metaSpawn[0], metaSpawn[1], metaSpawn[2]);
                _world.PreloadAround(spawn, 2);
            }
            // Resume the saved overworld position.
            var resume = PlayerStateSave.Load(GameConfig.WorldName, GameConfig.CharacterName);
            // A saved position outside dimension 0 is ignored, and the player starts at the
            // overworld spawn.
            if (resume.Valid && resume.Dimension == 0)
            {
                _world.PreloadAround(resume.Pos, 2);
                spawn = resume.Pos;
            }
        }
        else
            spawn = new Vector3(8.5f, 90f, 8.5f);   // client: provisional until the server spawn state arrives

        _player = new QubeQraft.Player.Player
        {
            Name = "Player",
            World = _world,
            Net = _net,
            Inventory = _inventory,
            Hotbar = _hotbar,
            InventoryUI = _inventoryUI,
            BreakBar = _breakBar,
            CastBar = _castBar,
            CastLabel = _castLabel,
            HealthBar = _healthBar,
            StaminaBar = _staminaBar,
            ManaBar = _manaBar,
            BreathBar = _breathBar,
            UnderwaterOverlay = _underwaterOverlay,
            FireOverlay = _fireOverlay,
            XpBar = _xpBar,
            LevelLabel = _levelLabel,
            CurrencyLabel = _currencyLabel,
            DamageIndicator = _damageIndicator,
            StatusBar = _statusBar,
            DeathScreen = _deathScreen,
            CheatConsole = _cheatConsole,
            AdminConsole = _adminConsole,
            AssetEditor = _assetEditor,
            Mobs = _mobs,
            Chests = _chests,
            CharacterPanel = _characterPanel,
            Character = _character,
            ModeLabel = _modeLabel,
            PartyLabel = _partyLabel,
            ToastLabel = _toastLabel,
            SpawnPosition = spawn,
            HurtPulse = PulseHurt,
            Ruleset = RulesetDb.GetOrDefault(GameConfig.RulesetKey),
            TouchMode = touchMode,
            MouseSensitivity = Settings.MouseSensitivity,
        };
        AddChild(_player);
        _player.GlobalPosition = spawn;   // after AddChild
        if (GameConfig.BuilderMode) EnterBuilderMode();
        // Clients get a hook so the server can switch them into builder mode later.
        if (!serverSide) _net.EnterBuilderMode = () => EnterBuilderMode();
        _world.SetViewer(_player);
        // Dynamic lights.
        var dynLights = new DynamicLightManager { Name = "DynamicLights" };
        AddChild(dynLights);
        dynLights.Setup(_world, _player);
        // Weather around the local player.
        _weather = new WeatherManager { Name = "Weather" };
        AddChild(_weather);
        _weather.Setup(_player);
        ApplyDimensionMood(_world?.Dimension ?? 0);
        _net.SetLocalPlayer(_player);
        _net.BossBar = _bossBar;
        _net.ReportClass(_character?.ClassKey);
        _minimap?.Setup(_world, _player, _claims);
        // On touch, the minimap keeps its size but is anchored top-left: left 244, top 12, right
        // and bottom at those values plus the size.
        if (_minimap is not null && touchMode)
        {
            // Top-left corner on touch.
            float msSize = _minimap.OffsetRight - _minimap.OffsetLeft;
            _minimap.AnchorLeft = 0f; _minimap.AnchorTop = 0f;
            _minimap.AnchorRight = 0f; _minimap.AnchorBottom = 0f;
            _minimap.OffsetLeft = 244f;
            _minimap.OffsetRight = 244f + msSize;
            _minimap.OffsetTop = 12f;
            _minimap.OffsetBottom = 12f + msSize;
        }
        _player.PauseRequested = ShowPauseMenu;
        _player.DimensionChanged = ApplyDimensionMood;
        // ModelStyle.Changed is static; removing before adding keeps one subscription even when
        // the scene reloads.
        ModelStyle.Changed -= OnModelStyleChanged;
        ModelStyle.Changed += OnModelStyleChanged;
        _player.SetTimeOfDayRequested = SetTimeOfDay;
        _player.ShotMarkRequested = MarkShotDef;
        _player.OpenShopRequested = OpenShop;
        _player.OpenWardrobeRequested = OpenWardrobe;
        _player.OpenChestRequested = pos => OpenChest(pos);
        _player.OpenSignRequested = pos => OpenSign(pos);
        _player.OpenSkillsRequested = OpenSkills;
        _cheatConsole.Setup(_player);
        _adminConsole?.Setup(_player);
        _questLog = new QuestLog();
        // Quests and professions are loaded per character and handed to the player and panels
        // before play starts.
        QuestSave.Load(GameConfig.CharacterName, _questLog);
        _player.Quests = _questLog;
        _questTracker?.Bind(_questLog);
        _player.OpenQuestGiverRequested = g => OpenQuestGiver(g);
        _player.OpenNpcRequested = OpenNpcDialogue;
        _player.LoadingRequested = t => ShowLoading(t);
        _player.OpenQuestLogRequested = OpenQuestJournal;
        _player.TargetMarker = _targetMarker;
        _professions = new ProfessionState();
        ProfessionSave.Load(GameConfig.CharacterName, _professions);
        _player.Professions = _professions;
        if (_characterPanel is not null) _characterPanel.Professions = _professions;
        if (serverSide && !GameConfig.BuilderMode)
        {
            // The dungeon placer comes from world population, which is null in builder mode; this
            // branch never runs in builder mode.
            if (_player is not null) _player.DungeonPlacer = _worldPop?.Dungeon;
            int[] portalHub = WorldMetaStore.Current.PortalHub;
            SpawnPortalHub.Build(_net, _world, portalHub is { Length: 2 } ? portalHub[0] : null,
                portalHub is { Length: 2 } ? portalHub[1] : null);
        }
        // NPCs are placed only by an authority that is not in builder mode.
        if (serverSide && !GameConfig.BuilderMode) PlaceNpcs();
        var boundaryView = new Claims.ClaimBoundaryView { Name = "ClaimBoundaries" };
        AddChild(boundaryView);
        boundaryView.Setup(_claims, _player);
        var safeZoneView = new SafeZoneBoundaryView { Name = "SafeZones" };
        AddChild(safeZoneView);
        safeZoneView.Setup(_player);
        _inventoryUI.Character = _character;
        // Inventory events are routed to the player so equipment, messages and crafting update its
        // stats and HUD.
        _inventoryUI.EquipmentChanged = () => _player.OnStatsChanged();
        _inventoryUI.ShowMessage = msg => _player.ShowToast(msg);
        _inventoryUI.Crafted = stack => _player.OnCrafted(stack);

        if (touchMode)
        {
            if (_hotbar is not null)
            {
                _hotbar.SetPreferBottom(false);   // touch puts the hotbar top-center
                // Taps on hotbar slots select the raw slot on the player directly.
                _hotbar.SlotSelected = i => _player?.SelectRawSlot(i);
            }
            var touchLayer = new CanvasLayer { Name = "Touch", Layer = 0 };
            AddChild(touchLayer);
            var touch = new UI.TouchControls();
            touch.Setup(_player);
            touchLayer.AddChild(touch);
        }
        _tutorialPending = !Settings.TutorialDone;
        // While the loading overlay is up, only the pending flag is set and the tutorial is not
        // shown yet.
        if (_tutorialPending && _loadingLayer is null) ShowTutorial();
    }

    /// <summary>One-time first-run onboarding: a modal panel; SP pauses under it,
    /// MP just shows it over the free-running world (no menu pause there).</summary>
    private void ShowTutorial()
    {
        // Layer 11 draws above the layer-9 screens, and Always keeps it working while single
        // player is paused under it.
        var layer = new CanvasLayer { Name = "Tutorial", Layer = 11, ProcessMode = ProcessModeEnum.Always };
        AddChild(layer);
        var screen = new UI.TutorialScreen(_character?.ClassKey);
        screen.Closed += () =>
        {
            // Closing marks the tutorial done and saves settings at once, so it is not shown again
            // next session.
            Settings.TutorialDone = true;
            Settings.Save();
            GetTree().Paused = false;
            layer.QueueFree();
            if (_player is not null) { _player.InputBlocked = false; _player.RecaptureMouse(); }
        };
        layer.AddChild(screen);
        if (_player is not null) _player.InputBlocked = true;
        Godot.Input.MouseMode = Godot.Input.MouseModeEnum.Visible;
        // Only offline sessions pause; networked sessions keep simulating under the panel.
        if (GameConfig.Kind == SessionKind.Offline) GetTree().Paused = true;
    }
}
