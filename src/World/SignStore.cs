/*
 * Holds sign texts per block cell in memory and reads or writes them as one ConfigFile per world;
 * Load replaces the whole map and Save rewrites the whole file.
 */
using System.Collections.Generic;
using Godot;

namespace QubeQraft.World;

/// <summary>
/// Teksty tabliczek świata według komórki. Plik `user://saves/&lt;świat&gt;.signs.cfg`
/// (ConfigFile, sekcja "signs", klucz "x,y,z").
/// </summary>
public sealed class SignStore
{
    private const string Dir = "user://saves";
    private const string Section = "signs";
    private readonly Dictionary<Vector3I, string> _texts = new Dictionary<Vector3I, string>();

    /// <summary>Pusty napis, gdy tabliczka nie ma tekstu.</summary>
    public string Get(Vector3I cell) => _texts.TryGetValue(cell, out var t) ? t : "";

    /// <summary>Pusty tekst usuwa wpis.</summary>
    public void Set(Vector3I cell, string text)
    {
        if (string.IsNullOrEmpty(text)) _texts.Remove(cell);
        else _texts[cell] = text;
    }

    public void Load(string world)
    {
        _texts.Clear();
        var cfg = new ConfigFile();
        // A missing or unreadable file leaves the store empty, since the map was already cleared.
        if (cfg.Load(PathFor(world)) != Error.Ok || !cfg.HasSection(Section)) return;
        foreach (string key in cfg.GetSectionKeys(Section))
        {
            var p = key.Split(',');
            // Keys that are not three integers separated by commas are skipped.
            if (p.Length != 3 || !int.TryParse(p[0], out int x) || !int.TryParse(p[1], out int y)
                || !int.TryParse(p[2], out int z)) continue;
            string text = cfg.GetValue(Section, key, "").AsString();
            if (!string.IsNullOrEmpty(text)) _texts[new Vector3I(x, y, z)] = text;
        }
    }

    public void Save(string world)
    {
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
        var cfg = new ConfigFile();
        // Built from an empty ConfigFile, so removed signs also disappear from the file.
        foreach (var kv in _texts)
            cfg.SetValue(Section, $"{kv.Key.X},{kv.Key.Y},{kv.Key.Z}", kv.Value);
        cfg.Save(PathFor(world));
    }

    /// <summary>
    /// The world name goes through Sanitize before becoming part of the file name.
    /// </summary>
    private static string PathFor(string world) => $"{Dir}/{Persistence.WorldMetaStore.Sanitize(world)}.signs.cfg";
}
