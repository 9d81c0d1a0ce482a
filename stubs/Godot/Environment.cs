// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain holders of the environment settings: nothing is rendered.
namespace Godot;

public partial class Environment : Resource
{
    public enum BGMode : long
    {
        ClearColor = 0,
        Color = 1,
        Sky = 2,
        Canvas = 3,
        Keep = 4,
        CameraFeed = 5,
        Max = 6,
    }

    public enum AmbientSource : long
    {
        Bg = 0,
        Disabled = 1,
        Color = 2,
        Sky = 3,
    }

    public enum FogModeEnum : long
    {
        Exponential = 0,
        Depth = 1,
    }

    public enum GlowBlendModeEnum : long
    {
        Additive = 0,
        Screen = 1,
        Softlight = 2,
        Replace = 3,
        Mix = 4,
    }

    public enum SdfgiyScale : long
    {
        Scale50Percent = 0,
        Scale75Percent = 1,
        Scale100Percent = 2,
    }

    public enum ToneMapper : long
    {
        Linear = 0,
        Reinhardt = 1,
        Filmic = 2,
        Aces = 3,
        Agx = 4,
    }

    /// <summary>
    /// The seven glow levels are stored but never read back, and nothing is rendered from them. An
    /// index outside 0 to 6 throws IndexOutOfRangeException here, whereas Godot reports an error
    /// and leaves the levels unchanged.
    /// </summary>
    private readonly float[] _glowLevels = new float[7];

    public Environment() { }

    /// <summary>
    /// Every property starts at its type's default (zero, false, null, or the default struct
    /// value). Godot starts several at other values, such as brightness, contrast, saturation,
    /// tonemap exposure and tonemap white at 1, and glow intensity at 0.8.
    /// </summary>
    public float AdjustmentBrightness { get; set; }
    public Texture? AdjustmentColorCorrection { get; set; }
    public float AdjustmentContrast { get; set; }
    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentSaturation { get; set; }
    public Color AmbientLightColor { get; set; }
    public float AmbientLightEnergy { get; set; }
    public float AmbientLightSkyContribution { get; set; }
    public AmbientSource AmbientLightSource { get; set; }
    public BGMode BackgroundMode { get; set; }
    public float FogAerialPerspective { get; set; }
    public float FogDensity { get; set; }
    public float FogDepthBegin { get; set; }
    public float FogDepthEnd { get; set; }
    public bool FogEnabled { get; set; }
    public float FogHeight { get; set; }
    public float FogHeightDensity { get; set; }
    public Color FogLightColor { get; set; }
    public FogModeEnum FogMode { get; set; }
    public float FogSkyAffect { get; set; }
    public float FogSunScatter { get; set; }
    public GlowBlendModeEnum GlowBlendMode { get; set; }
    public float GlowBloom { get; set; }
    public bool GlowEnabled { get; set; }
    public float GlowHdrThreshold { get; set; }
    public float GlowIntensity { get; set; }
    public float GlowStrength { get; set; }
    public float SdfgiBounceFeedback { get; set; }
    public int SdfgiCascades { get; set; }
    public bool SdfgiEnabled { get; set; }
    public float SdfgiEnergy { get; set; }
    public float SdfgiMinCellSize { get; set; }
    public float SdfgiNormalBias { get; set; }
    public bool SdfgiReadSkyLight { get; set; }
    public bool SdfgiUseOcclusion { get; set; }
    public SdfgiyScale SdfgiYScale { get; set; }
    public Sky? Sky { get; set; }
    public bool SsaoEnabled { get; set; }
    public float SsaoIntensity { get; set; }
    public float SsaoPower { get; set; }
    public float SsaoRadius { get; set; }
    public bool SsilEnabled { get; set; }
    public float SsilIntensity { get; set; }
    public float SsilRadius { get; set; }
    public float SsilSharpness { get; set; }
    public bool SsrEnabled { get; set; }
    public float SsrFadeIn { get; set; }
    public float SsrFadeOut { get; set; }
    public int SsrMaxSteps { get; set; }
    public float TonemapExposure { get; set; }
    public ToneMapper TonemapMode { get; set; }
    public float TonemapWhite { get; set; }
    public Color VolumetricFogAlbedo { get; set; }
    public float VolumetricFogAmbientInject { get; set; }
    public float VolumetricFogAnisotropy { get; set; }
    public float VolumetricFogDensity { get; set; }
    public float VolumetricFogDetailSpread { get; set; }
    public bool VolumetricFogEnabled { get; set; }
    public float VolumetricFogLength { get; set; }

    public void SetGlowLevel(int idx, float intensity) => _glowLevels[idx] = intensity;
}

public partial class WorldEnvironment : Node
{
    public WorldEnvironment() { }

    public Environment? Environment { get; set; }
}

public partial class Sky : Resource
{
    public Sky() { }

    public Material? SkyMaterial { get; set; }
}
