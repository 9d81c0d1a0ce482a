using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Godot;
using QubeQraft.Structures;

namespace QubeQraft.Tools.Tibia;

/// <summary>
/// Jedna sesja importu mapy Tibii: mapa OTBM, items.xml i plik spawnów wczytywane leniwie, raz, i
/// trzymane w pamięci (ekran importu używa jednej sesji do raportu, podglądu i konwersji). Bez
/// obiektów sceny — Report, PreviewRgb i Convert chodzą na puli wątków; pamięci podręczne są
/// chronione blokadą.
/// </summary>
/// <remarks>
/// Obszar <c>int[]</c>: null = cała mapa; <c>{x, y, w, h}</c> = kafle x ≤ X &lt; x+w, y ≤ Y &lt; y+h na
/// wszystkich piętrach; <c>{x, y, w, h, zlo, zhi}</c> dodatkowo zlo ≤ Z ≤ zhi.
/// </remarks>
public sealed class TibiaImportSession
{
    private readonly string _otbmPath;
    private readonly string _itemsXmlPath;
    private readonly bool _objectsSolid;
    private readonly object _mapLock = new object();
    private readonly object _itemsLock = new object();
    private readonly object _spawnLock = new object();
    private OtbmMap _map;
    private TibiaItemMap _items;
    private bool _spawnsRead;
    private List<TibiaSpawns.Point> _spawns;
    private string _spawnPath, _spawnError;

    /// <param name="objectsSolid">Nierozpoznane przedmioty na kaflu = ściana; null = tak, gdy brak items.xml.</param>
    public TibiaImportSession(string otbmOsPath, string itemsXmlOsPath, bool? objectsSolid = null)
    {
        _otbmPath = otbmOsPath;
        _itemsXmlPath = itemsXmlOsPath;
        _objectsSolid = objectsSolid ?? string.IsNullOrWhiteSpace(itemsXmlOsPath);
    }

    private OtbmMap Map()
    {
        // A failed load is not cached, so a later call tries the file again.
        lock (_mapLock) return _map ??= OtbmMap.Load(_otbmPath);
    }

    private TibiaItemMap Items()
    {
        lock (_itemsLock) return _items ??= TibiaItemMap.Load(_itemsXmlPath, _objectsSolid);
    }

    /// <summary>Punkty spawnów z pliku obok mapy (<c>-spawn.xml</c>/<c>-monster.xml</c> albo nazwa
    /// zapisana w mapie); null = brak pliku albo plik nieczytelny (błąd w <see cref="_spawnError"/>).</summary>
    private List<TibiaSpawns.Point> Spawns()
    {
        lock (_spawnLock)
        {
            if (_spawnsRead) return _spawns;
            _spawnPath = TibiaSpawns.SiblingSpawnFile(_otbmPath);
            var named = Map().SpawnFile;
            if (_spawnPath == null && !string.IsNullOrWhiteSpace(named))
            {
                string near = Path.Combine(Path.GetDirectoryName(_otbmPath) ?? "", named);
                if (File.Exists(near)) _spawnPath = near;
            }
            if (_spawnPath != null)
            {
                try { _spawns = TibiaSpawns.Parse(_spawnPath); }
                catch (Exception e) { _spawnError = e.Message; _spawns = null; }
            }
            _spawnsRead = true;
            return _spawns;
        }
    }

    /// <summary>Kafle mapy w obszarze (patrz uwagi klasy).</summary>
    /// <exception cref="ArgumentException">Zły kształt obszaru albo w/h ≤ 0.</exception>
    private static IReadOnlyList<OtbmMap.Tile> Select(OtbmMap map, int[] area)
    {
        if (area == null) return map.Tiles;
        var b = Bounds(area);
        var list = new List<OtbmMap.Tile>();
        foreach (var t in map.Tiles)
            if (b.Contains(t.X, t.Y, t.Z)) list.Add(t);
        return list;
    }

    private readonly record struct Area(long X0, long Y0, long X1, long Y1, int Zlo, int Zhi)
    {
        public bool Contains(int x, int y, int z) => x >= X0 && x < X1 && y >= Y0 && y < Y1 && z >= Zlo && z <= Zhi;
    }

    private static Area Bounds(int[] area)
    {
        if (area.Length != 4 && area.Length != 6)
            throw new ArgumentException($"obszar: oczekiwano {{x, y, w, h}} albo {{x, y, w, h, zlo, zhi}}, jest {area.Length} liczb");
        int x = area[0], y = area[1], w = area[2], h = area[3];
        if (w <= 0 || h <= 0) throw new ArgumentException($"obszar: szerokość i wysokość muszą być dodatnie (jest {w}×{h})");
        int zlo = int.MinValue, zhi = int.MaxValue;
        if (area.Length == 6)
        {
            zlo = Math.Min(area[4], area[5]);
            zhi = Math.Max(area[4], area[5]);
        }
        return new Area(x, y, (long)x + w, (long)y + h, zlo, zhi);
    }

