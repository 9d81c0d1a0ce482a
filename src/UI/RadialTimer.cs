using Godot;
using Godot.Collections;

namespace QubeQraft.UI;

/// <summary>
/// A radial charge timer: a slim ring that depletes while an ability recharges and is full when ready.
/// Drawn as an arc synced to the remaining-cooldown fraction.
/// </summary>
public partial class RadialTimer : Control
{
    /// <summary>1 = fully charged/ready, 0 = just used (empty).</summary>
    public float Fraction = 1f;
    public Color RingColor = Colors.White;
    public bool ShowRing = true;

    public override void _Draw()
    {
        if (!ShowRing) return;
        var center = Size / 2f;
        // Inset by 2 px so the 3 px stroke stays inside the control; a 40x30 control gives radius
        // 13.
        float radius = Mathf.Min(Size.X, Size.Y) / 2f - 2f;
        // Too small for a visible ring.
        if (radius <= 1f) return;

        // Background track.
        DrawArc(center, radius, 0f, Mathf.Tau, 40, new Color(0f, 0f, 0f, 0.5f), 3f, true);
        // Charge arc (clockwise from top), scaled by fraction.
        float start = -Mathf.Pi / 2f;
        // The clamp keeps the sweep within one turn; Fraction 0.25 ends at angle 0, a quarter turn
        // clockwise from the top.
        float end = start + Mathf.Tau * Mathf.Clamp(Fraction, 0f, 1f);
        DrawArc(center, radius, start, end, 48, RingColor, 3f, true);
    }
}
