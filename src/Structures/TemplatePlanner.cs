using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace QubeQraft.Structures;

/// <summary>
/// Czysta (off-thread safe) logika mapowania „komórka powierzchni × dymensja → plan
/// szablonu WFC": deterministyczna rzutnia (gwarantowana rzadkość) + wybór wariantu wg
/// wag + wymiary siatki tiles. NIC tu nie dotyka sceny — wejście: seed
/// mapy + referencje `WfcTileSet`+`StructureTemplate`, wyjście: PEŁNY plan (Set,
/// wymiary, seed, moduły, opcje).
/// </summary>
public static class TemplatePlanner
{
    /// <summary>Rozmiar komórki planowania (XZ, bloki).</summary>
    public const int CellSize = 224;

    /// <summary>Margines wewnątrz komórki (X każda strona, Z każda strona).</summary>
    public const int Margin = 40;

    /// <summary>Rzutnia deterministyczna: moduł rośnie na ~25% komórek (1 na 4) —
    /// rzadkość „na poziomie systemu", nie wymagana od autora seedów.</summary>
    public const uint Occupancy = 4u;

    /// <summary>Sól hasha komórki, mieszana z seedem mapy.</summary>
    public const uint Salt = 31517u;

    /// <summary>Plan jednej komórki. NULL z <see cref="PlanCell"/> = brak szablonu w komórce.
    /// `readonly record struct` — zero alokacji.</summary>
    public readonly record struct TemplatePlan(
        WfcTileSet Set,
        Vector2I OriginXZ,   // Narożnik siatki tiles, bloki XZ (offset 40.. wewnątrz komórki).
        Vector3I GridTiles,  // Wymiary siatki tiles [X, Y, Z].
        Vector3I TileSize,   // Rozmiar JEDNEGO tiles [X, Y, Z] wziętego z modułów.
        int Seed,            // Seed generacji WFC (hash komórki ^ seed mapy).
        List<StructureTemplate> Modules, // Moduły zestawu o wspólnym rozmiarze tiles.
        WfcSolver.Options Options);

    /// <summary>Plan szablonu dla komórki (cx,cz) w dymensji `dim`, deterministyczny
    /// wg `baseSeed`/komórki/dymensji.</summary>
    /// <returns>Plan lub null — poza rzutnią, brak eligible set-ów w `dim`, brak pasujących
    /// modułów lub komórka zbyt blisko środka świata.</returns>
    public static TemplatePlan? PlanCell(
        long baseSeed,
        int cx,
        int cz,
        int dim,
        IReadOnlyCollection<WfcTileSet> sets,
        Func<string, StructureTemplate> resolve) // moduł Key → StructureTemplate
    {
        // Any missing input means no plan rather than an exception, so callers on worker threads
        // can treat null uniformly.
        if (sets == null || sets.Count == 0 || resolve == null) return null;

        // Every later roll (variant, grid size, offset, seed) reads bits of this one hash, so the
        // same seed, cell and dimension always give the same plan.
        var h = Hash(baseSeed, cx, cz, dim);
        // Only hashes divisible by Occupancy pass, which keeps about one cell in four occupied
        // whatever weights the sets carry.
        if (h % Occupancy != 0u) return null; // komórka bez przydzielonego szablonu (75% reszta)

        var set = Pick(dim, h, sets);
        if (set == null) return null;

        // ujemny YOffset — planer rezygnuje z szablonu w tej komórce.
        if (set.YOffset < 0)
            return null;

        // moduły (Key bez szablonu albo nie-moduł → pomijamy).
        var modules = new List<StructureTemplate>();
        // A null key list behaves like an empty one and ends in the no-modules return below.
        if (set.ModuleKeys != null)
            foreach (var k in set.ModuleKeys)
            {
                var tpl = resolve(k);
                if (tpl != null && tpl.IsModule) modules.Add(tpl);
            }
        if (modules.Count == 0) return null;

        // rozmiar tiles — bierzemy JEDNOLITY i filtrujemy pozostałe
        // do TEGO wymiaru; mieszane rozmiary twardo filtrujemy do dominanty.
        var tileSize = WfcSolver.TileSizeOf(modules);
        // A zero or negative axis would make the grid footprint and the origin math below
        // meaningless, so such a set yields no plan.
        if (tileSize.X <= 0 || tileSize.Y <= 0 || tileSize.Z <= 0) return null;
        // Modules of any other size are dropped, so every module in the plan fits the one tile
        // size the grid is measured in.
        modules = modules.Where(m => m.Size == tileSize).ToList();
        if (modules.Count == 0) return null;

        // wymiary siatki — deterministycznie z range-y Setu (Min==Max trywialne).
        var nx = RangeRoll(h, 3, set.MinTilesXZ, set.MaxTilesXZ);
        // Shift 3 and shift 11 read different hash bits, so width and height are rolled
        // independently.
        var ny = RangeRoll(h, 11, set.MinTilesY, set.MaxTilesY);
        // X and Z share nx, so the footprint is always square; Max(1, …) keeps every axis at least
        // one tile even if a range allows zero.
        var grid = new Vector3I(Math.Max(1, nx), Math.Max(1, ny), Math.Max(1, nx));

        // origin XZ — deterministyczny offset wewnątrz komórki: margines
        // + reszta z zakresu (cellSize - 2 × margines - siatka).
        const int insetMin = Margin;
        // 224 - 2 × 40 = 144 blocks of usable span per cell.
        const int insetMax = CellSize - 2 * Margin; // zakres 144
        var w = grid.X * tileSize.X;
        var d = grid.Z * tileSize.Z;
        // Example: 3 tiles of 16 blocks give w = 48, so maxX = 96 and the X offset falls in
        // 40..135 inside the cell. Max(1, …) stops a footprint wider than 144 from giving a zero
        // or negative modulus.
        var maxX = Math.Max(1, insetMax - w);
        var maxZ = Math.Max(1, insetMax - d);
        var ox = cx * CellSize + insetMin + (int)(h % (uint)maxX);
        // Shifting by 10 makes the Z offset use different bits from the X offset.
        var oz = cz * CellSize + insetMin + (int)((h >> 10) % (uint)maxZ);

        // spawn-clear: (0,0) to centrum świata — 96 bloków odstępu od (0,0) w XZ.
        if (new Vector2(Math.Clamp(0, ox, ox + w), Math.Clamp(0, oz, oz + d)).Length() < 96f)
            return null;

        // The set's border and empty-tile flags are copied into the solver options here, so the
        // plan carries everything the solver needs.
        var opts = new WfcSolver.Options { ClosedBorder = set.ClosedBorder, IncludeEmptyTile = set.IncludeEmpty };
        var seedPage = (int)(h ^ (uint)baseSeed);

        return new TemplatePlan(set, new Vector2I(ox, oz), grid, tileSize, seedPage, modules, opts);
    }

