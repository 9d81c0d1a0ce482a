using System.Collections.Generic;
using System.Text;
using Godot;

namespace QubeQraft.Persistence;

/// <summary>
/// A character's position + dimension, **per world** (Terraria-style), written along the
/// world save as a `.pstate` sidecar next to the `.dat` — so switching/editing worlds
/// within one character never teleports them to the other world's leftover coordinates.
/// One file holds every character's last spot on that world.
///
/// Format v1 (binary, little-endian):
///   u32 magic 'QQPS' · u32 version · u32 entryCount
///   entries × { pascal charName · f32 x,y,z · u32 dimension }
/// </summary>
public static class PlayerStateSave
{
    /// <summary>
    /// All `.pstate` files share the world-save folder, so Sanitize must keep mapping names the
    /// same way as the world `.dat` or a world loses its sidecar.
    /// </summary>
    private const string Dir = "user://saves";
    private const uint Magic = 0x51_51_50_53; // 'QQPS'
    private const uint Version = 1;

    public struct State
    {
        public bool Valid;
        public Vector3 Pos;
        public int Dimension;
    }

    private static string PathFor(string world) => $"{Dir}/{Sanitize(world)}.pstate";

    /// <summary>
    /// Rewrites the whole file on each call: every other character's entry is read first and
    /// written back, so one character's save never drops another's spot.
    /// </summary>
    public static void Save(string world, string character, Vector3 pos, int dimension)
    {
        // Positions are keyed by character name, so a save without a name is ignored rather than
        // stored under an empty key.
        if (string.IsNullOrEmpty(character)) return;
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
        var all = ReadAll(world);
        // A second save for the same character replaces its entry, so the file holds at most one
        // spot per name.
        all[character] = new State { Valid = true, Pos = pos, Dimension = dimension };
        using var f = FileAccess.Open(PathFor(world), FileAccess.ModeFlags.Write);
        if (f == null) { GD.PushWarning($"Player-state save failed: {FileAccess.GetOpenError()}"); return; }
        f.Store32(Magic);
        f.Store32(Version);
        f.Store32((uint)all.Count);
        foreach (var kv in all)
        {
            f.StorePascalString(kv.Key);
            f.StoreFloat(kv.Value.Pos.X);
            f.StoreFloat(kv.Value.Pos.Y);
            f.StoreFloat(kv.Value.Pos.Z);
            f.Store32((uint)kv.Value.Dimension);
        }
    }

    /// <summary>The character's last spot on this world — Valid false on a fresh world
    /// (caller falls back to the spawn point).</summary>
    public static State Load(string world, string character)
    {
        // Anything unreadable (no file, wrong magic, no entry) ends in default, where Valid is
        // false, so callers need only test Valid.
        if (!string.IsNullOrEmpty(character) && ReadAll(world).TryGetValue(character, out var s))
            return s;
        return default;
    }

    private static Dictionary<string, State> ReadAll(string world)
    {
        var dict = new Dictionary<string, State>();
        string path = PathFor(world);
        if (!FileAccess.FileExists(path)) return dict;
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        // A file without the magic reads as empty, and the next Save then overwrites it with a
        // fresh v1 file.
        if (f == null || f.Get32() != Magic) return dict;
        f.Get32(); // version
        // No upper bound is checked; a negative stored count reads as no entries.
        int n = (int)f.Get32();
        for (int i = 0; i < n; i++)
        {
            string name = f.GetPascalString();
            float x = f.GetFloat(), y = f.GetFloat(), z = f.GetFloat();
            int dim = (int)f.Get32();
            // A name stored twice keeps its last entry.
            dict[name] = new State { Valid = true, Pos = new Vector3(x, y, z), Dimension = dim };
        }
        return dict;
    }

    /// <summary>
    /// Different names can collapse onto one file, e.g. "a b" and "a_b" both give "a_b".
    /// </summary>
    private static string Sanitize(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "world";
        var sb = new StringBuilder();
        foreach (char c in name)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }
}
