namespace QubeQraft.Cosmetics;

using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;

/// <summary>
/// Loader data/outfits/*.json.
/// </summary>
public sealed class OutfitRegistry : IContentRegistry
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Category => "outfits";

    public void Clear() => OutfitDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        // A JSON root of null yields null and loads nothing, while malformed JSON throws out of
        // this method. Outfits are registered in file order.
        var list = JsonSerializer.Deserialize<List<OutfitDefinition>>(json, Options);
        if (list == null) return;
        foreach (var o in list) OutfitDb.Register(o);
    }
}
