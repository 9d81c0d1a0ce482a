using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Godot;

namespace QubeQraft.Structures;

/// <summary>
/// Wave Function Collapse na siatce kafli jednego rozmiaru. Warianty = moduły (przy kwadratowym
/// kaflu także ich obroty o 90°) plus opcjonalny kafel pusty. Dwa kafle mogą sąsiadować, gdy
/// stykające się ściany mają ten sam socket (<see cref="SocketDeriver"/>). Deterministyczny dla
/// danego seeda; czysty kod (wolno wołać poza głównym wątkiem).
/// </summary>
public static class WfcSolver
{
    public sealed class Options
    {
        /// <summary>Zewnętrzne ściany (X/Z) brzegu siatki muszą być pełne (bez dziur).</summary>
        public bool ClosedBorder;
        /// <summary>Dopuść kafel pusty (nic nie stawia).</summary>
        public bool IncludeEmptyTile;
    }

    /// <summary>Ile razy zaczynać od nowa po sprzeczności, zanim zwrócimy pusty wynik.</summary>
    private const int Attempts = 24;

    /// <summary>
    /// Dominujący rozmiar modułów (najczęstszy; remis = pierwszy na liście). Zero, gdy brak modułów.
    /// </summary>
    public static Vector3I TileSizeOf(List<StructureTemplate> modules)
    {
        if (modules == null) return Vector3I.Zero;
        var counts = new Dictionary<Vector3I, int>();
        var order = new List<Vector3I>();
        foreach (var m in modules)
        {
            if (m == null) continue;
            if (!counts.TryGetValue(m.Size, out int n)) order.Add(m.Size);
            counts[m.Size] = n + 1;
        }
        var best = Vector3I.Zero;
        int bestN = 0;
        foreach (var s in order)
            if (counts[s] > bestN) { best = s; bestN = counts[s]; }
        return best;
    }

    private sealed class Variant
    {
        public string Key;
        public int Yaw;
        public double Weight;
        public string[] Sockets;
        public bool[] Open;
    }

