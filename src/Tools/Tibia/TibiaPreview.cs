using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.Tools.Tibia;

/// <summary>
/// Top-down plain-colour preview of a parsed map. Each cell shows the tile whose
/// level lies closest to the ground floor (z=7), so a roof or high walls above
/// can't hide the ground. Colour comes from the Tibia server's own ground names
/// (ids.otb) grouped into broad categories (Water, Grass, Stone, ...); names that
/// fit no category get a stable hash colour.
///
/// Pure build (no Godot types beyond Image).
/// </summary>
public static class TibiaPreview
{
    // broad terrain classes — base hues drawn fully SATURATED so different terrain
    // genuinely reads as different hue instead of washing out.
    private static readonly Dictionary<string, (byte R, byte G, byte B)> CatColors = new()
    {
        ["water"] = (46, 94, 170), ["lava"] = (198, 74, 22), ["grass"] = (74, 132, 58),
        ["sand"] = (206, 184, 116), ["snow"] = (228, 234, 242), ["ice"] = (150, 200, 220),
        ["swamp"] = (74, 92, 58), ["dirt"] = (124, 94, 60), ["wood"] = (150, 110, 70),
        ["marble"] = (200, 200, 206), ["mountain"] = (98, 92, 86), ["stone"] = (122, 122, 130),
        ["void"] = (12, 12, 16)
    };

    // ORDERED: lava/magma first (a lava floor would otherwise hit "floor" in stone);
    // brick/pavement/floor/tile -> Stone.
    private static readonly (string cat, string[] keywords)[] CatKeywords =
    {
        ("lava", new[] { "lava", "magma" }), ("swamp", new[] { "swamp", "bog" }),
        ("snow", new[] { "snow" }), ("ice", new[] { "ice", "frozen", "glacier" }),
        ("water", new[] { "water", "sea" }), ("sand", new[] { "sand", "desert", "beach" }),
        ("grass", new[] { "grass", "meadow", "flower", "moss" }),
        ("dirt", new[] { "dirt", "earth", "path", "road", "gravel", "mud" }),
        ("wood", new[] { "wood", "plank", "parquet" }), ("marble", new[] { "marble" }),
        ("mountain", new[] { "mountain", "rock", "cliff" }),
        ("stone", new[] { "stone", "cobble", "brick", "pavement", "floor", "tile" })
    };

    /// <summary>Renders the preview as an RGB8 Image together with its meta.</summary>
    public static (Image Image, PreviewMeta Meta) Render(
        IReadOnlyList<OtbmMap.Tile> tiles, TibiaItemMap names, int maxDim, bool cropDense)
    {
        var (rgb, meta) = RenderRgb(tiles, names, maxDim, cropDense);
        var im = Image.CreateFromData(meta.ImgW, meta.ImgH, false, Image.Format.Rgb8, rgb);
        return (im, meta);
    }

    /// <summary>Renders the preview into a raw RGB buffer: per image cell the tile
    /// closest to z=7 wins. Returns the buffer and the preview meta (bounds, scale,
    /// image size, tile count, crop flag).</summary>
    public static (byte[] Rgb, PreviewMeta Meta) RenderRgb(
        IReadOnlyList<OtbmMap.Tile> tiles, TibiaItemMap names, int maxDim, bool cropDense)
    {
        var live = new List<OtbmMap.Tile>();
        // Tiles with no items have nothing to colour and would only widen the bounds.
        foreach (var t in tiles) if (t.Items != null && t.Items.Count > 0) live.Add(t);
        if (live.Count == 0) throw new ArgumentException("no tiles to render");

        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        foreach (var t in live)
        {
            if (t.X < minX) minX = t.X; if (t.Y < minY) minY = t.Y;
            if (t.X > maxX) maxX = t.X; if (t.Y > maxY) maxY = t.Y;
        }

        int cMinX, cMinY, cMaxX, cMaxY;
        if (cropDense)
        {
            (cMinX, cMinY, cMaxX, cMaxY) = DenseBounds(live, minX, minY, maxX, maxY);
        }
        else { cMinX = minX; cMinY = minY; cMaxX = maxX; cMaxY = maxY; }

        var kept = new List<OtbmMap.Tile>();
        foreach (var t in live)
            if (cMinX <= t.X && t.X <= cMaxX && cMinY <= t.Y && t.Y <= cMaxY) kept.Add(t);
        // Cropping can leave an empty box on odd inputs; then the full bounds are restored so the
        // image is never built from zero tiles.
        if (kept.Count == 0) { kept = live; cMinX = minX; cMinY = minY; cMaxX = maxX; cMaxY = maxY; }
        live = kept;

        int minZ = int.MaxValue, maxZ = int.MinValue;
        foreach (var t in live) { if (t.Z < minZ) minZ = t.Z; if (t.Z > maxZ) maxZ = t.Z; }

        int w = cMaxX - cMinX + 1; int h = cMaxY - cMinY + 1;
        int dim = Math.Max(1, maxDim);
        // Scale is the ceiling of the larger side over maxDim, so the longer image edge never
        // exceeds maxDim; e.g. w=2050, h=900, maxDim=512 gives scale 5 and a 410x180 image. A
        // maxDim of zero or less is treated as 1.
        int scale = Math.Max(1, (Math.Max(w, h) + dim - 1) / dim);
        int imgW = (w + scale - 1) / scale; int imgH = (h + scale - 1) / scale;

        // pixel index -> (floorDist, groundId): the smallest distance to z=7 wins.
        var top = new Dictionary<int, (int floorDist, int groundId)>();
        foreach (var t in live)
        {
            int px = (t.X - cMinX) / scale;
            // This is the flat pixel index (row * imgW + column), not a y coordinate; the same
            // value indexes the RGB buffer after multiplying by 3.
            int py = ((t.Y - cMinY) / scale) * imgW + px;
            // Levels above and below 7 count alike, so z=6 and z=8 tie at distance 1; on a tie the
            // tile met first keeps the pixel because the test is strict.
            int floorDist = Math.Abs(t.Z - 7);
            if (!top.TryGetValue(py, out var cur) || floorDist < cur.floorDist)
                top[py] = (floorDist, GroundId(t.Items));
        }

        var (vr, vg, vb) = CatColors["void"];
        var rgb = new byte[imgW * imgH * 3];
        int nn = imgW * imgH;
        // Every pixel starts as void, so cells that no tile reaches show the void colour rather
        // than black.
        for (int i = 0; i < nn; i++) { int j = i * 3; rgb[j] = vr; rgb[j + 1] = vg; rgb[j + 2] = vb; }

        foreach (var kv in top)
        {
            var (gr, gg, gb) = ColorFor(kv.Value.groundId, names);
            int k = kv.Key * 3;
            rgb[k] = gr; rgb[k + 1] = gg; rgb[k + 2] = gb;
        }

        var meta = new PreviewMeta
        {
            MinX = cMinX, MinY = cMinY, MaxX = cMaxX, MaxY = cMaxY,
            MinZ = minZ, MaxZ = maxZ, Scale = scale, ImgW = imgW, ImgH = imgH,
            Tiles = live.Count,
            Cropped = cropDense && (cMinX != minX || cMinY != minY || cMaxX != maxX || cMaxY != maxY)
        };
        return (rgb, meta);
    }

