// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Print goes to stdout; PrintErr, PushError and PushWarning to stderr. Random numbers come from
// one process-wide generator (seeded randomly unless Seed is called).
using System;
using System.Linq;

namespace Godot;

public static partial class GD
{
    private static readonly object RandomLock = new();
    private static Random _random = new();

    private static string Join(object[] what) => string.Concat(what.Select(o => o?.ToString() ?? "null"));

    public static void Print(string what) => Console.Out.WriteLine(what);
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

    public static float Randf()
    {
        lock (RandomLock) return (float)_random.NextDouble();
    }

    public static uint Randi()
    {
        lock (RandomLock) return (uint)_random.NextInt64(0, 1L << 32);
    }

    public static double RandRange(double from, double to)
    {
        lock (RandomLock) return from + _random.NextDouble() * (to - from);
    }

    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}
