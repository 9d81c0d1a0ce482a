/*
 * Parses one JSON text holding an array of NPC definitions into NpcDb, which skips null or keyless
 * entries and lets a repeated key replace the earlier entry at its position.
 */
using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;

namespace QubeQraft.World;

/// <summary>Loader data/npcs/*.json: tablica postaci w każdym pliku.</summary>
public sealed class NpcRegistry : IContentRegistry
{
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Category => "npcs";

    public void Clear() => NpcDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        var list = JsonSerializer.Deserialize<List<NpcDefinition>>(json, Options);
        // A literal null adds nothing.
        if (list == null) return;
        // Entries register in array order, which becomes their order in NpcDb.Ordered.
        foreach (var d in list) NpcDb.Register(d);
    }
}
