/*
 * Keeps shipped structure templates in one static dictionary keyed without regard to letter case,
 * filled from JSON files by a registry whose Clear empties that same store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QubeQraft.Data;

namespace QubeQraft.Structures;

/// <summary>Szablony dostarczone z grą (res://data/templates), po kluczu.</summary>
public static class TemplateDb
{
    static readonly Dictionary<string, StructureTemplate> _templates = new Dictionary<string, StructureTemplate>(StringComparer.OrdinalIgnoreCase);

    public static int Count => _templates.Count;

    public static IReadOnlyCollection<StructureTemplate> All => _templates.Values;

    /// <summary>Null dla nieznanego albo pustego klucza.</summary>
    public static StructureTemplate Get(string key) => key != null && _templates.TryGetValue(key, out var t) ? t : null;

    public static void Register(StructureTemplate t)
    {
        // A null template or one with a null or empty key is ignored; a key already present in any
        // letter case is overwritten.
        if (!string.IsNullOrEmpty(t?.Key)) _templates[t.Key] = t;
    }

    public static void Clear() => _templates.Clear();
}

/// <summary>
/// Loader data/templates/*.json — jeden szablon (<see cref="TemplateJson"/>) na plik; brak klucza =
/// nazwa pliku.
/// </summary>
public sealed class TemplateRegistry : IContentRegistry
{
    public string Category => "templates";

    public void Clear() => TemplateDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        // Blank input or a bare JSON null adds nothing.
        if (string.IsNullOrWhiteSpace(json) || json.Trim() == "null") return;
        var t = TemplateJson.Deserialize(json);
        // A missing key falls back to the file name, e.g. "templates/tower.json" gives "tower".
        if (string.IsNullOrWhiteSpace(t.Key)) t.Key = Path.GetFileNameWithoutExtension(sourcePath ?? "");
        TemplateDb.Register(t);
    }
}
