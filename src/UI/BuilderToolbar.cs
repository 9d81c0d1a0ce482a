/*
 * Overlay for the in-game builder mode: a narrow column of tool buttons pinned near the right
 * window edge and a scrollable options panel to its left. Each tool's panel is built on first use,
 * cached, and afterwards only shown or hidden. Every button hands its work to the
 * BuilderController given to the constructor, and each message it returns goes through Report to
 * the status line under the panels and to the Godot log. _uiMode decides whether the options panel
 * is open and _active which tool panel it shows; the selection labels and the zone, template and
 * monster lists are rebuilt by their Refresh methods when shown or after an action changes them.
 * Close requests from the strip button, Esc or a mouse click only raise Closed; within this class
 * the panel is hidden only by SetUiMode(false), which is called from _Ready.
 */
using System;
using System.Collections.Generic;
using QubeQraft.Core;
using QubeQraft.Structures;
using QubeQraft.Tools;
using Godot;

namespace QubeQraft.UI
{
    /// <summary>
    /// Godotowy pasek budowniczego: wąska mahoniowa kolumna narzędzi przy prawej krawędzi okna
    /// + panel opcji wysuwany po lewej od niej.
    /// </summary>
    public sealed partial class BuilderToolbar : Control
    {
        /// <summary>
        /// The members key the _toolBtn and _panels dictionaries and pick the branch in BuildPanel;
        /// Brush is the tool selected at start.
        /// </summary>
        public enum Tool { Select, Brush, Zone, Mobs, Npc, World, Library }

        /// <summary>
        /// Receives every action from the toolbar; it is stored as given and used without null
        /// checks, so a null controller fails at the first SetActiveTool call in _Ready.
        /// </summary>
        private readonly BuilderController _c;

        // ---- stan UI
        private const float StripW = 54f;         // szerokość kolumny narzędzi
        /// <summary>
        /// The options host spans from 162 + 420 = 582 px to 162 px left of the right edge, while
        /// the strip spans 158 (54 + 104) to 104 px, which leaves a 4 px gap between the two.
        /// </summary>
        private const float PanelW = 420f;        // szerokość panelu opcji
        /// <summary>
        /// The strip's right side sits 104 px left of the window's right edge, and its left side
        /// sits a further StripW (54 px) to the left.
        /// </summary>
        private const float HotbarInset = 104f;   // odstęp kolumny od prawej krawędzi
        private PanelContainer _strip;
        /// <summary>
        /// One toggle button per tool; SetActiveTool uses this map to press only the active tool's
        /// button.
        /// </summary>
        private readonly Dictionary<Tool, Button> _toolBtn = new();
        private PanelContainer _optionsHost;
        /// <summary>
        /// Parent of every panel built so far; only the active tool's panel is visible inside it.
        /// </summary>
        private VBoxContainer _optionsSlot;
        /// <summary>
        /// Cache of built panels: each is created once and then only shown or hidden, so its
        /// controls keep their values between tool switches.
        /// </summary>
        private readonly Dictionary<Tool, Control> _panels = new();
        private Tool _active = Tool.Brush;
        /// <summary>
        /// Status line shared by all panels, written only by Report.
        /// </summary>
        private Label _status;
        private Button _noclipBtn;
        /// <summary>
        /// True while the options host is shown; it also sets the strip's opacity in SetUiMode.
        /// </summary>
        private bool _uiMode;

        // ---- selection / palette (Build panel)
        private Label _selInfo;
        /// <summary>
        /// These four controls belong to the Library panel and stay null until that panel is first
        /// built.
        /// </summary>
        private LineEdit _nameEdit;
        private CheckBox _moduleCheck;
        private CheckBox _emptyCheck;
        private LineEdit _tileSetEdit;

        // ---- library list
        private VBoxContainer _libList;
        /// <summary>
        /// Starts true so the template list is filled the first time the Library panel is shown;
        /// MarkLibraryDirty sets it and RefreshLibrary clears it.
        /// </summary>
        private bool _libDirty = true;

        // ---- strefy ochronne
        private LineEdit _zoneName;
        /// <summary>
        /// Lower and upper ends of the zone's Y band; both exist only after the Zone panel is
        /// built.
        /// </summary>
        private SpinBox _zoneMinY;
        private SpinBox _zoneMaxY;
        private CheckBox _zoneExact;
        private VBoxContainer _zoneList;
        /// <summary>
        /// Set by any user change of the Y spin boxes; while it is set, RefreshSelection stops
        /// overwriting the band from the selection, and the "z zaznaczenia" button clears it.
        /// </summary>
        private bool _zoneYTouched;

        // ---- moby
        private LineEdit _mobFilter;
        /// <summary>
        /// Multi-select list of monsters whose rows match _mobKeysShown index for index.
        /// </summary>
        private ItemList _mobList;
        private SpinBox _mobCount;
        private SpinBox _mobInterval;
        private Label _mobSelInfo;
        /// <summary>
        /// Row i of _mobList shows the monster with key i here, so row indices from the list
        /// signals map back to keys; only RefreshMobList fills it.
        /// </summary>
        private readonly List<string> _mobKeysShown = new();   // klucze w kolejności wyświetlonej
        /// <summary>
        /// Not touched by filtering, so picks hidden by the current filter stay in the pool that is
        /// passed to the controller.
        /// </summary>
        private readonly HashSet<string> _mobPicked =
            new(StringComparer.OrdinalIgnoreCase);              // wybrane potwory (pula spawnera)

        // ---- lustro etykiet zaznaczenia (Select/Zone/Library)
        private readonly List<Label> _selMirrors = new();

        /// <summary>Prośba o zamknięcie panelu opcji (przycisk / Esc / klik myszą).</summary>
        public event Action Closed;

        public bool UiModeOpen => _uiMode;
        public Tool ActiveTool => _active;

