// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
namespace Godot;

public class Noise : Resource
{
    internal Noise() { }

    // Values lie about in -1..1. Reading is safe from several threads at once.
    public float GetNoise2D(float x, float y) => Sample2D(x, y);

    public float GetNoise3D(float x, float y, float z) => Sample3D(x, y, z);

    internal virtual float Sample2D(float x, float y) => 0f;

    internal virtual float Sample3D(float x, float y, float z) => 0f;
}
