using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.Net;

/// <summary>
/// Bany serwera, trwałe w `user://banlist.txt`: jedna linia na wpis — <c>typ|wartość|powód</c>,
/// typ "id" (ClientIdentity) albo "ip".
/// </summary>
public static class BanList
{
    public sealed class Entry
    {
        public string Type;
        public string Value;
        public string Reason;
    }

    private const string Path = "user://banlist.txt";
    /// <summary>
    /// The list stays null until first use and is read from disk once. Later edits to the file are
    /// not seen while the process runs.
    /// </summary>
    private static List<Entry> _entries;

    public static IReadOnlyList<Entry> Entries => Loaded();

    /// <summary>Powód bana dla adresu lub tożsamości; null = wpuścić.</summary>
    public static string BannedReason(string ip, string identity)
    {
        foreach (var e in Loaded())
        {
            // An empty ip or identity never matches, so a blank value cannot ban everyone. Types
            // and values compare exactly, case-sensitively.
            if (e.Type == "ip" && !string.IsNullOrEmpty(ip) && e.Value == ip) return e.Reason;
            if (e.Type == "id" && !string.IsNullOrEmpty(identity) && e.Value == identity) return e.Reason;
        }
        return null;
    }

    public static void Add(string type, string value, string reason)
    {
        if (string.IsNullOrEmpty(value)) return;
        var list = Loaded();
        // An entry with the same type and value is replaced, not duplicated.
        list.RemoveAll(e => e.Type == type && e.Value == value);
        list.Add(new Entry { Type = type, Value = value, Reason = reason ?? "" });
        Save();
    }

    /// <summary>Usuwa wszystkie wpisy o tej wartości (IP lub id); zwraca ich liczbę.</summary>
    public static int Remove(string ipOrId)
    {
        // This matches the value under either type, so one call can lift both an ip ban and an id
        // ban.
        int n = Loaded().RemoveAll(e => e.Value == ipOrId);
        if (n > 0) Save();
        return n;
    }

    private static List<Entry> Loaded()
    {
        if (_entries != null) return _entries;
        _entries = new List<Entry>();
        if (!FileAccess.FileExists(Path)) return _entries;
        using var f = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
        if (f == null) return _entries;
        while (!f.EofReached())
        {
            string line = f.GetLine();
            if (string.IsNullOrWhiteSpace(line)) continue;
            // The split yields at most 3 parts, so everything after the second '|' becomes the
            // reason. A line with fewer than two fields is skipped.
            var parts = line.Split('|', 3);
            if (parts.Length < 2) continue;
            _entries.Add(new Entry { Type = parts[0], Value = parts[1], Reason = parts.Length > 2 ? parts[2] : "" });
        }
        return _entries;
    }

    private static void Save()
    {
        // The whole file is rewritten on each save. Every caller loads _entries first, so it is
        // not null here.
        using var f = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
        if (f == null) { GD.PushWarning("BanList: nie można zapisać " + Path); return; }
        foreach (var e in _entries)
            f.StoreLine($"{Clean(e.Type)}|{Clean(e.Value)}|{Clean(e.Reason)}");
    }

    /// <summary>
    /// Separators and line breaks are replaced so each entry stays on one line with exactly three
    /// fields.
    /// </summary>
    private static string Clean(string s) => (s ?? "").Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ');
}
