// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// The command line comes from the host (EngineLoop); the system is "Linux". Feature tags are the
// platform's, and "debug" when the stand-in is built in the Debug configuration (as `dotnet run`
// builds it), as Godot's debug template has it and its release template doesn't.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Godot;

public static partial class OS
{
    internal static readonly HashSet<string> Features = new(DefaultFeatures());

    internal static IEnumerable<string> DefaultFeatures()
    {
        yield return "linux";
        yield return "pc";
        yield return "64";
        yield return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x86_64";
#if DEBUG
        yield return "debug";
#endif
    }

    // The command line the host gave the running tree (EngineLoop.Start).
    public static string[] GetCmdlineArgs() => SceneTree.Current?.CmdlineArgs.ToArray() ?? System.Array.Empty<string>();

    public static string[] GetCmdlineUserArgs() => SceneTree.Current?.CmdlineUserArgs.ToArray() ?? System.Array.Empty<string>();

    public static string GetName() => "Linux";

    public static bool HasFeature(string tagName)
    {
        lock (Features) return Features.Contains(tagName);
    }

    public static string GetExecutablePath() => System.Environment.ProcessPath ?? "";

    public static int GetProcessId() => System.Environment.ProcessId;

    // The process's memory stands in for the engine's own allocations.
    public static ulong GetStaticMemoryUsage() => (ulong)System.Environment.WorkingSet;

    public static ulong GetStaticMemoryPeakUsage()
    {
        using var p = Process.GetCurrentProcess();
        return (ulong)p.PeakWorkingSet64;
    }

    public static int CreateProcess(string path, string[] arguments, bool openConsole = false)
    {
        try
        {
            var psi = new ProcessStartInfo(path) { UseShellExecute = false };
            foreach (var a in arguments) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            return p?.Id ?? -1;
        }
        catch (Exception e)
        {
            GD.PushError($"Could not create child process: {path} ({e.Message})");
            return -1;
        }
    }

    // Nothing is opened here (no desktop); the request is logged.
    public static Error ShellOpen(string uri)
    {
        GD.Print("OS.ShellOpen: " + uri);
        return Error.Ok;
    }

    public static string GetKeycodeString(Key code)
    {
        var key = code & (Key)(long)KeyModifierMask.CodeMask;
        var mods = (KeyModifierMask)((long)code & (long)KeyModifierMask.ModifierMask);
        string name = key switch
        {
            Key.None => "",
            >= Key.A and <= Key.Z => ((char)key).ToString(),
            >= Key.Key0 and <= Key.Key9 => ((char)key).ToString(),
            _ => Enum.IsDefined(key) ? key.ToString() : "",
        };
        string prefix = "";
        if (mods.HasFlag(KeyModifierMask.MaskCtrl)) prefix += "Ctrl+";
        if (mods.HasFlag(KeyModifierMask.MaskShift)) prefix += "Shift+";
        if (mods.HasFlag(KeyModifierMask.MaskAlt)) prefix += "Alt+";
        if (mods.HasFlag(KeyModifierMask.MaskMeta)) prefix += "Meta+";
        return prefix + name;
    }
}
