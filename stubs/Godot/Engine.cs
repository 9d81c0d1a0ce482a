// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// No plugin singletons exist here, so store purchases stay unavailable.

namespace Godot;

public static partial class Engine
{
    public static int MaxFps { get; set; }

    public static bool HasSingleton(StringName name) => false;

    public static GodotObject GetSingleton(StringName name)
    {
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
