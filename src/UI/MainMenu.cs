/*
 * Builds the main menu: a fixed button column on the left opens a right-hand section panel whose
 * contents are thrown away and rebuilt on every `OpenSection`. Settings and the Tibia import run
 * as overlays held in `_overlay`, which blocks both menu input and a second overlay. Every route
 * into a game (playing or hosting a world, creating one, joining a server, entering the builder
 * after an import) writes its `GameConfig` fields and then calls `Start`. LAN scans and single
 * pings share one `ServerProbe`, and its results collect in `_foundServers`, which outlives
 * section rebuilds. A bottom row drives `UpdateChecker`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QubeQraft.Character;
using QubeQraft.Core;
using QubeQraft.Cosmetics;
using QubeQraft.Net;
using QubeQraft.Persistence;
using QubeQraft.World;

namespace QubeQraft.UI;

/// <summary>
/// Main menu over the realm panorama: worlds (play, host, new, copy, delete, export, import),
/// multiplayer (saved servers, LAN scan, join by address), character (name, class, outfit),
/// settings, the Tibia map import and the full-version offer. Before Play it fills GameConfig
/// (always the session Kind); a join error left by the last session is shown once and cleared.
/// </summary>
public partial class MainMenu : Control
{
    /// <summary>GameConfig is filled; Main frees the menu and starts the session.</summary>
    public event Action? Play;

    /// <summary>
    /// Assigned in `_Ready`. The `null!` initialisers on these fields only hold until then.
    /// </summary>
    private MenuPanorama _panorama = null!;
    /// <summary>
    /// Hidden until a section opens or the store reports a status.
    /// </summary>
    private PanelContainer _sectionPanel = null!;
    /// <summary>
    /// The section body. `OpenSection` empties and refills it.
    /// </summary>
    private VBoxContainer _section = null!;
    private Label _sectionTitle = null!;
    private Label _status = null!;
    /// <summary>
    /// Non-null while the settings or Tibia import screen is open. Input handling and the other
    /// overlay's opener both check it.
    /// </summary>
    private Control? _overlay;
    /// <summary>
    /// Name of the open section, or null. Cancel handling and the probe's `Finished` callback read
    /// it.
    /// </summary>
    private string? _current;

    // Worlds
    private string? _selectedWorld;
    // Multiplayer
    private ServerProbe _probe = null!;
    /// <summary>
    /// True from `_probe.Begin` until the probe reports `Finished`, so `Begin` is not called a
    /// second time while one listening window is open.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Exists only while the multiplayer section is built, and is set back to null on each
    /// `OpenSection`. That keeps `OnServerFound` from adding rows to a container that was removed.
    /// </summary>
    private VBoxContainer? _found;
    /// <summary>
    /// Keyed by "ip:gamePort". It survives section rebuilds, so a reopened multiplayer section
    /// shows earlier results again. Only `ScanLan` clears it.
    /// </summary>
    private readonly Dictionary<string, ServerProbe.ServerInfo> _foundServers = new();
    // Updates
    private UpdateChecker _updates = null!;
    private Label _updateLabel = null!;
    private Button _updateBtn = null!;
    private ProgressBar _updateProgress = null!;

    public override void _Ready()
    {
        // Applies the shared UI theme before any child controls are built.
        Theme = UiTheme.Get();
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Realm panorama: its texture is the menu's backdrop.
        _panorama = new MenuPanorama { Name = "Panorama" };
        AddChild(_panorama);
        // The panorama's texture node is added as a separate child right after the panorama, so it
        // sits beneath every control added later.
        AddChild(_panorama.Background);
        // The shade ignores the mouse, so clicks pass through the dim layer to the controls.
        var shade = new ColorRect { Color = new Color(0f, 0f, 0f, 0.25f), MouseFilter = MouseFilterEnum.Ignore };
        shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(shade);

        // Controls added later draw on top, so this order stacks the button column, then the
        // section panel, then the update row above the backdrop.
        BuildMainColumn();
        BuildSectionPanel();
        BuildUpdateRow();

        _probe = new ServerProbe { Name = "ServerProbe" };
        // Each reply from the probe goes through `OnServerFound`.
        _probe.Result = OnServerFound;
        // The count message only appears if the multiplayer section is still the one open.
        _probe.Finished = () =>
        {
            _scanning = false;
            if (_current == "multiplayer") SetStatus(_foundServers.Count == 0 ? "Nie znaleziono serwerów." : $"Znaleziono serwerów: {_foundServers.Count}.");
        };
        AddChild(_probe);

        // Reapplies the theme and the panel's frame style whenever `UiTheme` reports a frame
        // change.
        Action refreshFrame = () =>
        {
            Theme = UiTheme.Get();
            _sectionPanel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        };
        UiTheme.FrameChanged += refreshFrame;
        // The handler is removed on exit, because the `UiTheme` event outlives this menu.
        TreeExiting += () => UiTheme.FrameChanged -= refreshFrame;
        // The store's answers to "Kup" and "Przywróć zakup" go to the status line.
        Action<string, bool> storeStatus = (text, _) => { _sectionPanel.Visible = true; SetStatus(text); };
        // Any store message also reveals the section panel, so the status line is visible. The
        // bool argument is ignored.
        Core.Store.StoreBilling.Status += storeStatus;
        TreeExiting += () => Core.Store.StoreBilling.Status -= storeStatus;

        // A failed join (or a rejected character) reloads into the menu with a reason: shown once.
        if (!string.IsNullOrEmpty(GameConfig.JoinError))
        {
            string err = GameConfig.JoinError;
            GameConfig.JoinError = null;
            // Opens the multiplayer section behind the message, so the player can retry straight
            // away.
            OpenSection("multiplayer");
            ShowMessage("Nie udało się dołączyć", err);
        }
        else UiNav.FocusFirst(this);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // While an overlay is open, it handles its own keys.
        if (_overlay != null) return;
        // Accept is consumed only when `UiNav.TryAccept` handled it.
        if (e.IsActionPressed("ui_accept") && UiNav.TryAccept(GetViewport(), e))
        { AcceptEvent(); return; }
        // Cancel closes an open section; with no section open it is left unhandled.
        if (e.IsActionPressed("ui_cancel") && _current != null)
        {
            CloseSection();
            AcceptEvent();
        }
    }

    /// <summary>Opens a section by name (--screen mainmenu:&lt;section&gt;): play/worlds, newworld,
    /// multiplayer, character, settings, tibia, store.</summary>
    public void DevOpenSection(string section)
    {
        // Names are trimmed and lower-cased before matching. An unknown name only prints an error.
        switch ((section ?? "").Trim().ToLowerInvariant())
        {
            case "play": case "worlds": OpenSection("worlds"); break;
            case "newworld": OpenSection("newworld"); break;
            case "multiplayer": OpenSection("multiplayer"); break;
            case "character": OpenSection("character"); break;
            case "settings": OpenSettings(); break;
            case "tibia": OpenTibiaImport(); break;
            case "store": StorePurchaseDialog.Open(this); break;
            default: GD.PrintErr($"[menu] nieznana sekcja: {section}"); break;
        }
    }

    // ---------------------------------------------------------------- layout

    private void BuildMainColumn()
    {
        // Anchored to the left edge and centred vertically: 340 px wide (offsets 48 to 388) and
        // 520 px tall (offsets -260 to 260).
        var col = new VBoxContainer
        {
            AnchorLeft = 0f, AnchorRight = 0f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = 48, OffsetRight = 388, OffsetTop = -260, OffsetBottom = 260,
        };
        col.AddThemeConstantOverride("separation", 10);
        AddChild(col);

        var title = new Label { Text = "Qubelands", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 54);
        title.AddThemeColorOverride("font_color", UiTheme.Gold);
        UiTheme.OutlineLabel(title, 10);
        col.AddChild(title);
        // A fixed 12 px spacer between the title and the buttons.
        col.AddChild(new Control { CustomMinimumSize = new Vector2(0, 12) });

        MainButton(col, "Graj", () => OpenSection("worlds"));
        MainButton(col, "Gra wieloosobowa", () => OpenSection("multiplayer"));
        MainButton(col, "Postać", () => OpenSection("character"));
        MainButton(col, "Ustawienia", OpenSettings);
        MainButton(col, "Import mapy Tibii", OpenTibiaImport);
        // The full-version button is only added when `StorePurchaseDialog` says to offer it.
        if (StorePurchaseDialog.ShouldOffer)
        {
            var buy = MainButton(col, "💎 Pełna wersja", () => StorePurchaseDialog.Open(this));
            buy.AddThemeColorOverride("font_color", new Color(1.0f, 0.88f, 0.45f));
        }
        MainButton(col, "Wyjście", () => GetTree().Quit());
    }

    /// <summary>
    /// Returns the button so a caller can restyle it, as the full-version button does.
    /// </summary>
    private static Button MainButton(Container parent, string text, Action onPressed)
    {
        var b = new Button { Text = text, CustomMinimumSize = new Vector2(0, 48) };
        b.AddThemeFontSizeOverride("font_size", 22);
        b.Pressed += onPressed;
        parent.AddChild(b);
        return b;
    }

    private void BuildSectionPanel()
    {
        // Spans from 430 px in to 40 px from the right edge. That starts past the button column's
        // right edge at 388 px, so both stay visible.
        _sectionPanel = new PanelContainer
        {
            AnchorLeft = 0f, AnchorRight = 1f, AnchorTop = 0f, AnchorBottom = 1f,
            OffsetLeft = 430, OffsetRight = -40, OffsetTop = 40, OffsetBottom = -70,
            Visible = false,
        };
        _sectionPanel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        AddChild(_sectionPanel);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        _sectionPanel.AddChild(col);
        var head = new HBoxContainer();
        col.AddChild(head);
        _sectionTitle = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _sectionTitle.AddThemeFontSizeOverride("font_size", 26);
        head.AddChild(_sectionTitle);
        // The close button takes no focus, so keyboard navigation stays inside the section.
        var close = new Button { Text = "✕", CustomMinimumSize = new Vector2(40, 36), FocusMode = FocusModeEnum.None };
        close.Pressed += CloseSection;
        head.AddChild(close);

        // `FollowFocus` scrolls the section to the control that currently has focus.
        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            FollowFocus = true,
        };
        col.AddChild(scroll);
        _section = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _section.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_section);

        // The status line sits below the scroll area, so it stays visible however long the section
        // is.
        _status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _status.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.5f));
        col.AddChild(_status);
    }

    private void BuildUpdateRow()
    {
        _updates = new UpdateChecker { Name = "Updates" };
        AddChild(_updates);
        var row = new HBoxContainer
        {
            AnchorLeft = 0f, AnchorRight = 1f, AnchorTop = 1f, AnchorBottom = 1f,
            OffsetLeft = 20, OffsetRight = -20, OffsetTop = -52, OffsetBottom = -12,
        };
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);
        var check = new Button { Text = "Sprawdź aktualizacje", FocusMode = FocusModeEnum.None };
        // Shows a "checking" text right away. `StatusChanged` replaces it when the check answers.
        check.Pressed += () => { _updateLabel.Text = "sprawdzam…"; _updates.CheckAsync(); };
        row.AddChild(check);
        _updateBtn = new Button { Text = "Aktualizuj", Visible = false, FocusMode = FocusModeEnum.None };
        // Disabled while the update starts. The next `StatusChanged` enables it again.
        _updateBtn.Pressed += () => { _updateBtn.Disabled = true; _updates.StartUpdate(); };
        row.AddChild(_updateBtn);
        // Progress runs from 0 to 1.
        _updateProgress = new ProgressBar { MinValue = 0, MaxValue = 1, Step = 0.001, CustomMinimumSize = new Vector2(160, 14), Visible = false, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        row.AddChild(_updateProgress);
        _updateLabel = new Label { VerticalAlignment = VerticalAlignment.Center };
        UiTheme.OutlineLabel(_updateLabel);
        row.AddChild(_updateLabel);

        _updates.StatusChanged += (text, hasUpdate) =>
        {
            _updateLabel.Text = text;
            // The update button only shows when the checker reports an update.
            _updateBtn.Visible = hasUpdate;
            _updateBtn.Disabled = false;
        };
        _updates.DownloadProgress += p =>
        {
            // The bar hides once progress reaches 1, and negative values are shown as 0.
            _updateProgress.Visible = p < 1f;
            _updateProgress.Value = p < 0f ? 0 : p;
        };
    }

    // ---------------------------------------------------------------- sections

    private void OpenSection(string name)
    {
        // Resets the status and rebuilds the body from scratch. Only the four names in the switch
        // add content; any other name leaves the body empty.
        _current = name;
        _sectionPanel.Visible = true;
        SetStatus("");
        // Each old child is removed before it is freed, so the new content and `UiNav.FocusFirst`
        // never see nodes that are still waiting to be freed.
        foreach (Node c in _section.GetChildren()) { _section.RemoveChild(c); c.QueueFree(); }
        // The LAN result list was just removed, so the reference is dropped until
        // `BuildMultiplayer` creates a new one.
        _found = null;
        switch (name)
        {
            case "worlds": BuildWorlds(); break;
            case "newworld": BuildNewWorld(); break;
            case "multiplayer": BuildMultiplayer(); break;
            case "character": BuildCharacter(); break;
        }
        UiNav.FocusFirst(_section);
    }

    private void CloseSection()
    {
        _current = null;
        _sectionPanel.Visible = false;
        // Focus returns to the button column.
        UiNav.FocusFirst(this);
    }

    /// <summary>
    /// A null status text becomes an empty string.
    /// </summary>
    private void SetStatus(string text) => _status.Text = text ?? "";

    // ---------- worlds

    private void BuildWorlds()
    {
        _sectionTitle.Text = "Światy";
        var worlds = SaveManager.ListWorlds();
        // Keeps the selection if that world still exists; otherwise it falls back to the first
        // listed world, or to null when there are none.
        if (_selectedWorld == null || !worlds.Contains(_selectedWorld))
            _selectedWorld = worlds.Count > 0 ? worlds[0] : null;

        var actions = new HFlowContainer();
        actions.AddThemeConstantOverride("h_separation", 6);
        actions.AddThemeConstantOverride("v_separation", 6);
        _section.AddChild(actions);
        // Buttons that act on a selection are disabled when there is no world. "New" and "Import"
        // always stay enabled.
        bool any = _selectedWorld != null;
        ActionButton(actions, "▶ Graj", () => PlayWorld(SessionKind.SinglePlayer), any);
        ActionButton(actions, "Hostuj w sieci", () => PlayWorld(SessionKind.Host), any);
        ActionButton(actions, "Nowy świat", () => OpenSection("newworld"), true);
        ActionButton(actions, "Kopiuj", CopySelected, any);
        ActionButton(actions, "Usuń", DeleteSelected, any);
        ActionButton(actions, "Eksportuj", ExportSelected, any);
        ActionButton(actions, "Importuj…", ImportWorld, true);

        if (worlds.Count == 0)
        {
            var none = new Label { Text = "Brak zapisanych światów — utwórz nowy.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            none.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
            _section.AddChild(none);
            return;
        }
        // The shared `ButtonGroup` makes the world buttons exclusive toggles, so exactly one shows
        // as pressed.
        var group = new ButtonGroup();
        foreach (var w in worlds)
        {
            string name = w;
            ulong? seed = SaveManager.PeekSeed(name);
            ulong mtime = SaveManager.ModifiedTime(name);
            // A modified time of 0 shows as a dash.
            string when = mtime > 0 ? Time.GetDatetimeStringFromUnixTime((long)mtime, true) : "—";
            // Sandbox-theme worlds get a builder tag in their label.
            bool builder = WorldMetaStore.Load(name).ThemeOrDefault == WorldTheme.Sandbox;
            var b = new Button
            {
                Text = $"{name}{(builder ? "   [kreator]" : "")}\nziarno {(seed.HasValue ? ((long)seed.Value).ToString() : "?")} · zapisano {when}",
                ToggleMode = true,
                ButtonGroup = group,
                ButtonPressed = name == _selectedWorld,
                Alignment = HorizontalAlignment.Left,
                CustomMinimumSize = new Vector2(0, 72),
                Icon = Thumbnail(name),
                ExpandIcon = true,
            };
            b.Toggled += on => { if (on) _selectedWorld = name; };
            _section.AddChild(b);
        }
    }

    private static Texture2D? Thumbnail(string world)
    {
        // Returns null when the map image file is missing or fails to load, and the button then
        // shows no icon.
        string path = $"user://saves/{world}.map.png";
        if (!FileAccess.FileExists(path)) return null;
        var img = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));
        return img == null ? null : ImageTexture.CreateFromImage(img);
    }

    private static void ActionButton(Container parent, string text, Action onPressed, bool enabled)
    {
        var b = new Button { Text = text, Disabled = !enabled, CustomMinimumSize = new Vector2(0, 38) };
        b.Pressed += onPressed;
        parent.AddChild(b);
    }

    private void PlayWorld(SessionKind kind)
    {
        if (_selectedWorld == null) return;
        var meta = WorldMetaStore.Load(_selectedWorld);
        GameConfig.WorldName = _selectedWorld;
        // Only a seed found in the save replaces `GameConfig.Seed`. Otherwise the previous value
        // stays.
        if (SaveManager.PeekSeed(_selectedWorld) is ulong seed) GameConfig.Seed = (long)seed;
        // Clears template choices left from the new-world form or the Tibia import, so the saved
        // world loads as it is.
        GameConfig.WorldTemplateKey = null;
        GameConfig.PendingImportTemplateKey = null;
        // A world authored in the builder (sandbox theme) opens with the builder tools again.
        GameConfig.BuilderMode = meta.ThemeOrDefault == WorldTheme.Sandbox;
        Start(kind);
    }

    private void CopySelected()
    {
        string from = _selectedWorld;
        if (from == null) return;
        // Suggests the source name with a "_kopia" suffix as the copy's name.
        AskName("Kopiuj świat", "Nazwa kopii:", from + "_kopia", to =>
        {
            // Sanitises the chosen name first, then refuses it if a world with that name already
            // exists.
            string target = WorldMetaStore.Sanitize(to);
            if (SaveManager.ListWorlds().Contains(target)) { SetStatus($"Świat „{target}” już istnieje."); return; }
            // `CopyWorld` returns the number of files copied. With 0, the selection stays on the
            // source world.
            int n = WorldFiles.CopyWorld(from, target);
            _selectedWorld = n > 0 ? target : from;
            OpenSection("worlds");
            SetStatus(n > 0 ? $"Skopiowano „{from}” → „{target}” ({n} plików)." : "Nie skopiowano żadnego pliku.");
        });
    }

    private void DeleteSelected()
    {
        string name = _selectedWorld;
        if (name == null) return;
        var dlg = new ConfirmationDialog
        {
            Title = "Usuń świat",
            DialogText = $"Usunąć świat „{name}” razem z zapisem, skrzyniami i działkami?\nTego nie da się cofnąć.",
            OkButtonText = "Usuń",
            CancelButtonText = "Anuluj",
            Theme = UiTheme.Get(),
        };
        dlg.Confirmed += () =>
        {
            // Deletion only runs after the dialog is confirmed. The selection is then cleared, and
            // the rebuild picks the first remaining world.
            WorldFiles.DeleteWorld(name);
            _selectedWorld = null;
            OpenSection("worlds");
            SetStatus($"Usunięto świat „{name}”.");
        };
        Popup(dlg);
    }

    private void ExportSelected()
    {
        if (_selectedWorld == null) return;
        // `ExportWorld` returns a path, or null when there is nothing to export.
        string path = WorldFiles.ExportWorld(_selectedWorld);
        SetStatus(path != null ? "Wyeksportowano: " + path : "Brak plików świata do eksportu.");
    }

    private void ImportWorld()
    {
        var dlg = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.OpenFile,
            Access = FileDialog.AccessEnum.Filesystem,
            Title = "Importuj świat (.qqworld)",
            Theme = UiTheme.Get(),
            Filters = new[] { "*.qqworld ; Świat Qubelands" },
        };
        dlg.FileSelected += path =>
        {
            // The dialog frees itself on selection as well as on cancel.
            dlg.QueueFree();
            // The file's base name is sanitised and then made unique. For example,
            // `castle.qqworld` becomes `castle`, or `castle_2` if `castle` already exists.
            string name = FreeWorldName(WorldMetaStore.Sanitize(path.GetFile().GetBaseName()));
            // Returns the number of imported files. With 0 the selection is left unchanged.
            int n = WorldFiles.ImportWorld(path, name);
            if (n > 0) _selectedWorld = name;
            OpenSection("worlds");
            SetStatus(n > 0 ? $"Zaimportowano świat „{name}” ({n} plików)." : "To nie jest plik świata (.qqworld) albo jest pusty.");
        };
        dlg.Canceled += dlg.QueueFree;
        AddChild(dlg);
        dlg.PopupCentered(new Vector2I(840, 560));
    }

    /// <summary>The name itself when free, else name_2, name_3… (an import never overwrites a world).</summary>
    private static string FreeWorldName(string name)
    {
        // Counts upward from 2 until a free name is found: with `a` and `a_2` taken, the result is
        // `a_3`.
        var existing = SaveManager.ListWorlds();
        if (!existing.Contains(name)) return name;
        int i = 2;
        while (existing.Contains($"{name}_{i}")) i++;
        return $"{name}_{i}";
    }

    // ---------- new world

    private void BuildNewWorld()
    {
        _sectionTitle.Text = "Nowy świat";
        // The suggested default name is already unique.
        var name = new LineEdit { Text = FreeWorldName("nowy_swiat"), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _section.AddChild(Labeled("Nazwa świata", name));
        var seed = new LineEdit { PlaceholderText = "losowe", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _section.AddChild(Labeled("Ziarno", seed));

        var templates = TemplateKeys();
        var tpl = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Item 0 means "no template", so template `i` sits at item `i`+1. The create handler
        // subtracts one to undo that shift.
        tpl.AddItem("— brak (świat z ziarna) —");
        foreach (var t in templates) tpl.AddItem(t);
        _section.AddChild(Labeled("Szablon mapy", tpl));

        var builder = new CheckBox { Text = "Świat kreatora (płaska mapa do budowania struktur)" };
        _section.AddChild(builder);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        _section.AddChild(row);
        ActionButton(row, "Utwórz i graj", () =>
        {
            // The duplicate check uses the sanitised name, while the empty check looks at the raw
            // text.
            string n = WorldMetaStore.Sanitize(name.Text.Trim());
            if (string.IsNullOrWhiteSpace(name.Text)) { SetStatus("Podaj nazwę świata."); return; }
            if (SaveManager.ListWorlds().Contains(n)) { SetStatus($"Świat „{n}” już istnieje — wybierz inną nazwę."); return; }
            GameConfig.WorldName = n;
            // See `ParseSeed` for how blank, numeric and other text map to a seed.
            GameConfig.Seed = ParseSeed(seed.Text);
            GameConfig.WorldTemplateKey = tpl.Selected > 0 ? templates[tpl.Selected - 1] : null;
            GameConfig.BuilderMode = builder.ButtonPressed;
            GameConfig.PendingImportTemplateKey = null;
            // Selects the new world, so the worlds list opens on it later.
            _selectedWorld = n;
            Start(SessionKind.SinglePlayer);
        }, true);
        ActionButton(row, "Wróć", () => OpenSection("worlds"), true);
    }

    /// <summary>Blank = random; a number is used as is; other text gives a stable hash of it.</summary>
    private static long ParseSeed(string text)
    {
        text = (text ?? "").Trim();
        // A blank seed combines 31 random bits times 4096 with 12 more random bits, giving a
        // non-negative value below 2^43.
        if (text.Length == 0) return (long)(GD.Randi() & 0x7fffffff) * 4096 + (GD.Randi() & 0xfff);
        // Numeric text is used unchanged, negative numbers included.
        if (long.TryParse(text, out long v)) return v;
        // FNV-1a: the same text gives the same world on every machine and run.
        ulong h = 14695981039346656037UL;
        foreach (char c in text) { h ^= c; h *= 1099511628211UL; }
        // Shifting right by one clears the top bit, so the hash fits in a non-negative `long`.
        return (long)(h >> 1);
    }

    /// <summary>World templates: saved ones (user://world_templates/*.dat) and built-in
    /// res://templates/*.qqworld — the two places WorldTemplateStore.Materialize looks in.</summary>
    private static List<string> TemplateKeys()
    {
        // Case-insensitive and sorted, so a key found in both folders is listed only once.
        var keys = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        void Scan(string dir, string ext)
        {
            // `using` disposes the directory handle, and a folder that cannot be opened is
            // skipped.
            using var da = DirAccess.Open(dir);
            if (da == null) return;
            da.ListDirBegin();
            // `GetNext` returns an empty string once the listing is done.
            for (string f = da.GetNext(); f != ""; f = da.GetNext())
                if (!da.CurrentIsDir() && f.EndsWith(ext)) keys.Add(f[..^ext.Length]);
            da.ListDirEnd();
        }
        Scan("user://world_templates", ".dat");
        Scan("res://templates", ".qqworld");
        return keys.ToList();
    }

    // ---------- multiplayer

    private void BuildMultiplayer()
    {
        _sectionTitle.Text = "Gra wieloosobowa";

        _section.AddChild(Heading("Dołącz przez adres"));
        var addrRow = new HBoxContainer();
        addrRow.AddThemeConstantOverride("separation", 6);
        var addr = new LineEdit
        {
            Text = GameConfig.Address == "127.0.0.1" ? "" : GameConfig.Address,
            PlaceholderText = $"adres[:port]  (domyślny port {GameConfig.Port})",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        addrRow.AddChild(addr);
        ActionButton(addrRow, "Dołącz", () => JoinText(addr.Text), true);
        // Pressing Enter in the field joins the same way the button does.
        addr.TextSubmitted += t => JoinText(t);
        _section.AddChild(addrRow);

        _section.AddChild(Heading("Zapisane serwery"));
        var list = ServerListSave.Load();
        if (list.Count == 0) _section.AddChild(Dim("Lista jest pusta."));
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            // Copies the loop index so each remove button deletes its own row.
            int index = i;
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            var l = new Label { Text = $"{e.Name} — {e.Address}:{e.Port}", SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true };
            row.AddChild(l);
            ActionButton(row, "Dołącz", () => Join(e.Address, e.Port), true);
            ActionButton(row, "Sprawdź", () => PingServer(e.Address, e.Port), true);
            // Removes the entry, then rebuilds the section so the list matches the saved file.
            ActionButton(row, "Usuń", () => { ServerListSave.RemoveAt(index); OpenSection("multiplayer"); }, true);
            _section.AddChild(row);
        }

        _section.AddChild(Heading("Dodaj serwer"));
        var addRow = new HBoxContainer();
        addRow.AddThemeConstantOverride("separation", 6);
        var sName = new LineEdit { PlaceholderText = "nazwa", CustomMinimumSize = new Vector2(140, 0) };
        var sAddr = new LineEdit { PlaceholderText = "adres", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var sPort = new LineEdit { Text = GameConfig.Port.ToString(), CustomMinimumSize = new Vector2(80, 0) };
        addRow.AddChild(sName);
        addRow.AddChild(sAddr);
        addRow.AddChild(sPort);
        ActionButton(addRow, "Dodaj", () =>
        {
            if (string.IsNullOrWhiteSpace(sAddr.Text)) { SetStatus("Podaj adres serwera."); return; }
            // Accepts only ports from 1 to 65535. Anything else falls back to the default game
            // port.
            int port = int.TryParse(sPort.Text, out int p) && p > 0 && p < 65536 ? p : GameConfig.Port;
            ServerListSave.Add(sName.Text, sAddr.Text.Trim(), port);
            OpenSection("multiplayer");
            SetStatus("Dodano serwer.");
        }, true);
        _section.AddChild(addRow);

        _section.AddChild(Heading("Sieć lokalna"));
        ActionButton(_section, "Szukaj serwerów w sieci lokalnej", ScanLan, true);
        _found = new VBoxContainer();
        _found.AddThemeConstantOverride("separation", 4);
        _section.AddChild(_found);
        // Shows servers found earlier again, since the result dictionary outlived the last
        // rebuild.
        foreach (var info in _foundServers.Values) AddFoundRow(info);
        _section.AddChild(Dim("Aby zagrać ze znajomymi, hostuj świat w zakładce „Graj”."));
    }

    private void ScanLan()
    {
        // A new scan drops all earlier results and their rows.
        _foundServers.Clear();
        if (_found != null) foreach (Node c in _found.GetChildren()) c.QueueFree();
        // Opens the probe's listening window only once. `Finished` reopens the way by clearing
        // `_scanning`.
        if (!_scanning) { _scanning = true; _probe.Begin(); }
        _probe.ScanLan();
        SetStatus("Szukam serwerów…");
    }

    private void PingServer(string address, int port)
    {
        // One listening window serves both the LAN scan and direct queries.
        if (!_scanning) { _scanning = true; _probe.Begin(); }
        _probe.Ping(address, port);
        SetStatus($"Pytam {address}:{port}…");
    }

    private void OnServerFound(ServerProbe.ServerInfo info)
    {
        // A repeat reply from the same ip and port replaces the stored info without adding a
        // second row.
        string key = $"{info.Ip}:{info.GamePort}";
        bool isNew = !_foundServers.ContainsKey(key);
        _foundServers[key] = info;
        if (isNew && _found != null) AddFoundRow(info);
    }

    private void AddFoundRow(ServerProbe.ServerInfo info)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        row.AddChild(new Label
        {
            Text = $"{info.Name} — {info.Ip}:{info.GamePort}   ({info.Players}/{info.Max})",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
        });
        // A server that reports no game port is joined on the default port.
        ActionButton(row, "Dołącz", () => Join(info.Ip, info.GamePort > 0 ? info.GamePort : GameConfig.Port), true);
        _found!.AddChild(row);
    }

    private void JoinText(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) { SetStatus("Podaj adres serwera."); return; }
        // "host:port"; without a port (or with a bad one) the default game port is used.
        int colon = text.LastIndexOf(':');
        int port = GameConfig.Port;
        if (colon > 0 && int.TryParse(text[(colon + 1)..], out int p) && p > 0 && p < 65536)
        {
            port = p;
            text = text[..colon];
        }
        Join(text, port);
    }

    private void Join(string address, int port)
    {
        // Joining clears the builder and template choices, so a client session carries none of
        // them over.
        GameConfig.Address = address;
        GameConfig.Port = port;
        GameConfig.BuilderMode = false;
        GameConfig.WorldTemplateKey = null;
        GameConfig.PendingImportTemplateKey = null;
        Start(SessionKind.Client);
    }

    // ---------- character

    private void BuildCharacter()
    {
        _sectionTitle.Text = "Postać";
        var name = new LineEdit { Text = GameConfig.CharacterName ?? "", PlaceholderText = "hero", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _section.AddChild(Labeled("Imię postaci", name));

        var classes = ClassDb.All().ToList();
        var cls = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // The label shows the display name or the key, with the role added when the class has one.
        foreach (var c in classes) cls.AddItem(string.IsNullOrEmpty(c.Role) ? c.DisplayName ?? c.Key : $"{c.DisplayName ?? c.Key} — {c.Role}");
        // Preselects the configured class by a case-insensitive key match, and falls back to the
        // first class.
        int ci = classes.FindIndex(c => string.Equals(c.Key, GameConfig.ClassKey, StringComparison.OrdinalIgnoreCase));
        if (classes.Count > 0) cls.Selected = ci >= 0 ? ci : 0;
        _section.AddChild(Labeled("Klasa", cls));

        // A new character starts with one of the free outfits; the rest are bought in the wardrobe.
        var outfits = OutfitDb.All().Where(o => !o.Hidden && o.Price <= 0).ToList();
        var outfit = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        foreach (var o in outfits) outfit.AddItem(o.DisplayName ?? o.Key);
        int oi = outfits.FindIndex(o => string.Equals(o.Key, GameConfig.OutfitKey, StringComparison.OrdinalIgnoreCase));
        if (outfits.Count > 0) outfit.Selected = oi >= 0 ? oi : 0;
        _section.AddChild(Labeled("Strój", outfit));

        var info = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _section.AddChild(info);

        // Runs on every edit and writes straight into `GameConfig`. There is no separate confirm
        // step.
        void Apply()
        {
            string n = name.Text.Trim();
            // An empty name becomes "hero".
            GameConfig.CharacterName = n.Length > 0 ? n : "hero";
            if (cls.Selected >= 0 && cls.Selected < classes.Count) GameConfig.ClassKey = classes[cls.Selected].Key;
            if (outfit.Selected >= 0 && outfit.Selected < outfits.Count) GameConfig.OutfitKey = outfits[outfit.Selected].Key;
            // An existing save keeps its own class and outfit; the pickers apply to a new character only.
            bool exists = CharacterSaveManager.Exists(GameConfig.CharacterName);
            cls.Disabled = exists;
            outfit.Disabled = exists;
            string classKey = GameConfig.ClassKey;
            if (exists)
            {
                var saved = CharacterSaveManager.Load(GameConfig.CharacterName);
                if (saved != null)
                {
                    // An existing save's class, not the picker's, decides the menu frame.
                    classKey = saved.ClassKey;
                    info.Text = $"Istniejąca postać: {saved.ClassName}, poziom {saved.Level}"
                              + (saved.Untrusted ? "  [!] zapis niezaufany" : "") + ".";
                }
                else info.Text = "Istniejąca postać (zapisu nie da się wczytać).";
            }
            else info.Text = "Nowa postać — powstanie przy pierwszym wejściu do gry.";
            // The menu frame follows the chosen class, like in game.
            UiTheme.CurrentClassKey = classKey ?? "";
            UiTheme.ApplyFrameFromSettings();
        }
        name.TextChanged += _ => Apply();
        cls.ItemSelected += _ => Apply();
        outfit.ItemSelected += _ => Apply();
        // Runs once at build time, so the info text, the picker state and the frame match the
        // current name.
        Apply();
    }

    // ---------- overlays: settings, Tibia import, dialogs

    private void OpenSettings()
    {
        // Only one overlay can be open at a time.
        if (_overlay != null) return;
        var screen = new SettingsScreen();
        // Closing frees the screen, clears `_overlay` and returns focus to the menu.
        screen.Closed += () => { screen.QueueFree(); _overlay = null; UiNav.FocusFirst(this); };
        _overlay = screen;
        AddChild(screen);
    }

    private void OpenTibiaImport()
    {
        if (_overlay != null) return;
        var screen = new TibiaImportScreen();
        // Filled by `EnterBuilderRequested` before `Closed`. If it stays null, closing only
        // returns to the menu.
        string? enterKey = null;
        screen.EnterBuilderRequested += key => enterKey = key;
        screen.Closed += () =>
        {
            screen.QueueFree();
            _overlay = null;
            if (enterKey == null) { UiNav.FocusFirst(this); return; }
            // The imported structure is placed in a builder world of its own, never in a
            // survival world.
            GameConfig.PendingImportTemplateKey = enterKey;
            GameConfig.BuilderMode = true;
            // The builder world is named "kreator_" plus the template key, after sanitising.
            GameConfig.WorldName = WorldMetaStore.Sanitize("kreator_" + enterKey);
            GameConfig.WorldTemplateKey = null;
            Start(SessionKind.SinglePlayer);
        };
        _overlay = screen;
        AddChild(screen);
    }

    private void ShowMessage(string title, string text)
    {
        var dlg = new AcceptDialog { Title = title, DialogText = text, OkButtonText = "OK", Theme = UiTheme.Get() };
        Popup(dlg);
    }

    /// <summary>
    /// Blank or whitespace-only text is ignored without a message, and the dialog still closes.
    /// </summary>
    private void AskName(string title, string prompt, string initial, Action<string> onOk)
    {
        var dlg = new ConfirmationDialog { Title = title, OkButtonText = "OK", CancelButtonText = "Anuluj", Theme = UiTheme.Get() };
        var box = new VBoxContainer();
        box.AddChild(new Label { Text = prompt });
        var edit = new LineEdit { Text = initial, CustomMinimumSize = new Vector2(320, 0) };
        box.AddChild(edit);
        dlg.AddChild(box);
        // Pressing Enter in the field confirms the dialog.
        dlg.RegisterTextEnter(edit);
        dlg.Confirmed += () =>
        {
            if (!string.IsNullOrWhiteSpace(edit.Text)) onOk(edit.Text.Trim());
        };
        Popup(dlg);
        // Focus is deferred until the dialog has been shown.
        edit.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void Popup(AcceptDialog dlg)
    {
        // Keeps dialogs working while the tree is paused.
        dlg.ProcessMode = ProcessModeEnum.Always;
        // Closed either way, the dialog frees itself.
        dlg.Confirmed += dlg.QueueFree;
        dlg.Canceled += dlg.QueueFree;
        AddChild(dlg);
        dlg.PopupCentered();
    }

    // ---------------------------------------------------------------- start

    private void Start(SessionKind kind)
    {
        // The character section may never have been opened: the name still needs a value.
        if (string.IsNullOrWhiteSpace(GameConfig.CharacterName)) GameConfig.CharacterName = "hero";
        // `Kind` is set on every path into a game, and any old join error is cleared before `Play`
        // fires.
        GameConfig.Kind = kind;
        GameConfig.JoinError = null;
        Play?.Invoke();
    }

    // ---------------------------------------------------------------- small helpers

    private static Control Labeled(string text, Control field)
    {
        // A fixed 150 px caption column keeps the form fields aligned.
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        row.AddChild(new Label { Text = text, CustomMinimumSize = new Vector2(150, 0), VerticalAlignment = VerticalAlignment.Center });
        row.AddChild(field);
        return row;
    }

    /// <summary>
    /// Sub-headings inside a section, smaller than the section title.
    /// </summary>
    private static Label Heading(string text)
    {
        var l = new Label { Text = text };
        l.AddThemeFontSizeOverride("font_size", 19);
        l.AddThemeColorOverride("font_color", UiTheme.Gold);
        return l;
    }

    /// <summary>
    /// Dimmed, smaller text for hints and empty-list notes.
    /// </summary>
    private static Label Dim(string text)
    {
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        l.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
        l.AddThemeFontSizeOverride("font_size", 14);
        return l;
    }
}
