using System;
using Godot;

namespace QubeQraft.Core;

/// <summary>
/// Which set of 3D models the game shows. Every set is a folder under res://assets/ with the same
/// layout (<c>mobs/&lt;Model&gt;</c>, <c>items/&lt;slug&gt;</c>, <c>spellfx/&lt;shape&gt;</c>, …); a model
/// missing from the chosen set falls back to the standard set. Stored in the settings file.
/// </summary>
public static class ModelStyle
{
    private static readonly string[] _names = { "Standardowe", "Klockowe" };
    private static readonly string[] _folders = { "res://assets/models/", "res://assets/models_blocky/" };
    private static readonly string[] _extensions = { ".glb", ".gltf", ".tscn" };

    private static int _selected;

    /// <summary>Raised after Selected changes, so models already in the world can be rebuilt.</summary>
    public static event Action? Changed;

    public static string[] Names() => (string[])_names.Clone();

    /// <summary>Selected clamped to the known sets.</summary>
    public static int CurrentIndex => Mathf.Clamp(_selected, 0, _names.Length - 1);

    public static int Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// res:// path of the model for a key such as "mobs/Wolf". The first existing file of the
    /// current set wins, then of the standard set; with none, the standard .glb path is returned
    /// (callers check ResourceLoader.Exists).
    /// </summary>
    public static string Resolve(string? relKey)
    {
        relKey = (relKey ?? "").TrimStart('/');
        int cur = CurrentIndex;
        for (int pass = 0; pass < 2; pass++)
        {
            string folder = _folders[pass == 0 ? cur : 0];
            foreach (var ext in _extensions)
            {
                string path = folder + relKey + ext;
                if (ResourceLoader.Exists(path)) return path;
            }
            if (cur == 0) break;
        }
        return _folders[0] + relKey + _extensions[0];
    }
}
