// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Folders on disk; res:// and user:// go through ProjectSettings.GlobalizePath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot;

public class DirAccess : RefCounted
{
    private readonly string _osPath;
    private List<(string Name, bool IsDir)>? _listing;
    private int _next;
    private bool _currentIsDir;

    private DirAccess(string osPath)
    {
        _osPath = osPath;
    }

    public static DirAccess Open(string path)
    {
        string os = FileAccess.OsPath(path);
        return Directory.Exists(os) ? new DirAccess(os) : null!;
    }

    // Snapshot of the entries (sorted, hidden and "."/".." left out) read by GetNext.
    public Error ListDirBegin()
    {
        _listing = new List<(string, bool)>();
        foreach (string d in Directory.GetDirectories(_osPath)) _listing.Add((Path.GetFileName(d), true));
        foreach (string f in Directory.GetFiles(_osPath)) _listing.Add((Path.GetFileName(f), false));
        _listing.RemoveAll(e => e.Name.StartsWith('.'));
        // Entries come out in ordinal name order in this stub, while Godot's listing order is not
        // deterministic and can vary between operating systems.
        _listing.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        _next = 0;
        _currentIsDir = false;
        return Error.Ok;
    }

    // The next entry's name, or "" when the listing is done.
    public string GetNext()
    {
        if (_listing == null || _next >= _listing.Count)
        {
            _currentIsDir = false;
            return "";
        }
        var e = _listing[_next++];
        _currentIsDir = e.IsDir;
        return e.Name;
    }

    public bool CurrentIsDir() => _currentIsDir;

    public void ListDirEnd()
    {
        _listing = null;
        _next = 0;
    }

    public static string[] GetFilesAt(string path)
    {
        string os = FileAccess.OsPath(path);
        if (!Directory.Exists(os)) return System.Array.Empty<string>();
        return Directory.GetFiles(os).Select(Path.GetFileName).Where(n => !n!.StartsWith('.'))
            .OrderBy(n => n, StringComparer.Ordinal).ToArray()!;
    }

    public static bool DirExistsAbsolute(string path) => Directory.Exists(FileAccess.OsPath(path));

    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try
        {
            Directory.CreateDirectory(FileAccess.OsPath(path));
            return Error.Ok;
        }
        catch (Exception) { return Error.CantCreate; }
    }

    // Deletes a file or an empty folder.
    public static Error RemoveAbsolute(string path)
    {
        string os = FileAccess.OsPath(path);
        try
        {
            if (File.Exists(os)) File.Delete(os);
            else if (Directory.Exists(os)) Directory.Delete(os);
            else return Error.Failed;
            return Error.Ok;
        }
        catch (Exception) { return Error.Failed; }
    }
}
