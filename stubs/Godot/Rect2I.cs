// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;
using System.Globalization;

namespace Godot;

public struct Rect2I : IEquatable<Rect2I>
{
    private Vector2I _position;
    private Vector2I _size;

    public Rect2I(int x, int y, int width, int height)
    {
        _position = new Vector2I(x, y);
        _size = new Vector2I(width, height);
    }

    public Vector2I Position
    {
        readonly get => _position;
        set => _position = value;
    }

    public Vector2I Size
    {
        readonly get => _size;
        set => _size = value;
    }

    public static bool operator ==(Rect2I left, Rect2I right) => left.Equals(right);
    public static bool operator !=(Rect2I left, Rect2I right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Rect2I other && Equals(other);
    public readonly bool Equals(Rect2I other) => _position == other._position && _size == other._size;
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"{_position}, {_size}");
}