    /// <summary>Raport tekstowy (BBCode): nagłówek mapy, kafle/granice/PZ w obszarze, spawny, nazwy
    /// z items.xml i najczęstsze nierozpoznane id przedmiotów.</summary>
    public string Report(int[] area = null)
    {
        var map = Map();
        var items = Items();
        var tiles = Select(map, area);
        var sb = new StringBuilder();

        sb.Append("[b]Mapa[/b] ").Append(Path.GetFileName(_otbmPath))
          .Append($": OTBM v{map.Version}, {map.Width}×{map.Height}, items {map.ItemsMajor}.{map.ItemsMinor}");
        if (!string.IsNullOrWhiteSpace(map.Description)) sb.Append("\nOpis: ").Append(map.Description.Trim());
        sb.Append('\n');

        string where = area == null ? "cała mapa"
            : area.Length == 6 ? $"obszar x {area[0]}+{area[2]}, y {area[1]}+{area[3]}, z {Math.Min(area[4], area[5])}..{Math.Max(area[4], area[5])}"
            : $"obszar x {area[0]}+{area[2]}, y {area[1]}+{area[3]}, wszystkie piętra";
        sb.Append($"[b]Kafle[/b] ({where}): {tiles.Count:N0}");
        if (tiles.Count > 0)
        {
            int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
            int pz = 0, house = 0;
            foreach (var t in tiles)
            {
                minX = Math.Min(minX, t.X); maxX = Math.Max(maxX, t.X);
                minY = Math.Min(minY, t.Y); maxY = Math.Max(maxY, t.Y);
                minZ = Math.Min(minZ, t.Z); maxZ = Math.Max(maxZ, t.Z);
                if (t.Pz) pz++;
                if (t.HouseId != 0) house++;
            }
            sb.Append($" · x {minX}..{maxX}, y {minY}..{maxY}, z {minZ}..{maxZ} · PZ {pz:N0} · domy {house:N0}");
        }
        sb.Append('\n');

        var spawns = Spawns();
        if (_spawnPath == null) sb.Append("Spawny: brak pliku spawnów obok mapy.\n");
        else if (spawns == null) sb.Append($"Spawny: [color=orange]{Path.GetFileName(_spawnPath)} nieczytelny: {_spawnError}[/color]\n");
        else
        {
            int inArea = spawns.Count;
            if (area != null)
            {
                var b = Bounds(area);
                inArea = spawns.Count(p => b.Contains(p.X, p.Y, p.Z));
            }
            sb.Append($"Spawny: {Path.GetFileName(_spawnPath)} — {spawns.Count:N0} punktów");
            if (area != null) sb.Append($", w obszarze {inArea:N0}");
            sb.Append('\n');
        }

        // Distinct item ids in the area with their tile counts.
        var counts = new Dictionary<ushort, int>();
        foreach (var t in tiles)
            foreach (var id in t.Items)
                counts[id] = counts.TryGetValue(id, out int n) ? n + 1 : 1;
        int named = counts.Keys.Count(id => items.NameOf(id).Length > 0);
        if (string.IsNullOrWhiteSpace(_itemsXmlPath))
            sb.Append($"items.xml: nie podano — nazwy nieznane, nierozpoznane przedmioty {(_objectsSolid ? "będą ścianami" : "pominięte")}.\n");
        else
            sb.Append($"items.xml: nazwy dla {named:N0} z {counts.Count:N0} różnych id w obszarze.\n");

        var unmapped = counts
            .Where(kv => kv.Key != 0 && !items.IsMapped(kv.Key))
            .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key)
            .ToList();
        if (unmapped.Count == 0) sb.Append("Nierozpoznane id: brak.");
        else
        {
            sb.Append($"[b]Nierozpoznane id[/b] ({unmapped.Count:N0}, najczęstsze):");
            foreach (var kv in unmapped.Take(15))
            {
                string nm = items.NameOf(kv.Key);
                sb.Append($"\n  {kv.Key} ×{kv.Value:N0}").Append(nm.Length > 0 ? " " + nm : "");
            }
        }
        return sb.ToString();
    }

    /// <summary>Podgląd całej mapy jako obraz (główny wątek, <c>--tibiaparse</c>).</summary>
    public (Image Image, PreviewMeta Meta) Preview(int maxDim) =>
        TibiaPreview.Render(Map().Tiles, Items(), maxDim, cropDense: true);

    /// <summary>Podgląd całej mapy jako surowe RGB8 (bez obiektów silnika; pula wątków).</summary>
    public (byte[] Rgb, PreviewMeta Meta) PreviewRgb(int maxDim) =>
        TibiaPreview.RenderRgb(Map().Tiles, Items(), maxDim, cropDense: true);

    /// <summary>
    /// Konwersja obszaru do szablonu (<see cref="TibiaTemplateBuilder.Build"/>): jedna wysokość piętra,
    /// skala XZ, spawny z pliku obok mapy. Pusty obszar i obszar ponad limit komórek rzucają
    /// ArgumentException.
    /// </summary>
    public StructureTemplate Convert(int[] area, string key, string name = null, int floorHeight = 3,
        int worldScale = 1, bool isModule = false, string tileSet = null)
    {
        var tiles = Select(Map(), area);
        return TibiaTemplateBuilder.Build(tiles, Items(), key, name, new[] { floorHeight }, isModule,
            string.IsNullOrWhiteSpace(tileSet) ? null : tileSet.Trim(), Spawns(), worldScale);
    }
}
