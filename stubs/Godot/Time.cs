// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;
using System.Diagnostics;

namespace Godot;

public static partial class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;

    public static double GetUnixTimeFromSystem() => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

    public static string GetDatetimeStringFromUnixTime(long unixTimeVal, bool useSpace = false) =>
        DateTime.UnixEpoch.AddSeconds(unixTimeVal).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss");

}
