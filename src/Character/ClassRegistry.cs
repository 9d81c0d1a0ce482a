/*
 * Parses each classes JSON file as an array of ClassDefinition and registers every entry in
 * ClassDb, where a repeated key replaces the earlier definition; Clear empties ClassDb.
 */
namespace QubeQraft.Character;

using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;

/// <summary>
/// Loader data/classes/*.json.
/// </summary>
public sealed class ClassRegistry : IContentRegistry
{
    /// <summary>
    /// Keys match in any case, public fields are filled, and comments and trailing commas are
    /// accepted.
    /// </summary>
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Category => "classes";

    public void Clear() => ClassDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        var list = JsonSerializer.Deserialize<List<ClassDefinition>>(json, Options);
        if (list == null) return;
        foreach (var c in list) ClassDb.Register(c);
    }
}
