/*
 * Loads currency definitions for the "currencies" content category: each JSON text becomes a list
 * whose entries are registered in CurrencyDb, and Clear empties that store.
 */
namespace QubeQraft.Economy;

using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;

/// <summary>
/// Loader data/currencies/*.json.
/// </summary>
public sealed class CurrencyRegistry : IContentRegistry
{
    /// <summary>
    /// IncludeFields is needed because CurrencyDefinition exposes public fields rather than
    /// properties.
    /// </summary>
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Category => "currencies";

    public void Clear() => CurrencyDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        var list = JsonSerializer.Deserialize<List<CurrencyDefinition>>(json, Options);
        if (list == null) return;
        foreach (var c in list) CurrencyDb.Register(c);
    }
}
