using Godot;
using System;
using System.Collections.Generic;

namespace QubeQraft.World;

/// <summary>
/// Deterministic terrain + feature generation from a seed and a world theme.
///
///   terrain: low-frequency biome noise picks Forest / Desert / Mountains / Snow; a surface
///            column is base(biome) + height_noise * amp(biome), so biomes are regions with
///            their own elevation. Flat realms use one per-realm terrain profile instead.
///   caves:   two 3D noise fields; a cell is hollow where the sum of their squares is near zero.
///   flora:   trees, plants and realm spires placed by position hash.
/// </summary>
public sealed class WorldGenerator
{
    /// <summary>
    /// BiomeName returns these member names lowercased, so renaming a member changes the name
    /// callers see.
    /// </summary>
    private enum Biome { Forest, Desert, Mountains, Snow }

    /// <summary>
    /// Keys match case-sensitively. Any other key, null included, falls back to Overworld.
    /// </summary>
    public static WorldTheme ThemeFromKey(string key) => key switch
    {
        "shadow" => WorldTheme.Shadow,
        "ember"  => WorldTheme.Ember,
        "frost"  => WorldTheme.Frost,
        "sandbox" => WorldTheme.Sandbox,
        "lunar" => WorldTheme.Lunar,
        "fungal" => WorldTheme.Fungal,
        "crystal" => WorldTheme.Crystal,
        "toxic" => WorldTheme.Toxic,
        "desert" => WorldTheme.Desert,
        _        => WorldTheme.Overworld,
    };

    /// <summary>
    /// Realms that use one per-realm terrain profile instead of the biome blend.
    /// Within one of these, every column is the same biome.
    /// </summary>
    private static bool IsFlatRealm(WorldTheme t) =>
        t == WorldTheme.Shadow || t == WorldTheme.Ember || t == WorldTheme.Frost
        || t == WorldTheme.Sandbox || t == WorldTheme.Lunar || t == WorldTheme.Fungal
        || t == WorldTheme.Crystal || t == WorldTheme.Toxic || t == WorldTheme.Desert;

    private readonly int _seed;
    private readonly WorldTheme _theme;
    /// <summary>
    /// Each noise field takes its own seed offset (seed..seed+4), so the fields differ while all
    /// still follow from the one world seed.
    /// </summary>
    private readonly FastNoiseLite _height = new FastNoiseLite();
    private readonly FastNoiseLite _detail = new FastNoiseLite();
    private readonly FastNoiseLite _biome = new FastNoiseLite();
    private readonly FastNoiseLite _cave1 = new FastNoiseLite();
    private readonly FastNoiseLite _cave2 = new FastNoiseLite();

    /// <summary>Water level.</summary>
    public int SeaLevel = 26;

    /// <summary>The realm's ores, from its dimension definition.</summary>
    private readonly List<OreLayer> _realmOres = new List<OreLayer>();

    public WorldGenerator(int seed = 1337, WorldTheme theme = WorldTheme.Overworld)
    {
        _seed = seed;
        _theme = theme;
        // The sea level is read once here and the int is copied. A later change to WorldParams
        // leaves this generator's sea level as it was.
        SeaLevel = WorldParams.SeaLevel;
        _height.Seed = seed;
        _height.NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin;
        // Noise features are on the order of 1/frequency: hills about 83 blocks, detail about 20,
        // biome regions about 286.
        _height.Frequency = 0.012f;
        _height.FractalType = FastNoiseLite.FractalTypeEnum.Fbm;
        _height.FractalOctaves = 4;
        _detail.Seed = seed + 1;
        _detail.NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin;
        _detail.Frequency = 0.05f;
        _biome.Seed = seed + 2;
        _biome.NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin;
        _biome.Frequency = 0.0035f;
        _cave1.Seed = seed + 3;
        _cave1.NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin;
        _cave1.Frequency = 0.065f;
        _cave2.Seed = seed + 4;
        _cave2.NoiseType = FastNoiseLite.NoiseTypeEnum.Perlin;
        _cave2.Frequency = 0.065f;
        // Only flat realms get their own ores. The Overworld reads WorldParams.Ores in OreAt.
        if (IsFlatRealm(theme))
        {
            ResolveRealmOres(theme);
        }
    }

    /// <summary>
    /// Resolve a flat realm's ores (blocks.conf-inverted ids) from its dimension definition,
    /// or leave the list empty if there is no dimension for it.
    /// </summary>
    private void ResolveRealmOres(WorldTheme theme)
    {
        foreach (var def in DimensionDb.All())
        {
            // Definitions without ores are skipped, so the first definition for this theme that
            // has an ore list is the one used.
            if (def?.Ores == null || ThemeFromKey(def.Generator) != theme)
            {
                continue;
            }
            foreach (OreLayerDef l in def.Ores)
            {
                ushort id = Blocks.IdFromName(l.Block);
                // Unknown block names (id 0) and non-positive OneIn are dropped. OneIn > 0 keeps
                // the modulo in RealmOreAt from dividing by zero.
                if (id != 0 && l.OneIn > 0)
                {
                    _realmOres.Add(new OreLayer
                    {
                        Block = id, MinY = l.MinY, MaxY = l.MaxY, OneIn = l.OneIn,
                    });
                }
            }
            // Later definitions for the same theme are ignored.
            return;
        }
    }

    /// <summary>
    /// Ore for a cave wall in a flat realm: the realm's own ores, else the realm fill.
    /// Uses a distinct hash salt range so changing the realm's ore list never reshuffles
    /// where the Overworld's ores are.
    /// </summary>
    private ushort RealmOreAt(int wx, int wy, int wz, ushort fill)
    {
        // List order is priority: the first layer that hits a cell wins, so an earlier layer hides
        // later ones where both would hit.
        for (int i = 0; i < _realmOres.Count; i++)
        {
            OreLayer layer = _realmOres[i];
            // OneIn N gives each cell in the Y range a 1-in-N chance, e.g. 50 gives about 2%. Salt
            // 100+i stays apart from the Overworld salts 0..n-1 while the Overworld has fewer than
            // 100 layers.
            if (wy >= layer.MinY && wy <= layer.MaxY && OreHash(wx, wy, wz, 100 + i) % (uint)layer.OneIn == 0)
            {
                return layer.Block;
            }
        }
        return fill;
    }

