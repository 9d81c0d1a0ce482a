// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain holder: the game does not compute with it; Variant carries it.
using System;

namespace Godot;

public struct Vector4 : IEquatable<Vector4>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Vector4(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public static bool operator ==(Vector4 left, Vector4 right) => left.Equals(right);
    public static bool operator !=(Vector4 left, Vector4 right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Vector4 other && Equals(other);
    public readonly bool Equals(Vector4 other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
}