    // First non-zero id in the ground->top item stack, else 0.
    static int GroundId(IReadOnlyList<ushort> itemIds)
    {
        foreach (var item in itemIds) if (item != 0) return item;
        return 0;
    }

    static string Category(string name)
    {
        // The first match in CatKeywords order wins, and the match is case-sensitive, so names
        // must already be in lower case to hit the keywords.
        foreach (var (cat, keywords) in CatKeywords)
            foreach (var kw in keywords)
                if (name.Contains(kw)) return cat;
        return null;
    }

    static (byte R, byte G, byte B) HashColor(int iid)
    {
        // Multiplying by 2654435761 spreads neighbouring ids far apart; each channel takes seven
        // bits plus 70, keeping it in 70..197 so hash colours are never near black or white.
        uint h = (uint)((uint)iid * 2654435761u);
        return ((byte)(70 + (h & 127)), (byte)(70 + ((h >> 9) & 127)), (byte)(70 + ((h >> 17) & 127)));
    }

    static (byte R, byte G, byte B) ColorFor(int groundId, TibiaItemMap names)
    {
        // Id 0 means the stack held only zeros; it is drawn as void and never hashed.
        if (groundId == 0) return CatColors["void"];
        // names may be missing or unknown — the item then falls back to its hash colour.
        string name = names?.NameOf((ushort)groundId) ?? "";
        if (name.Length > 0)
        {
            string cat = Category(name);
            if (cat != null) return CatColors[cat];
        }
        return HashColor(groundId);
    }

    // Robust dense bbox: per-X / per-Y tile-count histograms, bounded by the
    // near-empty tails (drop `tail` of the mass on each side — the outer world halo).
    static (int lo, int hi) MassBounds(Dictionary<int, int> counter, int lo0, int hi0, double tail)
    {
        long total = 0;
        foreach (var n in counter.Values) total += n;
        if (total == 0) return (lo0, hi0);
        // With the default tail 0.002 and 10000 tiles, lo is the first coordinate where the
        // running count reaches 20 and hi the first where it reaches 9980.
        double loT = total * tail, hiT = total * (1 - tail);
        long acc = 0;
        int? lo = null, hi = null;
        var keys = new List<int>(counter.Keys);
        keys.Sort();
        foreach (var k in keys)
        {
            acc += counter[k];
            if (lo == null && acc >= loT) lo = k;
            // Stops at the first key that passes the upper threshold; lo is always set by then
            // because loT is not above hiT for tails up to 0.5.
            if (acc >= hiT) { hi = k; break; }
        }
        // Falls back to the original edges only if a threshold was never reached.
        return (lo ?? lo0, hi ?? hi0);
    }

    static (int MinX, int MinY, int MaxX, int MaxY) DenseBounds(
        IReadOnlyList<OtbmMap.Tile> ts, int minX, int minY, int maxX, int maxY, double tail = 0.002)
    {
        var xc = new Dictionary<int, int>();
        var yc = new Dictionary<int, int>();
        foreach (var t in ts)
        {
            xc[t.X] = xc.TryGetValue(t.X, out var a) ? a + 1 : 1;
            yc[t.Y] = yc.TryGetValue(t.Y, out var b) ? b + 1 : 1;
        }
        var (cMinX, cMaxX) = MassBounds(xc, minX, maxX, tail);
        var (cMinY, cMaxY) = MassBounds(yc, minY, maxY, tail);
        return (cMinX, cMinY, cMaxX, cMaxY);
    }
}
