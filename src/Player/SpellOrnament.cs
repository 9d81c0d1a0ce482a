using Godot;

namespace QubeQraft.Player;

/// <summary>
/// Decorative flourish on a spell projectile: added as a child of the bolt, it
/// animates its own transform every frame.
/// Knobs: SpinDegPerSec (rotation speed), PulseAmp/PulseHz (scale breathing).
/// </summary>
public partial class SpellOrnament : Node3D
{
    public Vector3 SpinDegPerSec = Vector3.Zero; // continuous rotation
    public float PulseHz = 2.2f;
    public float PulseAmp;                       // 0..1 scale breathing

    private float _t;

    public override void _Process(double delta)
    {
        float d = (float)delta;
        _t += d;
        // Rotation is untouched when no spin is set.
        if (SpinDegPerSec != Vector3.Zero) RotationDegrees += SpinDegPerSec * d;
        // With PulseAmp 0, Scale is never written, so any scale given by the creator stays.
        if (PulseAmp > 0f)
        {
            // Scale swings between 1−PulseAmp and 1+PulseAmp, PulseHz times per second. For
            // example, 0.2 gives 0.8 to 1.2.
            float s = 1f + Mathf.Sin(_t * Mathf.Tau * PulseHz) * PulseAmp;
            Scale = Vector3.One * s;
        }
    }
}