    private Biome BiomeAt(int wx, int wz)
    {
        float b = _biome.GetNoise2D(wx, wz); // low-frequency region value in [-1, 1]
        // Snow is tested before Mountains because every value above 0.55 is also above 0.42.
        // Mountains is the band 0.42..0.55.
        if (b > 0.55f)
        {
            return Biome.Snow;
        }
        if (b > 0.42f)
        {
            return Biome.Mountains;
        }
        if (b < -0.4f)
        {
            return Biome.Desert;
        }
        return Biome.Forest;
    }

    /// <summary>
    /// Biome of a column as a stable lowercase name ("forest", "desert", "mountains", "snow"),
    /// or the realm's name in a flat realm.
    /// </summary>
    public string BiomeName(int wx, int wz)
    {
        if (IsFlatRealm(_theme))
        {
            // e.g. WorldTheme.Lunar yields "lunar".
            return _theme.ToString().ToLowerInvariant(); // one uniform realm = one "biome"
        }
        return BiomeAt(wx, wz).ToString().ToLowerInvariant();
    }

    /// <summary>Bottom layer up to WorldParams.BedrockY (edits there are refused).</summary>
    private const ushort Bedrock = 11;

    /// <summary>
    /// Fills every cell of the chunk, air included, so a loaded chunk can be regenerated in
    /// place: the theme's terrain column (Overworld biome layers with ores, or the realm fill
    /// with its ores and pockets), caves, the sea, then trees and plants or the realm's flora.
    /// Only reads the generator's state, so chunks may be generated on any thread.
    /// </summary>
    public void Generate(Chunk chunk)
    {
        chunk.ClearAll();
        var surfaces = new int[16 * 16];
        var treeOdds = new int[16 * 16];
        bool realm = IsFlatRealm(_theme);
        bool sandbox = _theme == WorldTheme.Sandbox;
        var pocket = RealmPocket();
        Span<Pocket> near = stackalloc Pocket[9];
        int bedrock = WorldParams.BedrockY;
        int fluidTop = FluidTop(_theme, SeaLevel);
        ushort fluid = _theme == WorldTheme.Ember ? (ushort)265 : _theme == WorldTheme.Frost ? (ushort)258 : (ushort)10;
        for (int dz = 0; dz < 16; dz++)
        {
            for (int dx = 0; dx < 16; dx++)
            {
                int wx = chunk.OriginX + dx;
                int wz = chunk.OriginZ + dz;
                int h = SurfaceHeight(wx, wz);
                surfaces[dx + dz * 16] = h;
                ushort top, sub, deep = 1;
                Biome biome = Biome.Forest;
                if (realm)
                {
                    (top, sub, deep) = RealmColumn(wx, wz);
                }
                else
                {
                    biome = BiomeAt(wx, wz);
                    bool beach = h <= SeaLevel + 1; // sea floor and shore are sand
                    top = SurfaceBlock(biome, h, beach);
                    sub = SubBlock(biome, beach);
                }
                int pockets = realm ? PocketsNear(wx, wz, near, pocket.PresencePct) : 0;
                // Under a sea the top layers stay closed, so no cave opens beneath it.
                int caveTop = h <= fluidTop ? h - 4 : h;
                for (int y = 0; y < Chunk.HeightBlocks; y++)
                {
                    ushort b;
                    if (y <= bedrock) b = Bedrock;
                    else if (y < h - 3) b = realm ? RealmOreAt(wx, y, wz, deep) : OreAt(wx, y, wz);
                    else if (y < h) b = sub;
                    else if (y == h) b = top;
                    else if (y <= fluidTop) b = fluid;
                    else b = 0;
                    if (b != 0 && y > bedrock)
                    {
                        // Pockets stay under a crust of at least one block.
                        if (pockets > 0 && y < h - 1 && PocketCell(near, pockets, wx, y, wz, pocket, out ushort pb)) b = pb;
                        else if (!sandbox && y <= caveTop && CaveAt(wx, y, wz)) b = 0;
                    }
                    if (b != 0) chunk.SetBlock(dx, y, dz, b);
                }
                if (!realm)
                {
                    // Trees only on grass or snow that no cave opened.
                    ushort ground = chunk.GetBlock(dx, h, dz);
                    bool soil = ground == 3 || ground == 13;
                    treeOdds[dx + dz * 16] = !soil ? 0 : biome switch
                    {
                        Biome.Forest => 30,
                        Biome.Snow => 60,
                        Biome.Mountains => 110,
                        _ => 0,
                    };
                }
            }
        }

        if (!realm)
        {
            PlantTrees(chunk, surfaces, treeOdds);
            ScatterPlants(chunk, surfaces);
            return;
        }
        if (sandbox) return;
        ScatterRealmFlora(chunk, surfaces);
        for (int dz = 0; dz < 16; dz++)
        {
            for (int dx = 0; dx < 16; dx++)
            {
                int h = surfaces[dx + dz * 16];
                if (h + 1 >= 64 || !Blocks.IsSolid(chunk.GetBlock(dx, h, dz)) || chunk.GetBlock(dx, h + 1, dz) != 0) continue;
                ushort plant = RealmPlant(chunk.OriginX + dx, chunk.OriginZ + dz);
                if (plant != 0) chunk.SetBlock(dx, h + 1, dz, plant);
            }
        }
    }

    /// <summary>
    /// Top of the theme's sea, or -1 without one: water at the sea level in the Overworld,
    /// a lava sea (Ember) or frozen lakes (Frost) seven blocks lower, none in other realms.
    /// </summary>
    internal static int FluidTop(WorldTheme theme, int seaLevel)
    {
        if (theme == WorldTheme.Ember || theme == WorldTheme.Frost) return seaLevel - 7;
        return IsFlatRealm(theme) ? -1 : seaLevel;
    }

