using System.Collections.Generic;
using System.Text;
using Godot;
using QubeQraft.Quests;

namespace QubeQraft.Persistence;

/// <summary>
/// Per-character persistence for the quest log. The quest log gets its own sidecar `.quests`
/// file next to `<name>.dat`:
/// magic 'QQQT' · version u32 · activeCount u32 · count × { pascal key · u32 n · n × i32 progress }
///                              · completedCount u32 · count × pascal key.
/// </summary>
public static class QuestSave
{
    private const string Dir = "user://characters";
    private const uint Magic = 0x51_51_51_54; // 'QQQT'
    private const uint Version = 1;

    private static string PathFor(string name) => $"{Dir}/{Sanitize(name)}.quests";

    public static void Save(string name, QuestLog log)
    {
        if (log == null) return;
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
        using var f = FileAccess.Open(PathFor(name), FileAccess.ModeFlags.Write);
        if (f == null) return;
        f.Store32(Magic);
        f.Store32(Version);

        // Only the log's Persistable quests are written, and they are copied into a list so their
        // count can be written first.
        var active = new List<ActiveQuest>(log.Persistable);
        f.Store32((uint)active.Count);
        foreach (var q in active)
        {
            f.StorePascalString(q.Def.Key);
            // Each quest stores its own progress length, so quests with different objective counts
            // share one file; a quest with two objectives writes 2 and then two values.
            f.Store32((uint)q.Progress.Length);
            foreach (int p in q.Progress) f.Store32((uint)p);
        }
        f.Store32((uint)log.Completed.Count);
        foreach (string key in log.Completed) f.StorePascalString(key);
    }

    public static void Load(string name, QuestLog log)
    {
        if (log == null) return;
        string path = PathFor(name);
        if (!FileAccess.FileExists(path)) return;
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (f == null || f.Get32() != Magic) return;
        f.Get32(); // version
        int n = (int)f.Get32();
        for (int i = 0; i < n; i++)
        {
            string key = f.GetPascalString();
            int objCount = (int)f.Get32();
            // An objCount of 0 gives an empty progress array; the quest is still passed to
            // LoadActive.
            var progress = new int[objCount];
            for (int o = 0; o < objCount; o++) progress[o] = (int)f.Get32();
            log.LoadActive(key, progress);
        }
        // The format has no section offsets, so the completed count is read from the position
        // right after the last active record.
        int d = (int)f.Get32();
        for (int i = 0; i < d; i++) log.LoadCompleted(f.GetPascalString());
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
