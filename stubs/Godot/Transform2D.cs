// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain holder: the game does not compute with it; Variant carries it.
using System;

namespace Godot;

public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos)
    {
        X = xAxis;
        Y = yAxis;
        Origin = originPos;
    }

    public static bool operator ==(Transform2D left, Transform2D right) => left.Equals(right);
    public static bool operator !=(Transform2D left, Transform2D right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Transform2D other && Equals(other);
    public readonly bool Equals(Transform2D other) => X == other.X && Y == other.Y && Origin == other.Origin;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
}