    /// <summary>
    /// Realm column layers (surface, three layers below, deep fill) after the menu panorama:
    /// Shadow obsidian with stone specks over cracked stone, Ember charstone, Frost snow over
    /// frost stone, Fungal mycelium with dirt patches, Sandbox grass over dirt.
    /// </summary>
    private (ushort Top, ushort Sub, ushort Deep) RealmColumn(int wx, int wz)
    {
        uint s = Hash(wx + 2287, wz - 6011) % 100u;
        switch (_theme)
        {
            case WorldTheme.Shadow: return (s < 12u ? (ushort)1 : (ushort)11, 260, 1);
            case WorldTheme.Ember: return (14, 1, 1);
            case WorldTheme.Frost: return (13, 15, 1);
            case WorldTheme.Lunar: return (23, 1, 1);
            case WorldTheme.Fungal: return (s < 15u ? (ushort)2 : (ushort)24, 2, 1);
            case WorldTheme.Crystal: return (25, 1, 1);
            case WorldTheme.Toxic: return (26, 1, 1);
            case WorldTheme.Desert: return (4, 4, 1);
            default: return (3, 2, 1);
        }
    }

    /// <summary>
    /// A cell inside one of the column's pockets: the outer layer is the shell, the next one
    /// the core (hollow when the realm has none), the inside air with the rare block (lava)
    /// pooled on its floor.
    /// </summary>
    private static bool PocketCell(Span<Pocket> near, int count, int wx, int wy, int wz,
        (ushort Shell, ushort Core, ushort Rare, uint PresencePct) kind, out ushort block)
    {
        for (int i = 0; i < count; i++)
        {
            Pocket p = near[i];
            int dx = wx - p.Cx, dy = wy - p.Cy, dz = wz - p.Cz;
            int d2 = dx * dx + dy * dy + dz * dz;
            if (d2 > p.R * p.R) continue;
            if (d2 > (p.R - 1) * (p.R - 1)) block = kind.Shell;
            else if (d2 > (p.R - 2) * (p.R - 2)) block = kind.Core;
            else block = kind.Rare != 0 && wy <= p.Cy - p.R + 3 ? kind.Rare : (ushort)0;
            return true;
        }
        block = 0;
        return false;
    }

    public int SurfaceHeight(int wx, int wz)
    {
        // Sandbox builds on a flat 8-block plane.
        if (_theme == WorldTheme.Sandbox)
        {
            // Sandbox returns here, before the realm branch, so it never reads RealmTerrain or
            // craters.
            return 8;
        }

        if (IsFlatRealm(_theme))
        {
            // Per-realm base height + relief (the RealmTerrain table).
            var rt = RealmTerrain();
            int realmBase = rt.Base;
            float realmAmp = rt.Amp;
            float ridge = _height.GetNoise2D(wx, wz);
            if (rt.Ridged)
            {
                // Maps |n| in [0, 1] onto [-0.8, 1.4], so the noise's zero crossings become
                // valleys and both extremes become peaks. For Crystal (base 25, amp 16), n = 0
                // gives about 12 and |n| = 1 about 47, before micro and clamp.
                ridge = Mathf.Abs(ridge) * 2.2f - 0.8f; // peaky shard terrain (Shadow/Crystal)
            }
            float micro = _detail.GetNoise2D(wx, wz) * 1.6f;
            // Impact craters (Lunar/Toxic) are added on top of the plain.
            int h = realmBase + Mathf.RoundToInt(ridge * realmAmp + micro) + CraterDelta(wx, wz);

            // Clamped 4..52.
            return Mathf.Clamp(h, 4, 52);
        }

        // The biome switches per column with no blending, so neighbours across an edge take
        // different base and amplitude. At n = 0.3, Forest gives 28 + 4 = 32 while Mountains gives
        // 40 + 8 = 48.
        Biome biome = BiomeAt(wx, wz);
        // Each biome: a base height and an amplitude.
        int baseH;
        switch (biome)
        {
            case Biome.Mountains: baseH = 40; break; // tall peaks
            case Biome.Snow: baseH = 34; break; // high tundra
            case Biome.Desert: baseH = 26; break; // low, near the sea
            default: baseH = 28; break;
        }
        int amp;
        switch (biome)
        {
            case Biome.Mountains: amp = 26; break;
            case Biome.Snow: amp = 18; break;
            case Biome.Desert: amp = 7; break;
            default: amp = 14; break;
        }
        float n = _height.GetNoise2D(wx, wz); // region-scale hills
        float j = _detail.GetNoise2D(wx, wz) * 2f; // local roughness
        // Example, Mountains at n = 1: 40 + 26 = 66 plus roughness, clamped to 63.
        int h0 = baseH + Mathf.RoundToInt(n * amp + j);
        return Mathf.Clamp(h0, 1, 63);
    }

    /// <summary>Per-realm terrain tuning: (base height, relief amplitude, ridged).</summary>
    private (int Base, float Amp, bool Ridged) RealmTerrain()
    {
        switch (_theme)
        {
            case WorldTheme.Shadow: return (24, 14f, true);  // jagged peaks
            case WorldTheme.Ember: return (22, 12f, false);
            case WorldTheme.Frost: return (23, 12f, false);
            case WorldTheme.Lunar: return (24, 9f, false);
            case WorldTheme.Fungal: return (22, 11f, false);
            case WorldTheme.Crystal: return (25, 16f, true);    // shard ridges
            case WorldTheme.Toxic: return (21, 9f, false);
            case WorldTheme.Desert: return (22, 15f, false); // rolling dunes
            default: return (22, 4f, false);                 // near-flat slab
        }
    }

