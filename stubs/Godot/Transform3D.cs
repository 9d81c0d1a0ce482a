// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;
using System.Globalization;

namespace Godot;

public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin)
    {
        Basis = basis;
        Origin = origin;
    }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    // Inverse of any invertible basis plus translation.
    public readonly Transform3D AffineInverse()
    {
        Basis inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }

    public static Transform3D operator *(Transform3D left, Transform3D right)
        => new(left.Basis * right.Basis, left.Basis * right.Origin + left.Origin);

    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;

    // The axis-aligned box around the transformed corners of the box.
    public static Aabb operator *(Transform3D transform, Aabb aabb)
    {
        Vector3 p = aabb.Position, s = aabb.Size;
        Vector3 min = transform * p, max = min;
        for (int i = 1; i < 8; i++)
        {
            Vector3 c = transform * new Vector3(p.X + ((i & 1) != 0 ? s.X : 0f), p.Y + ((i & 2) != 0 ? s.Y : 0f), p.Z + ((i & 4) != 0 ? s.Z : 0f));
            min = new Vector3(MathF.Min(min.X, c.X), MathF.Min(min.Y, c.Y), MathF.Min(min.Z, c.Z));
            max = new Vector3(MathF.Max(max.X, c.X), MathF.Max(max.Y, c.Y), MathF.Max(max.Z, c.Z));
        }
        return new Aabb(min, max - min);
    }

    public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
    public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Transform3D other && Equals(other);
    public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]");
}
