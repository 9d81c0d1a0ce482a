namespace QubeQraft.Mobs;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using QubeQraft.Data;

/// <summary>
/// Loader data/monsters/*.json.
/// </summary>
public sealed class MonsterRegistry : IContentRegistry
{
    /// <summary>Żywioły (contactElement, rangedDamageType) po nazwie albo numerze.</summary>
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Category => "monsters";

    public void Clear() => MonsterDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        // This loader alone needs the enum converter. Without it, element fields would accept only
        // numbers and reject names.
        var list = JsonSerializer.Deserialize<List<MonsterDefinition>>(json, Options);
        if (list == null) return;
        foreach (var m in list) MonsterDb.Register(m);
    }
}
