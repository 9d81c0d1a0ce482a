// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A PCG32 generator: the same Seed gives the same sequence.
using System;

namespace Godot;

public class RandomNumberGenerator : RefCounted
{
    private const ulong Multiplier = 6364136223846793005UL;
    private const ulong Increment = 1442695040888963407UL;

    private ulong _seed;
    private ulong _state;

    public RandomNumberGenerator()
    {
        Randomize();
    }

    public ulong Seed
    {
        get => _seed;
        set
        {
            _seed = value;
            _state = 0;
            Next();
            _state += value;
            Next();
        }
    }

    public void Randomize() => Seed = (ulong)Random.Shared.NextInt64() ^ (ulong)DateTime.UtcNow.Ticks;

    private uint Next()
    {
        ulong old = _state;
        _state = old * Multiplier + Increment;
        uint xorshifted = (uint)(((old >> 18) ^ old) >> 27);
        int rot = (int)(old >> 59);
        return (xorshifted >> rot) | (xorshifted << ((-rot) & 31));
    }

    // 0..1 inclusive.
    public float Randf() => (float)(Next() / (double)uint.MaxValue);

    public float RandfRange(float from, float to) => from + Randf() * (to - from);

    // from..to, both ends included.
    public int RandiRange(int from, int to)
    {
        if (from > to) (from, to) = (to, from);
        ulong span = (ulong)((long)to - from) + 1UL;
        return (int)(from + (long)(Next() % span));
    }
}
