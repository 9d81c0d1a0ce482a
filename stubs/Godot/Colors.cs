// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
namespace Godot;

public static class Colors
{
    public static Color Black => new(0f, 0f, 0f, 1f);
    public static Color White => new(1f, 1f, 1f, 1f);
    public static Color Transparent => new(1f, 1f, 1f, 0f);
}
