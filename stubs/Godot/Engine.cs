// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// No plugin singletons exist here (so store purchases stay unavailable) unless one is registered.
using System.Collections.Generic;

namespace Godot;

public static partial class Engine
{
    private static readonly Dictionary<string, GodotObject> Singletons = new();

    public static int MaxFps { get; set; }

    public static bool HasSingleton(StringName name)
    {
        lock (Singletons) return Singletons.ContainsKey(name);
    }

    public static GodotObject GetSingleton(StringName name)
    {
        lock (Singletons)
            if (Singletons.TryGetValue(name, out var o)) return o;
        GD.PushError($"Failed to retrieve non-existent singleton '{name}'.");
        return null!;
    }

    public static bool IsEditorHint() => false;

    // Frames per second of the running tree, from the length of its last frame.
    public static double GetFramesPerSecond()
    {
        var d = SceneTree.Current?.LastProcessDelta ?? 0;
        return d > 0 ? 1.0 / d : 0;
    }

}
