using System.Collections.Generic;
using Godot;

namespace QubeQraft.UI;

/// <summary>
/// Hit-direction flash: a red arc on a ring around the screen centre, pointing where the damage
/// came from, fading out in under a second.
/// </summary>
public partial class DamageIndicator : Control
{
    private const float Life = 0.9f;
    private const float HalfWidth = 0.42f;   // half the arc, in radians

    // Each hit keeps its own angle and age, so hits from two sides show at once.
    private readonly List<(float Angle, float Age)> _hits = new();

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    /// <summary>angleRad: 0 = straight ahead, positive = to the right.</summary>
    public void Hit(float angleRad)
    {
        // A new hit close to an old one restarts it instead of stacking arcs.
        for (int i = 0; i < _hits.Count; i++)
        {
            if (Mathf.Abs(Mathf.AngleDifference(_hits[i].Angle, angleRad)) < HalfWidth)
            {
                _hits[i] = (angleRad, 0f);
                QueueRedraw();
                return;
            }
        }
        _hits.Add((angleRad, 0f));
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (_hits.Count == 0) return;
        for (int i = _hits.Count - 1; i >= 0; i--)
        {
            float age = _hits[i].Age + (float)delta;
            if (age >= Life) _hits.RemoveAt(i);
            else _hits[i] = (_hits[i].Angle, age);
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        var size = Size;
        var center = size / 2f;
        float radius = Mathf.Min(size.X, size.Y) * 0.36f;
        foreach (var (angle, age) in _hits)
        {
            float alpha = 0.85f * (1f - age / Life);
            // Screen angles run clockwise from +X; "ahead" is up, so 0 maps to -90°.
            float mid = angle - Mathf.Pi / 2f;
            DrawArc(center, radius, mid - HalfWidth, mid + HalfWidth, 24, new Color(0.9f, 0.08f, 0.05f, alpha), 10f, true);
            DrawArc(center, radius - 9f, mid - HalfWidth * 0.6f, mid + HalfWidth * 0.6f, 16, new Color(1f, 0.3f, 0.2f, alpha * 0.6f), 4f, true);
        }
    }
}
