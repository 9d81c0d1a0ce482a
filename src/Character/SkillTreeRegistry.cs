/*
 * Parses each skilltrees JSON file as one array of SkillNode for all classes and registers each
 * node in SkillTreeDb; a repeated key replaces the earlier node, and Clear empties SkillTreeDb.
 */
namespace QubeQraft.Character;

using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;

/// <summary>
/// Loader data/skilltrees/*.json (trees.json: węzły wszystkich klas w jednej tablicy).
/// </summary>
public sealed class SkillTreeRegistry : IContentRegistry
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Category => "skilltrees";

    public void Clear() => SkillTreeDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        var list = JsonSerializer.Deserialize<List<SkillNode>>(json, Options);
        // A JSON null literal deserializes to null and loads nothing.
        if (list == null) return;
        foreach (var n in list) SkillTreeDb.Register(n);
    }
}
