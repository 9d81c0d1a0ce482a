using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using QubeQraft.World;
using FileAccess = Godot.FileAccess;

namespace QubeQraft.Persistence;

/// <summary>
/// Simple persistence: the whole world as a binary chunk-edit overlay (added / removed /
/// decorated voxels) plus the world seed, per named world. Re-entering a world with the
/// same seed re-generates the same terrain, and the overlay adds back the player's
/// changes.
/// </summary>
public static class SaveManager
{
    private const string Dir = "user://saves";
    private const uint Magic = 0x51_51_4B_31; // 'QQK1'
    /// <summary>
    /// Load still reads v1 files; only Save writes v2.
    /// </summary>
    private const uint Version = 2; // v2 = per-dimension overlay blocks (v1: flat overlay, migrated as base)
    // Upper bound for one overlay block: far above legitimate overlays, but rejects
    // corrupted headers before allocating runaway arrays (#298).
    private const int MaxOverlayEntries = 50_000_000;
    private static string PathFor(string name) => $"{Dir}/{Sanitize(name)}.dat";

    /// <summary>World names in the save folder, newest-modified first (drives the
    /// native Load World picker list).</summary>
    public static List<string> ListWorlds()
    {
        var found = new List<(string name, ulong mtime)>();
        using var da = DirAccess.Open(Dir);
        if (da == null) return new List<string>();
        da.ListDirBegin();
        string f = da.GetNext();
        // Godot's directory listing ends with an empty name.
        while (f != "")
        {
            if (!da.CurrentIsDir() && f.EndsWith(".dat"))
            {
                // Removes the four-character ".dat" suffix, e.g. "forest.dat" gives "forest"
                // (already in sanitized form).
                string name = f.Substring(0, f.Length - 4);
                found.Add((name, FileAccess.GetModifiedTime($"{Dir}/{f}")));
            }
            f = da.GetNext();
        }
        da.ListDirEnd();
        // Sorted by descending modified time, so the most recently saved world comes first.
        found.Sort((a, b) => b.mtime.CompareTo(a.mtime));
        return found.ConvertAll(w => w.name);
    }

    /// <summary>A world's saved seed without loading its overlay (world picker preview),
    /// or null when the file is missing or not a save.</summary>
    public static ulong? PeekSeed(string name)
    {
        string path = PathFor(name);
        if (!FileAccess.FileExists(path)) return null;
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (f == null || f.Get32() != Magic) return null;
        f.Get32(); // version
        // The seed directly follows magic and version in both v1 and v2, so this works for either
        // version.
        return f.Get64();
    }

    /// <summary>File modified-time for sorting worlds newest-first.</summary>
    public static ulong ModifiedTime(string name)
    {
        string path = PathFor(name);
        return FileAccess.FileExists(path) ? FileAccess.GetModifiedTime(path) : 0UL;
    }

    /// <summary>Deletes the saved `.dat` for a world (world picker / pause-menu delete).
    /// Returns false when there is no such save file.</summary>
    public static bool Delete(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        string path = PathFor(name);
        if (!FileAccess.FileExists(path)) return false;
        // Removes only the `.dat`; WorldFiles.DeleteWorld also removes the sidecars.
        return DirAccess.RemoveAbsolute(path) == Error.Ok;
    }

    // Async save write: the bytes are built on the caller's thread and written to disk in a
    // background task — I/O off the main thread. One write at a time (WriteLock)
    // and a monotonic sequence number: a stale save never overwrites a newer one.
    private static readonly object WriteLock = new();
    /// <summary>
    /// Every save takes a number before its write is queued; the check in WriteBytes skips a write
    /// whose number is below the last one written.
    /// </summary>
    private static long _saveSeq;
    private static long _lastWrittenSeq;

    // Current background write — exposed so shutdown can await it before a
    // final synchronous save.
    private static Task _pending;
    /// <summary>
    /// Waits for at most 3 seconds; a write still running then is left to finish alone, and its
    /// errors are swallowed.
    /// </summary>
    public static void FlushPending() { try { _pending?.Wait(3000); } catch { /* ignore */ } }

    // Serializes the overlay to binary bytes then — sync or in a worker task —
    // writes them to a temp file and replaces atomically: a crash/power cut mid-write
    // leaves the old save intact instead of a half-written file (#378).
    public static void Save(World.World world, string name, bool async = false)
    {
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);

        byte[] bytes;
        // Credits persist in the character's wallet sidecar (WalletSave), not in the world `.dat`.
        using (var ms = new MemoryStream())
        using (var w = new BinaryWriter(ms))
        {
            w.Write(Magic);
            w.Write(Version);
            // Load passes this value to SetSeed, so the value written here is the one a reload
            // starts from.
            w.Write(world.BaseSeed); // BaseSeed, not raw Seed

            // v2: overlay grupowany per wymiar.
            int[] dims = world.EditedDimensions();
            w.Write((uint)dims.Length);
            foreach (int d in dims)
            {
                // Dimensions and their edit counts come from snapshots taken on the calling
                // thread, so the background task never touches the world.
                world.EditsSnapshotForDim(d, out var xs, out var ys, out var zs, out var ids);
                w.Write((uint)d);
                w.Write((uint)xs.Length);
                for (int i = 0; i < xs.Length; i++)
                {
                    w.Write(xs[i]); w.Write(ys[i]); w.Write(zs[i]);
                    // Block ids are truncated to 16 bits; ids above 65535 would not round-trip.
                    w.Write((ushort)ids[i]);
                }
            }
            w.Flush();
            // Bytes are copied out before the task starts, so later world edits cannot change what
            // gets written.
            bytes = ms.ToArray();
        }

