/*
 * Keeps one particle emitter hovering above a target node so weather particles always surround it.
 * SetWeather creates the emitter on first use, rebuilds its materials on each change, and hides it
 * instead of freeing it when weather stops. Setup must supply the target before _Process can
 * follow it. Particles are simulated in world space, so they stay put as the box moves.
 */
using Godot;

namespace QubeQraft.World;

/// <summary>
/// Ambient weather particles in a box that follows a target node. The owner picks the
/// kind (see <see cref="KindFromKey"/>) and the particle amount through <see cref="SetWeather"/>.
/// </summary>
public partial class WeatherManager : Node3D
{
    public enum Kind { None, Motes, Snow, Embers, Ash, Spores, Toxic, Dust, Sparkle, Bubbles }

    const float BoxXZ = 18f, Above = 9f;

    Node3D _target;
    GpuParticles3D _p;
    Kind _kind = Kind.None;
    /// <summary>
    /// Starts at -1 so the first SetWeather call with a non-negative amount never matches and is
    /// never skipped.
    /// </summary>
    int _amount = -1;

    /// <summary>
    /// Matching is exact and case-sensitive; any other string, including null, gives None, and no
    /// key gives Bubbles.
    /// </summary>
    public static Kind KindFromKey(string key) => key switch
    {
        "motes" => Kind.Motes,
        "snow" => Kind.Snow,
        "embers" => Kind.Embers,
        "ash" => Kind.Ash,
        "spores" => Kind.Spores,
        "toxic" => Kind.Toxic,
        "dust" => Kind.Dust,
        "sparkle" => Kind.Sparkle,
        _ => Kind.None
    };

    public void Setup(Node3D target) => _target = target;

    public override void _Process(double delta)
    {
        // Does nothing until an emitter exists, and stops following once the target is freed.
        if (_target != null && _p != null && GodotObject.IsInstanceValid(_target))
            GlobalPosition = _target.GlobalPosition + Vector3.Up * Above;
    }

    public void SetWeather(Kind kind, int amount)
    {
        // Skipping unchanged requests avoids building new materials on every call.
        if (kind == _kind && amount == _amount) return;
        _kind = kind; _amount = amount;
        if (kind == Kind.None || amount <= 0)
        {
            // The emitter is kept for reuse, so a later non-empty request only reconfigures it.
            if (_p != null) { _p.Emitting = false; _p.Visible = false; }
            return;
        }
        if (_p == null) _p = NewParticles();
        Configure(_p, kind, amount);
        _p.Visible = true;
        _p.Emitting = true;
    }

    GpuParticles3D NewParticles()
    {
        // With LocalCoords off, particles already emitted stay where they spawned while the node
        // follows the target.
        var p = new GpuParticles3D
        {
            Name = "WeatherParticles",
            LocalCoords = false,
            VisibilityAabb = new Aabb(new Vector3(-BoxXZ, -2f * Above, -BoxXZ), new Vector3(2f * BoxXZ, 4f * Above, 2f * BoxXZ)),
        };
        AddChild(p);
        return p;
    }

    static void Configure(GpuParticles3D p, Kind kind, int amount)
    {
        // Per-kind parameters: lifetime, gravity, direction, spread, velocity range, particle size, colour, emission.
        float lifetime; Vector3 gravity, dir; float spread, vmin, vmax, grav; Color col; bool emissive = false;
        switch (kind)
        {
            // A positive gravity Y, as for embers, spores and sparkle, makes particles drift
            // upward.
            case Kind.Snow: lifetime = 7f; gravity = new Vector3(0, -1.4f, 0); dir = Vector3.Down; spread = 25f; vmin = 0.3f; vmax = 1.0f; grav = 0.13f; col = new Color(0.95f, 0.97f, 1f, 0.9f); break;
            case Kind.Embers: lifetime = 4.5f; gravity = new Vector3(0, 1.1f, 0); dir = Vector3.Up; spread = 35f; vmin = 0.4f; vmax = 1.4f; grav = 0.09f; col = new Color(1f, 0.55f, 0.18f, 0.95f); emissive = true; break;
            case Kind.Ash: lifetime = 8f; gravity = new Vector3(0, -0.5f, 0); dir = Vector3.Down; spread = 60f; vmin = 0.2f; vmax = 0.7f; grav = 0.10f; col = new Color(0.25f, 0.24f, 0.28f, 0.8f); break;
            case Kind.Spores: lifetime = 9f; gravity = new Vector3(0, 0.15f, 0); dir = Vector3.Up; spread = 90f; vmin = 0.1f; vmax = 0.5f; grav = 0.08f; col = new Color(0.55f, 0.9f, 0.45f, 0.75f); emissive = true; break;
            case Kind.Toxic: lifetime = 8f; gravity = new Vector3(0, -0.35f, 0); dir = Vector3.Down; spread = 80f; vmin = 0.15f; vmax = 0.6f; grav = 0.14f; col = new Color(0.55f, 0.72f, 0.2f, 0.65f); break;
            case Kind.Dust: lifetime = 12f; gravity = new Vector3(0, -0.06f, 0); dir = Vector3.Down; spread = 120f; vmin = 0.03f; vmax = 0.25f; grav = 0.06f; col = new Color(0.82f, 0.84f, 0.9f, 0.55f); break;
            case Kind.Sparkle: lifetime = 10f; gravity = new Vector3(0, 0.02f, 0); dir = Vector3.Up; spread = 180f; vmin = 0.04f; vmax = 0.30f; grav = 0.07f; col = new Color(0.72f, 0.55f, 1.0f, 0.70f); emissive = true; break;
            // Motes, Bubbles and None all take these values.
            default: lifetime = 9f; gravity = new Vector3(0, -0.05f, 0); dir = Vector3.Up; spread = 180f; vmin = 0.05f; vmax = 0.4f; grav = 0.04f; col = new Color(0.92f, 0.94f, 0.82f, 0.28f); break;
        }

        var pm = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(BoxXZ, Above / 1.5f, BoxXZ),
            Direction = dir,
            Spread = spread,
            Gravity = gravity,
            InitialVelocityMin = vmin,
            InitialVelocityMax = vmax,
            ScaleMin = 0.6f, ScaleMax = 1.3f,
            Color = col,
        };

        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            VertexColorUseAsAlbedo = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = Colors.White,
        };
        if (emissive)
        {
            mat.EmissionEnabled = true;
            // Alpha is forced to 1 so the glow stays at full strength however transparent the
            // particle colour is.
            mat.Emission = new Color(col.R, col.G, col.B, 1f);
            mat.EmissionEnergyMultiplier = 2.2f;
        }

        // Motes use a third of the requested amount, at least one particle.
        p.Amount = kind == Kind.Motes ? Mathf.Max(1, amount / 3) : amount;
        p.Lifetime = lifetime;
        // Simulating one full lifetime in advance makes the area look already filled instead of
        // slowly building up.
        p.Preprocess = lifetime;
        p.ProcessMaterial = pm;
        p.DrawPass1 = new QuadMesh { Size = new Vector2(grav, grav), Material = mat };
    }
}
