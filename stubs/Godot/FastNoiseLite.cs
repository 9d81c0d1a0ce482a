// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Seeded gradient noise (Perlin, simplex) with fractal Brownian motion. Deterministic per seed
// and free of shared state while sampling; the exact values differ from the engine's.
using System;

namespace Godot;

public class FastNoiseLite : Noise
{
    public enum NoiseTypeEnum
    {
        Value = 5,
        ValueCubic = 4,
        Perlin = 3,
        Cellular = 2,
        Simplex = 0,
        SimplexSmooth = 1
    }

    public enum FractalTypeEnum
    {
        None = 0,
        Fbm = 1,
        Ridged = 2,
        PingPong = 3
    }

    public FastNoiseLite() { }

    /// <summary>
    /// The defaults match Godot's: simplex smooth noise, seed 0, frequency 0.01, and Fbm with 5
    /// octaves, lacunarity 2 and gain 0.5. Godot's offset, weighted strength, ping-pong strength,
    /// cellular and domain warp settings have no counterpart in this stub.
    /// </summary>
    public NoiseTypeEnum NoiseType { get; set; } = NoiseTypeEnum.SimplexSmooth;
    public int Seed { get; set; }
    public float Frequency { get; set; } = 0.01f;
    public FractalTypeEnum FractalType { get; set; } = FractalTypeEnum.Fbm;
    public int FractalOctaves { get; set; } = 5;
    public float FractalLacunarity { get; set; } = 2f;
    public float FractalGain { get; set; } = 0.5f;

    internal override float Sample2D(float x, float y)
    {
        x *= Frequency;
        y *= Frequency;
        if (FractalType == FractalTypeEnum.None || FractalOctaves <= 1) return Single2D(Seed, x, y);
        float sum = 0f, amp = 1f, bound = 0f;
        int seed = Seed;
        for (int i = 0; i < FractalOctaves; i++)
        {
            float n = Single2D(seed++, x, y);
            // PingPong is summed the same way as Fbm here, whereas Godot folds each octave through
            // its ping-pong function. Ridged maps each octave n to 1 − 2|n| before weighting.
            sum += (FractalType == FractalTypeEnum.Ridged ? 1f - 2f * MathF.Abs(n) : n) * amp;
            bound += amp;
            x *= FractalLacunarity;
            y *= FractalLacunarity;
            amp *= FractalGain;
        }
        return sum / bound;
    }

    internal override float Sample3D(float x, float y, float z)
    {
        x *= Frequency;
        y *= Frequency;
        z *= Frequency;
        if (FractalType == FractalTypeEnum.None || FractalOctaves <= 1) return Single3D(Seed, x, y, z);
        float sum = 0f, amp = 1f, bound = 0f;
        int seed = Seed;
        for (int i = 0; i < FractalOctaves; i++)
        {
            float n = Single3D(seed++, x, y, z);
            sum += (FractalType == FractalTypeEnum.Ridged ? 1f - 2f * MathF.Abs(n) : n) * amp;
            bound += amp;
            x *= FractalLacunarity;
            y *= FractalLacunarity;
            z *= FractalLacunarity;
            amp *= FractalGain;
        }
        return sum / bound;
    }

    /// <summary>
    /// Only Perlin gets its own algorithm. Value, ValueCubic, Cellular, Simplex and SimplexSmooth
    /// all give this simplex noise, whereas Godot produces a distinct pattern for each of these
    /// types.
    /// </summary>
    private float Single2D(int seed, float x, float y)
        => NoiseType == NoiseTypeEnum.Perlin ? Perlin2D(seed, x, y) : Simplex2D(seed, x, y);

    private float Single3D(int seed, float x, float y, float z)
        => NoiseType == NoiseTypeEnum.Perlin ? Perlin3D(seed, x, y, z) : Simplex3D(seed, x, y, z);

    // ---- lattice hashing and gradients ----

