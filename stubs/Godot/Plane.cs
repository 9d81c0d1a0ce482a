// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain holder: the game does not compute with it; Variant carries it.
using System;

namespace Godot;

public struct Plane : IEquatable<Plane>
{
    private Vector3 _normal;
    private float _d;

    public Plane(Vector3 normal, float d)
    {
        _normal = normal;
        _d = d;
    }

    public Vector3 Normal
    {
        readonly get => _normal;
        set => _normal = value;
    }

    public float D
    {
        readonly get => _d;
        set => _d = value;
    }

    public static bool operator ==(Plane left, Plane right) => left.Equals(right);
    public static bool operator !=(Plane left, Plane right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Plane other && Equals(other);
    public readonly bool Equals(Plane other) => _normal == other._normal && _d == other._d;
    public override readonly int GetHashCode() => HashCode.Combine(_normal, _d);
}
