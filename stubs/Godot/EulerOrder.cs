// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
namespace Godot;

public enum EulerOrder
{
    Xyz = 0,
    Xzy = 1,
    Yxz = 2,
    Yzx = 3,
    Zxy = 4,
    Zyx = 5
}