    private static int Hash(int seed, int x, int y)
    {
        unchecked
        {
            uint h = (uint)seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)y * 0xC2B2AE3Du;
            h ^= h >> 15;
            h *= 0x2C1B3C6Du;
            h ^= h >> 12;
            h *= 0x297A2D39u;
            h ^= h >> 15;
            return (int)(h & 0x7FFFFFFF);
        }
    }

    private static int Hash(int seed, int x, int y, int z) => Hash(Hash(seed, x, y), z, 0x1B873593);

    private static readonly float[] Grad2X = { 1f, -1f, 0f, 0f, 0.70710678f, -0.70710678f, 0.70710678f, -0.70710678f };
    private static readonly float[] Grad2Y = { 0f, 0f, 1f, -1f, 0.70710678f, 0.70710678f, -0.70710678f, -0.70710678f };

    private static readonly float[] Grad3X = { 1, -1, 1, -1, 1, -1, 1, -1, 0, 0, 0, 0 };
    private static readonly float[] Grad3Y = { 1, 1, -1, -1, 0, 0, 0, 0, 1, -1, 1, -1 };
    private static readonly float[] Grad3Z = { 0, 0, 0, 0, 1, 1, -1, -1, 1, 1, -1, -1 };

    private static float Dot2(int h, float x, float y)
    {
        int g = h & 7;
        return Grad2X[g] * x + Grad2Y[g] * y;
    }

    private static float Dot3(int h, float x, float y, float z)
    {
        int g = h % 12;
        return Grad3X[g] * x + Grad3Y[g] * y + Grad3Z[g] * z;
    }

    private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private static int FastFloor(float f) => f >= 0 ? (int)f : (int)f - 1;

    // ---- Perlin ----

    private static float Perlin2D(int seed, float x, float y)
    {
        int x0 = FastFloor(x), y0 = FastFloor(y);
        float fx = x - x0, fy = y - y0;
        float u = Fade(fx), v = Fade(fy);
        float n00 = Dot2(Hash(seed, x0, y0), fx, fy);
        float n10 = Dot2(Hash(seed, x0 + 1, y0), fx - 1f, fy);
        float n01 = Dot2(Hash(seed, x0, y0 + 1), fx, fy - 1f);
        float n11 = Dot2(Hash(seed, x0 + 1, y0 + 1), fx - 1f, fy - 1f);
        return Lerp(Lerp(n00, n10, u), Lerp(n01, n11, u), v) * 1.4142135f;
    }

    private static float Perlin3D(int seed, float x, float y, float z)
    {
        int x0 = FastFloor(x), y0 = FastFloor(y), z0 = FastFloor(z);
        float fx = x - x0, fy = y - y0, fz = z - z0;
        float u = Fade(fx), v = Fade(fy), w = Fade(fz);
        float n000 = Dot3(Hash(seed, x0, y0, z0), fx, fy, fz);
        float n100 = Dot3(Hash(seed, x0 + 1, y0, z0), fx - 1f, fy, fz);
        float n010 = Dot3(Hash(seed, x0, y0 + 1, z0), fx, fy - 1f, fz);
        float n110 = Dot3(Hash(seed, x0 + 1, y0 + 1, z0), fx - 1f, fy - 1f, fz);
        float n001 = Dot3(Hash(seed, x0, y0, z0 + 1), fx, fy, fz - 1f);
        float n101 = Dot3(Hash(seed, x0 + 1, y0, z0 + 1), fx - 1f, fy, fz - 1f);
        float n011 = Dot3(Hash(seed, x0, y0 + 1, z0 + 1), fx, fy - 1f, fz - 1f);
        float n111 = Dot3(Hash(seed, x0 + 1, y0 + 1, z0 + 1), fx - 1f, fy - 1f, fz - 1f);
        float a = Lerp(Lerp(n000, n100, u), Lerp(n010, n110, u), v);
        float b = Lerp(Lerp(n001, n101, u), Lerp(n011, n111, u), v);
        return Lerp(a, b, w);
    }

    // ---- simplex ----

    private const float F2 = 0.36602540f;  // (sqrt(3) - 1) / 2
    private const float G2 = 0.21132487f;  // (3 - sqrt(3)) / 6

    private static float Simplex2D(int seed, float x, float y)
    {
        float s = (x + y) * F2;
        int i = FastFloor(x + s), j = FastFloor(y + s);
        float t = (i + j) * G2;
        float x0 = x - (i - t), y0 = y - (j - t);
        int i1 = x0 > y0 ? 1 : 0, j1 = 1 - i1;
        float x1 = x0 - i1 + G2, y1 = y0 - j1 + G2;
        float x2 = x0 - 1f + 2f * G2, y2 = y0 - 1f + 2f * G2;
        float n = Corner2(Hash(seed, i, j), x0, y0)
                + Corner2(Hash(seed, i + i1, j + j1), x1, y1)
                + Corner2(Hash(seed, i + 1, j + 1), x2, y2);
        return n * 99.2f;
    }

    private static float Corner2(int h, float x, float y)
    {
        float t = 0.5f - x * x - y * y;
        if (t <= 0f) return 0f;
        t *= t;
        return t * t * Dot2(h, x, y);
    }

    private static float Simplex3D(int seed, float x, float y, float z)
    {
        const float F3 = 1f / 3f, G3 = 1f / 6f;
        float s = (x + y + z) * F3;
        int i = FastFloor(x + s), j = FastFloor(y + s), k = FastFloor(z + s);
        float t = (i + j + k) * G3;
        float x0 = x - (i - t), y0 = y - (j - t), z0 = z - (k - t);
        int i1, j1, k1, i2, j2, k2;
        if (x0 >= y0)
        {
            if (y0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
            else if (x0 >= z0) { i1 = 1; j1 = 0; k1 = 0; i2 = 1; j2 = 0; k2 = 1; }
            else { i1 = 0; j1 = 0; k1 = 1; i2 = 1; j2 = 0; k2 = 1; }
        }
        else
        {
            if (y0 < z0) { i1 = 0; j1 = 0; k1 = 1; i2 = 0; j2 = 1; k2 = 1; }
            else if (x0 < z0) { i1 = 0; j1 = 1; k1 = 0; i2 = 0; j2 = 1; k2 = 1; }
            else { i1 = 0; j1 = 1; k1 = 0; i2 = 1; j2 = 1; k2 = 0; }
        }
        float n = Corner3(Hash(seed, i, j, k), x0, y0, z0)
                + Corner3(Hash(seed, i + i1, j + j1, k + k1), x0 - i1 + G3, y0 - j1 + G3, z0 - k1 + G3)
                + Corner3(Hash(seed, i + i2, j + j2, k + k2), x0 - i2 + 2f * G3, y0 - j2 + 2f * G3, z0 - k2 + 2f * G3)
                + Corner3(Hash(seed, i + 1, j + 1, k + 1), x0 - 1f + 3f * G3, y0 - 1f + 3f * G3, z0 - 1f + 3f * G3);
        return n * 32f;
    }

    private static float Corner3(int h, float x, float y, float z)
    {
        float t = 0.6f - x * x - y * y - z * z;
        if (t <= 0f) return 0f;
        t *= t;
        return t * t * Dot3(h, x, y, z);
    }
}