    /// <summary>
    /// Impact craters for the Lunar & Toxic realms: a sparse deterministic field of bowls —
    /// a sunken floor with a raised rim. One candidate per 30-block cell, checked across a
    /// 3x3 neighbourhood, so columns evaluate the same craters across chunk borders.
    /// </summary>
    private int CraterDelta(int wx, int wz)
    {
        bool lunar = _theme == WorldTheme.Lunar;
        if (!lunar && _theme != WorldTheme.Toxic) return 0;
        // Floor division puts negative coordinates in the cell below instead of sharing cell 0.
        int cx0 = FloorDiv(wx, 30);
        int cz0 = FloorDiv(wz, 30);
        float best = 0f;
        // A crater centre sits 4..25 blocks into its cell and reaches at most 13 + 3 = 16 blocks.
        // It can therefore only touch its own or an adjacent cell, and the 3x3 scan covers every
        // crater that can reach a column.
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
            {
                uint hv = Hash((cx0 + dx) * 8887 + 13, (cz0 + dz) * 9601 - 5);
                // hv % 100 below 70 (Lunar) or 40 (Toxic) keeps a crater, so 70% or 40% of cells
                // have one.
                if (hv % 100u >= (uint)(lunar ? 70 : 40)) continue; // craters are common on Lunar, scarcer on Toxic
                // The centre offset is 4 + (0..21) = 4..25 within the cell.
                int ox = (cx0 + dx) * 30 + 4 + (int)((hv >> 7) % 22u);
                int oz = (cz0 + dz) * 30 + 4 + (int)((hv >> 15) % 22u);
                float r = 5f + (float)((hv >> 23) % 9u); // radius 5..13
                float dxw = wx - ox, dzw = wz - oz;
                float d2 = dxw * dxw + dzw * dzw;
                float reach = r + 3f;
                // Columns beyond the rim's outer edge (r + 3) get nothing from this crater, and
                // the sqrt is skipped.
                if (d2 > reach * reach) continue;
                float d = Mathf.Sqrt(d2);
                // Floor depth grows with the radius (capped at 9); the rim fades out over 3 blocks.
                float depth = Mathf.Min(3f + r * 0.45f, 9f);
                float inc = lunar ? 1.7f : 1f; // lunar rims stand higher
                // Inside the bowl the drop eases from -depth at the centre to 0 at d = r. The rim
                // then starts at +inc and falls to 0 at d = r + 3. Example, Lunar r = 9, d = 4.5:
                // depth 7.05, term -7.05 * 0.75, about -5.3.
                float term = d < r
                    ? -depth * (1f - (d * d) / (r * r))
                    : inc * (1f - (d - r) / 3f);
                // Overlapping craters add their terms rather than keeping the deepest.
                best += term;
            }
        return Mathf.RoundToInt(best);
    }

    /// <summary>
    /// FloorDiv(-1, 30) = -1 and FloorDiv(-30, 30) = -1, where plain / gives 0 for -1. Correct only
    /// for a positive b.
    /// </summary>
    private static int FloorDiv(int a, int b) => a >= 0 ? a / b : (a - b + 1) / b;

    /// <summary>
    /// Caves: two independent 3D noise fields; a cell is hollow where a*a + b*b is below a
    /// small threshold. Vertical coordinates are stretched so the pockets run flatter.
    /// </summary>
    private bool CaveAt(int wx, int wy, int wz)
    {
        // Scaling y by 1.7 compresses the fields vertically, so hollows are shorter in y than in x
        // and z.
        float a = _cave1.GetNoise3D(wx, wy * 1.7f, wz);
        float b = _cave2.GetNoise3D(wx, wy * 1.7f, wz);
        // Both values must be near zero (each under about 0.095 in size). Hollows therefore follow
        // where the two fields' zero surfaces cross, giving tunnels rather than blobs.
        return a * a + b * b < 0.009f;
    }

    /// <summary>
    /// Per-realm pocket materials and the pocket presence percentage (0 = no pockets).
    /// </summary>
    private (ushort Shell, ushort Core, ushort Rare, uint PresencePct) RealmPocket()
    {
        // PresencePct is compared with Hash % 100, so 45 means about 45% of cells hold a pocket.
        switch (_theme)
        {
            case WorldTheme.Crystal: return (25, 264, 0, 45u);
            case WorldTheme.Fungal: return (24, 27, 0, 35u);
            case WorldTheme.Ember: return (14, 263, 265, 30u);
            case WorldTheme.Frost: return (258, 264, 0, 30u);
            case WorldTheme.Toxic: return (26, 27, 0, 30u);
            case WorldTheme.Shadow: return (11, 0, 0, 25u);
            default: return (0, 0, 0, 0u);
        }
    }

    /// <summary>
    /// Themed pockets, deterministic from the world seed — no per-chunk RNG, so a chunk's
    /// pockets are reconstructible by any neighbour.
    ///
    /// Each 36-block cell owns at most one pocket, present when
    /// <c>Hash % 100 &lt; presencePct</c>. Checks the 3x3 cell neighbourhood and writes
    /// every pocket whose radius covers the column into <paramref name="outp"/>;
    /// returns how many were written.
    /// </summary>
    private int PocketsNear(int wx, int wz, Span<Pocket> outp, uint presencePct)
    {
        // Returns early and leaves outp untouched.
        if (presencePct == 0)
        {
            return 0;
        }
        int nCells = 0;
        int cx0 = FloorDiv(wx, 36);
        int cz0 = FloorDiv(wz, 36);
        for (int dcx = -1; dcx <= 1; dcx++)
        {
            for (int dcz = -1; dcz <= 1; dcz++)
            {
                int cx = cx0 + dcx;
                int cz = cz0 + dcz;
                // The cell multipliers differ from CraterDelta's, so pocket cells and crater cells
                // draw distinct hashes.
                uint hv = Hash(cx * 6151 - 17, cz * 7411 + 29);
                if (hv % 100u >= presencePct)
                {
                    continue;
                }
                // The centre offset is r + 1 + (0..33 - 2r), so the footprint always spans blocks
                // 1..34 of its own cell. For r = 4 the offset is 5..30. The modulus 36 - 2r - 2
                // stays in 22..26.
                int r = 4 + (int)((hv >> 24) % 3u); // r in [4, 6]
                Pocket p = new Pocket
                {
                    Cx = cx * 36 + r + 1 + (int)((hv >> 7) % (uint)(36 - 2 * r - 2)),
                    Cz = cz * 36 + r + 1 + (int)((hv >> 15) % (uint)(36 - 2 * r - 2)),
                    Cy = 7 + (int)((hv >> 21) % 8u), // center Y in [7, 14]
                    R = r,
                };
                int dx = wx - p.Cx;
                int dz = wz - p.Cz;
                // Only the horizontal disc is tested here; Cy plays no part in it.
                if (dx * dx + dz * dz <= r * r)
                {
                    // Footprints never leave their own cell, so at most one pocket is written per
                    // column.
                    outp[nCells++] = p;
                }
            }
        }
        return nCells;
    }

