// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;

namespace Godot;

public sealed class StringName : IDisposable, IEquatable<StringName?>
{
    private readonly string _name;

    public StringName() { _name = ""; }
    public StringName(string name) { _name = name ?? ""; }

    public bool IsEmpty => _name.Length == 0;

    /// <summary>
    /// Nothing is freed here, where Godot's StringName releases its native string.
    /// </summary>
    public void Dispose() { }

    public override string ToString() => _name;

    public bool Equals(StringName? other) => other is not null && other._name == _name;
    public override bool Equals(object? obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _name.GetHashCode();

    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName from) => from?._name!;

    public static bool operator ==(StringName? left, StringName? right) =>
        left is null ? right is null : left.Equals(right);
    public static bool operator !=(StringName? left, StringName? right) => !(left == right);
}