    /// <summary>
    /// Rozwiązuje siatkę <paramref name="gridDims"/> kafli. Wynik: umieszczenia modułów (kafle puste
    /// pominięte); pusta lista, gdy układ jest sprzeczny.
    /// </summary>
    /// <exception cref="ArgumentException">Brak modułów, moduły różnych rozmiarów, uszkodzony wolumen
    /// albo siatka bez komórek.</exception>
    public static List<WfcPlacement> Solve(List<StructureTemplate> modules, Vector3I gridDims, int seed, Options options)
    {
        options ??= new Options();
        if (modules == null || modules.Count == 0) throw new ArgumentException("brak modułów", nameof(modules));
        if (gridDims.X <= 0 || gridDims.Y <= 0 || gridDims.Z <= 0)
            throw new ArgumentException($"siatka {gridDims.X}×{gridDims.Y}×{gridDims.Z} nie ma komórek", nameof(gridDims));
        var tile = TileSizeOf(modules);
        if (tile.X <= 0 || tile.Y <= 0 || tile.Z <= 0)
            throw new ArgumentException("nieprawidłowy rozmiar kafla", nameof(modules));

        var variants = BuildVariants(modules, tile, options.IncludeEmptyTile);
        int v = variants.Count;
        int words = (v + 63) >> 6;

        // compat[d][a] = mask of the variants allowed in the neighbour at direction d of variant a.
        var compat = new ulong[6][][];
        for (int d = 0; d < 6; d++)
        {
            compat[d] = new ulong[v][];
            for (int a = 0; a < v; a++)
            {
                var mask = new ulong[words];
                string mine = variants[a].Sockets[(int)OwnFace[d]];
                for (int b = 0; b < v; b++)
                    if (variants[b].Sockets[(int)OtherFace[d]] == mine) mask[b >> 6] |= 1UL << (b & 63);
                compat[d][a] = mask;
            }
        }

        int nx = gridDims.X, ny = gridDims.Y, nz = gridDims.Z;
        int cells = nx * ny * nz;
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            var rng = new Random(unchecked(seed + attempt * 7919));
            var wave = new ulong[cells * words];
            if (!Run(variants, compat, words, nx, ny, nz, options.ClosedBorder, rng, wave)) continue;

            var result = new List<WfcPlacement>();
            for (int y = 0; y < ny; y++)
                for (int z = 0; z < nz; z++)
                    for (int x = 0; x < nx; x++)
                    {
                        int c = (y * nz + z) * nx + x;
                        int pick = FirstBit(wave, c * words, words);
                        var chosen = variants[pick];
                        if (chosen.Key != null) result.Add(new WfcPlacement(chosen.Key, chosen.Yaw, new Vector3I(x, y, z)));
                    }
            // A layout of empty tiles only places nothing, so it counts as a failed attempt.
            if (result.Count > 0) return result;
        }
        return new List<WfcPlacement>();
    }

    // Physical neighbour directions +X, -X, +Y, -Y, +Z, -Z; the slab touching the +X neighbour is PosX.
    private static readonly Vector3I[] Step =
    {
        new Vector3I(1, 0, 0), new Vector3I(-1, 0, 0), new Vector3I(0, 1, 0),
        new Vector3I(0, -1, 0), new Vector3I(0, 0, 1), new Vector3I(0, 0, -1),
    };
    private static readonly Dir6[] OwnFace = { Dir6.PosX, Dir6.NegX, Dir6.PosY, Dir6.NegY, Dir6.PosZ, Dir6.NegZ };
    private static readonly Dir6[] OtherFace = { Dir6.NegX, Dir6.PosX, Dir6.NegY, Dir6.PosY, Dir6.NegZ, Dir6.PosZ };

    private static List<Variant> BuildVariants(List<StructureTemplate> modules, Vector3I tile, bool includeEmpty)
    {
        var variants = new List<Variant>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        bool square = tile.X == tile.Z;
        foreach (var m in modules)
        {
            if (m == null) throw new ArgumentException("pusty wpis na liście modułów", nameof(modules));
            if (m.Size != tile)
                throw new ArgumentException($"moduł '{m.Key}' ma rozmiar {m.Size.X}×{m.Size.Y}×{m.Size.Z}, kafel {tile.X}×{tile.Y}×{tile.Z}", nameof(modules));
            if (string.IsNullOrEmpty(m.Key)) throw new ArgumentException("moduł bez klucza", nameof(modules));
            if (!seen.Add(m.Key)) continue;
            ushort[] dense;
            try { dense = StructureVolume.Decode(m.Palette, m.VolumeRle, m.Size); }
            catch (InvalidDataException e) { throw new ArgumentException($"moduł '{m.Key}': {e.Message}", nameof(modules)); }

            // Rotations that give the same volume as an earlier one are the same tile, so only
            // distinct ones are kept; the module's weight is shared among them.
            var mine = new List<Variant>();
            var volumes = new List<ushort[]>();
            for (int yaw = 0; yaw < (square ? 4 : 1); yaw++)
            {
                var rot = StructureVolume.RotateY(dense, tile, yaw, out var rsize);
                bool dup = false;
                foreach (var other in volumes)
                    if (other.AsSpan().SequenceEqual(rot)) { dup = true; break; }
                if (dup) continue;
                volumes.Add(rot);
                var open = new bool[6];
                for (int d = 0; d < 6; d++) open[d] = SocketDeriver.FaceIsOpen(rot, rsize, (Dir6)d);
                mine.Add(new Variant { Key = m.Key, Yaw = yaw, Sockets = SocketDeriver.FaceSockets(rot, rsize), Open = open });
            }
            foreach (var x in mine) { x.Weight = 1.0 / mine.Count; variants.Add(x); }
        }
        if (includeEmpty)
        {
            var air = new ushort[tile.X * tile.Y * tile.Z];
            var sockets = new string[6];
            var open = new bool[6];
            for (int d = 0; d < 6; d++)
            {
                sockets[d] = SocketDeriver.FaceSocket(air, tile, (Dir6)d);
                open[d] = true;
            }
            variants.Add(new Variant { Key = null, Yaw = 0, Weight = 1.0, Sockets = sockets, Open = open });
        }
        return variants;
    }

    /// <summary>Jedno podejście: obserwuj najmniej pewną komórkę, propaguj; false przy sprzeczności.</summary>
    private static bool Run(List<Variant> variants, ulong[][][] compat, int words, int nx, int ny, int nz,
        bool closedBorder, Random rng, ulong[] wave)
    {
        int v = variants.Count;
        int cells = nx * ny * nz;
        var stack = new Stack<int>();
        for (int c = 0; c < cells; c++)
        {
            int x = c % nx, z = (c / nx) % nz;
            for (int b = 0; b < v; b++)
            {
                if (closedBorder)
                {
                    // Outward X/Z faces of border cells must be closed.
                    var open = variants[b].Open;
                    if ((x == 0 && open[(int)Dir6.NegX]) || (x == nx - 1 && open[(int)Dir6.PosX])
                        || (z == 0 && open[(int)Dir6.NegZ]) || (z == nz - 1 && open[(int)Dir6.PosZ]))
                        continue;
                }
                wave[c * words + (b >> 6)] |= 1UL << (b & 63);
            }
            if (Count(wave, c * words, words) == 0) return false;
            stack.Push(c);
        }
        if (!Propagate(compat, words, nx, ny, nz, wave, stack)) return false;

        // Lowest option count first; a fixed per-cell noise breaks ties so equal cells are picked in
        // a seed-dependent order.
        var noise = new double[cells];
        for (int c = 0; c < cells; c++) noise[c] = rng.NextDouble() * 0.5;
        var options = new List<int>(v);
        while (true)
        {
            int best = -1;
            double bestScore = double.MaxValue;
            for (int c = 0; c < cells; c++)
            {
                int n = Count(wave, c * words, words);
                if (n <= 1) continue;
                double score = n + noise[c];
                if (score < bestScore) { bestScore = score; best = c; }
            }
            if (best < 0) return true;

            options.Clear();
            double total = 0;
            for (int b = 0; b < v; b++)
                if ((wave[best * words + (b >> 6)] & (1UL << (b & 63))) != 0) { options.Add(b); total += variants[b].Weight; }
            double roll = rng.NextDouble() * total;
            int pick = options[options.Count - 1];
            foreach (int b in options)
            {
                roll -= variants[b].Weight;
                if (roll <= 0) { pick = b; break; }
            }
            Array.Clear(wave, best * words, words);
            wave[best * words + (pick >> 6)] = 1UL << (pick & 63);
            stack.Push(best);
            if (!Propagate(compat, words, nx, ny, nz, wave, stack)) return false;
        }
    }

    private static bool Propagate(ulong[][][] compat, int words, int nx, int ny, int nz, ulong[] wave, Stack<int> stack)
    {
        var allowed = new ulong[words];
        while (stack.Count > 0)
        {
            int c = stack.Pop();
            int x = c % nx, z = (c / nx) % nz, y = c / (nx * nz);
            for (int d = 0; d < 6; d++)
            {
                int ax = x + Step[d].X, ay = y + Step[d].Y, az = z + Step[d].Z;
                if (ax < 0 || ax >= nx || ay < 0 || ay >= ny || az < 0 || az >= nz) continue;
                int n = (ay * nz + az) * nx + ax;
                Array.Clear(allowed);
                for (int w = 0; w < words; w++)
                {
                    ulong bits = wave[c * words + w];
                    while (bits != 0)
                    {
                        int b = (w << 6) + BitOperations.TrailingZeroCount(bits);
                        bits &= bits - 1;
                        var m = compat[d][b];
                        for (int k = 0; k < words; k++) allowed[k] |= m[k];
                    }
                }
                bool changed = false, any = false;
                for (int w = 0; w < words; w++)
                {
                    ulong old = wave[n * words + w];
                    ulong now = old & allowed[w];
                    if (now != old) { wave[n * words + w] = now; changed = true; }
                    if (now != 0) any = true;
                }
                if (!any) return false;
                if (changed) stack.Push(n);
            }
        }
        return true;
    }

    private static int Count(ulong[] wave, int at, int words)
    {
        int n = 0;
        for (int w = 0; w < words; w++) n += BitOperations.PopCount(wave[at + w]);
        return n;
    }

    private static int FirstBit(ulong[] wave, int at, int words)
    {
        for (int w = 0; w < words; w++)
            if (wave[at + w] != 0) return (w << 6) + BitOperations.TrailingZeroCount(wave[at + w]);
        return -1;
    }
}
