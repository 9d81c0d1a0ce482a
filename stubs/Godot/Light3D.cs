// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain holders of the light settings: nothing is lit.
namespace Godot;

public partial class Light3D : VisualInstance3D
{
    internal Light3D() { }

    public Color LightColor { get; set; } = new(1f, 1f, 1f, 1f);
    public float LightEnergy { get; set; } = 1f;
    public float LightAngularDistance { get; set; }
    public bool ShadowEnabled { get; set; }
    public float ShadowBias { get; set; } = 0.1f;
    public float ShadowNormalBias { get; set; } = 1f;
    public float ShadowBlur { get; set; } = 1f;
    public float ShadowOpacity { get; set; } = 1f;
}

public partial class OmniLight3D : Light3D
{
    public OmniLight3D() { }

    public float OmniRange { get; set; } = 5f;
    public float OmniAttenuation { get; set; } = 1f;
}

public partial class DirectionalLight3D : Light3D
{
    public enum ShadowMode : long
    {
        Orthogonal = 0,
        Parallel2Splits = 1,
        Parallel4Splits = 2,
    }

    public enum SkyModeEnum : long
    {
        LightAndSky = 0,
        LightOnly = 1,
        SkyOnly = 2,
    }

    public DirectionalLight3D() { }

    public ShadowMode DirectionalShadowMode { get; set; } = ShadowMode.Parallel4Splits;
    public bool DirectionalShadowBlendSplits { get; set; }
    public float DirectionalShadowMaxDistance { get; set; } = 100f;
    public SkyModeEnum SkyMode { get; set; }
}
