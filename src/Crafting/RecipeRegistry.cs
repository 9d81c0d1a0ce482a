namespace QubeQraft.Crafting;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using QubeQraft.Data;
using QubeQraft.Items;

/// <summary>
/// Loader data/recipes/*.json. Przedmioty nazwą z ItemId albo numerem; przepis z wzorem
/// (pattern) jest kształtny, bez wzoru — bezkształtny (ingredients).
/// </summary>
public sealed class RecipeRegistry : IContentRegistry
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Category => "recipes";

    public void Clear() => RecipeBook.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        var list = JsonSerializer.Deserialize<List<Recipe>>(json, Options);
        if (list == null) return;
        foreach (var r in list)
        {
            if (r == null) continue;
            r.Shaped = r.Pattern is { Length: > 0 };
            // Wynik przez ItemStack.Of, żeby narzędzia miały pełną trwałość.
            r.Result = ItemStack.Of(r.Result.Id, r.Result.Count > 0 ? r.Result.Count : 1);
            RecipeBook.Register(r);
        }
    }
}
