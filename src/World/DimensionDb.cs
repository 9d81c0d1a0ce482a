using System.Collections.Generic;
using System.Text.Json.Serialization;
using Godot;

namespace QubeQraft.World;

/// <summary>
/// Katalog wymiarów z data/dimensions: indeks (≥ 1; 0 to Overworld), rama portalu, generator,
/// atmosfera i mnożniki. Wypełniany na głównym wątku; odcień portalu czytają też wątki
/// meshera, więc ma własną, podmienianą w całości mapę.
/// </summary>
public static class DimensionDb
{
    private static readonly List<DimensionDefinition> _all = new List<DimensionDefinition>();
    private static volatile Dictionary<ushort, Color> _tints = new Dictionary<ushort, Color>();

    /// <summary>Wszystkie wymiary rosnąco po indeksie.</summary>
    public static IEnumerable<DimensionDefinition> All() => _all;

    /// <summary>null dla 0 (Overworld), wartości ujemnych i nieznanych indeksów.</summary>
    public static DimensionDefinition ByIndex(int index)
    {
        if (index <= 0) return null;
        foreach (var d in _all)
            if (d.Index == index) return d;
        return null;
    }

    /// <summary>Wymiar, do którego prowadzi rama z bloku o tej nazwie (nazwa BlockId).</summary>
    public static DimensionDefinition ByFrame(string blockEnumName)
    {
        ushort id = Blocks.IdFromName(blockEnumName);
        if (id == 0) return null;
        foreach (var d in _all)
            if (Blocks.IdFromName(d.FrameBlock) == id) return d;
        return null;
    }

    /// <summary>Odcień portalu stojącego na ramie z tego bloku; biały, gdy rama nie jest ramą wymiaru.</summary>
    public static Color PortalTintForFrame(ushort frameId) =>
        _tints.TryGetValue(frameId, out var c) ? c : Colors.White;

    internal static void Clear()
    {
        _all.Clear();
        _tints = new Dictionary<ushort, Color>();
    }

    /// <summary>Wpis bez klucza lub z indeksem ≤ 0 jest pomijany; ten sam klucz albo indeks zastępuje poprzedni.</summary>
    internal static void Register(DimensionDefinition d)
    {
        if (d == null || string.IsNullOrEmpty(d.Key) || d.Index <= 0) return;
        _all.RemoveAll(o => o.Index == d.Index || o.Key == d.Key);
        int at = _all.FindIndex(o => o.Index > d.Index);
        if (at < 0) _all.Add(d); else _all.Insert(at, d);

        var tints = new Dictionary<ushort, Color>();
        foreach (var o in _all)
        {
            ushort frame = Blocks.IdFromName(o.FrameBlock);
            if (frame != 0 && !tints.ContainsKey(frame)) tints[frame] = o.PortalTint();
        }
        _tints = tints;
    }
}

/// <summary>Jeden wymiar z data/dimensions/*.json (pola publiczne, nazwy bez względu na wielkość liter).</summary>
public sealed class DimensionDefinition
{
    public int Index;
    /// <summary>Ziarno wymiaru = ziarno Overworldu XOR sól.</summary>
    public long SeedSalt;
    public string Key;
    public string DisplayName;
    /// <summary>Klucz motywu dla WorldGenerator.ThemeFromKey (shadow, ember, frost…).</summary>
    public string Generator;
    /// <summary>Nazwa bloku ramy portalu (BlockId).</summary>
    public string FrameBlock;
    /// <summary>Klucz pogody dla WeatherManager.KindFromKey; puste = z barwy mgły.</summary>
    public string Weather;
    public string SkyBody;
    public string ArriveMessage;
    public string ReturnMessage;
    public OreLayerDef[] Ores;

    public float[] Ambient;
    public float[] Fog;
    public float[] SkyTop;
    public float[] SkyHorizon;
    public float[] GroundBottom;
    public float[] GroundHorizon;
    public float[] Sun;
    public float[] SkyBodyColor;
    public float AmbientEnergy;
    public float FogDensity;
    public float SporeVisibility;
    public float SunEnergy;
    public float SkyBodySize;
    public bool NoSun;
    public int ExtraSuns;

    public float LightRangeFactor = 1f;
    public float MobSpeedFactor = 1f;
    public float GravityFactor = 1f;
    public float PlayerSpeedFactor = 1f;
    /// <summary>Szybkość rozrastania grzybni, 0..1.</summary>
    public float MyceliumSpread;
    /// <summary>Narastanie infekcji na sekundę; 0 = brak.</summary>
    public float InfectionRate;
    /// <summary>Opłata za przejście w markach; brak = za darmo.</summary>
    public int PortalFee;
    /// <summary>Sterowanie w powietrzu; brak lub ≤ 0 = natychmiastowe.</summary>
    public float AirControl;
    /// <summary>Mnożniki obrażeń według żywiołu (klucz małymi literami); brak = 1.</summary>
    [JsonPropertyName("elementMul")]
    public Dictionary<string, float> ElementMultipliers;

    public int PortalFeeOrDefault => PortalFee > 0 ? PortalFee : 0;
    public float AirControlOrInstant => AirControl > 0f ? AirControl : 9999f;

    public float ElementMul(string lowerDamageTypeName) =>
        lowerDamageTypeName != null && ElementMultipliers != null
        && ElementMultipliers.TryGetValue(lowerDamageTypeName, out float m) ? m : 1f;

    /// <summary>Barwa horyzontu nieba (albo mgły) rozjaśniona do pełnej jasności.</summary>
    internal Color PortalTint()
    {
        float[] a = SkyHorizon is { Length: >= 3 } ? SkyHorizon : Fog;
        if (a is not { Length: >= 3 }) return Colors.White;
        float max = Mathf.Max(a[0], Mathf.Max(a[1], a[2]));
        if (max <= 0.001f) return Colors.White;
        return new Color(a[0] / max, a[1] / max, a[2] / max);
    }
}