    /// <summary>
    /// Signature surface features for the themed realms; realms without one are left as they are.
    /// </summary>
    private void ScatterRealmFlora(Chunk chunk, int[] surfaces)
    {
        // Lunar, Desert, Sandbox and Overworld fall through with no signature feature.
        switch (_theme)
        {
            case WorldTheme.Fungal:
                ScatterGiantMushrooms(chunk, surfaces);
                break;
            case WorldTheme.Crystal:
                ScatterCrystalSpires(chunk, surfaces);
                break;
            case WorldTheme.Toxic:
                ScatterToxicVents(chunk, surfaces);
                break;
            case WorldTheme.Shadow:
                ScatterShadowSpires(chunk, surfaces);
                break;
            case WorldTheme.Ember:
                ScatterEmberSpires(chunk, surfaces);
                break;
            case WorldTheme.Frost:
                ScatterFrostSpikes(chunk, surfaces);
                break;
        }
    }

    /// <summary>
    /// Fungal: giant mushrooms — a stem rooted in mycelium (or dirt) under a fungus cap.
    /// Stem heights, cap widths and cap profiles vary per mushroom, and the cap edge is
    /// jittered so no two look alike.
    /// </summary>
    private void ScatterGiantMushrooms(Chunk chunk, int[] surfaces)
    {
        const ushort Mycelium = 24, Fungus = 30, Stem = 29;
        // With only columns 4..11, a cap radius of up to 3 stays within 1..14 and never writes
        // outside this chunk.
        for (int dx = 4; dx < 12; dx++)
        {
            for (int dz = 4; dz < 12; dz++)
            {
                int h = surfaces[dx + dz * 16];
                // The chunk is 64 tall. h + 9 < 64 leaves room for the tallest stem (6), the cap
                // (2) and one more layer.
                if (h < 1 || h + 9 >= 64) continue;
                ushort below = chunk.GetBlock(dx, h, dz);
                if (below != Mycelium && below != 2) continue; // mycelium, or a root patch
                if (chunk.GetBlock(dx, h + 1, dz) != 0) continue;
                int wx = chunk.OriginX + dx;
                int wz = chunk.OriginZ + dz;
                uint s = Hash(wx + 5501, wz - 7717);
                // About one in 85 eligible columns.
                if (s % 85u != 0) continue;
                int stemH = 3 + (int)((s >> 8) % 4u); // stem height 3..6
                int top = h + stemH;
                // Per-field radii so caps can be ellipses, half either direction.
                float wide = 2f + (float)((s >> 12) & 1u);
                float deep = 2f + (float)((s >> 13) & 1u);
                float highR = 1.4f + 0.6f * (float)((s >> 14) & 1u); // profile: domed or umbrella
                int rx = Mathf.CeilToInt(wide);
                int rz = Mathf.CeilToInt(deep);
                // ry is 2 for both profiles. The profile changes only the radius used in the test,
                // not the loop range.
                int ry = Mathf.CeilToInt(highR);
                if (top + ry + 1 >= 64) continue;
                // Only yy >= 0 is filled, so the cap is the upper half of the ellipsoid, resting
                // at the stem top.
                for (int yy = 0; yy <= ry; yy++)
                {
                    for (int ox = -rx; ox <= rx; ox++)
                    {
                        for (int oz = -rz; oz <= rz; oz++)
                        {
                            // jitter lies in [-0.5, 0.5], moving the edge threshold between 0.8
                            // and 1.2.
                            float jitter = (float)(Hash(wx + ox * 31 + yy * 7, wz + oz * 31) & 1023u) / 1023f - 0.5f;
                            if (ox * ox / (wide * wide) + yy * yy / (highR * highR) + oz * oz / (deep * deep)
                                > 1f + jitter * 0.4f) continue;
                            int y = top + yy;
                            // Cap cells go only into air. The stem is written afterwards without
                            // that check, so it replaces the cap cell at y = top.
                            if (chunk.GetBlock(dx + ox, y, dz + oz) == 0)
                                chunk.SetBlock(dx + ox, y, dz + oz, Fungus);
                        }
                    }
                }
                // Stem from the surface up to the cap.
                for (int y = 1; y <= stemH; y++) chunk.SetBlock(dx, h + y, dz, Stem);
            }
        }
    }

    /// <summary>
    /// Crystal: shard clusters on crystal ore — one tall shard with three shorter ones
    /// around it.
    /// </summary>
    private void ScatterCrystalSpires(Chunk chunk, int[] surfaces)
    {
        // With columns 3..12, the side shards at dx ± 1 and dz ± 1 stay inside 2..13.
        for (int dx = 3; dx < 13; dx++)
        {
            for (int dz = 3; dz < 13; dz++)
            {
                int h = surfaces[dx + dz * 16];
                if (h < 1 || h + 9 >= 64) continue;
                if (chunk.GetBlock(dx, h, dz) != 25) continue; // Crystal Ore surface only
                if (chunk.GetBlock(dx, h + 1, dz) != 0) continue;
                int wx = chunk.OriginX + dx;
                int wz = chunk.OriginZ + dz;
                uint s = Hash(wx - 3313, wz + 9137);
                // About one in 55 eligible columns.
                if (s % 55u != 0) continue;
                RaiseShard(chunk, dx, dz, h, 4 + (int)((s >> 8) % 4u)); // main height 4..7
                // Side shards start from the centre column's surface h, not from their own.
                RaiseShard(chunk, dx + 1, dz, h, 2 + (int)((s >> 10) % 3u));
                RaiseShard(chunk, dx - 1, dz + 1, h, 2 + (int)((s >> 12) % 3u));
                RaiseShard(chunk, dx, dz - 1, h, 2 + (int)((s >> 14) % 2u));
            }
        }
    }

