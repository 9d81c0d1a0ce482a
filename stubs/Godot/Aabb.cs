// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;

namespace Godot;

public struct Aabb : IEquatable<Aabb>
{
    private Vector3 _position;
    private Vector3 _size;

    public Aabb(Vector3 position, Vector3 size)
    {
        _position = position;
        _size = size;
    }

    public Vector3 Position
    {
        readonly get => _position;
        set => _position = value;
    }

    public Vector3 Size
    {
        readonly get => _size;
        set => _size = value;
    }

    public readonly Vector3 GetCenter() => _position + _size * 0.5f;

    // The smallest box holding both boxes.
    public readonly Aabb Merge(Aabb with)
    {
        Vector3 end = _position + _size, withEnd = with._position + with._size;
        var min = new Vector3(MathF.Min(_position.X, with._position.X), MathF.Min(_position.Y, with._position.Y), MathF.Min(_position.Z, with._position.Z));
        var max = new Vector3(MathF.Max(end.X, withEnd.X), MathF.Max(end.Y, withEnd.Y), MathF.Max(end.Z, withEnd.Z));
        return new Aabb(min, max - min);
    }

    public static bool operator ==(Aabb left, Aabb right) => left.Equals(right);
    public static bool operator !=(Aabb left, Aabb right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Aabb other && Equals(other);
    public readonly bool Equals(Aabb other) => _position == other._position && _size == other._size;
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
}
