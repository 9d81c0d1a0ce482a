/*
 * Deserializes one JSON array of profession definitions and registers each into ProfessionDb.
 * Property names match case-insensitively, public fields are read, and comments and trailing
 * commas are tolerated. JsonStringEnumConverter lets ItemId values be written as enum names.
 */
namespace QubeQraft.Professions;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using QubeQraft.Data;

/// <summary>
/// Loader data/professions/*.json. Przedmioty (items) podaje się nazwą z ItemId albo numerem.
/// </summary>
public sealed class ProfessionRegistry : IContentRegistry
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Category => "professions";

    public void Clear() => ProfessionDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        var list = JsonSerializer.Deserialize<List<ProfessionDefinition>>(json, Options);
        if (list == null) return;
        // A null element or one without a Key is dropped by Register.
        foreach (var p in list) ProfessionDb.Register(p);
    }
}