    /// <summary>
    /// Raises a one-block-wide shard from the surface (base at h+1), capping the tip with
    /// a crystal cluster block.
    /// </summary>
    private void RaiseShard(Chunk chunk, int lx, int lz, int baseSurface, int height)
    {
        const ushort Body = 25, Tip = 264;
        // Out-of-chunk columns and non-positive heights are ignored rather than written.
        if (height <= 0 || lx < 0 || lz < 0 || lx >= 16 || lz >= 16) return;
        for (int y = 1; y <= height; y++)
        {
            int wy = baseSurface + y;
            // Stops before the top layer (y = 63), so a clipped shard ends without its tip.
            if (wy + 1 >= 64) return;
            ushort block = y == height ? Tip : Body;
            // Only air is replaced, so a cell already taken, e.g. by an earlier shard, keeps its
            // block, tip included.
            if (chunk.GetBlock(lx, wy, lz) == 0)
                chunk.SetBlock(lx, wy, lz, block);
        }
    }

    /// <summary>
    /// Toxic: sludge-brick vents — short bricked lips capped with ooze.
    /// </summary>
    private void ScatterToxicVents(Chunk chunk, int[] surfaces)
    {
        const ushort Bricks = 26, Ooze = 27;
        for (int dx = 2; dx < 14; dx++)
        {
            for (int dz = 2; dz < 14; dz++)
            {
                int h = surfaces[dx + dz * 16];
                // Leaves room for the tallest lip (4) plus the ooze at h + 5.
                if (h < 1 || h + 7 >= 64) continue;
                if (chunk.GetBlock(dx, h, dz) != Bricks) continue; // Sludge Brick floors only
                if (chunk.GetBlock(dx, h + 1, dz) != 0) continue;
                int wx = chunk.OriginX + dx;
                int wz = chunk.OriginZ + dz;
                uint s = Hash(wx - 4441, wz + 2237);
                if (s % 90u != 0) continue; // a vent, not a reef
                int lip = 2 + (int)((s >> 8) % 3u); // bricked lip 2..4 high
                // Only h + 1 was checked for air; the lip and ooze overwrite whatever is above.
                for (int y = 1; y <= lip; y++) chunk.SetBlock(dx, h + y, dz, Bricks);
                chunk.SetBlock(dx, h + lip + 1, dz, Ooze); // oozing rim
            }
        }
    }

    /// <summary>
    /// A realm's surface plant for a column, or 0 for none. Ids are blocks.conf-inverted.
    /// </summary>
    private ushort RealmPlant(int wx, int wz)
    {
        // s is 0..999, so thresholds are per mille. Fungal gives 271 at 3.5% and 266 at 2%. Toxic
        // gives 290 at 4.2%, 271 at 1.6% and 273 at 1.2%.
        uint s = Hash(wx - 9973, wz + 6389) % 1000u;
        return _theme switch
        {
            WorldTheme.Fungal => s < 35u ? (ushort)271 : s < 55u ? (ushort)266 : (ushort)0,
            WorldTheme.Toxic => s < 42u ? (ushort)290 : s < 58u ? (ushort)271 : s < 70u ? (ushort)273 : (ushort)0,
            WorldTheme.Shadow => s < 12u ? (ushort)273 : (ushort)0,
            WorldTheme.Frost => s < 10u ? (ushort)273 : (ushort)0,
            _ => 0,
        };
    }

    /// <summary>
    /// Shadow: stone pillars of a single block type, on obsidian or stone floors.
    /// </summary>
    private void ScatterShadowSpires(Chunk chunk, int[] surfaces)
    {
        for (int dx = 2; dx < 14; dx++)
        {
            for (int dz = 2; dz < 14; dz++)
            {
                int h = surfaces[dx + dz * 16];
                if (h < 1 || h + 8 >= 64) continue;
                ushort below = chunk.GetBlock(dx, h, dz);
                if (below != 11 && below != 1) continue; // Shadowstone floor, or rock
                if (chunk.GetBlock(dx, h + 1, dz) != 0) continue;
                int wx = chunk.OriginX + dx;
                int wz = chunk.OriginZ + dz;
                uint s = Hash(wx + 6607, wz - 1213);
                if (s % 110u != 0) continue; // formations, not a thicket
                // Body and tip are both 11, so a Shadow pillar has no separate crown. Height is
                // 3..6.
                RaisePillar(chunk, dx, dz, h, 3 + (int)((s >> 8) % 4u), 11, 11); // Shadowstone trunk, no crown
            }
        }
    }

    /// <summary>
    /// Ember: pillars of Charstone with a distinct crown block.
    /// </summary>
    private void ScatterEmberSpires(Chunk chunk, int[] surfaces)
    {
        for (int dx = 2; dx < 14; dx++)
        {
            for (int dz = 2; dz < 14; dz++)
            {
                int h = surfaces[dx + dz * 16];
                if (h < 1 || h + 8 >= 64) continue;
                ushort below = chunk.GetBlock(dx, h, dz);
                if (below != 14 && below != 1) continue; // Charstone floor, or rock
                if (chunk.GetBlock(dx, h + 1, dz) != 0) continue;
                int wx = chunk.OriginX + dx;
                int wz = chunk.OriginZ + dz;
                uint s = Hash(wx - 8821, wz + 4409);
                if (s % 120u != 0) continue; // formations, not a thicket
                // Height is 3..6, topped by 263.
                RaisePillar(chunk, dx, dz, h, 3 + (int)((s >> 8) % 4u), 14, 263); // Charstone trunk with a crown
            }
        }
    }

    /// <summary>
    /// Frost: a sparse field of ice spikes on snow, ice or rock, 2..5 blocks tall.
    /// Bodies are real, collidable chunk blocks.
    /// </summary>
    private void ScatterFrostSpikes(Chunk chunk, int[] surfaces)
    {
        for (int dx = 2; dx < 14; dx++)
        {
            for (int dz = 2; dz < 14; dz++)
            {
                int h = surfaces[dx + dz * 16];
                if (h < 1 || h + 7 >= 64) continue;
                ushort below = chunk.GetBlock(dx, h, dz);
                if (below != 13 && below != 15 && below != 1) continue; // snowfield / ice, or rock among ice
                if (chunk.GetBlock(dx, h + 1, dz) != 0) continue;
                int wx = chunk.OriginX + dx;
                int wz = chunk.OriginZ + dz;
                uint s = Hash(wx + 3701, wz + 7817);
                if (s % 100u != 0) continue; // a spike, not a rink
                // Height is 2..5: body 258, tip 264.
                RaisePillar(chunk, dx, dz, h, 2 + (int)((s >> 8) % 4u), 258, 264);
            }
        }
    }

