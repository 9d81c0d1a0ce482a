// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain holders of the particle settings: no particle is simulated or drawn.
namespace Godot;

public partial class CpuParticles3D : GeometryInstance3D
{
    public CpuParticles3D() { }

    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1.0;
    public bool OneShot { get; set; }
    public float Explosiveness { get; set; }
    public bool LocalCoords { get; set; }
    public Mesh? Mesh { get; set; }
    public Vector3 Direction { get; set; } = new(1f, 0f, 0f);
    public float Spread { get; set; } = 45f;
    public Vector3 Gravity { get; set; } = new(0f, -9.8f, 0f);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public float ScaleAmountMin { get; set; } = 1f;
    public float ScaleAmountMax { get; set; } = 1f;
    public Curve? ScaleAmountCurve { get; set; }
    public Color Color { get; set; } = new(1f, 1f, 1f, 1f);
}

public partial class GpuParticles3D : GeometryInstance3D
{
    public GpuParticles3D() { }

    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1.0;
    public double Preprocess { get; set; }
    public bool LocalCoords { get; set; }
    public Material? ProcessMaterial { get; set; }
    public Mesh? DrawPass1 { get; set; }
    /// <summary>
    /// This stub starts with an empty box at the origin, unlike Godot, which starts GPUParticles3D
    /// at position (-4, -4, -4) with size (8, 8, 8).
    /// </summary>
    public Aabb VisibilityAabb { get; set; }
}
