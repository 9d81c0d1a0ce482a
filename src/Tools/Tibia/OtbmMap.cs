using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QubeQraft.Tools.Tibia;

/// <summary>
/// Strumieniowy czytnik map OTBM (Open Tibia Binary Map). Czysty C#, bez silnika; plik czytany
/// buforem, nie w całości. Zostają tylko kafle z przedmiotami: pozycja, id przedmiotów (grunt
/// najpierw, potem stos od dołu), flagi i dom.
/// </summary>
/// <remarks>
/// Węzeł = <c>0xFE typ właściwości dzieci 0xFF</c>; w bajtach węzła 0xFD/0xFE/0xFF są poprzedzone
/// 0xFD. Każdy węzeł da się pominąć bez znajomości jego treści, więc atrybuty przedmiotów nie są
/// czytane (zawartość pojemników też nie).
/// </remarks>
public sealed class OtbmMap
{
    /// <summary>Kafel mapy: współrzędne absolutne (Z 0..15, 7 = parter, mniej = wyżej).</summary>
    public readonly struct Tile
    {
        private readonly int _x, _y;
        private readonly byte _z;
        /// <summary>Id serwerowe przedmiotów: grunt, potem stos od dołu do góry.</summary>
        public readonly IReadOnlyList<ushort> Items;
        /// <summary>Flagi kafla: 0x1 PZ, 0x4 bez PvP, 0x8 bez wylogowania, 0x10 PvP.</summary>
        public readonly uint Flags;
        /// <summary>Id domu (kafel domu) albo 0.</summary>
        public readonly uint HouseId;

        public Tile(int x, int y, int z, IReadOnlyList<ushort> items, uint flags, uint houseId)
        {
            _x = x; _y = y; _z = (byte)z;
            Items = items; Flags = flags; HouseId = houseId;
        }

        public int X => _x;
        public int Y => _y;
        public int Z => _z;
        /// <summary>Strefa ochronna (flaga 0x1).</summary>
        public bool Pz => (Flags & 0x1u) != 0;
    }

    public uint Version;
    public int Width, Height;
    public uint ItemsMajor, ItemsMinor;
    public string Description;
    /// <summary>Nazwa pliku spawnów zapisana w mapie (względem katalogu mapy).</summary>
    public string SpawnFile;
    public List<Tile> Tiles = new List<Tile>();

    // Node types.
    private const int NodeMapData = 2;
    private const int NodeTileArea = 4;
    private const int NodeTile = 5;
    private const int NodeItem = 6;
    private const int NodeHouseTile = 14;
    // MAP_DATA and TILE attributes.
    private const int AttrDescription = 1;
    private const int AttrTileFlags = 3;
    private const int AttrItem = 9;
    private const int AttrSpawnFile = 11;

    // A node's children follow its properties; every loop over children reads the next marker with
    // ScanToMarker, so stray bytes between children are passed over.
    private const int Escape = 0xFD, Start = 0xFE, End = 0xFF;

