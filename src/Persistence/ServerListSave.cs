using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.Persistence;

/// <summary>
/// Public-server list for the native Multiplayer panel (Minecraft "Add Server"):
/// one `user://servers.txt`, one entry per line —
/// <c>name | address | port</c>. Missing list → a single official default so a
/// fresh install always has a working entry to pick.
/// </summary>
public static class ServerListSave
{
    public struct Entry
    {
        public string Name;
        public string Address;
        public int Port;
    }

    /// <summary>
    /// A plain text file with one line per entry; the fields are split on '|'.
    /// </summary>
    private const string Path = "user://servers.txt";

    // Official server entry, offered on a fresh install.
    private static Entry OfficialDefault => new()
    {
        Name = "Oficjalny serwer",
        Address = "203.0.113.10",
        Port = QubeQraft.Core.GameConfig.Port,
    };

    /// <summary>The stored list (the official default when no list is stored yet).</summary>
    public static List<Entry> Load()
    {
        var list = new List<Entry>();
        // The default is returned only when no file exists; an empty file gives an empty list.
        if (!FileAccess.FileExists(Path)) { list.Add(OfficialDefault); return list; }

        using var f = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
        if (f == null) return list;
        while (!f.EofReached())
        {
            string line = f.GetLine();
            if (string.IsNullOrWhiteSpace(line)) continue;
            var parts = line.Split('|');
            // Lines with fewer than two fields are skipped; a missing or non-numeric port falls
            // back to the game port.
            if (parts.Length < 2) continue;
            int port = parts.Length >= 3 && int.TryParse(parts[2], out int p) ? p : QubeQraft.Core.GameConfig.Port;
            list.Add(new Entry { Name = parts[0], Address = parts[1], Port = port });
        }
        return list;
    }

    public static void Save(List<Entry> list)
    {
        using var f = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
        if (f == null) return;
        foreach (var e in list)
            f.StoreLine($"{Sanitize(e.Name)}|{Sanitize(e.Address)}|{e.Port}");
    }

    /// <summary>Adds an entry (replacing one with the same address+port) and saves.</summary>
    public static List<Entry> Add(string name, string address, int port)
    {
        var list = Load();
        // Matching is on raw address and port; the new entry's address is trimmed, so an untrimmed
        // input may leave a duplicate in place.
        list.RemoveAll(e => e.Address == address && e.Port == port);
        // A blank name falls back to the address.
        list.Add(new Entry { Name = string.IsNullOrWhiteSpace(name) ? address : name.Trim(), Address = address.Trim(), Port = port });
        Save(list);
        return list;
    }

    public static List<Entry> RemoveAt(int index)
    {
        var list = Load();
        // An out-of-range index removes nothing, but the list is still saved, so a fresh install
        // writes the default entry to disk.
        if (index >= 0 && index < list.Count) list.RemoveAt(index);
        Save(list);
        return list;
    }

    private static string Sanitize(string s) => (s ?? string.Empty).Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ').Trim();
}