        /// <summary>
        /// Only stores the controller; the control tree is built in _Ready once the node enters the
        /// scene tree, and the public methods that touch child controls assume that has happened.
        /// </summary>
        public BuilderToolbar(BuilderController controller)
        {
            _c = controller;
        }

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Ignore;   // sama przestrzenna, klik w nią nie powinien kopać w świecie
            SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); // >> wszystkie rogi w zera — bez resetu zostaje 1280x720 i hotbar ucieka poza lewą krawędź
            Theme = UiTheme.Get();
            BuildStrip();
            BuildOptionsHost();
            // Order matters: SetUiMode(false) hides the host and dims the strip first, then
            // SetActiveTool builds the Brush panel and presses its button; with openPanel false
            // the host stays closed.
            SetUiMode(false);
            SetActiveTool(Tool.Brush, openPanel: false);
        }

        // ---- strip

        private void BuildStrip()
        {
            // Anchored to the right edge at half height; with GrowVertical set to Both, the strip
            // grows equally up and down from that centre line as buttons are added, so it stays
            // vertically centred.
            _strip = new PanelContainer
            {
                AnchorLeft = 1f, AnchorRight = 1f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
                OffsetLeft = -StripW - HotbarInset, OffsetRight = -HotbarInset, // cel około połowy ekranu
                GrowVertical = GrowDirection.Both,
                MouseFilter = MouseFilterEnum.Stop
            };
            // Dark brown background at 88% opacity with a 1 px gold border (set just below) and 8
            // px rounded corners.
            var strip = new StyleBoxFlat { BgColor = new Color(0.09f, 0.07f, 0.05f, 0.88f), BorderColor = UiTheme.Gold, ContentMarginLeft = 4, ContentMarginRight = 4, ContentMarginTop = 6, ContentMarginBottom = 6, CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8, CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8 };
            strip.SetBorderWidthAll(1);
            _strip.AddThemeStyleboxOverride("panel", strip);
            AddChild(_strip);

            var v = new VBoxContainer();
            v.AddThemeConstantOverride("separation", 2);
            _strip.AddChild(v);

            // The call order here is the top-to-bottom order of the tool buttons.
            AddToolButton(v, Tool.Select,   "⛶", "Zaznaczenie (M) — LMB/RMB = rogi A/B (Z/X zawsze działają)");
            AddToolButton(v, Tool.Brush,    "🖌", "Pędzel — stawianie/kopanie X×Y (rozmiar w opcjach)");
            AddToolButton(v, Tool.Zone,     "🛡", "Strefy ochronne (PZ) — wyznacz z zaznaczenia, co do kratki");
            AddToolButton(v, Tool.Mobs,     "👹", "Moby — spawnery w zaznaczeniu (expowiska, piętra lochów)");
            AddToolButton(v, Tool.Npc,      "🧍", "NPC — postaw na celowanym bloku");
            AddToolButton(v, Tool.World,    "🌍", "Świat — spawn, hub portali, zapis, eksport, wymiar");
            AddToolButton(v, Tool.Library,  "📦", "Biblioteka — zrzuty, szablony, WFC, import");
            v.AddChild(new HSeparator());

            // The palette button is not a toggle and is not in _toolBtn, so SetActiveTool never
            // changes it.
            var paletteBtn = MakeStripButton("🧱", "Paleta bloków (B)");
            paletteBtn.Pressed += () => _c.OpenPalette();
            v.AddChild(paletteBtn);

            _noclipBtn = MakeStripButton("👻", "Noclip — przenikanie przez bloki (V)");
            _noclipBtn.ToggleMode = true;
            // Toggled passes the new state straight to the controller; changes made elsewhere come
            // back through SetNoclipShown, which updates the button without emitting Toggled and
            // therefore does not call SetNoclip again.
            _noclipBtn.Toggled += on => Report(_c.SetNoclip(on));
            v.AddChild(_noclipBtn);

            // >> przełącznik panelu opcji (F10 też działa).
            var hideBtn = MakeStripButton("⯇", "Panel opcji narzędzia (F10)");
            // Opens the options panel when it is closed and raises Closed when it is open.
            hideBtn.Pressed += ToggleUiMode;
            v.AddChild(hideBtn);
        }

        private void AddToolButton(VBoxContainer v, Tool t, string icon, string tip)
        {
            // Tool buttons are toggles, but every press routes to SetActiveTool, which re-applies
            // the pressed state to all of them so that only the tool just activated shows as
            // pressed.
            var b = MakeStripButton(icon, tip);
            b.ToggleMode = true;
            b.Pressed += () => SetActiveTool(t, openPanel: true);
            _toolBtn[t] = b;
            v.AddChild(b);
        }

        private static Button MakeStripButton(string icon, string tip)
        {
            // 44×44 px buttons with 22 px glyph text; FocusMode None stops a click from giving the
            // button keyboard focus.
            var b = new Button
            {
                Text = icon,
                TooltipText = tip,
                CustomMinimumSize = new Vector2(44f, 44f),
                FocusMode = FocusModeEnum.None,
            };
            b.AddThemeFontSizeOverride("font_size", 22);
            return b;
        }

        // ---- options panel host

        private void BuildOptionsHost()
        {
            // Full-height panel anchored to the right edge, inset 8 px at top and bottom, and
            // moved left of the strip by its offsets; it stays hidden until SetUiMode(true).
            _optionsHost = new PanelContainer
            {
                AnchorLeft = 1f, AnchorRight = 1f, AnchorTop = 0f, AnchorBottom = 1f,
                OffsetLeft = -162f - PanelW, OffsetRight = -162f, // >> panel na LEWEJ obok paska narzędzi
                OffsetTop = 8f, OffsetBottom = -8f,
                Visible = false,
                MouseFilter = MouseFilterEnum.Stop,
            };
            _optionsHost.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
            AddChild(_optionsHost);

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 10);
            margin.AddThemeConstantOverride("margin_right", 10);
            margin.AddThemeConstantOverride("margin_top", 6);
            margin.AddThemeConstantOverride("margin_bottom", 6);
            _optionsHost.AddChild(margin);

            var root = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            root.AddThemeConstantOverride("separation", 4);
            margin.AddChild(root);

            // Vertical scrolling only; with horizontal scrolling disabled the content must fit the
            // panel width, which is why labels in it wrap or clip.
            var scroll = new ScrollContainer
            {
                SizeFlagsVertical = SizeFlags.ExpandFill,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            };
            root.AddChild(scroll);

            // SetActiveTool adds each newly built tool panel here exactly once.
            _optionsSlot = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _optionsSlot.AddThemeConstantOverride("separation", 4);
            scroll.AddChild(_optionsSlot);

            // Added to root after the scroll container, so the status line stays at the bottom of
            // the panel and does not scroll with the tool contents.
            _status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
            _status.AddThemeColorOverride("font_color", UiTheme.Parchment);
            _status.AddThemeFontSizeOverride("font_size", 13);
            root.AddChild(_status);
        }

        // ---- tool / mode switching (public — hotkeys route through here)

        public void SetActiveTool(Tool t, bool openPanel)
        {
            // The controller is told about the tool on every call, even when t is already the
            // active tool.
            _active = t;
            foreach (var (tool, btn) in _toolBtn)
                btn.SetPressedNoSignal(tool == t);
            _c.OnActiveToolChanged(t);

            // Hides all cached panels, then shows the one for t, building and caching it first if
            // needed; BuildPanel's default branch yields an empty container for a value outside
            // the enum.
            foreach (var p in _panels.Values) p.Visible = false;
            if (!_panels.TryGetValue(t, out var panel))
            {
                panel = BuildPanel(t);
                _panels[t] = panel;
                _optionsSlot.AddChild(panel);
            }
            panel.Visible = true;

            // The Library list is rebuilt only when marked dirty, the zone list on every switch to
            // Zone, and the selection labels on every switch to Select, Zone or Mobs.
            if (t == Tool.Library && _libDirty) RefreshLibrary();
            if (t == Tool.Zone) RefreshZones();
            if (t is Tool.Select or Tool.Zone or Tool.Mobs) RefreshSelection();

            // Opens the host when asked to and it is closed; this method never closes it.
            if (openPanel && !_uiMode) SetUiMode(true);
        }

        public void SetUiMode(bool on)
        {
            // When closed, the strip stays visible but is drawn at 55% opacity.
            _uiMode = on;
            _optionsHost.Visible = on;
            _strip.Modulate = on ? Colors.White : new Color(1, 1, 1, 0.55f);
            // Opening onto a dirty Library rebuilds its list, and every opening refreshes the
            // selection labels, including the Library panel's mirror label.
            if (on && _active == Tool.Library && _libDirty) RefreshLibrary();
            if (on) RefreshSelection();
        }

        /// <summary>
        /// Updates the button without emitting Toggled, so the controller is not called back; does
        /// nothing if the strip has not been built yet.
        /// </summary>
        public void SetNoclipShown(bool on) => _noclipBtn?.SetPressedNoSignal(on);

        // ---- panels

        private Control BuildPanel(Tool t) => t switch
        {
            Tool.Select => BuildSelectPanel(),
            Tool.Brush => BuildBrushPanel(),
            Tool.Zone => BuildZonePanel(),
            Tool.Mobs => BuildMobsPanel(),
            Tool.Npc => BuildNpcPanel(),
            Tool.World => BuildWorldPanel(),
            Tool.Library => BuildLibraryPanel(),
            _ => new VBoxContainer(),
        };

        /// <summary>
        /// Centred 18 px gold heading placed at the top of each panel.
        /// </summary>
        private static Label PanelTitle(string text)
        {
            var l = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
            l.AddThemeFontSizeOverride("font_size", 18);
            l.AddThemeColorOverride("font_color", UiTheme.Gold);
            return l;
        }

        /// <summary>
        /// Wrapped 13 px dimmed text, also used as the placeholder row in empty zone and template
        /// lists.
        /// </summary>
        private static Label Hint(string text)
        {
            var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            l.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
            l.AddThemeFontSizeOverride("font_size", 13);
            return l;
        }

        private Control BuildSelectPanel()
        {
            var v = new VBoxContainer();
            v.AddThemeConstantOverride("separation", 4);
            v.AddChild(PanelTitle("Zaznaczenie"));
            v.AddChild(Hint("Aktywne narzędzie: LMB = róg A, RMB = róg B (celuj w blok).\nSkróty Z/X działają zawsze, niezależnie od narzędzia."));
            // The Select panel's own label; the other panels register mirror labels, and
            // RefreshSelection writes the same text to both kinds.
            _selInfo = new Label { HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            v.AddChild(_selInfo);

            v.AddChild(new HSeparator());
            v.AddChild(Hint("Operacje na zaznaczeniu (materiał = blok w ręce, B = paleta):"));
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            var fillBtn = new Button { Text = "Wypełnij", SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "Wypełnij CAŁE zaznaczenie blokiem z ręki (linia/powierzchnia/bryła zależnie od kształtu)." };
            // The three buttons share one controller call and differ only in mode: Solid fills the
            // whole box, Walls only its shell, and Clear sets it to air.
            fillBtn.Pressed += () => Report(_c.FillSelection(BuilderController.FillMode.Solid));
            row.AddChild(fillBtn);
            var wallsBtn = new Button { Text = "Ściany", SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "Tylko powłoka zaznaczenia (puste w środku) — pokoje/pudełka." };
            wallsBtn.Pressed += () => Report(_c.FillSelection(BuilderController.FillMode.Walls));
            row.AddChild(wallsBtn);
            var clearBtn = new Button { Text = "Wyczyść", SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "Wyburz zaznaczenie do powietrza." };
            clearBtn.Pressed += () => Report(_c.FillSelection(BuilderController.FillMode.Clear));
            row.AddChild(clearBtn);
            v.AddChild(row);

            var unselBtn = new Button { Text = "Odznacz (usuń rogi)", CustomMinimumSize = new Vector2(0, 30) };
            // Clearing the corners changes the selection, so the labels are refreshed at once; the
            // fill buttons leave them as they are.
            unselBtn.Pressed += () => { Report(_c.ClearSelection()); RefreshSelection(); };
            v.AddChild(unselBtn);
            return v;
        }

        private Control BuildBrushPanel()
        {
            var v = new VBoxContainer();
            v.AddThemeConstantOverride("separation", 4);
            v.AddChild(PanelTitle("Pędzel"));
            v.AddChild(Hint("Stawianie i kopanie po kilka pól naraz na celowanej ścianie.\nPodgląd (ramka + duch) pokazuje dokładnie objęte pola."));
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            row.AddChild(new Label { Text = "Rozmiar:", VerticalAlignment = VerticalAlignment.Center });
            // Both spin boxes start from the stored brush size and write every change back to
            // GameConfig; each axis is limited to 1..16.
            var bw = new SpinBox { MinValue = 1, MaxValue = 16, Step = 1, Value = GameConfig.BuilderBrushW, CustomMinimumSize = new Vector2(64, 0), TooltipText = "Szerokość pędzla (pól na celowanej ścianie)." };
            var bh = new SpinBox { MinValue = 1, MaxValue = 16, Step = 1, Value = GameConfig.BuilderBrushH, CustomMinimumSize = new Vector2(64, 0), TooltipText = "Wysokość pędzla (pól na celowanej ścianie)." };
            bw.ValueChanged += val => GameConfig.BuilderBrushW = (int)val;
            bh.ValueChanged += val => GameConfig.BuilderBrushH = (int)val;
            row.AddChild(bw);
            row.AddChild(new Label { Text = "×", VerticalAlignment = VerticalAlignment.Center });
            row.AddChild(bh);
            v.AddChild(row);
            var presets = new HBoxContainer();
            presets.AddThemeConstantOverride("separation", 6);
            foreach (int size in new[] { 1, 2, 3, 5, 8 })
            {
                int s = size;
                var b = new Button { Text = $"{s}×{s}", SizeFlagsHorizontal = SizeFlags.ExpandFill };
                b.Pressed += () =>
                {
                    GameConfig.BuilderBrushW = s; GameConfig.BuilderBrushH = s;
                    // GameConfig already holds the new size, so the spin boxes are set without
                    // signals and their handlers do not write it a second time; pressing 5×5 sets
                    // both axes to 5 and reports "Pędzel 5×5.".
                    bw.SetValueNoSignal(s); bh.SetValueNoSignal(s);
                    Report($"Pędzel {s}×{s}.");
                };
                presets.AddChild(b);
            }
            v.AddChild(presets);
            return v;
        }

        private Control BuildZonePanel()
        {
            var v = new VBoxContainer();
            v.AddThemeConstantOverride("separation", 4);
            v.AddChild(PanelTitle("Strefy ochronne (PZ)"));
            v.AddChild(Hint("Zaznacz obszar (Z/X lub narzędzie Zaznaczenie), ustaw pas wysokości\ni dodaj strefę — bez obrażeń i agro, jak protection zone w Tibii.\nGranicę pokazują płonące runy na ziemi."));
            var sel = new Label { HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            // Mirror label listing the current selection, kept current by RefreshSelection.
            AddSelectionMirror(sel);
            v.AddChild(sel);
            _zoneName = new LineEdit { PlaceholderText = "nazwa strefy (np. Świątynia Thais)" };
            v.AddChild(_zoneName);
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            row.AddChild(new Label { Text = "Wysokość Y:", VerticalAlignment = VerticalAlignment.Center });
            // Both ends of the band are limited to 0..255 and are read as ints when a zone is
            // added.
            _zoneMinY = new SpinBox { MinValue = 0, MaxValue = 255, Step = 1, CustomMinimumSize = new Vector2(70, 0), TooltipText = "Dolna granica strefy (Y)." };
            row.AddChild(_zoneMinY);
            row.AddChild(new Label { Text = "…", VerticalAlignment = VerticalAlignment.Center });
            _zoneMaxY = new SpinBox { MinValue = 0, MaxValue = 255, Step = 1, CustomMinimumSize = new Vector2(70, 0), TooltipText = "Górna granica strefy (Y)." };
            row.AddChild(_zoneMaxY);
            // Any change made by the user marks the band as set by hand; FillZoneYFromSelection
            // writes without signals, so its own updates do not set the mark.
            _zoneMinY.ValueChanged += _ => _zoneYTouched = true;
            _zoneMaxY.ValueChanged += _ => _zoneYTouched = true;
            var yFill = new Button { Text = "z zaznaczenia", SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "Ustaw pas Y dokładnie z zaznaczenia (co do kratki)." };
            // Clears the hand-set mark and copies the band from the selection, so later selection
            // changes update the band again.
            yFill.Pressed += () => { _zoneYTouched = false; FillZoneYFromSelection(); };
            row.AddChild(yFill);
            v.AddChild(row);
            // On by default, so the zone covers exactly the selected rectangle; when unchecked,
            // false is passed to the controller.
            _zoneExact = new CheckBox
            {
                Text = "Dokładny prostokąt (co do kratki)", ButtonPressed = true,
                TooltipText = "Strefa pokrywa dokładnie zaznaczony prostokąt. Wyłącz dla ozdobnego oktagonu (ścięte rogi, jak miasto na spawnie).",
            };
            v.AddChild(_zoneExact);
            var addBtn = new Button { Text = "🛡 Dodaj strefę z zaznaczenia", CustomMinimumSize = new Vector2(0, 34) };
            addBtn.Pressed += () =>
            {
                // Name, shape flag and Y band go to the controller, then the zone list is rebuilt
                // whatever the result.
                Report(_c.AddZoneFromSelection(_zoneName.Text, _zoneExact.ButtonPressed, (int)_zoneMinY.Value, (int)_zoneMaxY.Value));
                RefreshZones();
            };
            v.AddChild(addBtn);
            v.AddChild(new HSeparator());
            var listTitle = new Label { Text = "Strefy tego świata" };
            listTitle.AddThemeColorOverride("font_color", UiTheme.Gold);
            v.AddChild(listTitle);
            _zoneList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _zoneList.AddThemeConstantOverride("separation", 4);
            v.AddChild(_zoneList);
            return v;
        }

        private Control BuildMobsPanel()
        {
            var v = new VBoxContainer();
            v.AddThemeConstantOverride("separation", 4);
            v.AddChild(PanelTitle("Moby / spawnery"));
            v.AddChild(Hint("Zaznacz obszar (np. całe piętro lochu), wybierz potwory i postaw\nspawnery — gra sama znajdzie stanowiska (podłoga + 2 kratki powietrza).\nSpawnery zapisują się ze światem i respawnują jak w Tibii."));
            var sel = new Label { HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            AddSelectionMirror(sel);
            v.AddChild(sel);

            _mobFilter = new LineEdit { PlaceholderText = "szukaj potwora…" };
            // Every keystroke rebuilds the list using the new filter text.
            _mobFilter.TextChanged += _ => RefreshMobList();
            v.AddChild(_mobFilter);
            _mobList = new ItemList
            {
                SelectMode = ItemList.SelectModeEnum.Multi,
                CustomMinimumSize = new Vector2(0, 220),
                SizeFlagsVertical = SizeFlags.ExpandFill,
                TooltipText = "Ctrl/Shift + klik = wybór wielu — spawner losuje z całej puli.",
            };
            // Both list signals end in OnMobToggled; a selection arriving through either one
            // counts as picking that row.
            _mobList.MultiSelected += (idx, selected) => OnMobToggled((int)idx, selected);
            _mobList.ItemSelected += idx => OnMobToggled((int)idx, true);
            v.AddChild(_mobList);
            _mobSelInfo = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
            _mobSelInfo.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
            _mobSelInfo.AddThemeFontSizeOverride("font_size", 13);
            v.AddChild(_mobSelInfo);

            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            row.AddChild(new Label { Text = "Ile:", VerticalAlignment = VerticalAlignment.Center });
            // From 1 to 64 spawners, 6 by default; the respawn interval runs from 10 to 600 s in 5
            // s steps, 60 s by default.
            _mobCount = new SpinBox { MinValue = 1, MaxValue = 64, Step = 1, Value = 6, CustomMinimumSize = new Vector2(64, 0), TooltipText = "Liczba spawnerów do rozsiania w zaznaczeniu." };
            row.AddChild(_mobCount);
            row.AddChild(new Label { Text = "Respawn co", VerticalAlignment = VerticalAlignment.Center });
            _mobInterval = new SpinBox { MinValue = 10, MaxValue = 600, Step = 5, Value = 60, Suffix = "s", CustomMinimumSize = new Vector2(84, 0), TooltipText = "Interwał respawnu spawnera (sekundy)." };
            row.AddChild(_mobInterval);
            v.AddChild(row);

            var placeBtn = new Button { Text = "👹 Postaw spawnery w zaznaczeniu", CustomMinimumSize = new Vector2(0, 34) };
            // The picked keys are passed sorted; with nothing picked an empty array goes to the
            // controller, and its reply is shown as usual.
            placeBtn.Pressed += () => Report(_c.PlaceMobSpawnersInSelection(PickedMobKeys(), (int)_mobCount.Value, (float)_mobInterval.Value));
            v.AddChild(placeBtn);
            var removeBtn = new Button { Text = "✖ Usuń spawnery w zaznaczeniu", CustomMinimumSize = new Vector2(0, 30), TooltipText = "Usuwa respawn (żywe moby zostają, aż zginą)." };
            removeBtn.Pressed += () => Report(_c.RemoveMobSpawnersInSelection());
            v.AddChild(removeBtn);

            return v;
        }

        private string[] PickedMobKeys()
        {
            // Copies the pool and sorts it ignoring case, so the controller and the info label
            // both get a fixed order: {"rat", "Bear"} becomes ["Bear", "rat"].
            var keys = new List<string>(_mobPicked);
            keys.Sort(StringComparer.OrdinalIgnoreCase);
            return keys.ToArray();
        }

        private void OnMobToggled(int row, bool selected)
        {
            // Row indices come from list signals; any index outside the currently shown keys is
            // ignored.
            if (row < 0 || row >= _mobKeysShown.Count) return;
            string key = _mobKeysShown[row];
            // >> Ctrl/Shift-klik dodaje do puli, zwykły klik zastępuje wybór (wygodne jednym potworem).
            if (selected) _mobPicked.Add(key); else _mobPicked.Remove(key);
            // After a selection, a single selected row means the click did not add to an earlier
            // choice, so the pool is reset to that key, which also drops picks hidden by the
            // filter. With pool {bat, rat}, a plain click on orc leaves one row selected and gives
            // {orc}; a Ctrl-click on orc with both shown leaves three rows and gives {bat, rat,
            // orc}.
            if (selected && _mobList.GetSelectedItems().Length == 1)
            {
                _mobPicked.Clear();
                _mobPicked.Add(key);
            }
            UpdateMobPickedInfo();
        }

        private void UpdateMobPickedInfo()
        {
            // Shows either the hint for an empty pool or the pool in sorted order.
            _mobSelInfo.Text = _mobPicked.Count == 0
                ? "(nic nie wybrano — kliknij potwora; Ctrl+klik dodaje do puli)"
                : "Pula spawnera: " + string.Join(", ", PickedMobKeys());
        }

        private void RefreshMobList()
        {
            // The list exists only after the Mobs panel is built; until then this does nothing.
            if (_mobList == null) return;
            string filter = _mobFilter?.Text?.Trim() ?? "";
            _mobList.Clear();
            _mobKeysShown.Clear();
            foreach (var def in QubeQraft.Mobs.MonsterDb.Ordered)
            {
                // The shown name is the key alone when the display name is empty or equal to it
                // (case-sensitive); otherwise it is "Name (key)", so DisplayName "Rat" with key
                // "rat" shows "Rat (rat)".
                string name = string.IsNullOrEmpty(def.DisplayName) || def.DisplayName == def.Key
                    ? def.Key : $"{def.DisplayName} ({def.Key})";
                // The filter is matched case-insensitively as a substring of the shown name, so it
                // can match either the display name or the key.
                if (filter.Length > 0
                    && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                int row = _mobList.AddItem(name);
                _mobKeysShown.Add(def.Key);
                // Rows whose key is already in the pool are selected again without clearing the
                // others (single = false), so the highlight survives a change of filter.
                if (_mobPicked.Contains(def.Key)) _mobList.Select(row, false);
            }
            UpdateMobPickedInfo();
        }

        private Control BuildNpcPanel()
        {
            var v = new VBoxContainer();
            v.AddThemeConstantOverride("separation", 4);
            v.AddChild(PanelTitle("NPC"));
            v.AddChild(Hint("Postaw NPC-a z bazy gry na celowanym bloku — zapisze się w tym świecie."));
            var npcRow = new HBoxContainer();
            npcRow.AddThemeConstantOverride("separation", 6);
            var npcSel = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "NPC z bazy gry (kupcy, questodawcy, kantor…)." };
            // Items are added in NpcDb.Ordered order; a null display name falls back to the key,
            // while an empty one is shown as it is.
            foreach (var def in QubeQraft.World.NpcDb.Ordered)
                npcSel.AddItem(def.DisplayName ?? def.Key);
            npcRow.AddChild(npcSel);
            var npcPlace = new Button { Text = "🧍 Postaw", SizeFlagsHorizontal = SizeFlags.ExpandFill };
            npcPlace.Pressed += () =>
            {
                // >> kolejność indeksów w OptionButton = Ordered z NpcDb.
                var list = new List<QubeQraft.World.NpcDefinition>(QubeQraft.World.NpcDb.Ordered);
                // Selected is -1 when nothing is chosen, which leads to the hint message instead
                // of a placement.
                int idx = npcSel.Selected;
                Report(idx >= 0 && idx < list.Count ? _c.PlaceNpcAtAim(list[idx].Key) : "Wybierz NPC-a z listy.");
            };
            npcRow.AddChild(npcPlace);
            v.AddChild(npcRow);
            var npcRemove = new Button { Text = "↩ Cofnij ostatniego NPC-a", CustomMinimumSize = new Vector2(0, 30) };
            // Each World and NPC button only forwards to the controller and reports the text it
            // returns.
            npcRemove.Pressed += () => Report(_c.RemoveLastNpc());
            v.AddChild(npcRemove);
            return v;
        }

        private Control BuildWorldPanel()
        {
            var v = new VBoxContainer();
            v.AddThemeConstantOverride("separation", 4);
            v.AddChild(PanelTitle("Świat"));
            v.AddChild(Hint("Ustawienia tego świata (zapis: worldmeta) + zapis/eksport plików."));
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            var spawnBtn = new Button { Text = "📍 Spawn tutaj", SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "Punkt startu graczy tego świata = Twoja obecna pozycja." };
            spawnBtn.Pressed += () => Report(_c.SetWorldSpawnHere());
            row.AddChild(spawnBtn);
            var hubBtn = new Button { Text = "🌀 Hub portali", SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "Postaw rząd startowych portali (po jednym na krainę) tuż przed sobą i zakotwicz go w tym świecie." };
            hubBtn.Pressed += () => Report(_c.PlacePortalHubHere());
            row.AddChild(hubBtn);
            v.AddChild(row);
            var saveBtn = new Button { Text = "💾 Zapisz świat", CustomMinimumSize = new Vector2(0, 34), TooltipText = "Pełny zapis świata na dysk (bloki, spawnery, spawn, NPC, strefy)." };
            saveBtn.Pressed += () => Report(_c.SaveWorldNow());
            v.AddChild(saveBtn);
            var row2 = new HBoxContainer();
            row2.AddThemeConstantOverride("separation", 6);
            var saveAsName = new LineEdit { PlaceholderText = "nazwa kopii świata", SizeFlagsHorizontal = SizeFlags.ExpandFill };
            row2.AddChild(saveAsName);
            var saveAsBtn = new Button { Text = "Zapisz jako", TooltipText = "Skopiuj KOMPLET plików świata pod nową nazwę i graj dalej na kopii (oryginał zostaje)." };
            // Save as and the template button below both read this one name field.
            saveAsBtn.Pressed += () => Report(_c.SaveWorldAs(saveAsName.Text));
            row2.AddChild(saveAsBtn);
            v.AddChild(row2);
            var row3 = new HBoxContainer();
            row3.AddThemeConstantOverride("separation", 6);
            var templateBtn = new Button { Text = "⭐ Szablon świata", SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "Zapisz ten świat jako SZABLON startowy — nowe światy będzie można tworzyć z tej mapy (pole nazwy wyżej = nazwa szablonu; puste = nazwa świata)." };
            templateBtn.Pressed += () => Report(_c.SaveAsTemplate(saveAsName.Text));
            row3.AddChild(templateBtn);
            var exportBtn = new Button { Text = "⇪ Eksport", SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "Eksport świata do user://exports/<nazwa>.qqworld (zip) — na inny komputer lub serwer dedykowany." };
            exportBtn.Pressed += () => Report(_c.ExportWorld());
            row3.AddChild(exportBtn);
            v.AddChild(row3);
            v.AddChild(new HSeparator());
            var rowDim = new HBoxContainer();
            rowDim.AddThemeConstantOverride("separation", 6);
            rowDim.AddChild(new Label { Text = "Wymiar:", VerticalAlignment = VerticalAlignment.Center });
            var dimSel = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "Projektuj/testuj strukturę w DOCELOWYM środowisku. 0 = płaska kanwa Sandbox." };
            // Item id 0 is the Sandbox canvas; every other item uses its dimension's Index as its
            // id.
            dimSel.AddItem("Kanwa (Sandbox)", 0);
            foreach (var def in QubeQraft.World.DimensionDb.All())
                dimSel.AddItem(def.DisplayName, def.Index);
            // ItemSelected gives the row position, which is turned into the item id before
            // GotoDimension is called, so picking row 2 passes the Index of the second definition
            // from DimensionDb.All().
            dimSel.ItemSelected += idx => Report(_c.GotoDimension(dimSel.GetItemId((int)idx)));
            rowDim.AddChild(dimSel);
            v.AddChild(rowDim);
            return v;
        }

        private Control BuildLibraryPanel()
        {
            var v = new VBoxContainer();
            v.AddThemeConstantOverride("separation", 4);
            v.AddChild(PanelTitle("Biblioteka"));
            v.AddChild(Hint("Zrzuć zaznaczenie do szablonu, wklejaj, tnij na kafle, składaj WFC."));
            var sel = new Label { HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            AddSelectionMirror(sel);
            v.AddChild(sel);
            _nameEdit = new LineEdit { PlaceholderText = "nazwa szablonu" };
            v.AddChild(_nameEdit);
            var mrow = new HBoxContainer();
            mrow.AddThemeConstantOverride("separation", 8);
            _moduleCheck = new CheckBox { Text = "Moduł WFC (kwadrat)" };
            mrow.AddChild(_moduleCheck);
            // Checked by default, so empty cells are allowed when assembling; the flag is passed
            // to AssembleWfc.
            _emptyCheck = new CheckBox { Text = "Pusty kafel", ButtonPressed = true, TooltipText = "WFC może zostawić luki (powietrze). Wyłącz, by mały samo-kaflujący zestaw wypełnił każdą komórkę." };
            mrow.AddChild(_emptyCheck);
            v.AddChild(mrow);
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            _tileSetEdit = new LineEdit { PlaceholderText = "tileSet (dla modułów)", TooltipText = "Nazwa zestawu kafli WFC (dla modułów).", SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 2f };
            row.AddChild(_tileSetEdit);
            var captureBtn = new Button { Text = "Zrzuć → zapisz", SizeFlagsHorizontal = SizeFlags.ExpandFill };
            // Capture sends the name, module flag and tile set name, then rebuilds the template
            // list whatever the result.
            captureBtn.Pressed += () => { Report(_c.CaptureSelection(_nameEdit.Text, _moduleCheck.ButtonPressed, _tileSetEdit.Text)); RefreshLibrary(); };
            row.AddChild(captureBtn);
            var wfcBtn = new Button { Text = "Złóż WFC", SizeFlagsHorizontal = SizeFlags.ExpandFill };
            wfcBtn.Pressed += () => Report(_c.AssembleWfc(_tileSetEdit.Text, _emptyCheck.ButtonPressed));
            row.AddChild(wfcBtn);
            v.AddChild(row);
            var srow = new HBoxContainer();
            srow.AddThemeConstantOverride("separation", 6);
            srow.AddChild(new Label { Text = "Kawałek:", VerticalAlignment = VerticalAlignment.Center });
            // Slice size per axis is 2..64 and defaults to 8×8.
            var sliceW = new SpinBox { MinValue = 2, MaxValue = 64, Value = 8, CustomMinimumSize = new Vector2(58, 0), TooltipText = "Szerokość kawałka (X)" };
            srow.AddChild(sliceW);
            srow.AddChild(new Label { Text = "×", VerticalAlignment = VerticalAlignment.Center });
            var sliceL = new SpinBox { MinValue = 2, MaxValue = 64, Value = 8, CustomMinimumSize = new Vector2(58, 0), TooltipText = "Długość kawałka (Z)" };
            srow.AddChild(sliceL);
            var sliceBtn = new Button { Text = "✂ Potnij", SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "Zapisz zaznaczenie jako siatkę osobnych szablonów <nazwa>_ix_iz (pełna wysokość)." };
            // Slicing uses the same name field as capture and then rebuilds the template list.
            sliceBtn.Pressed += () => { Report(_c.SliceSelection(_nameEdit.Text, (int)sliceW.Value, (int)sliceL.Value)); RefreshLibrary(); };
            srow.AddChild(sliceBtn);
            v.AddChild(srow);

            v.AddChild(new HSeparator());
            var lrow = new HBoxContainer();
            lrow.AddThemeConstantOverride("separation", 8);
            var ltitle = new Label { Text = "Szablony", SizeFlagsHorizontal = SizeFlags.ExpandFill };
            ltitle.AddThemeColorOverride("font_color", UiTheme.Gold);
            lrow.AddChild(ltitle);
            var importBtn = new Button { Text = "⇪ Importuj", TooltipText = "Wczytaj szablon z pliku .json" };
            // The import path comes from a file dialog; the list is rebuilt after the import
            // whatever its result.
            importBtn.Pressed += () => ShowOpenDialog(path => { Report(_c.ImportTemplate(path)); RefreshLibrary(); });
            lrow.AddChild(importBtn);
            v.AddChild(lrow);
            // Rows are created by RefreshLibrary: one per stored template, or a single placeholder
            // hint.
            _libList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _libList.AddThemeConstantOverride("separation", 4);
            v.AddChild(_libList);
            return v;
        }

        /// <summary>
        /// Mirrors are never removed; since each panel is built only once, each panel adds its
        /// label only once.
        /// </summary>
        private void AddSelectionMirror(Label l) => _selMirrors.Add(l);

        public void RefreshSelection()
        {
            string text;
            Color color;
            // One text and one colour are computed, then written to the Select label and every
            // mirror.
            if (_c.HasSelection)
            {
                var min = _c.SelMin; var size = _c.SelSize;
                // SelMin (10, 64, -3) with SelSize (5, 1, 7) shows "Zaznaczenie: 5×1×7  @ (10, 64,
                // -3)".
                text = $"Zaznaczenie: {size.X}×{size.Y}×{size.Z}  @ ({min.X}, {min.Y}, {min.Z})";
                color = UiTheme.Parchment;
            }
            else
            {
                text = "Brak zaznaczenia — Z/X albo narzędzie Zaznaczenie.";
                color = UiTheme.ParchmentDim;
            }
            // Null until the Select panel has been built.
            if (_selInfo != null)
            {
                _selInfo.Text = text;
                _selInfo.AddThemeColorOverride("font_color", color);
            }
            foreach (var l in _selMirrors)
            {
                l.Text = text;
                l.AddThemeColorOverride("font_color", color);
            }
            // >> domyślny pas wysokości strefy = wysokość zaznaczenia (chyba że gracz już pokręcił spinboksami).
            if (_zoneMinY != null && _c.HasSelection && !_zoneYTouched) FillZoneYFromSelection();
        }

        private void FillZoneYFromSelection()
        {
            // Writes without signals so _zoneYTouched stays as it was; the band runs from SelMin.Y
            // to SelMax.Y, so 64 and 70 give 64…70, and the spin boxes clamp values to 0..255.
            if (!_c.HasSelection || _zoneMinY == null) return;
            _zoneMinY.SetValueNoSignal(_c.SelMin.Y);
            _zoneMaxY.SetValueNoSignal(_c.SelMax.Y);
        }

        public void RefreshZones()
        {
            if (_zoneList == null) return;
            // QueueFree removes the old rows at the end of the frame while the new rows are added
            // now, so for that moment both sets sit in the container.
            foreach (Node child in _zoneList.GetChildren()) child.QueueFree();
            var zones = QubeQraft.World.SafeZoneDb.WorldZones;
            // With no zones, the list shows a single placeholder hint.
            if (zones.Count == 0)
            {
                _zoneList.AddChild(Hint("(brak stref w tym świecie)"));
                return;
            }
            foreach (var zone in zones)
            {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 6);
                // Width and depth count blocks inclusively, so MinX 10 and MaxX 14 give 5; a
                // trailing ⬡ marks zones that are not exact rectangles.
                string line = $"{zone.Name}  {zone.MaxX - zone.MinX + 1}×{zone.MaxZ - zone.MinZ + 1}  Y {zone.MinY}…{zone.MaxY}{(zone.Exact ? "" : "  ⬡")}";
                var lbl = new Label
                {
                    Text = line, SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                    TooltipText = $"{line}\n({zone.MinX}, {zone.MinZ}) → ({zone.MaxX}, {zone.MaxZ}), wymiar {zone.Dimension}",
                    MouseFilter = MouseFilterEnum.Pass,
                };
                lbl.AddThemeFontSizeOverride("font_size", 13);
                row.AddChild(lbl);
                var delBtn = new Button { Text = "Usuń", TooltipText = "Usuń tę strefę (runy znikną od razu)." };
                // Each delete button captures its own zone object, and the list is rebuilt after
                // the removal.
                delBtn.Pressed += () => { Report(_c.RemoveWorldZone(zone)); RefreshZones(); };
                row.AddChild(delBtn);
                _zoneList.AddChild(row);
            }
        }

        public void MarkLibraryDirty()
        {
            // Rebuilds at once only when the Library panel is on screen; otherwise the flag waits
            // for SetActiveTool or SetUiMode.
            _libDirty = true;
            if (_uiMode && _active == Tool.Library) RefreshLibrary();
        }

        private void RefreshLibrary()
        {
            // Before the Library panel is built there is no list to fill, so the flag stays set
            // for later.
            if (_libList == null) { _libDirty = true; return; }
            _libDirty = false;
            foreach (Node child in _libList.GetChildren()) child.QueueFree();
            var all = _c.Store.AllMeta();
            if (all.Count == 0)
            {
                _libList.AddChild(Hint("(pusto — zrzuć pierwszą strukturę)"));
                return;
            }
            foreach (var meta in all)
            {
                string key = meta.Key;
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 6);
                // Module templates get " ⬡", plus ":" and the tile set name when one is set, so a
                // module with tile set "dungeon" shows " ⬡:dungeon".
                string mod = meta.IsModule ? " ⬡" + (string.IsNullOrEmpty(meta.TileSet) ? "" : ":" + meta.TileSet) : "";
                string line = $"{meta.Key}  {meta.Size.X}×{meta.Size.Y}×{meta.Size.Z}{mod}";
                var l = new Label
                {
                    Text = line,
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.Off,
                    ClipText = true,
                    TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                    TooltipText = line,
                    MouseFilter = MouseFilterEnum.Pass
                };
                l.AddThemeFontSizeOverride("font_size", 13);
                row.AddChild(l);
                var paste = new Button { Text = "Wklej" };
                // Each button captures the key and loads the template again at click time; if Load
                // returns null, nothing happens and nothing is reported.
                paste.Pressed += () => { var t = _c.Store.Load(key); if (t != null) Report(_c.Paste(t)); };
                row.AddChild(paste);
                var export = new Button { Text = "⤓", TooltipText = "Eksportuj do pliku .json" };
                // Export first opens a save dialog suggesting "<key>.json"; loading and exporting
                // happen only after a path is picked.
                export.Pressed += () => ShowSaveDialog($"{key}.json", path =>
                {
                    var t = _c.Store.Load(key);
                    if (t != null) Report(_c.ExportTemplate(t, path));
                });
                row.AddChild(export);
                var promote = new Button { Text = "★", TooltipText = "Dodaj do gry (res://data/templates — tylko z edytora Godota)" };
                promote.Pressed += () => { var t = _c.Store.Load(key); if (t != null) Report(_c.PromoteTemplate(t)); };
                row.AddChild(promote);
                var del = new Button { Text = "Usuń" };
                // Deleting rebuilds the list at once, whatever the controller reports.
                del.Pressed += () => { Report(_c.DeleteTemplate(key)); RefreshLibrary(); };
                row.AddChild(del);
                _libList.AddChild(row);
            }
        }

        // ---- process

        private void EnsureMobListFilled()
        {
            // Fills the list only when both the ItemList and the key list are empty, which covers
            // the first showing after the Mobs panel is built; a filter that matches nothing also
            // leaves both empty, so then the rebuild runs again each frame.
            if (_mobList != null && _mobList.ItemCount == 0 && _mobKeysShown.Count == 0) RefreshMobList();
        }

        /// <summary>
        /// Runs every frame but only does work while the options panel is open on the Mobs tool.
        /// </summary>
        public override void _Process(double delta)
        {
            // >> panel mobów dostaje świeże dane dopiero, gdy narzędzie jest już na ekranie
            if (_uiMode && _active == Tool.Mobs) EnsureMobListFilled();
        }

        // ---- shared

        private void Report(string message)
        {
            // Report can run before the host exists; the message then only reaches the log,
            // prefixed with "[Builder] ".
            if (_status != null) _status.Text = message;
            GD.Print("[Builder] " + message);
        }

        private void ToggleUiMode()
        {
            // When the panel is open, closing is left to whoever handles Closed; when it is
            // closed, this opens it directly.
            if (_uiMode) Closed?.Invoke();
            else SetUiMode(true);
        }

        private void ShowSaveDialog(string defaultName, Action<string> onPick)
        {
            var dlg = MakeFileDialog(FileDialog.FileModeEnum.SaveFile, "Eksportuj szablon");
            dlg.CurrentFile = defaultName;
            // The callback runs before the dialog is queued for freeing; cancelling frees it
            // without calling back.
            dlg.FileSelected += path => { onPick(path); dlg.QueueFree(); };
            dlg.Canceled += dlg.QueueFree;
            AddChild(dlg);
            // The dialog is a child of this control and opens centred at 760×500 px.
            dlg.PopupCentered(new Vector2I(760, 500));
        }

        private void ShowOpenDialog(Action<string> onPick)
        {
            var dlg = MakeFileDialog(FileDialog.FileModeEnum.OpenFile, "Importuj szablon");
            dlg.FileSelected += path => { onPick(path); dlg.QueueFree(); };
            dlg.Canceled += dlg.QueueFree;
            AddChild(dlg);
            dlg.PopupCentered(new Vector2I(760, 500));
        }

        private static FileDialog MakeFileDialog(FileDialog.FileModeEnum mode, string title)
        {
            var dlg = new FileDialog { FileMode = mode, Access = FileDialog.AccessEnum.Filesystem, Title = title, Theme = UiTheme.Get() };
            dlg.Filters = new[] { "*.json ; Szablon struktury (JSON)" };
            return dlg;
        }

        // >> Esc / LPM / PPM poza panelem zamyka panel opcji.
        public override void _UnhandledInput(InputEvent e)
        {
            // Close requests are handled only while the options panel is open.
            if (!_uiMode) return;
            // Esc (ui_cancel) raises Closed and marks the event handled so nothing later acts on
            // it.
            if (e.IsActionPressed("ui_cancel"))
            {
                Closed?.Invoke();
                AcceptEvent();
                return;
            }
            // A left or right press that gets this far was not taken by a control with MouseFilter
            // Stop, such as the strip or the host; it raises Closed and is marked handled, so
            // later unhandled-input handlers do not act on it too.
            if (e is InputEventMouseButton mb && mb.Pressed &&
                (mb.ButtonIndex == MouseButton.Left || mb.ButtonIndex == MouseButton.Right))
            {
                Closed?.Invoke();
                AcceptEvent();
            }
        }
    }
}
