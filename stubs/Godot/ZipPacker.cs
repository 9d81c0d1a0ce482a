// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Writes a ZIP archive through System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace Godot;

public class ZipPacker : RefCounted
{
    public enum ZipAppend
    {
        Create = 0,
        Createafter = 1,
        Addinzip = 2
    }

    private ZipArchive? _archive;
    private Stream? _entry;

    public ZipPacker() { }

    public Error Open(string path, ZipAppend append = ZipAppend.Create)
    {
        try
        {
            string os = FileAccess.OsPath(path);
            // Createafter is treated like Create, so an existing file is truncated. In Godot it
            // appends a new archive to the end of the existing file.
            var fs = append == ZipAppend.Addinzip
                ? new FileStream(os, FileMode.Open, System.IO.FileAccess.ReadWrite)
                : new FileStream(os, FileMode.Create, System.IO.FileAccess.ReadWrite);
            _archive = new ZipArchive(fs, append == ZipAppend.Addinzip ? ZipArchiveMode.Update : ZipArchiveMode.Create);
            return Error.Ok;
        }
        catch (Exception) { return Error.CantOpen; }
    }

    public Error StartFile(string path)
    {
        if (_archive == null) return Error.Failed;
        CloseFile();
        _entry = _archive.CreateEntry(path, CompressionLevel.Optimal).Open();
        return Error.Ok;
    }

    public Error WriteFile(byte[] data)
    {
        if (_entry == null) return Error.Failed;
        _entry.Write(data, 0, data.Length);
        return Error.Ok;
    }

    public Error CloseFile()
    {
        _entry?.Dispose();
        _entry = null;
        return Error.Ok;
    }

    public Error Close()
    {
        CloseFile();
        _archive?.Dispose();
        _archive = null;
        return Error.Ok;
    }
}