    /// <summary>
    /// Raises a pillar from the surface (base at h+1), capping the tip with `tip` and
    /// every lower block with `body` — shared by the Shadow/Ember spires and Frost spikes.
    /// </summary>
    private void RaisePillar(Chunk chunk, int lx, int lz, int baseSurface, int height, ushort body, ushort tip)
    {
        if (height <= 0 || lx < 0 || lz < 0 || lx >= 16 || lz >= 16) return;
        for (int y = 1; y <= height; y++)
        {
            int wy = baseSurface + y;
            if (wy + 1 >= 64) return; // keep the spire below the chunk's crown
            ushort block = y == height ? tip : body;
            // Only air is replaced, so existing blocks keep their place and a blocked tip is
            // skipped.
            if (chunk.GetBlock(lx, wy, lz) == 0)
                chunk.SetBlock(lx, wy, lz, block);
        }
    }

    /// <summary>Scatters surface plants on grass, sand and snow above the sea line.</summary>
    private void ScatterPlants(Chunk chunk, int[] surfaces)
    {
        for (int dx = 0; dx < 16; dx++)
        {
            for (int dz = 0; dz < 16; dz++)
            {
                int h = surfaces[dx + dz * 16];
                // Columns at or below sea level get nothing, and h + 1 must stay below the chunk
                // top.
                if (h <= SeaLevel || h + 1 >= 64) continue;
                ushort top = chunk.GetBlock(dx, h, dz);
                bool plains = top == 3;   // grass — any biome
                bool shore = top == 4;    // sand
                bool ice = top == 13;     // snow
                if (!plains && !shore && !ice) continue;
                if (chunk.GetBlock(dx, h + 1, dz) != 0) continue; // no room above
                int wx = chunk.OriginX + dx;
                int wz = chunk.OriginZ + dz;
                // s is 0..99, so each threshold below is a percentage.
                uint s = Hash(wx + 7919, wz - 104729) % 100u;
                // Snow is handled first, so snow at the waterline never gets the waterline plant.
                if (ice)
                {
                    if (BiomeAt(wx, wz) == Biome.Snow && s < 3u)
                    {
                        chunk.SetBlock(dx, h + 1, dz, 273);
                    }
                }
                else if (h <= SeaLevel + 2)
                {
                    // In the two layers just above sea level, grass or sand gets 272 at 8%.
                    if (s < 8u)
                    {
                        chunk.SetBlock(dx, h + 1, dz, 272); // near the waterline
                    }
                }
                else if (!plains)
                {
                    // Only sand reaches this branch. Desert sand gets 273 at 4%.
                    if (shore && BiomeAt(wx, wz) == Biome.Desert && s < 4u)
                    {
                        chunk.SetBlock(dx, h + 1, dz, 273);
                    }
                }
                else
                {
                    ushort plant;
                    if (BiomeAt(wx, wz) != Biome.Forest)
                    {
                        // Grass outside Forest: 266 at 6%, 268 at 2%, 269 at 1%.
                        plant = s < 6u ? (ushort)266 : s < 8u ? (ushort)268 : s < 9u ? (ushort)269 : (ushort)0;
                    }
                    else
                    {
                        // Forest: 266 at 6%, 268 at 2%, 270, 269 and 271 at 1% each, so 11% of
                        // forest grass gets a plant.
                        plant = s < 6u ? (ushort)266 : s < 8u ? (ushort)268 : s < 9u ? (ushort)270
                            : s < 10u ? (ushort)269 : s < 11u ? (ushort)271 : (ushort)0;
                    }
                    if (plant != 0)
                    {
                        chunk.SetBlock(dx, h + 1, dz, plant);
                    }
                }
            }
        }
    }

    /// <summary>Surface block for the column: sand at the waterline/beach, biome rock/soil above.</summary>
    private ushort SurfaceBlock(Biome biome, int surface, bool beach)
    {
        // Beach overrides the biome.
        if (beach)
        {
            return 4; // sand
        }
        switch (biome)
        {
            case Biome.Desert:
                return 4; // sand
            case Biome.Snow:
                return 13; // snow
            // With SeaLevel 26, Mountains surfaces above 48 turn to stone.
            case Biome.Mountains:
                // high up mountains goes rocky; slopes stay grassy
                return surface > SeaLevel + 22 ? (ushort)1 : (ushort)3;
            default:
                return 3; // grass (forest)
        }
    }

    /// <summary>
    /// Snow columns get dirt beneath. Only Desert and beach columns use sand below the surface.
    /// </summary>
    private static ushort SubBlock(Biome biome, bool beach)
    {
        if (beach || biome == Biome.Desert)
        {
            return 4; // sand
        }
        if (biome == Biome.Mountains)
        {
            return 1; // stone under rocky peaks
        }
        return 2; // dirt
    }

