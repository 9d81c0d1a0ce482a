using System;
using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;

namespace QubeQraft.Structures;

/// <summary>
/// Zestaw WFC stawiany w świecie przez <see cref="World.TemplateStructurePlacer"/>: moduły
/// (klucze szablonów), zakres rozmiaru siatki, opcje solvera i wymiary, w których rośnie.
/// Dane z data/tilesets/*.json.
/// </summary>
public sealed class WfcTileSet
{
    public string Key;
    /// <summary>Klucze szablonów-modułów (<see cref="TemplateDb"/>).</summary>
    public string[] ModuleKeys;
    /// <summary>Przesunięcie podstawy względem powierzchni gruntu; ujemne = zestaw pomijany.</summary>
    public int YOffset;
    /// <summary>Min/max kafli w X i Z (siatka kwadratowa).</summary>
    public int MinTilesXZ = 2;
    public int MaxTilesXZ = 3;
    /// <summary>Min/max kafli w pionie.</summary>
    public int MinTilesY = 1;
    public int MaxTilesY = 1;
    public bool ClosedBorder;
    public bool IncludeEmpty;
    /// <summary>Powietrze modułów wycina teren.</summary>
    public bool Carve;
    /// <summary>Waga losowania między zestawami danego wymiaru.</summary>
    public float SpawnWeight = 1f;
    /// <summary>Wymiary, w których zestaw może powstać (pusty = wszystkie).</summary>
    public int[] Dimensions;

    public bool EligibleIn(int dim) => Dimensions == null || Dimensions.Length == 0 || Array.IndexOf(Dimensions, dim) >= 0;
}

/// <summary>Globalny magazyn zestawów WFC.</summary>
public static class TileSetDb
{
    static readonly Dictionary<string, WfcTileSet> _sets = new Dictionary<string, WfcTileSet>(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyCollection<WfcTileSet> Sets => _sets.Values;

    public static void Register(WfcTileSet s)
    {
        if (!string.IsNullOrEmpty(s?.Key)) _sets[s.Key] = s;
    }

    public static void Clear() => _sets.Clear();
}

/// <summary>
/// Loader data/tilesets/*.json.
/// </summary>
public sealed class TileSetRegistry : IContentRegistry
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Category => "tilesets";

    public void Clear() => TileSetDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        var list = JsonSerializer.Deserialize<List<WfcTileSet>>(json, Options);
        if (list == null) return;
        foreach (var s in list) TileSetDb.Register(s);
    }
}
