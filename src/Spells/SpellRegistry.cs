/*
 * Loads JSON arrays of spells into SpellDb with the same lenient options as the other registries:
 * case-insensitive names, public fields, and comments and trailing commas allowed.
 */
namespace QubeQraft.Spells;

using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;

/// <summary>
/// Loader data/spells/*.json.
/// </summary>
public sealed class SpellRegistry : IContentRegistry
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Category => "spells";

    public void Clear() => SpellDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        var list = JsonSerializer.Deserialize<List<SpellDefinition>>(json, Options);
        if (list == null) return;
        // Null and keyless entries are skipped by SpellDb.Register.
        foreach (var s in list) SpellDb.Register(s);
    }
}
