// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
namespace Godot;

public enum Side : long
{
    Left = 0,
    Top = 1,
    Right = 2,
    Bottom = 3,
}
