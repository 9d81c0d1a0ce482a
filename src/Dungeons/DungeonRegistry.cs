namespace QubeQraft.Dungeons;

using System;
using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;

/// <summary>
/// Loader data/dungeons/*.json. Tablica wpisów; <c>"kind": "dungeon"</c> = <see cref="DungeonDefinition"/>,
/// każdy inny wpis = <see cref="DungeonSegment"/>.
/// </summary>
public sealed class DungeonRegistry : IContentRegistry
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    static readonly JsonDocumentOptions DocOptions = new JsonDocumentOptions
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Category => "dungeons";

    public void Clear() => DungeonDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        // The array is parsed as a document so each entry's "kind" can be read before choosing the
        // target type. DocOptions mirror the comment and trailing-comma settings of Options.
        using var doc = JsonDocument.Parse(json, DocOptions);
        // A root that is not an array loads nothing, and non-object entries are skipped.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return;
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            // Both the property name and its value compare case-insensitively. A missing or
            // non-string "kind" makes the entry a segment.
            if (string.Equals(KindOf(e), "dungeon", StringComparison.OrdinalIgnoreCase))
                DungeonDb.RegisterDungeon(e.Deserialize<DungeonDefinition>(Options));
            else
                DungeonDb.RegisterSegment(e.Deserialize<DungeonSegment>(Options));
        }
    }

    static string KindOf(JsonElement e)
    {
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, "kind", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String)
                return p.Value.GetString();
        return null;
    }
}
