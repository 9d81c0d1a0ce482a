/*
 * Provides a full-screen modal for importing an OpenTibia .otbm map (and optionally items.xml)
 * into a saved structure template, with the parsing done by a TibiaImportSession. The user picks
 * files, optionally marks an area on a rendered preview, then asks for a report of unmapped ids or
 * a conversion. Each heavy step snapshots the UI values on the main thread and runs on the thread
 * pool. Its result comes back through a deferred callback that clears the shared busy flag,
 * re-enables the buttons and logs the outcome. A successful conversion stores the template key,
 * and the enter button raises EnterBuilderRequested with that key and then Closed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Godot;
using QubeQraft.Structures;
using QubeQraft.Tools.Tibia;

namespace QubeQraft.UI;

/// <summary>
/// Import map Tibii: .otbm + items.xml → native import inside the app via QubeQraft.Tools.Tibia
/// (no external Python tooling; heavy I/O → ThreadPool tasks, results marshalled back to Godot main thread).
/// </summary>
public sealed partial class TibiaImportScreen : Control
{
    /// <summary>
    /// Raised by the close button, by Esc (ui_cancel) and by the enter button after
    /// EnterBuilderRequested, so the owner can remove the screen.
    /// </summary>
    public event Action? Closed;
    public event Action<string>? EnterBuilderRequested;

    private const string OutDir = "user://tibia_import";

    private string? _otbmOsPath;
    private string? _itemsOsPath;
    /// <summary>
    /// Sanitized key of the last template saved successfully; the enter button stays disabled while
    /// this is empty.
    /// </summary>
    private string? _lastKey;
    private TibiaImportSession? _session;
    /// <summary>
    /// Built from the effective walls flag (after Auto is resolved), so two modes that resolve to
    /// the same value share one cached session.
    /// </summary>
    private string? _sessionKey; // identity of the session (otbm|items|objectsSolid)

    // UI
    private LineEdit _otbmEdit = null!, _itemsEdit = null!, _nameEdit = null!, _displayEdit = null!, _tileSetEdit = null!;
    private LineEdit _ax = null!, _ay = null!, _aw = null!, _ah = null!, _azlo = null!, _azhi = null!;
    private CheckBox _wholeMap = null!, _moduleCheck = null!;
    private SpinBox _floorHeight = null!, _worldScale = null!;
    private OptionButton _objectsSolid = null!;
    private Button _reportBtn = null!, _convertBtn = null!, _enterBtn = null!;
    private RichTextLabel _log = null!;
    /// <summary>
    /// Set by StartRun and cleared by each completion callback; GuardReady refuses new work while
    /// it is true.
    /// </summary>
    private bool _busy;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();

        var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.85f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var panel = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -470f, OffsetTop = -340f, OffsetRight = 470f, OffsetBottom = 340f,
        };
        // The panel is clamped before AddChild and again with ClampModal after it is in the tree,
        // with the desired 940×680 size and a 28px margin.
        UiTheme.ClampToViewport(panel);
        panel.AddThemeStyleboxOverride("panel",
            UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, borderWidth: 3, radius: 8));
        AddChild(panel);
        UiTheme.ClampModal(panel, desiredW: 940f, desiredH: 680f, margin: 28f);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 18);
        margin.AddThemeConstantOverride("margin_right", 18);
        margin.AddThemeConstantOverride("margin_top", 16);
        margin.AddThemeConstantOverride("margin_bottom", 16);
        panel.AddChild(margin);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 8);
        margin.AddChild(root);

        var title = new Label { Text = "Import map OpenTibia → struktura", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 22);
        title.AddThemeColorOverride("font_color", UiTheme.Gold);
        root.AddChild(title);

        var sub = new Label
        {
            Text = "Wskaż mapę .otbm, ustaw obszar (albo „🗺 Zaznacz na mapie” — wizualny podgląd całego świata), "
                 + "skonwertuj (reużywa tools/tibia_import), potem „Wejdź do gry” postawi strukturę przy Tobie. "
                 + "W grze: Z/X zaznacz fragment · F10 → „Zrzuć → zapisz”.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        sub.AddThemeFontSizeOverride("font_size", 12);
        sub.Modulate = new Color(1f, 1f, 1f, 0.75f);
        root.AddChild(sub);

        var grid = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("separation", 6);
        root.AddChild(grid);

        _otbmEdit = new LineEdit { Editable = false, PlaceholderText = "nie wybrano…", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddChild(FileRow("Plik mapy (.otbm)", _otbmEdit, "Wybierz…", PickOtbm));

        _itemsEdit = new LineEdit { Editable = false, PlaceholderText = "opcjonalnie — lepsza klasyfikacja", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddChild(FileRow("items.xml (opcjonalnie)", _itemsEdit, "Wybierz…", PickItems));

        // Area row
        _wholeMap = new CheckBox { Text = "Cała mapa (uwaga: bywa ogromna)", ButtonPressed = true };
        // Re-evaluates all six area fields so they are read-only whenever the whole map is chosen.
        _wholeMap.Toggled += _ => RefreshAreaEnabled();
        grid.AddChild(_wholeMap);

        _ax = NumEdit("x"); _ay = NumEdit("y"); _aw = NumEdit("szer."); _ah = NumEdit("dł.");
        _azlo = NumEdit("z-lo"); _azhi = NumEdit("z-hi");
        var areaRow = new HBoxContainer();
        areaRow.AddThemeConstantOverride("separation", 6);
        areaRow.AddChild(new Label { Text = "Obszar:" });
        // The order here fixes the on-screen order x, y, width, length, z-lo, z-hi that IntArea
        // reads.
        foreach (var le in new[] { _ax, _ay, _aw, _ah, _azlo, _azhi }) areaRow.AddChild(le);
        var pickAreaBtn = new Button { Text = "🗺 Zaznacz na mapie…" };
        pickAreaBtn.Pressed += OpenMapPicker;
        areaRow.AddChild(pickAreaBtn);
        grid.AddChild(areaRow);

        _nameEdit = new LineEdit { Text = "tibia_import", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddChild(LabeledRow("Nazwa (klucz)", _nameEdit));

        _displayEdit = new LineEdit { PlaceholderText = "nazwa wyświetlana (opcjonalnie)", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddChild(LabeledRow("Nazwa wyświetlana", _displayEdit));

        _floorHeight = new SpinBox { MinValue = 1, MaxValue = 16, Value = 3, Step = 1 };
        var optRow = new HBoxContainer();
        optRow.AddThemeConstantOverride("separation", 10);
        optRow.AddChild(new Label { Text = "Wysokość piętra:" });
        optRow.AddChild(_floorHeight);
        _objectsSolid = new OptionButton();
        // The item order matters: ObjectsSolid maps index 0 to auto (null), 1 to true and 2 to
        // false.
        _objectsSolid.AddItem("Obiekty=ściany: Auto");
        _objectsSolid.AddItem("Obiekty=ściany: Wł");
        _objectsSolid.AddItem("Obiekty=ściany: Wył");
        optRow.AddChild(_objectsSolid);
        _worldScale = new SpinBox { MinValue = 1, MaxValue = 4, Value = 1, Step = 1 };
        _worldScale.TooltipText = "Skala świata: 1 = 1 kafel Tibii → 1 blok; 2 = ×2 w poziomie (większy teren do biegania)";
        optRow.AddChild(new Label { Text = "Skala świata ×" });
        optRow.AddChild(_worldScale);
        grid.AddChild(optRow);

        _moduleCheck = new CheckBox { Text = "Moduł WFC (footprint kwadrat)" };
        // The tileSet field can only be edited while the module checkbox is on; its text is still
        // passed to Convert either way.
        _moduleCheck.Toggled += _ => { _tileSetEdit.Editable = _moduleCheck.ButtonPressed; };
        _tileSetEdit = new LineEdit { PlaceholderText = "tileSet (dla modułu)", Editable = false, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var modRow = new HBoxContainer();
        modRow.AddThemeConstantOverride("separation", 10);
        modRow.AddChild(_moduleCheck);
        modRow.AddChild(_tileSetEdit);
        grid.AddChild(modRow);

        _log = new RichTextLabel
        {
            BbcodeEnabled = true, ScrollActive = true, ScrollFollowing = true,
            SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _log.AddThemeFontSizeOverride("normal_font_size", 12);
        var logBg = new PanelContainer { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 96) };
        var logStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.05f, 0.05f, 0.07f, 0.92f),
            BorderColor = UiTheme.Gold, BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
        };
        logStyle.ContentMarginLeft = 8; logStyle.ContentMarginRight = 8; logStyle.ContentMarginTop = 6; logStyle.ContentMarginBottom = 6;
        logBg.AddThemeStyleboxOverride("panel", logStyle);
        logBg.AddChild(_log);
        root.AddChild(logBg);

        var btnRow = new HBoxContainer();
        btnRow.AddThemeConstantOverride("separation", 10);

        _reportBtn = new Button { Text = "Raport (niezmapowane id)" };
        _reportBtn.Pressed += RunReport;
        btnRow.AddChild(_reportBtn);

        _convertBtn = new Button { Text = "Konwertuj i zapisz szablon" };
        _convertBtn.Pressed += RunConvert;
        btnRow.AddChild(_convertBtn);

        _enterBtn = new Button { Text = "Wejdź do gry i postaw", Disabled = true };
        // Requests entry only when a template was saved, but always raises Closed afterwards, so
        // the screen closes even without a key.
        _enterBtn.Pressed += () => { if (!string.IsNullOrEmpty(_lastKey)) EnterBuilderRequested?.Invoke(_lastKey); Closed?.Invoke(); };
        btnRow.AddChild(_enterBtn);

        btnRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });

        var closeBtn = new Button { Text = "Zamknij (Esc)" };
        closeBtn.Pressed += () => Closed?.Invoke();
        btnRow.AddChild(closeBtn);

        root.AddChild(btnRow);

        // Area fields follow the "whole map" checkbox from the start.
        RefreshAreaEnabled();

        // Restore the last map's path (and optional items.xml)
        if (!string.IsNullOrEmpty(QubeQraft.Core.Settings.TibiaOtbmPath) && File.Exists(QubeQraft.Core.Settings.TibiaOtbmPath))
        {
            _otbmOsPath = QubeQraft.Core.Settings.TibiaOtbmPath;
            _otbmEdit.Text = _otbmOsPath;
            string baseName = Path.GetFileNameWithoutExtension(_otbmOsPath);
            if (!string.IsNullOrWhiteSpace(baseName) && _nameEdit.Text == "tibia_import")
                _nameEdit.Text = TemplateStore.Sanitize(baseName);
        }
        if (!string.IsNullOrEmpty(QubeQraft.Core.Settings.TibiaItemsPath) && File.Exists(QubeQraft.Core.Settings.TibiaItemsPath))
        {
            _itemsOsPath = QubeQraft.Core.Settings.TibiaItemsPath;
            _itemsEdit.Text = _itemsOsPath;
        }
        Log("Gotowe (natywny import). Wskaż plik .otbm, potem „🗺 Zaznacz na mapie” lub „Konwertuj”.");
        if (!string.IsNullOrEmpty(_otbmOsPath)) Log("[color=#7fdc7f]Przywrócono ostatnią mapę:[/color] " + _otbmOsPath);
    }

    private static Control LabeledRow(string label, Control field)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        row.AddChild(new Label { Text = label, CustomMinimumSize = new Vector2(150, 0) });
        row.AddChild(field);
        return row;
    }

    /// <summary>
    /// Same label width as LabeledRow so that file rows and text rows line up; onPick runs on every
    /// press of the button.
    /// </summary>
    private Control FileRow(string label, LineEdit edit, string btnText, Action onPick)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        row.AddChild(new Label { Text = label, CustomMinimumSize = new Vector2(150, 0) });
        row.AddChild(edit);
        var b = new Button { Text = btnText };
        b.Pressed += onPick;
        row.AddChild(b);
        return row;
    }

    private static LineEdit NumEdit(string placeholder) =>
        new LineEdit { PlaceholderText = placeholder, CustomMinimumSize = new Vector2(64, 0), Alignment = HorizontalAlignment.Center };

    /// <summary>
    /// Called at startup, on each toggle and after an area is picked, so the editable state of the
    /// fields always follows the checkbox.
    /// </summary>
    private void RefreshAreaEnabled()
    {
        bool whole = _wholeMap.ButtonPressed;
        foreach (var le in new[] { _ax, _ay, _aw, _ah, _azlo, _azhi }) le.Editable = !whole;
    }

    private void PickOtbm() => OpenPicker("Wybierz mapę OTBM", "*.otbm ; Mapa OpenTibia (OTBM)", path =>
    {
        _otbmOsPath = path;
        _otbmEdit.Text = path;
        // The name is overwritten only when it is empty or still the default, so a name the user
        // typed survives picking another map.
        if (string.IsNullOrWhiteSpace(_nameEdit.Text) || _nameEdit.Text == "tibia_import")
        {
            string baseName = Path.GetFileNameWithoutExtension(path);
            if (!string.IsNullOrWhiteSpace(baseName)) _nameEdit.Text = TemplateStore.Sanitize(baseName);
        }
        // Remember the map path across sessions
        QubeQraft.Core.Settings.TibiaOtbmPath = path;
        QubeQraft.Core.Settings.Save();
        // Runs after the map path is saved; it only fills items.xml when none is set yet.
        AutoDetectItemsXml(path);
    });

    /// <summary>
    /// Looks for items.xml in the folder containing the map (e.g. OpenTibia maps use
    /// <c>&lt;dir&gt;/items.xml</c>; in canary projects it lives in <c>&lt;world&gt;/items/items.xml</c>).
    /// </summary>
    private void AutoDetectItemsXml(string otbmPath)
    {
        // An items.xml picked by hand or restored from settings is never replaced by
        // auto-detection.
        if (!string.IsNullOrEmpty(_itemsOsPath)) return; // e.g. a previously remembered one
        string? dir = Path.GetDirectoryName(otbmPath);
        if (string.IsNullOrEmpty(dir)) return;
        string? parent = Path.GetDirectoryName(dir);
        // Tried in order and the first existing file wins. For a map at /w/world/map.otbm that is
        // /w/world/items.xml, then /w/world/items/items.xml, then /w/items/items.xml.
        string[] candidates =
        {
            Path.Combine(dir, "items.xml"),
            Path.Combine(dir, "items", "items.xml"),
            parent is null ? null! : Path.Combine(parent, "items", "items.xml"),
        };
        foreach (var c in candidates)
        {
            if (c is null || !File.Exists(c)) continue;
            _itemsOsPath = c;
            _itemsEdit.Text = c;
            QubeQraft.Core.Settings.TibiaItemsPath = c;
            QubeQraft.Core.Settings.Save();                 // remember across sessions too
            Log("[color=#7fdc7f]Znaleziono items.xml obok mapy:[/color] " + c);
            return;
        }
    }

    private void PickItems() => OpenPicker("Wybierz items.xml", "*.xml ; OTServ items.xml", path =>
    {
        _itemsOsPath = path;
        _itemsEdit.Text = path;
        // Remember items.xml alongside the map
        QubeQraft.Core.Settings.TibiaItemsPath = path;
        QubeQraft.Core.Settings.Save();
    });

    private void OpenPicker(string titleText, string filter, Action<string> onSelected)
    {
        var dlg = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.OpenFile,
            Access = FileDialog.AccessEnum.Filesystem,
            Title = titleText,
            Theme = UiTheme.Get(),
            Filters = new[] { filter },
        };
        // The dialog frees itself after a selection or a cancel, so each picker call creates a new
        // dialog.
        dlg.FileSelected += path =>
        {
            onSelected(path);
            dlg.QueueFree();
        };
        dlg.Canceled += dlg.QueueFree;
        AddChild(dlg);
        dlg.PopupCentered(new Vector2I(840, 560));
    }

    /// <summary>
    /// Returns null with valid true for the whole map, null with valid false when x, y, width or
    /// length is not an integer, and otherwise four values, or six when both z fields parse. For
    /// example x=100, y=200, w=50, h=40 with only z-lo=7 logs a warning and returns four values, so
    /// all floors are used.
    /// </summary>
    private int[]? IntArea(out bool valid)
    {
        valid = true;
        if (_wholeMap.ButtonPressed) return null;
        if (!TryInt(_ax, out int x) || !TryInt(_ay, out int y) || !TryInt(_aw, out int w) || !TryInt(_ah, out int h))
        {
            Log("[color=orange]Obszar:[/color] podaj liczby x, y, szer., dł. (albo zaznacz „Cała mapa”).");
            valid = false;
            return null;
        }
        bool hasLo = TryInt(_azlo, out int zlo);
        bool hasHi = TryInt(_azhi, out int zhi);
        if (hasLo != hasHi)
            Log("[color=orange]Obszar:[/color] podano tylko jedno z pól z-lo/z-hi — użyję wszystkich pięter.");
        return hasLo && hasHi ? new[] { x, y, w, h, zlo, zhi } : new[] { x, y, w, h };
    }

    /// <summary>
    /// Whitespace around the number is trimmed; empty or non-numeric text fails, and the caller
    /// treats that as a missing value.
    /// </summary>
    private static bool TryInt(LineEdit le, out int v) => int.TryParse(le.Text?.Trim(), out v);

    /// <summary>Selected "objects are walls" mode: null = auto (np. gdy brak items.xml).</summary>
    private bool? ObjectsSolid() => _objectsSolid.Selected switch { 1 => true, 2 => false, _ => (bool?)null };

    private TibiaImportSession Session()
    {
        // In auto mode objects count as walls only when no items.xml is set. Without items.xml,
        // Auto and On both resolve to true and give the same key.
        bool effective = ObjectsSolid() ?? string.IsNullOrWhiteSpace(_itemsOsPath);
        string key = $"{_otbmOsPath}|{_itemsOsPath}|{effective}";
        // A new session is created only when the map, items.xml or effective flag changes, so
        // report, preview and convert on the same inputs share one session.
        if (_session is null || _sessionKey != key)
        {
            _session = new TibiaImportSession(_otbmOsPath!, _itemsOsPath, effective);
            _sessionKey = key;
        }
        return _session;
    }

    /// <summary>
    /// Marks the screen busy, disables the buttons and runs the work on the thread pool;
    /// the work hands its result back to the main thread via <see cref="Callable.CallDeferred"/>.
    /// </summary>
    private void StartRun(string label, Action work)
    {
        _busy = true;
        SetButtons(false);
        Log("[color=#8fd0ff]▶ " + label + "[/color]");
        // The returned task is not awaited; each work lambda catches its own exceptions and
        // reports back through CallDeferred.
        Task.Run(work);
    }

    private void RunReport()
    {
        if (!GuardReady()) return;
        var area = IntArea(out bool ok);
        if (!ok) return;
        // The session is resolved on the main thread before the background task starts, so the
        // task never reads UI fields or session fields.
        var s = Session();
        StartRun("Raport…", () =>
        {
            string report;
            try { report = s.Report(area); }
            catch (Exception e) { report = "[błąd] " + e.Message; }
            Callable.From(() => OnReportDone(report)).CallDeferred();
        });
    }

    private void RunConvert()
    {
        if (!GuardReady()) return;
        var area = IntArea(out bool ok);
        if (!ok) return;
        string name = TemplateStore.Sanitize(_nameEdit.Text);
        // Rejects a name that is blank or that sanitizes to "unnamed" before any work starts.
        if (string.IsNullOrWhiteSpace(name) || name == "unnamed") { Log("Podaj nazwę szablonu."); return; }
        var s = Session();
        // All control values are copied into locals here, so the background conversion only uses
        // captured values and never touches Godot controls.
        int floorH = (int)_floorHeight.Value;
        int scale = (int)_worldScale.Value;
        bool isModule = _moduleCheck.ButtonPressed;
        string display = _displayEdit.Text, tileSet = _tileSetEdit.Text;

        StartRun("Konwersja…", () =>
        {
            StructureTemplate? t = null;
            string? err = null;
            try { t = s.Convert(area, name, display, floorH, scale, isModule, tileSet); }
            catch (Exception e) { err = e.Message; }
            Callable.From(() => OnConvertDone(t, err)).CallDeferred();
        });
    }

    private void OpenMapPicker()
    {
        // The preview button is not handled by SetButtons, so this guard alone stops a preview
        // from starting during another run.
        if (!GuardReady()) return;
        var s = Session();
        StartRun("Renderuję podgląd mapy… (duża mapa parsuje się chwilę)", () =>
        {
            byte[]? rgb = null;
            PreviewMeta meta = default;
            string? err = null;
            // The preview is rendered with the value 1600 passed to PreviewRgb; the image size
            // comes back in meta.
            try { (rgb, meta) = s.PreviewRgb(1600); }
            catch (Exception e) { err = e.Message; }
            Callable.From(() => OnPreviewDone(rgb, meta, err)).CallDeferred();
        });
    }

    /// <summary>
    /// Builds the preview image from the rendered RGB data and opens the area selector over it.
    /// </summary>
    private void OnPreviewDone(byte[]? rgb, PreviewMeta meta, string? err)
    {
        // The screen may have been freed while the task was running, so the callback does nothing
        // if this node is no longer valid.
        if (!GodotObject.IsInstanceValid(this)) return;
        _busy = false;
        SetButtons(true);
        // A missing buffer or a zero-sized image counts as failure, and the log shows "pusty
        // obraz" when there is no exception message.
        if (err is not null || rgb is null || meta.ImgW <= 0 || meta.ImgH <= 0)
        { Log("[color=orange]Nie udało się wyrenderować podglądu: " + (err ?? "pusty obraz") + "[/color]"); return; }

        // An Rgb8 image without mipmaps expects exactly ImgW × ImgH × 3 bytes in the buffer.
        var image = Image.CreateFromData(meta.ImgW, meta.ImgH, false, Image.Format.Rgb8, rgb);
        var picker = new MapPreviewSelector();
        if (!picker.Load(image, meta))
        {
            picker.QueueFree();
            Log("[color=orange]Podgląd wyrenderowany, ale nie udało się go wczytać.[/color]");
            return;
        }
        picker.AreaChosen += OnAreaPicked;
        // The selector is freed when it closes; any chosen area has already been applied through
        // OnAreaPicked.
        picker.Closed += () => picker.QueueFree();
        AddChild(picker);
        Log($"Podgląd: {meta.ImgW}×{meta.ImgH}px · {meta.Tiles:N0} kafli · x {meta.MinX}..{meta.MaxX}, " +
            $"y {meta.MinY}..{meta.MaxY} (mało kafli = plik .otbm niepełny).");
    }

    private void OnAreaPicked(int x, int y, int w, int h)
    {
        // Picking an area turns off whole-map mode and re-enables the fields, so IntArea will read
        // the values written below.
        _wholeMap.ButtonPressed = false;
        RefreshAreaEnabled();
        _ax.Text = x.ToString(); _ay.Text = y.ToString(); _aw.Text = w.ToString(); _ah.Text = h.ToString();
        // Both z fields are cleared, so the next IntArea returns four values and the conversion
        // covers every floor.
        _azlo.Text = ""; _azhi.Text = "";
        Log($"[color=#7fdc7f]Zaznaczono obszar x={x}, y={y}, {w}×{h}.[/color] Kliknij „Konwertuj i zapisz szablon”.");
    }

    private bool GuardReady()
    {
        if (_busy) { Log("Poczekaj — poprzednie zadanie jeszcze trwa."); return false; }
        if (string.IsNullOrWhiteSpace(_otbmOsPath)) { Log("Najpierw wskaż plik mapy .otbm."); return false; }
        return true;
    }

    private void OnReportDone(string? report)
    {
        if (!GodotObject.IsInstanceValid(this)) return;
        _busy = false;
        SetButtons(true);
        // Reports that start with the error prefix are shown in orange; any other text is logged
        // as it is.
        Log(report is not null && report.StartsWith("[błąd]")
            ? "[color=orange]" + report + "[/color]"
            : report!);
    }

    private void OnConvertDone(StructureTemplate? t, string? err)
    {
        if (!GodotObject.IsInstanceValid(this)) return;
        _busy = false;
        SetButtons(true);
        // The callback has already released the busy state, so after an error the user can retry
        // at once.
        if (err is not null)
        {
            Log("[color=orange]Konwersja nie powiodła się: " + err + "[/color]");
            return;
        }
        if (t is null) { Log("[color=orange]Konwersja nie zwróciła szablonu.[/color]"); return; }
        var store = new TemplateStore();
        // The template is written to the library here on the main thread; on failure the enter
        // button stays as it was.
        if (!store.Save(t))
        { Log("[color=orange]Skonwertowano, ale zapis do biblioteki nie powiódł się (zobacz log).[/color]"); return; }
        // The key is sanitized again so that EnterBuilderRequested gets the same form of name the
        // library uses.
        _lastKey = TemplateStore.Sanitize(t.Key);
        _enterBtn.Disabled = false;
        int spawns = t.Spawns?.Length ?? 0;
        int zones = t.Zones?.Length ?? 0;
        Log($"[color=#7fdc7f]Zapisano '{_lastKey}' ({t.Size.X}×{t.Size.Y}×{t.Size.Z}) do biblioteki.[/color]"
            + $" · spawnów potworów: {spawns} · stref PZ: {zones} "
            + "Kliknij „Wejdź do gry i postaw”.");
        // A warning for zero spawns, naming the two causes the code expects: no <map>-spawn.xml
        // file next to the .otbm, or monster names that could not be mapped.
        if (spawns == 0)
            Log("[color=orange]0 spawnów:[/color] brak pliku <mapa>-spawn.xml obok .otbm albo nazwy potworów niezmapowane.");
    }

    private void SetButtons(bool enabled)
    {
        _reportBtn.Disabled = !enabled;
        _convertBtn.Disabled = !enabled;
        // Even when enabled, the enter button stays disabled until a conversion has set _lastKey.
        _enterBtn.Disabled = !enabled || string.IsNullOrEmpty(_lastKey);
    }

    private void Log(string bbcode)
    {
        // Uses a null-conditional append so a call made before the label exists only prints; every
        // line is also written to the Godot output with a prefix.
        _log?.AppendText(bbcode + "\n");
        GD.Print("[TibiaImport] " + bbcode);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // AcceptEvent stops Esc from reaching other nodes after the screen has asked to close.
        if (e.IsActionPressed("ui_cancel")) { Closed?.Invoke(); AcceptEvent(); }
    }
}
