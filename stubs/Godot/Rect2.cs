// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;
using System.Globalization;

namespace Godot;

public struct Rect2 : IEquatable<Rect2>
{
    private Vector2 _position;
    private Vector2 _size;

    public Rect2(Vector2 position, Vector2 size)
    {
        _position = position;
        _size = size;
    }

    public Vector2 Position
    {
        readonly get => _position;
        set => _position = value;
    }

    public Vector2 Size
    {
        readonly get => _size;
        set => _size = value;
    }

    public readonly Vector2 End => _position + _size;

    // The start edges are inside, the end edges are not.
    public readonly bool HasPoint(Vector2 point)
        => point.X >= _position.X && point.Y >= _position.Y
        && point.X < _position.X + _size.X && point.Y < _position.Y + _size.Y;

    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Rect2 other && Equals(other);
    public readonly bool Equals(Rect2 other) => _position == other._position && _size == other._size;
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"{_position}, {_size}");
}
