// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Little-endian binary and UTF-8 text over a FileStream; res:// and user:// go through
// ProjectSettings.GlobalizePath. Writes are unbuffered, so the bytes are on disk even when the
// object is dropped without Close().
using System;
using System.IO;
using System.Text;

namespace Godot;

public class FileAccess : RefCounted
{
    public enum ModeFlags
    {
        Read = 1,
        Write = 2,
        ReadWrite = 3,
        WriteRead = 7
    }

    [ThreadStatic] private static Error _openError;

    private FileStream? _stream;
    private bool _eof;

    private FileAccess(FileStream stream)
    {
        _stream = stream;
    }

    internal static string OsPath(string path)
        => path.StartsWith("res://", StringComparison.Ordinal) || path.StartsWith("user://", StringComparison.Ordinal)
            ? ProjectSettings.GlobalizePath(path)
            : path;

    public static FileAccess Open(string path, ModeFlags flags)
    {
        string os = OsPath(path);
        try
        {
            FileStream fs = flags switch
            {
                ModeFlags.Read => new FileStream(os, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
                ModeFlags.Write => new FileStream(os, FileMode.Create, System.IO.FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, 0),
                ModeFlags.ReadWrite => new FileStream(os, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete, 0),
                _ => new FileStream(os, FileMode.Create, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete, 0),
            };
            _openError = Error.Ok;
            return new FileAccess(fs);
        }
        catch (FileNotFoundException) { _openError = Error.FileNotFound; }
        catch (DirectoryNotFoundException) { _openError = Error.FileBadPath; }
        catch (UnauthorizedAccessException) { _openError = Error.FileNoPermission; }
        catch (IOException) { _openError = Error.FileCantOpen; }
        return null!;
    }

    public static Error GetOpenError() => _openError;

    public static bool FileExists(string path) => File.Exists(OsPath(path));

    // Seconds since the Unix epoch; 0 when the file is missing.
    public static ulong GetModifiedTime(string file)
    {
        string os = OsPath(file);
        if (!File.Exists(os)) return 0;
        return (ulong)new DateTimeOffset(File.GetLastWriteTimeUtc(os)).ToUnixTimeSeconds();
    }

    public static byte[] GetFileAsBytes(string path)
    {
        try
        {
            byte[] data = File.ReadAllBytes(OsPath(path));
            _openError = Error.Ok;
            return data;
        }
        catch (FileNotFoundException) { _openError = Error.FileNotFound; }
        catch (DirectoryNotFoundException) { _openError = Error.FileBadPath; }
        catch (IOException) { _openError = Error.FileCantOpen; }
        catch (UnauthorizedAccessException) { _openError = Error.FileNoPermission; }
        return System.Array.Empty<byte>();
    }

    // The file as UTF-8 text, or "" when it cannot be read.
    public static string GetFileAsString(string path)
    {
        byte[] data = GetFileAsBytes(path);
        string text = Encoding.UTF8.GetString(data);
        return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
    }

    public void Close()
    {
        _stream?.Dispose();
        _stream = null;
    }

    public ulong GetLength() => _stream == null ? 0 : (ulong)_stream.Length;

    // True once a read has run into the end of the file.
    public bool EofReached() => _eof;

    private int ReadInto(Span<byte> buf)
    {
        int got = 0;
        if (_stream != null)
        {
            while (got < buf.Length)
            {
                int n = _stream.Read(buf[got..]);
                if (n == 0) break;
                got += n;
            }
        }
        if (got < buf.Length)
        {
            _eof = true;
            buf[got..].Clear();
        }
        return got;
    }

    public ushort Get16()
    {
        Span<byte> b = stackalloc byte[2];
        ReadInto(b);
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b);
    }

    // Up to length bytes (fewer at the end of the file).
    public byte[] GetBuffer(long length)
    {
        byte[] b = new byte[Math.Max(0, length)];
        int got = ReadInto(b);
        return got == b.Length ? b : b[..got];
    }

    public uint Get32()
    {
        Span<byte> b = stackalloc byte[4];
        ReadInto(b);
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b);
    }

    public ulong Get64()
    {
        Span<byte> b = stackalloc byte[8];
        ReadInto(b);
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(b);
    }

    public float GetFloat() => BitConverter.Int32BitsToSingle((int)Get32());

    // One line without its "\n" (and a "\r" before it).
    public string GetLine()
    {
        var bytes = new System.Collections.Generic.List<byte>();
        while (true)
        {
            int c = _stream?.ReadByte() ?? -1;
            if (c < 0) { _eof = true; break; }
            if (c == '\n') break;
            bytes.Add((byte)c);
        }
        // Only a '\r' directly before the '\n' is dropped in this stub. Godot's get_line skips
        // every '\r' it meets, so a line holding "a", '\r', "b" comes back as "ab" there but keeps
        // the '\r' here.
        if (bytes.Count > 0 && bytes[^1] == '\r') bytes.RemoveAt(bytes.Count - 1);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    // The whole file as UTF-8 text.
    public string GetAsText(bool skipCr = false)
    {
        if (_stream == null) return "";
        // The read position is left at the end of the file and EofReached turns true in this stub.
        // Godot's get_as_text seeks back to the position it had before the call, so a later Get32
        // there reads on from where it was.
        _stream.Position = 0;
        var ms = new MemoryStream();
        _stream.CopyTo(ms);
        _eof = true;
        string text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
        if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
        return skipCr ? text.Replace("\r", "") : text;
    }

    // A 32-bit byte count followed by the UTF-8 bytes.
    public string GetPascalString()
    {
        uint len = Get32();
        if (_eof) return "";
        byte[] b = new byte[len];
        int got = ReadInto(b);
        return Encoding.UTF8.GetString(b, 0, got);
    }

    private bool Write(ReadOnlySpan<byte> data)
    {
        if (_stream == null || !_stream.CanWrite) return false;
        _stream.Write(data);
        return true;
    }

    public bool Store16(ushort value)
    {
        Span<byte> b = stackalloc byte[2];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(b, value);
        return Write(b);
    }

    public bool Store32(uint value)
    {
        Span<byte> b = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(b, value);
        return Write(b);
    }

    public bool Store64(ulong value)
    {
        Span<byte> b = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(b, value);
        return Write(b);
    }

    public bool StoreFloat(float value) => Store32((uint)BitConverter.SingleToInt32Bits(value));

    public bool StoreBuffer(byte[] buffer) => Write(buffer);

    public bool StoreString(string @string) => Write(Encoding.UTF8.GetBytes(@string));

    public bool StoreLine(string line) => Write(Encoding.UTF8.GetBytes(line + "\n"));

    public bool StorePascalString(string @string)
    {
        byte[] b = Encoding.UTF8.GetBytes(@string);
        return Store32((uint)b.Length) && Write(b);
    }
}