    /// <summary>Wczytuje mapę z pliku (ścieżka systemowa).</summary>
    /// <exception cref="InvalidDataException">Zły nagłówek albo ucięty plik.</exception>
    public static OtbmMap Load(string osPath)
    {
        using var fs = new FileStream(osPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        return Load(fs);
    }

    /// <summary>Wczytuje mapę ze strumienia (czytanego do końca węzła głównego).</summary>
    public static OtbmMap Load(Stream stream)
    {
        var map = new OtbmMap();
        new Parser(stream, map).Run();
        return map;
    }

    private sealed class Parser
    {
        private readonly Stream _s;
        private readonly OtbmMap _map;
        private readonly byte[] _buf = new byte[1 << 16];
        private int _pos, _len;
        private long _consumed;
        private byte[] _props = new byte[256];
        private int _n;
        private readonly List<ushort> _items = new List<ushort>();
        // Most tiles hold a single ground item; those share one array per id.
        private readonly Dictionary<ushort, ushort[]> _single = new Dictionary<ushort, ushort[]>();

        public Parser(Stream s, OtbmMap map)
        {
            _s = s;
            _map = map;
        }

        public void Run()
        {
            var id = new byte[4];
            for (int i = 0; i < 4; i++) id[i] = (byte)Next();
            bool magic = id[0] == 'O' && id[1] == 'T' && id[2] == 'B' && id[3] == 'M';
            bool zero = id[0] == 0 && id[1] == 0 && id[2] == 0 && id[3] == 0;
            if (!magic && !zero)
                throw new InvalidDataException($"To nie jest plik OTBM (nagłówek {id[0]:X2} {id[1]:X2} {id[2]:X2} {id[3]:X2}).");
            if (Next() != Start) throw new InvalidDataException("Plik OTBM bez węzła głównego (brak bajtu 0xFE po nagłówku).");
            Next(); // root type
            int marker = ReadProps();
            if (_n < 16) throw new InvalidDataException($"Nagłówek mapy OTBM za krótki ({_n} z 16 bajtów).");
            _map.Version = U32(0);
            _map.Width = U16(4);
            _map.Height = U16(6);
            _map.ItemsMajor = U32(8);
            _map.ItemsMinor = U32(12);
            while (marker == Start)
            {
                if (Next() == NodeMapData) MapData();
                else SkipNode();
                marker = ScanToMarker();
            }
        }

        private void MapData()
        {
            int marker = ReadProps();
            int i = 0;
            while (i + 3 <= _n)
            {
                int attr = _props[i];
                int len = U16(i + 1);
                i += 3;
                if (i + len > _n) break;
                string s = Encoding.Latin1.GetString(_props, i, len);
                i += len;
                switch (attr)
                {
                    case AttrDescription:
                        _map.Description = string.IsNullOrEmpty(_map.Description) ? s : _map.Description + "\n" + s;
                        break;
                    case AttrSpawnFile: _map.SpawnFile = s; break;
                }
            }
            while (marker == Start)
            {
                if (Next() == NodeTileArea) TileArea();
                else SkipNode();
                marker = ScanToMarker();
            }
        }

        private void TileArea()
        {
            int marker = ReadProps();
            if (_n < 5) { SkipRest(marker); return; }
            int baseX = U16(0), baseY = U16(2), z = _props[4];
            while (marker == Start)
            {
                int type = Next();
                if (type == NodeTile || type == NodeHouseTile) TileNode(type == NodeHouseTile, baseX, baseY, z);
                else SkipNode();
                marker = ScanToMarker();
            }
        }

        private void TileNode(bool house, int baseX, int baseY, int z)
        {
            int marker = ReadProps();
            int head = house ? 6 : 2;
            if (_n < head) { SkipRest(marker); return; }
            int x = baseX + _props[0], y = baseY + _props[1];
            uint houseId = house ? U32(2) : 0u;
            uint flags = 0;
            _items.Clear();
            int i = head;
            while (i < _n)
            {
                int attr = _props[i++];
                if (attr == AttrTileFlags && i + 4 <= _n) { flags = U32(i); i += 4; }
                else if (attr == AttrItem && i + 2 <= _n) { _items.Add((ushort)U16(i)); i += 2; }
                else break; // unknown attribute: its length is not known, the rest is dropped
            }
            while (marker == Start)
            {
                if (Next() == NodeItem) ItemNode();
                else SkipNode();
                marker = ScanToMarker();
            }
            if (_items.Count == 0) return;
            IReadOnlyList<ushort> items;
            if (_items.Count == 1)
            {
                if (!_single.TryGetValue(_items[0], out var one)) _single[_items[0]] = one = new[] { _items[0] };
                items = one;
            }
            else items = _items.ToArray();
            _map.Tiles.Add(new Tile(x, y, z, items, flags, houseId));
        }

        private void ItemNode()
        {
            int marker = ReadProps();
            if (_n >= 2) _items.Add((ushort)U16(0));
            // Attributes and container contents (child items) are skipped.
            SkipRest(marker);
        }

        /// <summary>Pomija węzeł, którego bajt typu już przeczytano.</summary>
        private void SkipNode() => SkipRest(ScanToMarker());

        /// <summary>Pomija dzieci i koniec węzła, którego właściwości zakończył <paramref name="marker"/>.</summary>
        private void SkipRest(int marker)
        {
            int depth = 0;
            while (true)
            {
                if (marker == End)
                {
                    if (depth == 0) return;
                    depth--;
                }
                else
                {
                    Next(); // child type
                    depth++;
                }
                marker = ScanToMarker();
            }
        }

        /// <summary>Właściwości węzła (bez znaków ucieczki) do _props/_n; zwraca 0xFE albo 0xFF, który je zakończył.</summary>
        private int ReadProps()
        {
            _n = 0;
            while (true)
            {
                int b = Next();
                if (b == Start || b == End) return b;
                if (b == Escape) b = Next();
                if (_n == _props.Length) Array.Resize(ref _props, _props.Length * 2);
                _props[_n++] = (byte)b;
            }
        }

        private int ScanToMarker()
        {
            while (true)
            {
                int b = Next();
                if (b == Start || b == End) return b;
                if (b == Escape) Next();
            }
        }

        private int Next()
        {
            if (_pos >= _len)
            {
                _consumed += _len;
                _len = _s.Read(_buf, 0, _buf.Length);
                _pos = 0;
                if (_len <= 0)
                {
                    _len = 0;
                    throw new InvalidDataException($"Plik OTBM jest ucięty (koniec danych po {_consumed:N0} bajtach, w środku węzła).");
                }
            }
            return _buf[_pos++];
        }

        private int U16(int at) => _props[at] | (_props[at + 1] << 8);

        private uint U32(int at) => (uint)(_props[at] | (_props[at + 1] << 8) | (_props[at + 2] << 16) | (_props[at + 3] << 24));
    }
}
