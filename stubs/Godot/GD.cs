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
    public static void Print(params object[] what) => Console.Out.WriteLine(Join(what));
    public static void PrintRich(string what) => Console.Out.WriteLine(what);
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(Join(what));
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushError(params object[] what) => Console.Error.WriteLine("ERROR: " + Join(what));
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static void PushWarning(params object[] what) => Console.Error.WriteLine("WARNING: " + Join(what));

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

    public static int RandRange(int from, int to)
    {
        if (to < from) (from, to) = (to, from);
        lock (RandomLock) return (int)_random.NextInt64(from, (long)to + 1);
    }

    public static double Randfn(double mean, double deviation)
    {
        lock (RandomLock)
        {
            double u1 = 1.0 - _random.NextDouble(), u2 = _random.NextDouble();
            return mean + deviation * Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        }
    }

    public static void Randomize()
    {
        lock (RandomLock) _random = new Random();
    }

    public static void Seed(ulong seed)
    {
        lock (RandomLock) _random = new Random(unchecked((int)(seed ^ (seed >> 32))));
    }

    public static Resource Load(string path) => ResourceLoader.Load(path);

    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}
