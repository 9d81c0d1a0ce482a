using Godot;

namespace QubeQraft.Player;

/// <summary>Pocisk czaru: kula lecąca z gracza do celu, na końcu wywołuje callback uderzenia.</summary>
public partial class SpellBolt : Node3D
{
    private Node3D? _target;            // null → leci w _aim (cel zniknął / nie ma)
    private Vector3 _aim;
    private Vector3 _vel;
    private float _speed, _turn, _life;
    private float _gravity;             // m/s² w dół; 0 = prosta (kula ognia)
    private System.Action<Vector3, bool>? _onImpact;
    private bool _done;
    private float _orbitAngle;

    /// <summary>
    /// A full lap plus 0.3π (about 7.23 rad, 414°) of continuous circling before the bolt gives up
    /// and lands.
    /// </summary>
    private const float MaxOrbitAngle = 2f * Mathf.Pi + Mathf.Pi * 0.3f;

    /// <param name="threshold">czas życia w sekundach; po nim pocisk ląduje w celu.</param>
    /// <param name="arc">0 = prosta (kula ognia); &gt;0 = ukośna parabola w trakcie startu,
    /// potem przejście w naprowadzanie prosto na cel/miejsce.</param>
    public void Launch(Vector3 dir, float speed, float turn, Node3D? target, Vector3 aim, float threshold, System.Action<Vector3, bool> onImpact, float arc = 0f)
    {
        // A zero or near-zero direction would give no heading, so fall back to Forward; the speed
        // is applied either way.
        _vel = dir.LengthSquared() > 1e-6f ? dir.Normalized() * speed : Vector3.Forward * speed;
        _speed = speed; _turn = turn; _target = target; _aim = aim; _life = threshold; _onImpact = onImpact; _gravity = arc;
    }

    public override void _Process(double delta)
    {
        // Stays set after Arrive, so no later frame can move the bolt or fire the impact a second
        // time.
        if (_done) return;
        float dt = (float)delta;
        _life -= dt;

        // Aim 0.9 up from the target's origin. A freed target fails IsInstanceValid, and the bolt
        // then flies to _aim.
        var goal = (_target != null && GodotObject.IsInstanceValid(_target)) ? _target.GlobalPosition + Vector3.Up * 0.9f : _aim;
        var pos = GlobalPosition;
        var toG = goal - pos;
        float dist = toG.Length();

        if (_gravity > 0f)
        {
            // Lobbed arc: initial velocity is set by the caster and gravity bends it.
            // Once it's falling we steer toward the goal — that's the
            // "glide onto the target" look.
            _vel.Y -= _gravity * dt;
            // Steering starts only once the bolt is falling, so the launch arc stays intact. The
            // dist check avoids dividing by zero.
            if (_vel.Y < 0f && dist > 0.001f)
                _vel = SteerToward(_vel, (toG / dist) * _vel.Length(), _turn * dt);

            // Safety net: if the bolt is far below aim, just arrive — no wandering.
            if (pos.Y < (_aim.Y - 2.5f)) { Arrive(pos, false); return; }
        }
        else if (dist > 0.001f)
        {
            // "Straight" (fire ball): homes in at constant speed. If it keeps circling
            // the goal inside its turn radius for more than a full lap, it arrives anyway.
            float orbitR = _turn > 0.01f ? _speed / _turn : 0f;
            // The turn radius is speed/turn. For example, speed 20 and turn 4 give 5 m, so laps
            // count within 7.5 m. With turn ≤ 0.01 the radius is 0 and no lap is ever counted.
            if (dist < orbitR * 1.5f)
            {
                _orbitAngle += _turn * dt;
                if (_orbitAngle >= MaxOrbitAngle)
                {
                    // Counts as a hit if the target is still valid, even though the bolt never
                    // touched it.
                    Arrive(goal, _target != null && GodotObject.IsInstanceValid(_target));
                    return;
                }
            }
            else
            {
                // Leaving the band resets the count, so only uninterrupted circling triggers the
                // forced arrival.
                _orbitAngle = 0f;
            }
            _vel = SteerToward(_vel, (toG / dist) * _speed, _turn * dt);
        }
        if (_vel.LengthSquared() > 0.0001f)
        {
            var fwd = _vel.Normalized();
            // LookAt needs an up vector that is not parallel to forward. Near-vertical flight uses
            // Right.
            var up = Mathf.Abs(fwd.Dot(Vector3.Up)) > 0.99f ? Vector3.Right : Vector3.Up;
            LookAt(GlobalPosition + fwd, up);
        }
        var step = _vel * dt;
        // Lands when this frame's step would reach or pass the goal, which prevents overshooting
        // back and forth.
        bool arrived = step.Length() >= dist;
        if (_life <= 0f || arrived)
        {
            GlobalPosition = goal; // snap exactly onto the goal
            // Running out of life still snaps the bolt to the goal, but it never counts as a hit.
            bool hit = arrived && _target != null && GodotObject.IsInstanceValid(_target);
            Arrive(goal, hit);
            return;
        }
        GlobalPosition = pos + step;
    }

    /// <summary>
    /// The callback runs before QueueFree and at most once.
    /// </summary>
    private void Arrive(Vector3 at, bool hitTarget)
    {
        if (_done) return;
        _done = true;
        _onImpact?.Invoke(at, hitTarget);
        QueueFree();
    }

    /// <summary>Steer the velocity vector toward a target vector at a capped angular rate.</summary>
    private static Vector3 SteerToward(Vector3 vel, Vector3 desired, float maxRad)
    {
        float vLen = vel.Length(), dLen = desired.Length();
        // With no direction to rotate from, take the desired vector as is.
        if (vLen < 1e-4f || dLen < 1e-4f) return desired;
        var v = vel / vLen; var d = desired / dLen;
        // Float drift can push the dot product just past ±1, which would make Acos return NaN.
        float ang = Mathf.Acos(Mathf.Clamp(v.Dot(d), -1f, 1f));
        if (ang <= maxRad) return desired;
        var axis = v.Cross(d);
        // Only exactly opposite vectors reach this line. Their cross product is zero, so Up serves
        // as an arbitrary axis.
        axis = axis.LengthSquared() < 1e-6f ? Vector3.Up : axis.Normalized();
        // The direction turns by at most maxRad, while the length always becomes desired's length.
        return v.Rotated(axis, maxRad) * dLen;
    }
}
