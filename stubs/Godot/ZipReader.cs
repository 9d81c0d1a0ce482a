// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Reads a ZIP archive through System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Godot;

public class ZipReader : RefCounted
{
    private ZipArchive? _archive;

    public ZipReader() { }

    public Error Open(string path)
    {
        try
        {
            _archive = ZipFile.OpenRead(FileAccess.OsPath(path));
            return Error.Ok;
        }
        catch (Exception) { return Error.CantOpen; }
    }

    public Error Close()
    {
        _archive?.Dispose();
        _archive = null;
        return Error.Ok;
    }

    public string[] GetFiles() => _archive == null ? System.Array.Empty<string>() : _archive.Entries.Select(e => e.FullName).ToArray();

    // The entry's bytes, or an empty array when it is missing.
    public byte[] ReadFile(string path, bool caseSensitive = true)
    {
        if (_archive == null) return System.Array.Empty<byte>();
        var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var entry = _archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, path, cmp));
        if (entry == null) return System.Array.Empty<byte>();
        using var s = entry.Open();
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
