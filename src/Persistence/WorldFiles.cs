using System.IO;
using Godot;
using QubeQraft.Core;
using FileAccess = Godot.FileAccess;

namespace QubeQraft.Persistence;

/// <summary>Operations on all files of one world in `user://saves/`: copy under a new name, delete, export to a `.qqworld` ZIP and import from one.</summary>
public static class WorldFiles
{
    // All world files share the safe name prefix.
    private const string Dir = "user://saves";
    /// <summary>
    /// Every world file is the sanitized name plus one of these suffixes; a file whose suffix is
    /// missing here is not copied, deleted, exported or imported.
    /// </summary>
    public static readonly string[] Suffixes = { ".dat", ".spawners.json", ".chests", ".claims", ".signs.cfg", ".pstate", ".worldmeta.json", ".map.png" };

    /// <summary>Copies all world files under a new name (overwrites the target). Returns the file count.</summary>
    public static int CopyWorld(string from, string to)
    {
        // Both names are compared after sanitizing, so names that map to the same file are never
        // copied onto themselves.
        string a = WorldMetaStore.Sanitize(from), b = WorldMetaStore.Sanitize(to);
        if (a == b) return 0;
        int n = 0;
        // Target files whose suffix has no source are left in place, so leftovers from an older
        // world of that name stay behind.
        foreach (string suf in Suffixes)
        {
            string src = $"{Dir}/{a}{suf}";
            if (!FileAccess.FileExists(src)) continue;
            byte[] data = FileAccess.GetFileAsBytes(src);
            using var dst = FileAccess.Open($"{Dir}/{b}{suf}", FileAccess.ModeFlags.Write);
            if (dst == null) continue;
            dst.StoreBuffer(data);
            n++;
        }
        return n;
    }

    /// <summary>Deletes all files of a world (including the map preview + pstate sidecar). No error if there are none.</summary>
    public static void DeleteWorld(string world)
    {
        string n = WorldMetaStore.Sanitize(world);
        foreach (string suf in Suffixes)
        {
            string p = $"{Dir}/{n}{suf}";
            if (FileAccess.FileExists(p)) DirAccess.RemoveAbsolute(p);
        }
    }

    /// <summary>EXPORT: packs world files into `user://exports/<name>.qqworld` (ZIP, each file under a name without path). Returns the absolute path, or null when nothing was packed.</summary>
    public static string ExportWorld(string world)
    {
        string n = WorldMetaStore.Sanitize(world);
        if (!DirAccess.DirExistsAbsolute("user://exports"))
            DirAccess.MakeDirRecursiveAbsolute("user://exports");
        string zipPath = $"user://exports/{n}.qqworld";
        var zip = new ZipPacker();
        if (zip.Open(zipPath) != Error.Ok) return null;
        int count = 0;
        foreach (string suf in Suffixes)
        {
            string src = $"{Dir}/{n}{suf}";
            if (!FileAccess.FileExists(src)) continue;
            // Entries are stored by file name only, so import can match them by suffix whatever
            // the original world was called.
            zip.StartFile(n + suf);
            zip.WriteFile(FileAccess.GetFileAsBytes(src));
            zip.CloseFile();
            count++;
        }
        zip.Close();
        // An archive with no world files is deleted rather than left empty.
        if (count == 0) { DirAccess.RemoveAbsolute(zipPath); return null; }
        return ProjectSettings.GlobalizePath(zipPath);
    }

    /// <summary>IMPORT: unpacks a .qqworld (ZIP) under a new world name. Accepts absolute
    /// paths and `res://` (e.g. a built-in template in `res://templates/`). Returns the imported file count.</summary>
    public static int ImportWorld(string zipPath, string newName)
    {
        string n = WorldMetaStore.Sanitize(newName);
        string realPath = zipPath;
        string tmpRes = null;
        // ZipReader does NOT open res:// (only absolute paths) — a bundled template
        // in the build goes through a temporary copy to user://.
        if (zipPath.StartsWith("res://"))
        {
            if (!FileAccess.FileExists(zipPath)) return 0;
            tmpRes = $"user://_tpl_import_{n}.qqworld";
            using var wtmp = FileAccess.Open(tmpRes, FileAccess.ModeFlags.Write);
            if (wtmp == null) return 0;
            wtmp.StoreBuffer(FileAccess.GetFileAsBytes(zipPath));
            realPath = tmpRes;
        }
        int count = 0;
        var zip = new ZipReader();
        if (zip.Open(realPath) == Error.Ok)
        {
            if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
            foreach (string entry in zip.GetFiles())
            {
                // The longest matching suffix wins, e.g. "x.spawners.json" maps to
                // ".spawners.json", never to a shorter suffix that also ends the name.
                string suf = MatchSuffix(entry);
                if (suf == null) continue; // ignore unknown/foreign files
                byte[] data = zip.ReadFile(entry);
                // Existing files of the target world are overwritten; suffixes not in the archive
                // keep their old files.
                using var dst = FileAccess.Open($"{Dir}/{n}{suf}", FileAccess.ModeFlags.Write);
                if (dst == null) continue;
                dst.StoreBuffer(data);
                count++;
            }
            zip.Close();
        }
        // The temporary template copy is removed even when the archive cannot be opened.
        if (tmpRes != null) DirAccess.RemoveAbsolute(tmpRes);
        return count;
    }

    private static string MatchSuffix(string entry)
    {
        string best = null;
        foreach (string suf in Suffixes)
            if (entry.EndsWith(suf) && (best == null || suf.Length > best.Length)) best = suf;
        return best;
    }
}
