// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;

namespace Godot;

public sealed class NodePath : IDisposable, IEquatable<NodePath?>
{
    private readonly string _path;

    public NodePath() { _path = ""; }
    public NodePath(string path) { _path = path ?? ""; }

    private string[] Names()
    {
        var p = _path;
        var colon = p.IndexOf(':');
        if (colon >= 0) p = p.Substring(0, colon);
        return p.Split('/', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// This stub's Dispose does nothing because it holds only a managed string, while Godot's
    /// NodePath.Dispose frees the native path it wraps.
    /// </summary>
    public void Dispose() { }

    public override string ToString() => _path;

    public bool Equals(NodePath? other) => other is not null && other._path == _path;
    public override bool Equals(object? obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();

    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from?._path!;

    public static bool operator ==(NodePath? left, NodePath? right) =>
        left is null ? right is null : left.Equals(right);
    public static bool operator !=(NodePath? left, NodePath? right) => !(left == right);
}
