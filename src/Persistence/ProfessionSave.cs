using System.Collections.Generic;
using System.Text;
using Godot;
using QubeQraft.Professions;

namespace QubeQraft.Persistence;

/// <summary>
/// Per-character persistence for the gathering professions (fishing / cooking / herbalism —
/// their own XP, independent of combat SkillType leveling). A sidecar `.prof` per character:
/// magic 'QQRP' · version u32 · count u32 · count × { pascal key · i32 level · i64 xp }.
/// </summary>
public static class ProfessionSave
{
    private const string Dir = "user://characters";
    private const uint Magic = 0x51_51_52_50; // 'QQRP'
    private const uint Version = 1;

    private static string PathFor(string name) => $"{Dir}/{Sanitize(name)}.prof";

    public static void Save(string name, ProfessionState state)
    {
        if (state == null) return;
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
        using var f = FileAccess.Open(PathFor(name), FileAccess.ModeFlags.Write);
        // If the file cannot be opened, nothing is written and no warning is raised.
        if (f == null) return;
        // The snapshot is copied into a list so the entry count is known and written before the
        // records.
        var snap = new List<KeyValuePair<string, (int Level, long Xp)>>(state.Snapshot());
        f.Store32(Magic);
        f.Store32(Version);
        f.Store32((uint)snap.Count);
        foreach (var kv in snap)
        {
            f.StorePascalString(kv.Key);
            // Negative values survive the unsigned casts: a level of -1 is stored as 0xFFFFFFFF
            // and reads back as -1 through the int cast in Load.
            f.Store32((uint)kv.Value.Level);
            f.Store64((ulong)kv.Value.Xp);
        }
    }

    public static void Load(string name, ProfessionState state)
    {
        if (state == null) return;
        string path = PathFor(name);
        if (!FileAccess.FileExists(path)) return;
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (f == null || f.Get32() != Magic) return;
        f.Get32(); // version
        int n = (int)f.Get32();
        // Load never clears the state first, so any profession missing from the file keeps
        // whatever value it already had.
        for (int i = 0; i < n; i++)
        {
            string key = f.GetPascalString();
            int level = (int)f.Get32();
            long xp = (long)f.Get64();
            state.LoadEntry(key, level, xp);
        }
    }

    private static string Sanitize(string name)
    {
        // A blank name maps to "hero", and every character other than a letter, digit, '-' or '_'
        // becomes '_', so "Old Hero!" becomes "Old_Hero_".
        if (string.IsNullOrWhiteSpace(name)) return "hero";
        var sb = new StringBuilder();
        foreach (char c in name)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }
}
