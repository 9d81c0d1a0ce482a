/*
 * Parses one JSON text holding an array of dimension definitions and passes each entry to
 * DimensionDb.Register; Clear empties DimensionDb.
 */
using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;

namespace QubeQraft.World;

/// <summary>Loader data/dimensions/*.json: tablica wymiarów w każdym pliku.</summary>
public sealed class DimensionRegistry : IContentRegistry
{
    /// <summary>
    /// Shared by every load: JSON keys match fields regardless of case, public fields are bound,
    /// and comments and trailing commas are accepted.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Category => "dimensions";

    public void Clear() => DimensionDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        var list = JsonSerializer.Deserialize<List<DimensionDefinition>>(json, Options);
        // A literal null adds nothing.
        if (list == null) return;
        foreach (var d in list) DimensionDb.Register(d);
    }
}
