// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0f, 0f);
    public static Vector2 One => new(1f, 1f);

    public readonly Vector2 Abs() => new(MathF.Abs(X), MathF.Abs(Y));
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();

    public readonly Vector2 MoveToward(Vector2 to, float delta)
    {
        Vector2 v = to - this;
        float len = v.Length();
        return len <= delta || len < Mathf.Epsilon ? to : this + v / len * delta;
    }

    public readonly Vector2 Normalized()
    {
        float l = LengthSquared();
        if (l == 0f) return this;
        l = MathF.Sqrt(l);
        return new Vector2(X / l, Y / l);
    }

    // Counter-clockwise in a y-up frame (clockwise on screen, where y points down).
    public readonly Vector2 Rotated(float angle)
    {
        float s = MathF.Sin(angle), c = MathF.Cos(angle);
        return new Vector2(X * c - Y * s, X * s + Y * c);
    }

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y})");
}
