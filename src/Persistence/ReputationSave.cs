using System.Text;
using Godot;
using QubeQraft.Character;

namespace QubeQraft.Persistence;

/// <summary>
/// Per-character reputacja u frakcji NPC — sidecar `.rep` obok `<name>.dat`,
/// tak jak quest log: format zostaje nietknięty. Magic 'QQRP' · version u32 ·
/// count u32 · count × { pascal key · i32 reputation }.
/// </summary>
public static class ReputationSave
{
    private const string Dir = "user://characters";
    private const uint Magic = 0x51_51_52_50; // 'QQRP'
    private const uint Version = 1;

    private static string PathFor(string name) => $"{Dir}/{Sanitize(name)}.rep";

    public static void Save(string name, CharacterStats c)
    {
        if (c == null) return;
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
        using var f = FileAccess.Open(PathFor(name), FileAccess.ModeFlags.Write);
        if (f == null) return;
        f.Store32(Magic);
        f.Store32(Version);
        f.Store32((uint)c.NpcRep.Count);
        foreach (var kv in c.NpcRep)
        {
            f.StorePascalString(kv.Key);
            // The int is stored as its unsigned bit pattern, so a reputation of -5 reads back as
            // -5 after the cast in Load.
            f.Store32((uint)kv.Value);
        }
    }

    public static void Load(string name, CharacterStats c)
    {
        if (c == null) return;
        string path = PathFor(name);
        if (!FileAccess.FileExists(path)) return;
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (f == null || f.Get32() != Magic) return;
        f.Get32(); // version
        int count = (int)f.Get32();
        // The map is cleared only after the magic check passes, so a missing or foreign file
        // leaves the current reputations untouched.
        c.NpcRep.Clear();
        for (int i = 0; i < count; i++)
        {
            string key = f.GetPascalString();
            int rep = (int)f.Get32();
            // Records with an empty key are still read, which keeps the stream aligned, but they
            // are then dropped.
            if (!string.IsNullOrEmpty(key)) c.NpcRep[key] = rep;
        }
    }

    private static string Sanitize(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "hero";
        var sb = new StringBuilder();
        foreach (char c in name)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }
}
