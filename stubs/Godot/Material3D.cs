// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain holders of the 3D material settings: nothing is rendered.
using System.Collections.Generic;

namespace Godot;

public partial class BaseMaterial3D : Material
{
    public enum TransparencyEnum : long
    {
        Disabled = 0,
        Alpha = 1,
        AlphaScissor = 2,
        AlphaHash = 3,
        AlphaDepthPrePass = 4,
        Max = 5,
    }

    public enum ShadingModeEnum : long
    {
        Unshaded = 0,
        PerPixel = 1,
        PerVertex = 2,
        Max = 3,
    }

    public enum BlendModeEnum : long
    {
        Mix = 0,
        Add = 1,
        Sub = 2,
        Mul = 3,
        PremultAlpha = 4,
    }

    public enum CullModeEnum : long
    {
        Back = 0,
        Front = 1,
        Disabled = 2,
    }

    public enum TextureFilterEnum : long
    {
        Nearest = 0,
        Linear = 1,
        NearestWithMipmaps = 2,
        LinearWithMipmaps = 3,
        NearestWithMipmapsAnisotropic = 4,
        LinearWithMipmapsAnisotropic = 5,
        Max = 6,
    }

    public enum BillboardModeEnum : long
    {
        Disabled = 0,
        Enabled = 1,
        FixedY = 2,
        Particles = 3,
    }

    internal BaseMaterial3D() { }

    public TransparencyEnum Transparency { get; set; }
    public ShadingModeEnum ShadingMode { get; set; }
    public BlendModeEnum BlendMode { get; set; }
    public CullModeEnum CullMode { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
    public Texture2D? AlbedoTexture { get; set; }
    public float Metallic { get; set; }
    public float Roughness { get; set; } = 1f;
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = new(0f, 0f, 0f, 1f);
    public float EmissionEnergyMultiplier { get; set; } = 1f;
    public Texture2D? EmissionTexture { get; set; }
    public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.LinearWithMipmaps;
    public bool DisableReceiveShadows { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public Color AlbedoColor { get; set; } = new(1f, 1f, 1f, 1f);
}

public partial class StandardMaterial3D : BaseMaterial3D
{
    public StandardMaterial3D() { }
}

// The shader parameters are kept by name.
public partial class ShaderMaterial : Material
{
    private readonly Dictionary<StringName, Variant> _parameters = new();

    public ShaderMaterial() { }

    public Shader? Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value) => _parameters[param] = value;
}

public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum : long
    {
        Point = 0,
        Sphere = 1,
        SphereSurface = 2,
        Box = 3,
        Points = 4,
        DirectedPoints = 5,
        Ring = 6,
        Max = 7,
    }

    public ParticleProcessMaterial() { }

    public Color Color { get; set; } = new(1f, 1f, 1f, 1f);
    public Vector3 Direction { get; set; } = new(1f, 0f, 0f);
    public Vector3 EmissionBoxExtents { get; set; } = new(1f, 1f, 1f);
    public EmissionShapeEnum EmissionShape { get; set; }
    public Vector3 Gravity { get; set; } = new(0f, -9.8f, 0f);
    public float InitialVelocityMax { get; set; }
    public float InitialVelocityMin { get; set; }
    public float ScaleMax { get; set; } = 1f;
    public float ScaleMin { get; set; } = 1f;
    public float Spread { get; set; } = 45f;
}
