// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// There is no display: the server is "headless", window calls keep plain values (the window size
// is the root window's), and the clipboard is a string in memory.
namespace Godot;

public static partial class DisplayServer
{
    public enum WindowMode : long
    {
        Windowed = 0,
        Minimized = 1,
        Maximized = 2,
        Fullscreen = 3,
        ExclusiveFullscreen = 4,
    }

    public enum VSyncMode : long
    {
        Disabled = 0,
        Enabled = 1,
        Adaptive = 2,
        Mailbox = 3,
    }

    private static string _clipboard = "";
    private static WindowMode _mode;
    private static VSyncMode _vsync = VSyncMode.Enabled;
    private static Vector2I _size = new(1152, 648);

    public static string GetName() => "headless";

    public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";

    public static Vector2I WindowGetSize(int windowId = 0) => SceneTree.Current?.Root.Size ?? _size;

    public static void WindowSetSize(Vector2I size, int windowId = 0)
    {
        _size = size;
        var root = SceneTree.Current?.Root;
        if (root != null) root.Size = size;
    }

    public static WindowMode WindowGetMode(int windowId = 0) => _mode;

    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;

    public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0) => _vsync = vsyncMode;

}