        string path = PathFor(name);
        string tmpOs = ProjectSettings.GlobalizePath(SaveIo.TempPath(path)); // absolute path for File.Move
        string dstOs = ProjectSettings.GlobalizePath(path);
        // Taken on the caller's thread, so save order follows call order even when tasks run out
        // of order.
        long seq = Interlocked.Increment(ref _saveSeq);
        // Only the latest task is kept in _pending; FlushPending waits on that one alone.
        if (async) _pending = Task.Run(() => WriteBytes(bytes, tmpOs, dstOs, seq));
        else WriteBytes(bytes, tmpOs, dstOs, seq);
    }

    // Save warnings go through Trace — safe to call from the background write task.
    static void LogWriteWarning(string msg) => System.Diagnostics.Trace.WriteLine($"Save: {msg}");

    // Actual write on the main thread or a BACKGROUND task (#357).
    // Under WriteLock: a stale save never overwrites a newer one (seq).
    private static void WriteBytes(byte[] bytes, string tmpOs, string dstOs, long seq)
    {
        lock (WriteLock)
        {
            // Uses <, not <=, so a save with the same number is written again.
            if (seq < _lastWrittenSeq) return; // already a newer save out — the stale one isn't overwritten
            try
            {
                // Write the temp file, then atomic replace — a crash mid-write leaves the old .dat intact (#378).
                File.WriteAllBytes(tmpOs, bytes);
                try
                {
                    if (File.Exists(dstOs)) File.Replace(tmpOs, dstOs, null);
                    else File.Move(tmpOs, dstOs);
                }
                catch (Exception exMove)
                {
                    // Replace/Move failed — fallback: copy over, delete temp.
                    LogWriteWarning($"atomowa podmiana nieudana ({exMove.Message}); kopiuję awaryjnie.");
                    File.Copy(tmpOs, dstOs, true);
                    File.Delete(tmpOs);
                }
                // Set only after the data is in place; a failed write leaves the last number
                // unchanged so an older save may still be written.
                _lastWrittenSeq = seq;
            }
            catch (Exception ex) { LogWriteWarning($"failed: {ex.Message}"); }
        }
    }

    /// <summary>Loads seed + edits; returns false if no save exists.</summary>
    public static bool Load(World.World world, string name)
    {
        string path = PathFor(name);
        if (!FileAccess.FileExists(path)) return false;
        // A damaged save must NOT crash the game. Unknown/corrupted format → pretend there's
        // no save (#298: I/O wrapped too).
        try
        {
            using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            // Anything without the magic counts as no save, the same as a missing file.
            if (f == null || f.Get32() != Magic) return false;
            uint version = f.Get32();
            long seed = (long)f.Get64();
            // The seed is set before the overlay is read, so a failure later on leaves the world
            // with this seed but only part of its edits.
            world.SetSeed(seed);
            if (version >= 2)
            {
                // v2: per-dimension blocks (empty list of dimensions = empty world).
                int nDims = (int)f.Get32();
                // 64 caps the dimension count so a damaged header is rejected before the loop
                // runs.
                if (nDims < 0 || nDims > 64) return false; // damaged header → world without the save
                for (int d = 0; d < nDims; d++)
                {
                    int dim = (int)f.Get32();
                    ReadOverlay(f, out var bx, out var by, out var bz, out var bids);
                    world.ImportEditsForDim(dim, bx, by, bz, bids);
                }
            }
            else
            {
                // v1 (legacy): one flat list, imported via ImportEdits; the next save writes v2.
                ReadOverlay(f, out var xs, out var ys, out var zs, out var ids);
                world.ImportEdits(xs, ys, zs, ids);
            }
            // Returns true even when the overlay is empty.
            return true;
        }
        catch (Exception ex)
        {
            GD.PushError($"Świat '{name}' uszkodzony — pomijam wczytywanie ({ex.Message}).");
            return false;
        }
    }

    // Single overlay block: n × (x, y, z, id) — shared by the v1 (flat) and v2 (per-dimension) formats.
    private static void ReadOverlay(FileAccess f, out int[] xs, out int[] ys, out int[] zs, out int[] ids)
    {
        int n = (int)f.Get32();
        // Rejects a damaged count before four arrays of that size are allocated.
        if (n < 0 || n > MaxOverlayEntries)
            throw new InvalidDataException($"overlay count {n} poza zakresem");
        xs = new int[n]; ys = new int[n]; zs = new int[n]; ids = new int[n];
        for (int i = 0; i < n; i++)
        {
            xs[i] = (int)f.Get32(); ys[i] = (int)f.Get32(); zs[i] = (int)f.Get32();
            // Reads back the 16-bit ids that Save writes.
            ids[i] = f.Get16();
        }
    }

    private static string Sanitize(string name)
    {
        // Empty or blank names all share the file "world.dat".
        if (string.IsNullOrWhiteSpace(name)) return "world";
        var sb = new StringBuilder();
        foreach (char c in name)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }
}
