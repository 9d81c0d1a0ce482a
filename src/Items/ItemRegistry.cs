namespace QubeQraft.Items;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using QubeQraft.Data;

/// <summary>
/// Loader data/items/*.json.
/// </summary>
public sealed class ItemRegistry : IContentRegistry
{
    /// <summary>
    /// Enum fields (equipSlot, rarity, placeableBlock, toolClass, weapon) are read by name or number;
    /// colours are [r, g, b] arrays.
    /// </summary>
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter(), new ColorJsonConverter() },
    };

    public string Category => "items";

    public void Clear() => ItemsDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        var list = JsonSerializer.Deserialize<List<ItemType>>(json, Options);
        if (list == null) return;
        foreach (var t in list) ItemsDb.Register(t);
    }
}