    /// <summary>Hash mieszający (32-bit) seedu mapy, koordów komórki i dymensji —
    /// deterministyczny między sesjami.</summary>
    public static uint Hash(long baseSeed, int cx, int cz, int dim)
    {
        unchecked
        {
            // All of this arithmetic relies on unchecked wrap-around; a checked context would
            // throw on overflow. Only the low 32 bits of baseSeed take part.
            var a = ((((int)(uint)baseSeed ^ (int)Salt) * 374761393 + cx * 668265263) * 374761393 + cz * -2048144777) * 374761393 + dim * -1028477379;
            // The xor-shift and multiply rounds spread the input bits into the low bits that the
            // modulo rolls read.
            var b = (a ^ (a >>> 15)) * -2048144777;
            return (uint)(b ^ (b >>> 13));
        }
    }

    /// <summary>Wybór wariantu wg wag `SpawnWeight` z eligible setów — ważony licznik
    /// uniform-u, deterministyczny.</summary>
    private static WfcTileSet? Pick(int dim, uint h, IReadOnlyCollection<WfcTileSet> sets)
    {
        // Every eligible set counts with at least 0.0001, so a zero or negative SpawnWeight still
        // leaves it a small chance instead of removing it.
        var total = 0f;
        foreach (var s in sets)
            if (s.EligibleIn(dim)) total += Math.Max(0.0001f, s.SpawnWeight);
        if (total <= 0f) return null;

        // roll w [0, total) z reszty hasha modulo 100000.
        var r = (h % 100000u) / 100000d * total;
        // This must walk the same sets, in the same order and with the same clamping, as the
        // totalling loop, or the roll will no longer line up with the weights.
        foreach (var s in sets)
        {
            if (!s.EligibleIn(dim)) continue;
            r -= Math.Max(0.0001f, s.SpawnWeight);
            if (r <= 0d) return s;
        }
        return null; // nie trafiono żadnego wariantu
    }

    /// <summary>Deterministyczny roll w [min..max] z przesuniętych bitów hasha, prawidłowy
    /// dla `min==max`.</summary>
    private static int RangeRoll(uint h, int shift, int min, int max)
    {
        // Reversed bounds collapse to min, so the roll never builds a zero or negative modulus.
        if (max < min) max = min; // defensywa: odwrócony zakres, byle nie rzucił
        var n = (max - min) + 1;
        // Example: min 2, max 5 gives n = 4, so the result is 2..5. When min == max it is always
        // min.
        return min + (int)((h >> shift) % (uint)n);
    }
}
