// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;
using System.Globalization;

namespace Godot;

public struct Vector3I : IEquatable<Vector3I>
{
    public int X;
    public int Y;
    public int Z;

    public Vector3I(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3I Zero => new(0, 0, 0);
    public static Vector3I Up => new(0, 1, 0);

    public static Vector3I operator +(Vector3I left, Vector3I right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3I operator -(Vector3I left, Vector3I right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3I operator *(Vector3I vec, int scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static bool operator ==(Vector3I left, Vector3I right) => left.Equals(right);
    public static bool operator !=(Vector3I left, Vector3I right) => !left.Equals(right);
    public static implicit operator Vector3(Vector3I value) => new(value.X, value.Y, value.Z);

    public override readonly bool Equals(object? obj) => obj is Vector3I other && Equals(other);
    public readonly bool Equals(Vector3I other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Z})");
}