    /// <summary>Scatters sparse log+leaves trees clear of the water, deterministically by position.</summary>
    private void PlantTrees(Chunk chunk, int[] surfaces, int[] treeOdds)
    {
        for (int dx = 3; dx < 13; dx++)
        {
            for (int dz = 3; dz < 13; dz++)
            {
                int h = surfaces[dx + dz * 16];
                // Trunks start at least two blocks above the water.
                if (h <= SeaLevel + 1)
                {
                    continue; // no trunk in/at the water
                }
                int odds = treeOdds[dx + dz * 16];
                // Non-positive odds mean no trees, which also keeps the modulo from dividing by
                // zero.
                if (odds <= 0)
                {
                    continue; // no trees in this column
                }
                int wx = chunk.OriginX + dx;
                int wz = chunk.OriginZ + dz;
                // This column hash is unsalted. The other passes shift x and z by fixed offsets,
                // so they draw different values for the same column.
                uint s = Hash(wx, wz);
                if (s % (uint)odds != 0)
                {
                    continue;
                }
                bool snow = BiomeAt(wx, wz) == Biome.Snow;
                int trunkH = (snow ? 6 : 5) + (int)((s >> 8) % 3u); // trunk height 5..7, one taller in snow
                // The trunk top is also the canopy centre.
                int baseLY = h + trunkH;
                // Canopy dimensions, each varied. Snow trees are narrow cones;
                // the others are ellipsoids stretched vertically or horizontally.
                float rH = (snow ? 2f : 3f) + (float)((s >> 12) & 1u);
                float rD = (snow ? 2f : 3f) + (float)((s >> 13) & 1u);
                float rY = (snow ? 4f : 2.4f) + (float)((s >> 14) & 1u);
                // Non-snow rY of 2.4 or 3.4 gives ryi 3 or 4. Snow rY of 4 or 5 gives ryi 4 or 5.
                int rHi = Mathf.CeilToInt(rH), rDi = Mathf.CeilToInt(rD), ryi = Mathf.CeilToInt(rY);
                // The +2 also keeps the decoration shell, one layer above the canopy, at or below
                // y = 62.
                if (baseLY + ryi + 2 >= 64)
                {
                    continue; // trunk + crown would reach the chunk top — skip the tree
                }
                for (int oy = -ryi; oy <= ryi; oy++)
                {
                    for (int ox = -rHi; ox <= rHi; ox++)
                    {
                        for (int oz = -rDi; oz <= rDi; oz++)
                        {
                            float jitter = (float)(Hash(wx + ox * 31 + oy * 7, wz + oz * 31) & 1023u) / 1023f - 0.5f;
                            bool inside;
                            if (snow)
                            {
                                // Cone: radius shrinks linearly from the wide base up to ~0.
                                float frac = (oy + ryi) / (2f * ryi);
                                // frac runs from 0 at oy = -ryi to 1 at oy = +ryi, so the radius
                                // falls from rH to about 0. Jitter shifts it by up to ±0.45.
                                float r = rH * (1f - frac) + jitter * 0.9f;
                                inside = Mathf.Sqrt(ox * ox + oz * oz) <= r;
                            }
                            else
                            {
                                // Ellipsoid with per-field radii (weak jitter for a soft edge).
                                inside = ox * ox / (rH * rH) + oy * oy / (rY * rY) + oz * oz / (rD * rD)
                                    <= 1f + jitter * 0.5f;
                            }
                            if (!inside)
                            {
                                continue;
                            }
                            int y = baseLY + oy;
                            // Leaves only replace air, so ground and existing blocks survive where
                            // the canopy dips below the surface.
                            if (chunk.GetBlock(dx + ox, y, dz + oz) == 0)
                            {
                                chunk.SetBlock(dx + ox, y, dz + oz, 6); // leaves (air only)
                            }
                        }
                    }
                }
                // Decoration pass: air cells touching the leaves get a decorative shell block.
                for (int oy = -ryi - 1; oy <= ryi + 1; oy++)
                {
                    for (int ox = -rHi - 1; ox <= rHi + 1; ox++)
                    {
                        for (int oz = -rDi - 1; oz <= rDi + 1; oz++)
                        {
                            int y = baseLY + oy;
                            if (chunk.GetBlock(dx + ox, y, dz + oz) != 0) continue; // air pockets only
                            // Only leaf block 6 counts, not the shell block 267 itself, so the
                            // shell stays one layer thick.
                            bool reach = chunk.GetBlock(dx + ox + 1, y, dz + oz) == 6
                                || chunk.GetBlock(dx + ox - 1, y, dz + oz) == 6
                                || chunk.GetBlock(dx + ox, y + 1, dz + oz) == 6
                                || chunk.GetBlock(dx + ox, y - 1, dz + oz) == 6
                                || chunk.GetBlock(dx + ox, y, dz + oz + 1) == 6
                                || chunk.GetBlock(dx + ox, y, dz + oz - 1) == 6;
                            if (!reach) continue;
                            uint sh = Hash(wx + ox * 17 + oy * 5, wz + oz * 17);
                            // About 55% of the touching air cells.
                            if (sh % 100u >= 55u) continue; // most of the shell, not all
                            chunk.SetBlock(dx + ox, y, dz + oz, 267);
                        }
                    }
                }
                // The trunk is written last and without an air check, so it replaces leaves or
                // shell in the centre column up to the canopy centre.
                for (int y = 1; y <= trunkH; y++)
                {
                    chunk.SetBlock(dx, h + y, dz, 5); // log
                }
            }
        }
    }

    /// <summary>Which ore a stone cell becomes, or stone if no ore layer hits here.</summary>
    private ushort OreAt(int wx, int wy, int wz)
    {
        // Layers are checked in list order and the first hit wins. Each OneIn must be positive,
        // since zero makes the uint modulo throw DivideByZeroException.
        List<OreLayer> ores = WorldParams.Ores;
        for (int i = 0; i < ores.Count; i++)
        {
            OreLayer o = ores[i];
            if (wy >= o.MinY && wy <= o.MaxY && OreHash(wx, wy, wz, i) % (uint)o.OneIn == 0)
            {
                return o.Block;
            }
        }
        return 1;
    }

    /// <summary>
    /// Position hash salted per ore so each ore type places independently.
    /// </summary>
    private uint OreHash(int x, int y, int z, int salt)
    {
        // salt + 1 keeps salt 0 from dropping its term. The multiplications wrap on overflow in
        // C#'s default unchecked context.
        int h = x * 73856093 ^ y * 19349663 ^ z * 83492791 ^ _seed * 362437 ^ (salt + 1) * 16777619;
        // >>> shifts without sign extension, so the high bits mix in as unsigned.
        h = (h ^ (h >>> 13)) * 1274126177;
        return unchecked((uint)(h ^ (h >>> 16)));
    }

    /// <summary>
    /// Deterministic per-column hash; works for any coordinate.
    /// </summary>
    private uint Hash(int x, int z)
    {
        int h = x * 374761393 + z * 668265263 + _seed * 362437;
        h = (h ^ (h >>> 13)) * 1274126177;
        return unchecked((uint)(h ^ (h >>> 16)));
    }

    /// <summary>
    /// Cx and Cz are world columns, Cy is the centre height (7..14) and R is the radius (4..6).
    /// </summary>
    private struct Pocket
    {
        public int Cx, Cy, Cz, R;
    }
}
