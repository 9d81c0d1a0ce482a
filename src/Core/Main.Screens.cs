/*
 * Builds and tears down the in-game overlay screens of the main scene: controls help, crash
 * overlay, loading screen, pause menu, quest, shop, exchange, dialogue, palette, chest and sign
 * screens. Each screen gets its own CanvasLayer child, mostly with ProcessMode Always so it still
 * works while the tree is paused. The layer order is fatal 100, loading 50, screenshot previews
 * 12, pause 10 and modal screens 9. Most modal screens set player InputBlocked and a visible mouse
 * when they open, and their Closed handler frees the layer, unblocks input and recaptures the
 * mouse. NPC placement and the model-style rebuild also live here, along with the shot-screen
 * switch that opens a named screen directly.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using Godot;

using QubeQraft.Items;

using QubeQraft.Persistence;

using static QubeQraft.Persistence.WorldMeta;

using QubeQraft.Quests;

using QubeQraft.UI;

using QubeQraft.World;



namespace QubeQraft.Core;



public partial class Main

{

    private void ShowControlsDialog()

    {

        // A new dialog is built on every call, and either button frees it, so opening it again
        // from the pause menu never stacks old dialogs.
        var dialog = new AcceptDialog { Title = "Sterowanie", DialogText = ControlsHelp(), OkButtonText = "OK" };

        // Always mode keeps the dialog clickable when ShowPauseMenu has paused the tree in single
        // player.
        dialog.ProcessMode = Node.ProcessModeEnum.Always;

        AddChild(dialog);

        dialog.Confirmed += dialog.QueueFree;

        dialog.Canceled += dialog.QueueFree;

        dialog.PopupCentered();

    }



    // ---------- crash reporter ----------

    /// <summary>Wychwytuje nieobsłużone wyjątki .NET na dowolnym wątku
    /// i pokazuje je w czerwonym overlay'u na ekranie.
    /// Również TaskScheduler.UnobservedTaskException dla async/await.</summary>
    private void InstallCrashReporter()
    {
        // ExceptionObject need not be an Exception, so the text falls back to its plain ToString.
        // It may end up null, and ReportFatal then concatenates an empty string.
        System.AppDomain.CurrentDomain.UnhandledException += (object _, System.UnhandledExceptionEventArgs e) =>
        {
            string msg = (e.ExceptionObject as System.Exception)?.ToString() ?? e.ExceptionObject?.ToString();
            ReportFatal("UnhandledException", msg);
        };
        // SetObserved runs after reporting, so the task exception counts as handled once it is
        // shown.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (object _, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e) =>
        {
            ReportFatal("UnobservedTaskException", e.Exception?.ToString());
            e.SetObserved();
        };
    }

    /// <summary>Pisze do logu i odkłada pokazanie overlay'a na wywołanie
    /// odroczone Godota (CallDeferred).</summary>
    private void ReportFatal(string kind, string msg)
    {
        // These handlers may run off the main thread, so only logging happens here. Node creation
        // is deferred to a main-loop call through Callable.CallDeferred.
        GD.PrintErr("FATAL [" + kind + "]: " + msg);
        string text = kind + "\n\n" + msg;
        Callable.From(() => ShowFatalOverlay(text)).CallDeferred();
    }

    /// <summary>Pełnoekranowy czerwony overlay z treścią błędu.</summary>
    public void ShowFatalOverlay(string text)
    {
        // _fatalShown is set once and never cleared in this file, so later errors only reach the
        // log.
        if (_fatalShown) return; // przy kaskadzie pokazuj tylko pierwszy
        _fatalShown = true;
        // Layer 100 sits above every other layer created in this file, so the overlay covers
        // loading, pause and modal screens.
        var layer = new CanvasLayer { Name = "Fatal", Layer = 100, ProcessMode = Node.ProcessModeEnum.Always };
        AddChild(layer);
        var bg = new ColorRect { Color = new Color(0.10f, 0.02f, 0.02f, 0.98f) };
        bg.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(bg);
        var scroll = new ScrollContainer();
        scroll.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        scroll.AddThemeConstantOverride("margin_left", 16);
        layer.AddChild(scroll);
        var lbl = new Label
        {
            Text = "BŁĄD Qubelands — zrób zrzut ekranu i wyślij:\n\n" + text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(Mathf.Max(300f, GetViewport().GetVisibleRect().Size.X - 32f), 0)
        };
        lbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.82f, 0.78f));
        lbl.AddThemeFontSizeOverride("font_size", 15);
        scroll.AddChild(lbl);
    }



    // ---------- loading screen ----------

    private void ShowLoading(string msg)

    {

        // The frame counter and start timestamp are reset on every call, including when the
        // existing layer is reused.
        _loadingFrames = 0;

        _loadStartMs = Godot.Time.GetTicksMsec();

        // The layer and screen are built lazily on the first call. Later calls only change the
        // message and make the layer visible.
        if (_loadingLayer == null)

        {

            _loadingLayer = new CanvasLayer { Name = "Loading", Layer = 50, ProcessMode = Node.ProcessModeEnum.Always };

            AddChild(_loadingLayer);

            _loadingScreen = new LoadingScreen();

            _loadingLayer.AddChild(_loadingScreen);

        }

        _loadingScreen?.SetMessage(msg);

        _loadingLayer.Visible = true;

    }



    private void HideLoading()

    {

        // Hiding keeps the layer and screen alive for the next ShowLoading, and calling it before
        // any show does nothing.
        if (_loadingLayer != null) _loadingLayer.Visible = false;

    }



    // ---------- pause menu ----------

    private void ShowPauseMenu()

    {

        // A second open request while the menu exists is ignored, which stops duplicate layers and
        // handlers.
        if (_pauseLayer != null) return;

        _pauseLayer = new CanvasLayer { Name = "Pause", Layer = 10, ProcessMode = Node.ProcessModeEnum.Always };

        AddChild(_pauseLayer);



        _pauseMenu = new PauseMenu();

        _pauseMenu.Resume += HidePauseMenu;

        _pauseMenu.OpenControls += ShowControlsDialog;

        _pauseMenu.OpenSettings += OpenInGameSettings;

        // Handlers that lead to another screen call HidePauseMenu first, which unpauses and
        // unblocks input. The next screen then blocks input itself, so the two screens never fight
        // over InputBlocked.
        _pauseMenu.OpenCharacter += () => { HidePauseMenu(); _characterPanel?.Toggle(_character); };

        _pauseMenu.OpenSkills += () => { HidePauseMenu(); OpenSkills(); };

        _pauseMenu.OpenQuestLog += () => { HidePauseMenu(); OpenQuestJournal(); };

        _pauseMenu.OpenWardrobe += () => { HidePauseMenu(); OpenWardrobe(); };

        _pauseMenu.OpenMusic += () => { HidePauseMenu(); OpenMusicBrowser(); };

        _pauseMenu.OpenBuilderPanel += () => { HidePauseMenu(); _builderController?.DevOpenPanel(); };

        _pauseMenu.OpenBlockPalette += () => { HidePauseMenu(); OpenItemPalette(); };

        // The mode toggle runs before the menu closes, unlike the other entries.
        _pauseMenu.ToggleMode += () => { _player?.TouchToggleMode(); HidePauseMenu(); };

        _pauseMenu.OpenToMultiplayer += OpenToMultiplayer;

        _pauseMenu.QuitToMenu += QuitToMenu;

        // Progress is saved (with a false argument) before the tree quits.
        _pauseMenu.QuitToDesktop += () => { SaveProgress(false); GetTree().Quit(); };

        _pauseLayer.AddChild(_pauseMenu);



        // Input is blocked for every session kind, but the tree is paused only in single player,
        // so in other kinds the world keeps running behind the menu.
        if (_player != null) _player.InputBlocked = true;

        Input.MouseMode = Input.MouseModeEnum.Visible;

        QubeQraft.Audio.MusicManager.Instance?.SetDucked(true);

        QubeQraft.Audio.SoundManager.Instance?.Play(QubeQraft.Audio.SoundManager.Sfx.UiOpen);

        if (GameConfig.Kind == SessionKind.SinglePlayer) GetTree().Paused = true; // singleplayer pauses

    }



    private void HidePauseMenu()

    {

        if (_pauseLayer == null) return;

        // Pause is cleared unconditionally, which is harmless when it was never set in a
        // non-single-player session.
        GetTree().Paused = false;

        // QueueFree frees the node later, but the fields are nulled right away so the guard in
        // ShowPauseMenu allows a new menu at once.
        _pauseLayer.QueueFree();

        _pauseLayer = null;

        _pauseMenu = null;

        QubeQraft.Audio.MusicManager.Instance?.SetDucked(false);

        // Leaving the menu reverses what ShowPauseMenu did: music ducking off, close sound, input
        // unblocked and the mouse recaptured.
        QubeQraft.Audio.SoundManager.Instance?.Play(QubeQraft.Audio.SoundManager.Sfx.UiClose);

        if (_player != null)

        {

            _player.InputBlocked = false;

            _player.RecaptureMouse();

        }

    }



    // ---------- quest giver ----------

    private void OpenQuestGiver(QuestGiver giver)

    {

        // A null giver is ignored; otherwise the giver's key and board id pick the quest list.
        if (giver == null) return;

        OpenQuestScreen(giver.GiverKey, giver.BoardId);

    }



    private void OpenQuestJournal()

    {

        // A null giver key and board -1 are the same arguments a giver-less quest screen receives.
        OpenQuestScreen(null, -1);

    }



    private void OpenQuestScreen(string giverKey, int boardId)

    {

        // All three objects are needed because the screen reads the quest log and character and
        // then blocks player input.
        if (_player == null || _questLog == null || _character == null) return;

        var layer = new CanvasLayer { Name = "Quests", Layer = 9, ProcessMode = Node.ProcessModeEnum.Always };

        AddChild(layer);

        // The seed is cast to int, and GrantQuestReward is passed as the callback the screen uses
        // to pay out rewards.
        var screen = new QubeQraft.UI.QuestScreen(_questLog, _character, giverKey, boardId, (int)GameConfig.Seed, GrantQuestReward);

        screen.Closed += () =>
        {

            layer.QueueFree();

            // The closure checks _player again because it runs later, when the player may no
            // longer exist.
            if (_player != null) { _player.InputBlocked = false; _player.RecaptureMouse(); }

        };

        layer.AddChild(screen);

        _player.InputBlocked = true;

        Input.MouseMode = Input.MouseModeEnum.Visible;

    }



    private void GrantQuestReward(QuestReward reward)

    {

        // Exp and gold are granted only when positive, so zero or negative reward fields are
        // skipped.
        if (reward == null || _player == null) return;

        if (reward.Exp > 0) _player.GainExp(reward.Exp);

        if (reward.Gold > 0) _player.GainCurrency("gold", reward.Gold);

        if (reward.Items != null)

            foreach (var ir in reward.Items)

            {

                // If Min is not below Max, exactly Max is given. For example, Min 5 and Max 3 give
                // 3. Otherwise the roll uses Max + 1 as the upper bound, so Min 2 and Max 4 roll
                // with bounds 2 and 5.
                int n = ir.Min >= ir.Max ? ir.Max : _rng.Next(ir.Min, ir.Max + 1);

                // A count of zero or less is not passed to GainItem.
                if (n > 0) _player.GainItem(ir.ItemId, n);

            }

        QubeQraft.Audio.SoundManager.Instance?.Play(QubeQraft.Audio.SoundManager.Sfx.QuestComplete);

        _player.ShowToast("Zadanie ukończone!");

        QubeQraft.Audio.SoundManager.Instance?.Play(QubeQraft.Audio.SoundManager.Sfx.UiSuccess, 2f);

    }



    // ---------- shop ----------

    private void OpenShop(string npcKey)

    {

        if (_player == null || _inventory == null || _character == null) return;

        var layer = new CanvasLayer { Name = "Shop", Layer = 9, ProcessMode = Node.ProcessModeEnum.Always };

        AddChild(layer);

        // A null key, as used for the generic merchant, gives a null definition, which ShopScreen
        // receives as is.
        var def = NpcDb.Get(npcKey);   // null for the generic Merchant

        // The callback refreshes the wallet HUD after purchases, and it tolerates a player that
        // has since gone.
        var screen = new ShopScreen(_inventory, _character, () => _player?.RefreshWalletHud(), def);

        screen.Closed += () =>
        {

            layer.QueueFree();

            if (_player != null) { _player.InputBlocked = false; _player.RecaptureMouse(); }

        };

        layer.AddChild(screen);

        _player.InputBlocked = true;

        Input.MouseMode = Input.MouseModeEnum.Visible;

    }



    /// <summary>Wymiana marek u NPC z definicji (nazwa i dialog z NpcDb);
    /// po transakcji odświeża HUD portfela.</summary>
    private void OpenMarkExchange(string npcKey)
    {
        if (_player == null || _character == null) return;
        var def = NpcDb.Get(npcKey);
        var layer = new CanvasLayer { Name = "Exchange", Layer = 9, ProcessMode = Node.ProcessModeEnum.Always };
        AddChild(layer);
        // When the key is unknown, def is null, so the exchange screen receives null for both the
        // name and the dialogue.
        var screen = new ExchangeScreen(def?.DisplayName, def?.Dialogue, _character, () => _player?.RefreshWalletHud());
        screen.Closed += () =>
        {
            layer.QueueFree();
            if (_player != null) { _player.InputBlocked = false; _player.RecaptureMouse(); }
        };
        layer.AddChild(screen);
        _player.InputBlocked = true;
        Input.MouseMode = Input.MouseModeEnum.Visible;
    }



    private void OpenNpcDialogue(Node3D npc)

    {

        if (_player == null || npc == null) return;

        string name;

        string[] dialogue = null;

        var buttons = new List<(string label, System.Action action)>();

        // The NPC type picks the title and buttons. A quest giver's own DisplayName wins over the
        // NpcDb name, which wins over the fixed fallback.
        if (npc is QuestGiver giver)

        {

            var def = NpcDb.Get(giver.GiverKey);

            name = giver.DisplayName ?? def?.DisplayName ?? "Zleceniodawca";

            dialogue = def?.Dialogue;

            buttons.Add(("Zadania", () => OpenQuestGiver(giver)));

        }

        else if (npc is Merchant merchant)

        {

            var def = NpcDb.Get(merchant.NpcKey);

            name = def?.DisplayName ?? "Kupiec";

            dialogue = def?.Dialogue;

            // Definitions flagged IsExchange get the mark-exchange button instead of the shop
            // button.
            if (def != null && def.IsExchange) // wymiana marek zamiast Handel

                buttons.Add(("Wymiana marek", () => OpenMarkExchange(merchant.NpcKey)));

            else

                buttons.Add(("Handel", () => OpenShop(merchant.NpcKey)));

        }

        else

        {

            // Any other Node3D falls back to a generic merchant with no dialogue and a shop opened
            // with a null key.
            name = "Kupiec";

            buttons.Add(("Handel", () => OpenShop(null)));

        }

        var layer = new CanvasLayer { Name = "Dialogue", Layer = 9, ProcessMode = Node.ProcessModeEnum.Always };

        AddChild(layer);

        var screen = new DialogueScreen(name, dialogue, buttons);

        screen.Closed += () =>

        {

            layer.QueueFree();

            if (_player != null) { _player.InputBlocked = false; _player.RecaptureMouse(); }

        };

        layer.AddChild(screen);

        _player.InputBlocked = true;

        Input.MouseMode = Input.MouseModeEnum.Visible;

    }



    private void PlaceNpcs()

    {

        if (_world == null) return;

        // World data within radius 2 of the spawn is loaded first, so FindSafeSpawn has terrain to
        // search.
        _world.EnsureDataAround(new Vector3(SpawnX, 0, SpawnZ), 2);

        // With an empty NpcDb, two fixed NPCs are placed and the method returns early, so
        // PlaceMetaNpcs runs only when NpcDb has entries.
        if (!NpcDb.Any)

        {

            AddChild(new Merchant { Name = "Merchant", Position = _world.FindSafeSpawn(11, 8) });

            AddChild(new QuestGiver { Name = "QuestGiver", Position = _world.FindSafeSpawn(5, 8), GiverKey = "capt_marek", DisplayName = "Captain Marek", BoardId = 0 });

            return;

        }

        foreach (var def in NpcDb.Ordered)

        {

            // Each NPC's position comes from its definition's offset from the spawn point, passed
            // through FindSafeSpawn.
            var pos = _world.FindSafeSpawn(SpawnX + def.SpawnDX, SpawnZ + def.SpawnDZ);

            if (def.IsQuestGiver)

                AddChild(new QuestGiver { Name = "Npc_" + def.Key, Position = pos, GiverKey = def.Key, DisplayName = def.DisplayName, BoardId = def.BoardId });

            else

                AddChild(new Merchant { Name = "Npc_" + def.Key, Position = pos, NpcKey = def.Key });

        }

        PlaceMetaNpcs();

    }



    /// <summary>The model style can change at runtime, which requires a scene-wide
    /// rebuild: fresh NPCs, refreshed mob avatars, and the player's own body mesh.</summary>
    private void OnModelStyleChanged()

    {

        if (_world == null || !IsInsideTree()) return;

        // Every node in the "npc" group is queued for freeing, including meta-placed ones, and
        // PlaceNpcs puts them all back.
        foreach (var n in GetTree().GetNodesInGroup("npc")) n.QueueFree();

        // Deferring lets the queued frees finish first, so new NPCs do not coexist with old ones
        // of the same name.
        Callable.From(PlaceNpcs).CallDeferred(); // respawn after the old NPCs are freed

        foreach (var n in GetTree().GetNodesInGroup("mob"))

            if (n is QubeQraft.Mobs.MobAvatar avatar) avatar.RefreshModelStyle();

        // Mob avatars refresh in place, while the player's body mesh is rebuilt.
        _player?.RebuildBodyModel();

    }



    /// <summary>Creative-only: item palette for the active hand. Survival/
    /// hardcore players always use their inventory hotbar.</summary>

    private void OpenItemPalette()

    {

        // When a builder controller exists, its palette opens regardless of game mode.
        if (_builderController != null) { _builderController.OpenPalette(); return; }

        if (_player == null || _player.Mode != GameMode.Creative) return;

        // The palette is built once and kept hidden between uses. Later calls only block input and
        // reopen it.
        if (_creativePalette == null)

        {

            var layer = new CanvasLayer { Name = "CreativePaletteUI", Layer = 9, ProcessMode = Node.ProcessModeEnum.Always };

            AddChild(layer);

            _creativePalette = new BlockPaletteScreen(item => _player?.GiveToActiveHand(item.Id))

            {

                Name = "ItemPalette", AllItems = true, Visible = false

            };

            _creativePalette.Closed += () =>

            {

                if (_player != null) _player.InputBlocked = false;

                // On close, the mouse is set to captured directly rather than through
                // RecaptureMouse.
                Input.MouseMode = Input.MouseModeEnum.Captured;

            };

            layer.AddChild(_creativePalette);

        }

        _player.InputBlocked = true;

        _creativePalette.Open();

        Input.MouseMode = Input.MouseModeEnum.Visible;

    }



    private void PlaceMetaNpcs()

    {

        // Placements come from WorldMetaStore.Current, not from _world.Meta.
        var placed = WorldMetaStore.Current.Npcs;

        if (placed == null || _world == null) return;

        // The list index is passed so that two placements with the same key get distinct node
        // names.
        for (int i = 0; i < placed.Count; i++) SpawnMetaNpc(placed[i], i);

    }



    /// <summary>Places an NPC stored in the world meta at its saved position;
    /// entries with an unknown key are skipped.</summary>
    public void SpawnMetaNpc(NpcPlacement np, int idx)
    {
        // A null placement becomes a lookup of a null key, and an unknown key is skipped.
        var def = NpcDb.Get(np?.Key);
        if (def == null) return;
        var pos = new Vector3(np.X, np.Y, np.Z);
        if (def.IsQuestGiver)
            AddChild(new QuestGiver { Name = $"MetaNpc_{def.Key}_{idx}", Position = pos, GiverKey = def.Key, DisplayName = def.DisplayName, BoardId = def.BoardId });
        else
            AddChild(new Merchant { Name = $"MetaNpc_{def.Key}_{idx}", Position = pos, NpcKey = def.Key });
    }



    // ---------- pojemniki i tablice ----------

    /// <summary>Skrzynia: ekran zawartości skrzyni w danej komórce obok ekwipunku gracza.</summary>

    private void OpenChest(Vector3I cell)

    {

        if (_player == null || _inventory == null || _chests == null) return;

        var layer = new CanvasLayer { Name = "Chest", Layer = 9, ProcessMode = Node.ProcessModeEnum.Always };

        AddChild(layer);

        // GetOrCreate supplies the container for this cell, so opening an empty cell still gives a
        // chest to fill.
        var screen = new ChestScreen(_chests.GetOrCreate(cell), _inventory);

        screen.Closed += () =>
        {
            QubeQraft.Audio.SoundManager.Instance?.Play(QubeQraft.Audio.SoundManager.Sfx.ChestClose);

            layer.QueueFree();

            if (_player != null) { _player.InputBlocked = false; _player.RecaptureMouse(); }

        };

        layer.AddChild(screen);

        _player.InputBlocked = true;

        Input.MouseMode = Input.MouseModeEnum.Visible;

    }



    /// <summary>Tabliczka: prosta edycja tekstu (do 60 znaków).</summary>

    private void OpenSign(Vector3I cell)

    {

        if (_player == null || _signs == null || _world == null) return;

        var layer = new CanvasLayer { Name = "SignEdit", Layer = 9, ProcessMode = Node.ProcessModeEnum.Always };

        AddChild(layer);

        // The dim backdrop stops mouse events, so clicks cannot reach the world or UI behind the
        // editor.
        var dim = new ColorRect { Color = new Color(0f, 0f, 0f, 0.5f), MouseFilter = Control.MouseFilterEnum.Stop };

        dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        layer.AddChild(dim);

        var panel = new PanelContainer

        {

            AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f,

            OffsetLeft = -230, OffsetTop = -70, OffsetRight = 230, OffsetBottom = 70

        };

        panel.AddThemeStyleboxOverride("panel", UiTheme.Panel());

        layer.AddChild(panel);

        var col = new VBoxContainer();

        col.AddThemeConstantOverride("separation", 10);

        panel.AddChild(col);

        col.AddChild(new Label { Text = "Tekst znaku:" });

        // The field starts with the sign's stored text and accepts at most 60 characters.
        var edit = new LineEdit { Text = _signs.Get(cell), MaxLength = 60, CustomMinimumSize = new Vector2(420, 0) };

        col.AddChild(edit);

        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };

        row.AddThemeConstantOverride("separation", 12);

        col.AddChild(row);

        var save = new Button { Text = "Zapisz" };

        var cancel = new Button { Text = "Anuluj" };

        row.AddChild(save);

        row.AddChild(cancel);

        save.Pressed += () =>

        {

            // The text goes through the network request, and the world meta is marked dirty for
            // the next save.
            _net.RequestSetSign(cell.X, cell.Y, cell.Z, edit.Text);

            _world.Meta.DirtyForSave = true;

            // Non-empty text places a floating label one block above the sign. The label entry at
            // that cell is then removed from Meta.TextLabels.
            if (!string.IsNullOrEmpty(edit.Text)) _world.PlaceText(cell + Vector3I.Up, "Tabliczka", edit.Text, new Color(1f, 0.85f, 0.45f));

            _world.Meta.TextLabels.Remove(cell + Vector3I.Up);

            layer.QueueFree();

            if (_player != null) { _player.InputBlocked = false; _player.RecaptureMouse(); }

        };

        // Pressing Enter emits the Save button's Pressed signal, so both paths run the same
        // handler.
        edit.TextSubmitted += _ => save.EmitSignal(BaseButton.SignalName.Pressed); // Enter = zapisz

        cancel.Pressed += () =>

        {

            layer.QueueFree();

            if (_player != null) { _player.InputBlocked = false; _player.RecaptureMouse(); }

        };

        _player.InputBlocked = true;

        Input.MouseMode = Input.MouseModeEnum.Visible;

        // Focus is taken last, after the layer and input state are ready, so typing goes straight
        // into the field.
        edit.GrabFocus();

    }



    // ---------- bench ----------

    /// <summary>--shot-screen=&lt;nazwa&gt;: otwiera wybrane okno (inventory/recipes/skills/
    /// quests/wardrobe/settings/music/pause/shop/chest i inne) do zrzutu ekranu.</summary>
    public void OpenShotScreen(string name)
    {
        // The name is matched case-insensitively, and it must not be null. Unknown names fall
        // through and open nothing.
        switch (name.ToLowerInvariant())
        {
            case "inventory": case "eq": _player?.TouchToggleInventory(); break;
            case "recipes": case "recipebook": _player?.TouchToggleInventory(); _inventoryUI?.DevOpenRecipeBook(); break;
            case "recipefill": _player?.TouchToggleInventory(); _inventoryUI?.DevPickFirstCraftable(); break;
            case "skills": OpenSkills(); break;
            case "quests": case "quest": OpenQuestJournal(); break;
            case "wardrobe": OpenWardrobe(); break;
            // Settings are opened deferred, after the pause menu has been built in the same call.
            case "settings": ShowPauseMenu(); CallDeferred(nameof(OpenInGameSettings)); break;
            case "music": OpenMusicBrowser(); break;
            case "pause": case "menu": ShowPauseMenu(); break;
            // The death screen is filled with fixed sample values and a no-op callback.
            case "death": _deathScreen?.ShowDeath("zabity przez Szkieleta", new[] { "Żelazny miecz", "Skórzany hełm", "12x Mięso", "Różdżka ognia" }, 1840, () => { }); break;
            case "shop": OpenShop(null); break;
            case "chest": OpenChest(new Vector3I(0, 64, 0)); break;
            case "character": case "char": _characterPanel?.Toggle(_character); break;
            case "cheats": case "cheat": _player?.ToggleCheatConsole(); break;
            case "builder": case "kreator": _builderController?.DevOpenPanel(); break;
            case "palette": case "paleta": _builderController?.OpenPalette(); break;
            case "tibia": case "tibiapicker":
                var mps = new MapPreviewSelector();
                // A missing preview path becomes an empty string, which is reported as a load
                // failure.
                string mpng = _shotPreviewPng ?? "";
                // Load takes the PNG path and a JSON path made by appending ".json" to it.
                if (string.IsNullOrEmpty(mpng) || !mps.Load(mpng, mpng + ".json"))
                {
                    GD.PrintErr("[shot] tibiapicker: nie wczytano podglądu z --previewpng=" + mpng);
                    // On failure, the unused selector is freed, since it was never added to the
                    // tree.
                    mps.QueueFree(); break;
                }
                var mpsLayer = new CanvasLayer { Name = "TibiaPickerPreview", Layer = 12, ProcessMode = Node.ProcessModeEnum.Always };
                AddChild(mpsLayer);
                mps.Closed += () => mpsLayer.QueueFree();
                mpsLayer.AddChild(mps);
                break;
            case "dialogue": case "npc":
                // Bez NPC w świecie: sam ekran dialogu.
                var npcLayer = new CanvasLayer { Name = "DialoguePreview", Layer = 12, ProcessMode = Node.ProcessModeEnum.Always };
                AddChild(npcLayer);
                var npcScreen = new DialogueScreen("Kapitan Marek", new[] { "Witaj, podróżniku. Morze dziś spokojne.", "Statek odpływa o świcie." },
                    new List<(string label, System.Action action)> { ("Handel", () => { }), ("Zadania", () => { }) });
                npcScreen.Closed += () => npcLayer.QueueFree();
                npcLayer.AddChild(npcScreen);
                break;
            case "tutorial":
                var tutLayer = new CanvasLayer { Name = "TutorialPreview", Layer = 12, ProcessMode = Node.ProcessModeEnum.Always };
                AddChild(tutLayer);
                tutLayer.AddChild(new QubeQraft.UI.TutorialScreen());
                break;
            case "tibiaimport":
                var impLayer = new CanvasLayer { Name = "TibiaImportPreview", Layer = 12, ProcessMode = Node.ProcessModeEnum.Always };
                AddChild(impLayer);
                var impScreen = new QubeQraft.UI.TibiaImportScreen();
                impScreen.Closed += () => impLayer.QueueFree();
                impLayer.AddChild(impScreen);
                break;
            case "admincon":
                var conLayer = new CanvasLayer { Name = "AdminConPreview", Layer = 12 };
                AddChild(conLayer);
                var con = new QubeQraft.UI.AdminConsole { Name = "AdminConsolePreview" };
                conLayer.AddChild(con);
                // Setup receives the player before Open is called.
                con.Setup(_player);
                con.Open();
                break;
        }
    }

}
