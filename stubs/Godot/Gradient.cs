// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain holder: two points (black at 0, white at 1) whose colours can be set.
using System.Collections.Generic;

namespace Godot;

public class Gradient : Resource
{
    private readonly List<(float Offset, Color Color)> _points = new() { (0f, new Color(0f, 0f, 0f, 1f)), (1f, new Color(1f, 1f, 1f, 1f)) };

    public Gradient() { }

    public void SetColor(int point, Color color)
    {
        if (point >= 0 && point < _points.Count) _points[point] = (_points[point].Offset, color);
    }
}
