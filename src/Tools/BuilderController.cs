/*
 * Runs builder mode. It keeps a two-corner block selection, mirrored into GameConfig so it
 * survives a new Setup, and feeds it from key presses and the player's click hook. It turns the
 * selection into templates, fills, wave-function-collapse layouts and sliced pieces, and pastes or
 * stamps templates together with their spawners and safe zones. It edits world metadata such as
 * spawn, portal hub, NPCs, zones and mob spawners, and saves or exports the world. Setup must run
 * first, because the player, world, net and UI fields stay null until then. Most public methods
 * return a status string for the UI instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QubeQraft.Core;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.Net;
using QubeQraft.Persistence;
using QubeQraft.Structures;
using QubeQraft.UI;
using QubeQraft.World;
namespace QubeQraft.Tools
{
    public sealed partial class BuilderController : Node
    {
        /// <summary>
        /// Template library used by capture, slicing, paste sources, delete, import and export,
        /// promotion and the WFC module lookup.
        /// </summary>
        public TemplateStore Store { get; } = new();
        Player.Player _player;
        World.World _world;
        NetSync _net;
        MobManager _mobs;
        SelectionBoxView _box;
        BuilderToolbar _toolbar;
        BlockPaletteScreen _palette;
        /// <summary>
        /// Selection corners in block coordinates. Either one may be null on its own, and the box
        /// view still draws a partial selection.
        /// </summary>
        Vector3I? _a, _b;
        /// <summary>
        /// SelMin, SelMax and SelSize read both corners with .Value, so every public operation that
        /// uses them checks this first.
        /// </summary>
        public bool HasSelection => _a.HasValue && _b.HasValue;
        /// <summary>
        /// Called with the new placement and its index in WorldMeta.Npcs, so a listener can spawn
        /// the NPC right away.
        /// </summary>
        public Action<WorldMeta.NpcPlacement, int> SpawnNpcHook;
        /// <summary>
        /// Invoked after any change to the world's safe-zone list, whether it adds, removes or
        /// clears zones.
        /// </summary>
        public Action ZonesChangedHook;
        /// <summary>
        /// One generator shared by template mob-group placement and selection spawner placement.
        /// </summary>
        private readonly Random _spawnRng = new();
        public enum FillMode
        {
            Solid,
            Walls,
            Clear
        }
        /// <summary>
        /// Sets both corners directly without aiming. Unlike MarkCorner, it does not copy them into
        /// GameConfig.
        /// </summary>
        public void DevSetCorners(Vector3I a, Vector3I b)
        {
            _a = a; _b = b;
            _box?.SetBox(_a, _b);
            _toolbar?.RefreshSelection();
        }
        public void DevOpenPanel() => OpenScreen();
        /// <summary>
        /// Per-axis minimum, so the corners can be marked in either order and on any diagonal.
        /// </summary>
        public Vector3I SelMin => new Vector3I(Mathf.Min(_a.Value.X, _b.Value.X), Mathf.Min(_a.Value.Y, _b.Value.Y), Mathf.Min(_a.Value.Z, _b.Value.Z));
        public Vector3I SelMax => new Vector3I(Mathf.Max(_a.Value.X, _b.Value.X), Mathf.Max(_a.Value.Y, _b.Value.Y), Mathf.Max(_a.Value.Z, _b.Value.Z));
        /// <summary>
        /// The bounds are inclusive. For A=(2,5,9) and B=(0,5,4), min is (0,5,4), max is (2,5,9)
        /// and the size is (3,1,6).
        /// </summary>
        public Vector3I SelSize { get { var mn = SelMin; var mx = SelMax; return new Vector3I(mx.X - mn.X + 1, mx.Y - mn.Y + 1, mx.Z - mn.Z + 1); } }
        /// <summary>
        /// Builds the box view, toolbar and palette, and hooks them to the player. mobs is null
        /// where no MobManager exists, and spawner features then refuse to run.
        /// </summary>
        public void Setup(Player.Player player, World.World world, NetSync net, CanvasLayer uiLayer, MobManager mobs = null)
        {
            _player = player; _world = world;
            _net = net;
            _mobs = mobs;
            _box = new SelectionBoxView { Name = "SelectionBox" };
            AddChild(_box);
            _a = GameConfig.BuilderSelA;
            _b = GameConfig.BuilderSelB;
            // Restores a persisted selection even when only one corner was set.
            if (_a != null || _b != null)
            {
                _box.SetBox(_a, _b);
            }
            _toolbar = new BuilderToolbar(this) { Name = "BuilderToolbar" };
            _toolbar.Closed += CloseScreen;
            uiLayer.AddChild(_toolbar);
            // The player calls this on a mouse click. It returns true when the click was used as a
            // corner mark, which happens only while the Select tool is active. Primary marks A and
            // secondary marks B.
            _player.BuilderClickHook = (primary) =>
            {
                if (_toolbar == null || _toolbar.ActiveTool != BuilderToolbar.Tool.Select)
                {
                    return false;
                }
                MarkCorner(primary);
                return true;
            };
            // Picking an item in the palette puts its id into the player's active hand.
            _palette = new BlockPaletteScreen((ItemType type) => { _player?.GiveToActiveHand(type.Id); })
            {
                Name = "BlockPalette",
                Visible = false
            };
            _palette.Closed += ClosePalette;
            uiLayer.AddChild(_palette);
        }
        /// <summary>
        /// Detaches the click hook and releases the mouse claim, so the player stops calling into
        /// this node after it leaves the tree.
        /// </summary>
        public override void _ExitTree()
        {
            if (_player != null)
            {
                _player.BuilderClickHook = null;
                _player.BuilderMouseClaimed = false;
            }
        }
        public override void _UnhandledKeyInput(InputEvent @event)
        {
            // Ignores key releases and auto-repeat echoes, so holding a key toggles only once.
            if (!(@event is InputEventKey event2) || !event2.Pressed || event2.Echo)
            {
                return;
            }
            Key keycode = event2.Keycode;
            switch (keycode)
            {
                case Key.F10:
                    ToggleScreen();
                    break;
                case Key.B:
                    TogglePalette();
                    break;
                case Key.Z:
                case Key.X:
                    // Z marks corner A and X marks corner B.
                    MarkCorner(keycode != Key.X);
                    break;
                case Key.V:
                    if (_toolbar != null)
                    {
                        // The toolbar shows the noclip state that results from the toggle.
                        _toolbar.SetNoclipShown(ToggleNoclip());
                    }
                    break;
                case Key.M:
                    ToggleSelectTool();
                    break;
            }
        }
        /// <summary>
        /// Switches between Select and Brush without opening the panel, and shows a toast naming
        /// the mouse bindings of the new tool.
        /// </summary>
        void ToggleSelectTool()
        {
            if (_toolbar == null)
            {
                return;
            }
            var t = _toolbar.ActiveTool == BuilderToolbar.Tool.Select ? BuilderToolbar.Tool.Brush : BuilderToolbar.Tool.Select;
            _toolbar.SetActiveTool(t, openPanel: false);
            _player?.ShowToast(t == BuilderToolbar.Tool.Select
                ? "Zaznaczenie: LMB = róg A · RMB = róg B  (M = pędzel)"
                : "Pędzel: stawianie/kopanie  (M = zaznaczenie)",
                UiTheme.Gold);
        }
        /// <summary>
        /// The player's BuilderMouseClaimed flag is true only while the Select tool is active.
        /// </summary>
        public void OnActiveToolChanged(BuilderToolbar.Tool t) { if (_player != null) _player.BuilderMouseClaimed = t == BuilderToolbar.Tool.Select; }
        /// <summary>
        /// Returns the noclip state after the toggle, or false when there is no player.
        /// </summary>
        public bool ToggleNoclip()
        {
            if (_player == null)
            {
                return false;
            }
            _player.SetNoclip(!_player.NoclipOn);
            return _player.NoclipOn;
        }
        public string SetNoclip(bool on)
        {
            if (_player == null)
            {
                return "Brak gracza.";
            }
            // Only calls SetNoclip when the state would change, so asking for the current state
            // twice does nothing.
            if (_player.NoclipOn != on)
            {
                _player.SetNoclip(on);
            }
            return (!on) ? "Noclip wyłączony." : "Noclip WŁĄCZONY — przenikasz przez bloki (V wyłącza).";
        }
        /// <summary>
        /// Clears the fields and the GameConfig copies together. Otherwise the old corners would
        /// come back on the next Setup.
        /// </summary>
        public string ClearSelection()
        {
            _a = null;
            _b = null;
            GameConfig.BuilderSelA = null;
            GameConfig.BuilderSelB = null;
            _box?.SetBox(null, null);
            return "Zaznaczenie wyczyszczone.";
        }
        void TogglePalette()
        {
            if (_palette == null)
            {
                return;
            }
            if (_palette.IsOpen)
            {
                ClosePalette();
            }
            else
            {
                OpenPalette();
            }
        }
        /// <summary>
        /// At most one of the palette and the toolbar UI is open at a time. Opening the palette
        /// closes the toolbar screen, blocks player input and frees the mouse cursor.
        /// </summary>
        public void OpenPalette()
        {
            if (_palette == null)
            {
                return;
            }
            if (_toolbar != null && _toolbar.UiModeOpen)
            {
                CloseScreen();
            }
            if (_player != null)
            {
                _player.InputBlocked = true;
            }
            Input.MouseMode = Input.MouseModeEnum.Visible;
            _palette.Open();
        }
        /// <summary>
        /// Reverses OpenPalette by unblocking input and giving the mouse back to the player's view.
        /// </summary>
        void ClosePalette()
        {
            _palette?.Hide();
            if (_player != null)
            {
                _player.InputBlocked = false;
                _player.RecaptureMouse();
            }
        }
        /// <summary>
        /// Marks the block the player aims at. Without an aimed block nothing changes. The size in
        /// the toast appears only once both corners exist.
        /// </summary>
        void MarkCorner(bool isA)
        {
            if (_player == null || !_player.TryGetAimBlock(out var aim))
            {
                return;
            }
            if (isA)
            {
                _a = aim;
            }
            else
            {
                _b = aim;
            }
            // Both corners are written every time, so GameConfig always matches the current pair.
            GameConfig.BuilderSelA = _a;
            GameConfig.BuilderSelB = _b;
            _box.SetBox(_a, _b);
            string letter = isA ? "A" : "B";
            string size = (!HasSelection) ? "" : $"  [{SelSize.X}×{SelSize.Y}×{SelSize.Z}]";
            _player.ShowToast($"Róg {letter}: ({aim.X}, {aim.Y}, {aim.Z}){size}", UiTheme.Gold);
            _toolbar?.RefreshSelection();
        }
        void ToggleScreen()
        {
            if (_toolbar == null)
            {
                return;
            }
            if (_toolbar.UiModeOpen)
            {
                CloseScreen();
            }
            else
            {
                OpenScreen();
            }
        }
        /// <summary>
        /// Toolbar UI mode blocks player input and shows the cursor. CloseScreen undoes both.
        /// </summary>
        void OpenScreen()
        {
            if (_player != null)
            {
                _player.InputBlocked = true;
            }
            Input.MouseMode = Input.MouseModeEnum.Visible;
            _toolbar.SetUiMode(on: true);
        }
        void CloseScreen()
        {
            _toolbar.SetUiMode(on: false);
            if (_player != null)
            {
                _player.InputBlocked = false;
                _player.RecaptureMouse();
            }
        }
        /// <summary>
        /// Validates the selection, name and world, then reads every block between SelMin and
        /// SelMax through _world.GetBlock into a template. The key is the sanitized name, the
        /// display name is the trimmed name, and a blank tileSet becomes null. An ArgumentException
        /// from capture comes back as message text.
        /// </summary>
        public string CaptureSelection(string name, bool isModule, string tileSet)
        {
            if (!HasSelection)
            {
                return "Najpierw zaznacz obszar (Z + X).";
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Podaj nazwę szablonu.";
            }
            if (_world == null)
            {
                return "Brak świata.";
            }
            string key = TemplateStore.Sanitize(name);
            string tile2 = ((!string.IsNullOrWhiteSpace(tileSet)) ? tileSet.Trim() : null);
            try
            {
                StructureTemplate t = StructureCapture.Capture(_world.GetBlock, SelMin, SelMax,
                    key, name.Trim(), GameConfig.CharacterName, isModule, tile2);
                if (!Store.Save(t))
                {
                    return "Zapis '" + key + "' nieudany (zobacz log).";
                }
                // Makes the toolbar reload its library list so the new template shows up.
                _toolbar?.MarkLibraryDirty();
                return $"Zapisano '{key}'  ({t.Size.X}×{t.Size.Y}×{t.Size.Z}{((!isModule) ? "" : ", moduł")}).";
            }
            catch (ArgumentException ex)
            {
                return "Nie zapisano: " + ex.Message;
            }
        }
        /// <summary>
        /// Assembles the selection from module templates with a WFC solver. Candidate modules are
        /// those flagged IsModule, optionally limited to one tile set. Only modules whose size
        /// equals the tile size from WfcSolver.TileSizeOf take part.
        /// </summary>
        public string AssembleWfc(string tileSet, bool includeEmpty = true)
        {
            if (!HasSelection)
            {
                return "Najpierw zaznacz obszar (Z + X).";
            }
            if (_world == null || _net == null)
            {
                return "Brak świata / sieci.";
            }
            string ts = ((!string.IsNullOrWhiteSpace(tileSet)) ? tileSet.Trim() : null);
            List<StructureTemplate> mods = Store.All(ts).Where((StructureTemplate t) => t.IsModule).ToList();
            if (mods.Count == 0)
            {
                return (ts == null) ? "Brak modułów w bibliotece (zaznacz IsModule przy zrzucie)." : "Brak modułów dla tileSet '" + ts + "'.";
            }
            Vector3I tile = WfcSolver.TileSizeOf(mods);
            if (tile.X <= 0 || tile.Y <= 0 || tile.Z <= 0)
            {
                return "Nieprawidłowy rozmiar kafla modułów.";
            }
            mods = mods.Where((StructureTemplate m) => m.Size == tile).ToList();
            if (mods.Count == 0)
            {
                return "Moduły tego tileSet mają różne rozmiary — ujednolić rozmiar.";
            }
            Vector3I sz = SelSize;
            // Integer division sets the grid. A 20×8×13 selection with a 6×8×6 tile gives a 3×1×2
            // grid, and the 2 leftover columns in X and 1 in Z are not part of any cell.
            Vector3I dim = new Vector3I(sz.X / tile.X, sz.Y / tile.Y, sz.Z / tile.Z);
            if (dim.X <= 0 || dim.Y <= 0 || dim.Z <= 0)
            {
                return $"Zaznaczenie {sz.X}×{sz.Y}×{sz.Z} mniejsze niż kafel {tile.X}×{tile.Y}×{tile.Z}.";
            }
            // The seed comes from millisecond ticks, so repeated runs over the same selection can
            // produce different layouts.
            int seed = (int)Time.GetTicksMsec();
            List<WfcPlacement> result;
            Dictionary<string, StructureTemplate> map;
            int n;
            try
            {
                result = WfcSolver.Solve(mods, dim, seed, new WfcSolver.Options
                {
                    IncludeEmptyTile = includeEmpty
                });
            }
            catch (ArgumentException ex)
            {
                return "WFC: nieprawidłowe moduły — " + ex.Message;
            }
            // An empty result is the solver's way of reporting that no consistent layout exists.
            if (result.Count == 0)
            {
                return "WFC nie znalazł spójnego układu (sprzeczne sockety?).";
            }
            // Maps template key to template for the stamper. If keys repeat, the first module with
            // that key is used.
            map = mods.GroupBy((StructureTemplate m) => m.Key).ToDictionary((IGrouping<string, StructureTemplate> g) => g.Key, (IGrouping<string, StructureTemplate> g) => g.First());
            // The stamper receives SelMin as the grid origin and the tile size, and returns the
            // number of blocks it placed.
            n = StructureStamper.StampAssembly(_net, _world, map, result, SelMin, tile);
            return $"WFC: {result.Count} kafli, {n} bloków ({dim.X}×{dim.Y}×{dim.Z} siatka).";
        }
        /// <summary>
        /// Fills every cell (Solid), only boundary cells (Walls), or sets cells to 0 (Clear), using
        /// the block id in the active hand. Edits go through NetSync.ForceEditInDim in the current
        /// dimension.
        /// </summary>
        public string FillSelection(FillMode mode)
        {
            if (!HasSelection)
            {
                return "Najpierw zaznacz obszar (Z + X).";
            }
            if (_world == null || _net == null || _player == null)
            {
                return "Brak świata / sieci.";
            }
            ushort fill = ((mode != FillMode.Clear) ? _player.ActiveHandBlock() : ((ushort)0));
            // Solid and Walls need a non-zero block in hand. Only Clear writes 0.
            if (mode != FillMode.Clear && fill == 0)
            {
                return "Weź blok do ręki (B = paleta) — nie wiem czym wypełnić.";
            }
            Vector3I mn = SelMin;
            Vector3I mx = SelMax;
            // Uses long arithmetic so large selections cannot overflow before the limit check. For
            // example, 100×50×100 is 500,000, which is over 400,000 and is rejected.
            long vol = (long)SelSize.X * SelSize.Y * SelSize.Z;
            if (vol > 400000)
            {
                return $"Za duży obszar ({vol:N0} bloków, limit 400k). Zaznacz mniejszy.";
            }
            int dim = _world.Dimension;
            // Before any edit, asks the world for data around points spaced 16 blocks apart in X
            // and Z at mid height, plus the max corner, so the whole footprint is covered.
            for (int x = mn.X; x <= mx.X; x += 16)
            {
                for (int z = mn.Z; z <= mx.Z; z += 16)
                {
                    _world.EnsureDataAround(new Vector3(x, (float)(mn.Y + mx.Y) * 0.5f, z), 1);
                }
            }
            _world.EnsureDataAround(new Vector3(mx.X, mx.Y, mx.Z), 1);
            int applied = 0;
            for (int x = mn.X; x <= mx.X; x++)
            {
                for (int y = mn.Y; y <= mx.Y; y++)
                {
                    for (int z = mn.Z; z <= mx.Z; z++)
                    {
                        // In Walls mode a cell is written when it lies on any of the six faces. A
                        // 3×3×3 selection writes 26 cells and skips only the center.
                        if (mode != FillMode.Walls || x == mn.X || x == mx.X || y == mn.Y || y == mx.Y || z == mn.Z || z == mx.Z)
                        {
                            _net.ForceEditInDim(dim, x, y, z, fill);
                            applied++;
                        }
                    }
                }
            }
            string result;
            if (mode == FillMode.Walls)
            {
                result = $"Ściany: {applied:N0} bloków.";
            }
            else if (mode != FillMode.Clear)
            {
                result = $"Wypełniono {applied:N0} bloków.";
            }
            else
            {
                result = $"Wyczyszczono {applied:N0} bloków.";
            }
            return result;
        }
        /// <summary>
        /// Stamps a template with its origin at the aimed block. Without an aimed block nothing is
        /// placed.
        /// </summary>
        public string Paste(StructureTemplate t)
        {
            if (t == null)
            {
                return "Brak szablonu.";
            }
            if (_world == null || _net == null)
            {
                return "Brak świata / sieci.";
            }
            if (_player == null || !_player.TryGetAimBlock(out var anchor))
            {
                return "Wyceluj w blok, gdzie wkleić.";
            }
            int n = StructureStamper.Stamp(_net, _world, t, anchor, 0, false, 0);
            return $"Wklejono '{t.Key}': {n} bloków w ({anchor.X}, {anchor.Y}, {anchor.Z}).";
        }
        public string DeleteTemplate(string key)
        {
            // The library is marked dirty even when nothing was deleted.
            bool ok = Store.Delete(key);
            _toolbar?.MarkLibraryDirty();
            return (!ok) ? ("Nie znaleziono '" + key + "'.") : ("Usunięto '" + key + "'.");
        }
        public string ExportTemplate(StructureTemplate t, string osPath)
        {
            if (t == null)
            {
                return "Brak szablonu.";
            }
            if (string.IsNullOrWhiteSpace(osPath))
            {
                return "Brak ścieżki pliku.";
            }
            return (!Store.ExportToOsPath(t, osPath)) ? ("Eksport '" + t.Key + "' nieudany (zobacz log).") : ("Wyeksportowano '" + t.Key + "' → " + osPath);
        }
        public string ImportTemplate(string osPath)
        {
            if (string.IsNullOrWhiteSpace(osPath))
            {
                return "Brak ścieżki pliku.";
            }
            // The list is refreshed even when the import fails, because the file may have been
            // partly written.
            StructureTemplate t = Store.ImportFromOsPath(osPath);
            _toolbar?.MarkLibraryDirty();
            return (t == null) ? ("Import nieudany (zły plik?): " + osPath) : $"Zaimportowano '{t.Key}'  ({t.Size.X}×{t.Size.Y}×{t.Size.Z}).";
        }
        /// <summary>
        /// Places a template named by GameConfig when a world loads. The key is cleared before any
        /// check, so it is stamped at most once even if this call fails or returns early.
        /// </summary>
        public void StampPendingImport()
        {
            string key = GameConfig.PendingImportTemplateKey;
            GameConfig.PendingImportTemplateKey = null;
            if (string.IsNullOrEmpty(key) || _world == null || _net == null || _player == null)
            {
                return;
            }
            StructureTemplate t = Store.Load(key);
            if (t == null)
            {
                _player.ShowToast("Import: brak szablonu '" + key + "'.", UiTheme.Gold);
                return;
            }
            Vector3 p = _player.GlobalPosition;
            int px = Mathf.RoundToInt(p.X);
            int pz = Mathf.RoundToInt(p.Z);
            // Centers the footprint on the player in X and Z. A width of 9 at px=100 gives ox=96.
            int ox = px - t.Size.X / 2;
            int oz = pz - t.Size.Z / 2;
            int gy = _world.GroundSurfaceY(ox, oz);
            // Lines the template's ground row up with the surface. With surface gy=64 and
            // GroundY=3, oy is 61. With gy=2 and GroundY=5, oy is -3, which is below 1, so the
            // template is sky-anchored at gy instead.
            int oy = gy - t.GroundY;
            bool skyAnchor = oy < 1;
            if (skyAnchor)
            {
                oy = gy;
            }
            // The origin Y never goes below 1.
            oy = Mathf.Max(1, oy);
            Vector3I origin = new Vector3I(ox, oy, oz);
            _world.EnsureDataAround(new Vector3(ox, oy, oz), 4);
            // A sky-anchored stamp passes 0 instead of GroundY as the last stamper argument.
            int placed = StructureStamper.Stamp(_net, _world, t, origin, 0, false, skyAnchor ? 0 : t.GroundY);
            // Spawners and zones are stored relative to the template, so they are offset by the
            // same origin as the blocks.
            int spawners = RegisterTemplateSpawners(t, origin);
            int zones = RegisterTemplateZones(t, origin);
            // A sky-anchored player is placed just above the template's ground row. Otherwise the
            // player is moved onto the surface at their own X and Z.
            if (skyAnchor)
            {
                _player.GlobalPosition = new Vector3(px + 0.5f, oy + t.GroundY + 2f, pz + 0.5f);
            }
            else
            {
                _player.CheatTeleportSurface(px, pz);
            }
            string potveText = ((spawners <= 0) ? "" : $" +{spawners} spawnerów potworów.");
            string zonyText = ((zones <= 0) ? "" : $" +{zones} stref PZ (runy).");
            _player.ShowToast($"Postawiono '{key}': {placed} bloków.{potveText}{zonyText} Z/X zaznacz fragment · F10 → „Zrzuć → zapisz”.", UiTheme.Gold);
        }
        /// <summary>
        /// Turns each template zone into an exact SafeZone offset by origin and adds it to both
        /// WorldMeta and SafeZoneDb. Unnamed zones are named after the template key.
        /// </summary>
        int RegisterTemplateZones(StructureTemplate t, Vector3I origin)
        {
            if (t.Zones == null || t.Zones.Length == 0 || _world == null)
            {
                return 0;
            }

            // Clients skip this and return 0. Offline play, where _net is null, still registers
            // zones.
            if (_net != null && !_net.IsHost)
            {
                return 0;
            }

            WorldMeta meta = WorldMetaStore.Current;
            TemplateZone[] zones = t.Zones;
            foreach (TemplateZone z in zones)
            {
                SafeZone sz = new SafeZone
                {
                    Name = ((!string.IsNullOrEmpty(z.Name)) ? z.Name : (t.Key + " PZ")),
                    Dimension = _world.Dimension,
                    MinX = origin.X + z.MinX,
                    MaxX = origin.X + z.MaxX,
                    MinZ = origin.Z + z.MinZ,
                    MaxZ = origin.Z + z.MaxZ,
                    MinY = origin.Y + z.MinY,
                    MaxY = origin.Y + z.MaxY,
                    Exact = true
                };
                (meta.Zones ?? (meta.Zones = new List<SafeZone>())).Add(sz);
                SafeZoneDb.RegisterWorldZone(sz);
            }

            ZonesChangedHook?.Invoke();
            // Returns how many zones the template defined, which is the number just registered.
            return t.Zones.Length;
        }
        /// <summary>
        /// Returns the total number of spawners added. Fixed spawns go at their template offset,
        /// centered on the block. The respawn interval is never below 10 seconds.
        /// </summary>
        int RegisterTemplateSpawners(StructureTemplate t, Vector3I origin)
        {
            if (_mobs == null)
            {
                return 0;
            }

            int added = 0;
            if (t.Spawns != null)
            {
                TemplateSpawn[] spawns = t.Spawns;
                foreach (TemplateSpawn sp in spawns)
                {
                    _mobs.AddSpawner(_world.Dimension, new Vector3(origin.X + sp.X + 0.5f, origin.Y + sp.Y, origin.Z + sp.Z + 0.5f), sp.Keys, Mathf.Max(10f, sp.Interval));
                    added++;
                }
            }

            if (t.MobGroups != null)
            {
                TemplateMobGroup[] mobGroups = t.MobGroups;
                foreach (TemplateMobGroup g in mobGroups)
                {
                    // Clamps the group's Y band to the template height. With SizeY=10, MinY=-2 and
                    // MaxY=20, the band is 0..9. With MinY=7 and MaxY=3, hi is raised to lo and
                    // the band is 7..7.
                    int lo = Mathf.Clamp(g.MinY, 0, t.Size.Y - 1);
                    int hiN = Mathf.Min(g.MaxY, t.Size.Y - 1);
                    int hi = Mathf.Clamp(hiN, lo, t.Size.Y - 1);
                    int k = 0;
                    // Each try picks a random column and scans down for a floor: solid below and
                    // air in the cell and the cell above. A column with no floor wastes the try.
                    // After Count*24 tries, fewer than Count spawners may exist.
                    for (int tries = 0; tries < g.Count * 24 && k < g.Count; tries++)
                    {
                        int x = origin.X + _spawnRng.Next(t.Size.X);
                        int z = origin.Z + _spawnRng.Next(t.Size.Z);
                        for (int y = origin.Y + hi; y >= origin.Y + lo; y--)
                        {
                            if (Blocks.IsSolid(_world.GetBlock(x, y - 1, z)) && _world.GetBlock(x, y, z) == 0 && _world.GetBlock(x, y + 1, z) == 0)
                            {
                                _mobs.AddSpawner(_world.Dimension, new Vector3(x + 0.5f, y, z + 0.5f), g.Keys, Mathf.Max(10f, g.Interval));
                                k++;
                                added++;
                                break;
                            }
                        }
                    }
                }
            }

            return added;
        }
        /// <summary>
        /// Dimension 0 has a fixed label. Other indices use DimensionDb's display name, or a
        /// numbered fallback when the index is unknown.
        /// </summary>
        public string GotoDimension(int dim)
        {
            if (_player == null)
            {
                return "Brak gracza.";
            }
            _player.DevGotoDimension(dim);
            string where = dim == 0 ? "Kanwa (Sandbox)" : (DimensionDb.ByIndex(dim)?.DisplayName ?? $"wymiar {dim}");
            return "Wymiar: " + where + ".";
        }
        /// <summary>
        /// Cuts the selection into full-height columns of pieceW×pieceL and saves each one as
        /// baseKey_cx_cz. Pieces at the far edges are clipped to the selection. With X from 0 to 9
        /// and pieceW=4, pieces start at 0, 4 and 8, and the last one spans only 8..9.
        /// </summary>
        public string SliceSelection(string name, int pieceW, int pieceL)
        {
            if (!HasSelection)
            {
                return "Najpierw zaznacz obszar (Z + X).";
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Podaj nazwę bazową.";
            }
            if (pieceW < 2 || pieceL < 2)
            {
                return "Kawałek musi mieć co najmniej 2×2.";
            }
            if (_world == null)
            {
                return "Brak świata.";
            }
            Vector3I mn = SelMin;
            Vector3I mx = SelMax;
            string baseKey = TemplateStore.Sanitize(name);
            int made = 0;
            for (int cx = 0; mn.X + cx * pieceW <= mx.X; cx++)
            {
                for (int cz = 0; mn.Z + cz * pieceL <= mx.Z; cz++)
                {
                    Vector3I p = new Vector3I(mn.X + cx * pieceW, mn.Y, mn.Z + cz * pieceL);
                    Vector3I q = new Vector3I(Mathf.Min(p.X + pieceW - 1, mx.X), mx.Y, Mathf.Min(p.Z + pieceL - 1, mx.Z));
                    string key = $"{baseKey}_{cx}_{cz}";
                    try
                    {
                        StructureTemplate t = StructureCapture.Capture(_world.GetBlock, p, q, key, key, GameConfig.CharacterName, false);
                        if (Store.Save(t))
                        {
                            made++;
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            _toolbar?.MarkLibraryDirty();
            return $"Pocięto na {made} kawałków ({pieceW}×{pieceL}, pełna wysokość) → biblioteka '{baseKey}_*'.";
        }
        public string PromoteTemplate(StructureTemplate t)
        {
            return (t == null) ? "Brak szablonu." : ((!Store.PromoteToResData(t, "templates"))
                ? ("Nie dodano '" + t.Key + "' — res:// zapisywalne tylko z edytora Godota.")
                : ("Dodano '" + t.Key + "' do gry (res://data/templates) — skomituj do repo."));
        }
        /// <summary>
        /// Only the host may change world metadata. With no NetSync (offline) every author action
        /// is allowed, and why stays null.
        /// </summary>
        bool AuthorAllowed(out string why)
        {
            why = null;
            if (_net != null && !_net.IsHost)
            {
                why = "Tylko host edytuje ustawienia świata.";
                return false;
            }
            return true;
        }
        public string SetWorldSpawnHere()
        {
            if (!AuthorAllowed(out var why))
            {
                return why;
            }
            if (_player == null)
            {
                return "Brak gracza.";
            }
            Vector3 p = _player.GlobalPosition;
            // Writes the spawn both into world metadata and onto the current player.
            WorldMetaStore.Current.Spawn = new float[3] { p.X, p.Y, p.Z };
            _player.SpawnPosition = p;
            return $"Spawn graczy tego świata: ({p.X:0}, {p.Y:0}, {p.Z:0}).";
        }
        public string PlacePortalHubHere()
        {
            if (!AuthorAllowed(out var why))
            {
                return why;
            }
            if (_player == null || _world == null || _net == null)
            {
                return "Brak świata.";
            }
            if (_world.Dimension != 0)
            {
                return "Hub portali stoi w wymiarze 0 (Overworld/kanwa).";
            }
            // The hub row starts at the player's block X and two blocks past the player's block Z.
            // Metadata is updated before the blocks are built.
            int hx = Mathf.FloorToInt(_player.GlobalPosition.X);
            int hz = Mathf.FloorToInt(_player.GlobalPosition.Z) + 2;
            WorldMetaStore.Current.PortalHub = new int[2] { hx, hz };
            SpawnPortalHub.Build(_net, _world, hx, hz);
            return $"Hub portali postawiony: rząd od ({hx}, {hz}) w +X. Stary hub (jeśli był) usuń ręcznie.";
        }
        public string PlaceNpcAtAim(string npcKey)
        {
            if (!AuthorAllowed(out var why))
            {
                return why;
            }
            if (string.IsNullOrWhiteSpace(npcKey))
            {
                return "Wybierz NPC-a z listy.";
            }
            if (NpcDb.Get(npcKey) == null)
            {
                return "Nieznany NPC '" + npcKey + "'.";
            }
            if (_player == null || !_player.TryGetAimBlock(out var aim))
            {
                return "Wyceluj w blok, na którym ma stanąć NPC.";
            }
            WorldMeta meta = WorldMetaStore.Current;
            // Centers the NPC on the aimed block and stands it on top, at Y+1.
            WorldMeta.NpcPlacement pl = new WorldMeta.NpcPlacement { Key = npcKey, X = aim.X + 0.5f, Y = aim.Y + 1f, Z = aim.Z + 0.5f };
            (meta.Npcs ?? (meta.Npcs = new List<WorldMeta.NpcPlacement>())).Add(pl);
            // The index passed to the hook is the new entry's position, which is always the last
            // one in the list.
            SpawnNpcHook?.Invoke(pl, meta.Npcs.Count - 1);
            return $"NPC '{npcKey}' postawiony na ({aim.X}, {aim.Y + 1}, {aim.Z}).";
        }
        public string RemoveLastNpc()
        {
            if (!AuthorAllowed(out var why))
            {
                return why;
            }
            // Removes only the metadata entry. No spawned NPC is touched here.
            List<WorldMeta.NpcPlacement> list = WorldMetaStore.Current.Npcs;
            if (list == null || list.Count == 0)
            {
                return "Ten świat nie ma NPC-ów z kreatora.";
            }
            WorldMeta.NpcPlacement last = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
            return "Cofnięto NPC-a '" + last.Key + "' (zniknie po przeładowaniu świata).";
        }
        public string AddZoneFromSelection(string name, bool exact = true, int minY = -1, int maxY = -1)
        {
            if (!AuthorAllowed(out var why))
            {
                return why;
            }
            if (!HasSelection)
            {
                return "Najpierw zaznacz obszar strefy (Z + X).";
            }
            if (_world == null)
            {
                return "Brak świata.";
            }
            Vector3I mn = SelMin;
            Vector3I mx = SelMax;
            // A negative minY or maxY means "use the selection's Y". Mixed input is then ordered.
            // For example, minY=-1 and maxY=40 with selection Y 60..70 becomes 60..40, which is
            // swapped to 40..60.
            if (minY < 0)
            {
                minY = mn.Y;
            }
            if (maxY < 0)
            {
                maxY = mx.Y;
            }
            if (maxY < minY)
            {
                int t = maxY;
                maxY = minY;
                minY = t;
            }
            WorldMeta meta = WorldMetaStore.Current;
            SafeZone z = new SafeZone
            {
                Name = ((!string.IsNullOrWhiteSpace(name)) ? name.Trim() : $"Strefa {(meta.Zones?.Count ?? 0) + 1}"),
                Dimension = _world.Dimension,
                MinX = mn.X,
                MinZ = mn.Z,
                MaxX = mx.X,
                MaxZ = mx.Z,
                MinY = minY,
                MaxY = maxY,
                Exact = exact
            };
            (meta.Zones ?? (meta.Zones = new List<SafeZone>())).Add(z);
            SafeZoneDb.RegisterWorldZone(z);
            ZonesChangedHook?.Invoke();
            return $"Strefa ochronna „{z.Name}\": {SelSize.X}×{SelSize.Z}, Y {minY}…{maxY}{(exact ? " (dokładny prostokąt)" : " (oktagon)")} — runy wyznaczają granicę.";
        }
        public string RemoveWorldZone(SafeZone zone)
        {
            if (!AuthorAllowed(out var why))
            {
                return why;
            }
            if (zone == null)
            {
                return "Brak strefy.";
            }
            // Removes the zone from both stores. The message reports only whether SafeZoneDb held
            // it.
            WorldMetaStore.Current.Zones?.Remove(zone);
            bool removed = SafeZoneDb.RemoveWorldZone(zone);
            ZonesChangedHook?.Invoke();
            return (!removed) ? ("Strefy „" + zone.Name + "” nie ma w tym świecie.") : ("Usunięto strefę „" + zone.Name + "”.");
        }
        public string PlaceMobSpawnersInSelection(string[] keys, int count, float intervalSec)
        {
            if (!AuthorAllowed(out var why))
            {
                return why;
            }
            if (_mobs == null)
            {
                return "Spawnery stawia host (klient nie ma MobManagera).";
            }
            if (!HasSelection)
            {
                return "Najpierw zaznacz obszar (Z + X) — np. całe piętro lochu.";
            }
            if (keys == null || keys.Length == 0)
            {
                return "Wybierz potwory z listy.";
            }
            if (_world == null)
            {
                return "Brak świata.";
            }
            Vector3I mn = SelMin;
            Vector3I mx = SelMax;
            int planted = 0;
            // Same floor search as the template mob groups, but over the whole selection and
            // scanning from its top. A count of 0 or less makes no tries, which leads to the "no
            // spots found" message.
            for (int tries = 0; tries < count * 24 && planted < count; tries++)
            {
                int x = mn.X + _spawnRng.Next(mx.X - mn.X + 1);
                int z = mn.Z + _spawnRng.Next(mx.Z - mn.Z + 1);
                for (int y = mx.Y; y >= mn.Y; y--)
                {
                    if (Blocks.IsSolid(_world.GetBlock(x, y - 1, z)) && _world.GetBlock(x, y, z) == 0 && _world.GetBlock(x, y + 1, z) == 0)
                    {
                        _mobs.AddSpawner(_world.Dimension, new Vector3(x + 0.5f, y, z + 0.5f), keys, Mathf.Max(10f, intervalSec));
                        planted++;
                        break;
                    }
                }
            }
            return (planted == 0) ? "Nie znalazłem stanowisk (podłoga + 2 kratki powietrza) w zaznaczeniu." : $"Postawiono {planted}/{count} spawnerów ({string.Join(", ", keys)}), respawn co {Mathf.Max(10f, intervalSec):0}s.";
        }
        public string RemoveMobSpawnersInSelection()
        {
            if (!AuthorAllowed(out var why))
            {
                return why;
            }
            if (_mobs == null)
            {
                return "Spawnery ma host.";
            }
            if (!HasSelection)
            {
                return "Najpierw zaznacz obszar (Z + X).";
            }
            Vector3I mn = SelMin;
            Vector3I mx = SelMax;
            // Block cells span [n, n+1), so the upper bound is the max corner plus one to include
            // the last row of blocks on each axis.
            int n = _mobs.RemoveSpawnersIn(_world.Dimension, new Vector3(mn.X, mn.Y, mn.Z), new Vector3(mx.X + 1, mx.Y + 1, mx.Z + 1));
            return (n == 0) ? "W zaznaczeniu nie ma spawnerów." : $"Usunięto {n} spawner(ów).";
        }
        public string ClearWorldZones()
        {
            if (!AuthorAllowed(out var why))
            {
                return why;
            }
            WorldMeta meta = WorldMetaStore.Current;
            // Counts the zones before the list is dropped, so the message can report how many were
            // removed.
            int n = meta.Zones?.Count ?? 0;
            meta.Zones = null;
            SafeZoneDb.ClearWorldZones();
            ZonesChangedHook?.Invoke();
            return (n != 0) ? $"Usunięto {n} stref(y) świata." : "Ten świat nie ma stref z kreatora.";
        }
        public string SaveWorldNow()
        {
            // SaveAll is a delegate that is set only where saving is possible. A null delegate is
            // treated as "host only".
            if (_net?.SaveAll == null)
            {
                return "Zapis dostępny u hosta.";
            }
            _net.SaveAll();
            return "Zapisano świat '" + GameConfig.WorldName + "'.";
        }
        public string SaveWorldAs(string newName)
        {
            if (_net?.SaveAll == null)
            {
                return "Zapis dostępny u hosta.";
            }
            if (string.IsNullOrWhiteSpace(newName))
            {
                return "Podaj nazwę nowego świata.";
            }
            string oldName = GameConfig.WorldName;
            string name = newName.Trim();
            // Compares sanitized names, so names that map to the same save folder count as the
            // same world.
            if (WorldMetaStore.Sanitize(name) == WorldMetaStore.Sanitize(oldName))
            {
                return "To już ta nazwa — użyj „Zapisz świat”.";
            }
            // Saves first so the copy holds the latest edits. After switching WorldName it saves
            // again, so later saves go to the copy.
            _net.SaveAll();
            int copied = WorldFiles.CopyWorld(oldName, name);
            if (copied == 0)
            {
                return "Nie skopiowano plików (brak zapisu źródłowego?).";
            }
            GameConfig.WorldName = name;
            _net.SaveAll();
            return $"Zapisano jako '{name}' ({copied} plików) — grasz teraz na kopii.";
        }
        public string SaveAsTemplate(string templateName)
        {
            if (_net?.SaveAll == null)
            {
                return "Zapis dostępny u hosta.";
            }
            // Flushes the world to disk before its files are turned into a template. A null key
            // means nothing was saved.
            _net.SaveAll();
            string key = WorldTemplateStore.SaveAsTemplate(GameConfig.WorldName, templateName);
            return (key != null) ? ("Zapisano szablon '" + key + "' — nowe światy mogą startować z tej mapy.") : "Nie udało się zapisać szablonu (brak plików świata?).";
        }
        public string ExportWorld()
        {
            if (_net?.SaveAll == null)
            {
                return "Eksport dostępny u hosta.";
            }
            // Saves before exporting so the exported files hold the current state. A null path
            // means there were no world files to export.
            _net.SaveAll();
            string path = WorldFiles.ExportWorld(GameConfig.WorldName);
            return (path != null) ? ("Wyeksportowano: " + path) : "Brak plików świata do eksportu.";
        }
    }
}
