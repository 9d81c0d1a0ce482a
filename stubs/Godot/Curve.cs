// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain holder: the points are kept sorted by x; nothing samples them here.
using System.Collections.Generic;

namespace Godot;

public class Curve : Resource
{
    public enum TangentMode
    {
        Free = 0,
        Linear = 1,
        ModeCount = 2
    }

    private readonly List<Vector2> _points = new();

    public Curve() { }

    // Returns the index the point got.
    public int AddPoint(Vector2 position, float leftTangent = 0f, float rightTangent = 0f,
        TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
    {
        int i = 0;
        while (i < _points.Count && _points[i].X <= position.X) i++;
        _points.Insert(i, position);
        return i;
    }
}
