/*
 * Resolves a quality level into a full set of render settings and pushes those settings into the
 * engine. ApplyPreset writes one complete row of values into Settings through Set. ApplyViewport
 * and ApplyEnvironment then read Settings, Tier and VisualStyle.Current and apply them to the
 * viewport, the sun, the environment and global RenderingServer state. ApplyPreset must run before
 * the two Apply methods, or they push the old values. Tier-gated choices read
 * Settings.QualityPreset live, so a hand-edited Custom setup is treated as Ultra.
 */
using Godot;
using QubeQraft.Mobs;

namespace QubeQraft.Core;

/// <summary>
/// Resolves a quality level (preset ladder Ultra Low-Low-Medium-High-Ultra-Extreme-Insane,
/// plus Custom) into concrete render settings: shadow/AA/SSAO/bloom/fog plus the
/// detail-style knobs (fancier water, detailed voxel texture), and applies them to the
/// viewport, the sun and the world environment. Live-switchable from Settings.
/// High has no case of its own and uses the default (balanced) row.
/// </summary>
public static class GraphicsQuality
{
    /// <summary>
    /// The presets form an ordered ladder, and ApplyEnvironment compares tiers with &gt;= and
    /// &lt;=. Renumbering or inserting a constant would shift every tier threshold below.
    /// </summary>
    public const int UltraLow = 0;
    public const int Low = 1;
    public const int Medium = 2;
    public const int High = 3;
    public const int Ultra = 4;
    public const int Extreme = 5;
    public const int Insane = 6;
    public const int Custom = 7;

    /// <summary>
    /// Custom reports as Ultra, so a user-tuned setup gets Ultra's tier-gated values. For example,
    /// it gets a 4096 shadow atlas when full shadows are on, SSR with 48 steps, and the denser
    /// volumetric fog.
    /// </summary>
    public static int Tier => Settings.QualityPreset == Custom ? Ultra : Settings.QualityPreset;

    /// <summary>Ambient-light multiplier while global illumination is on; 1.0 (unchanged) otherwise.</summary>
    public static float GiAmbientFactor => Settings.GlobalIllumination ? 0.35f : 1f;
    /// <summary>Sky richness level by tier (0 = flat, 1 = standard, 2 = rich).</summary>
    public static float SkyRich => Tier >= 4 ? 2f : (Tier >= 2 ? 1f : 0f);

    /// <summary>
    /// Overwrites every setting that Set covers. Any earlier manual tweaks to those settings are
    /// lost.
    /// </summary>
    public static void ApplyPreset(int level)
    {
        // Any out-of-range input is pulled onto the ladder: Custom (7) or higher becomes Insane,
        // and a negative value becomes UltraLow. ApplyPreset therefore never stores Custom.
        level = Mathf.Clamp(level, 0, Insane);
        Settings.QualityPreset = level;
        // detail-style knobs tie to the tier ladder by default (the user can override after)
        Settings.DetailedModels = level > 0;

        // High (3) has no case, so it takes the default row: single shadows, FXAA, SSAO, view 8,
        // 16 dynamic lights and 450 weather particles.
        switch (level)
        {
            // This is the only row with shadows off (0) and bloom off. Scale 0.8 renders the 3D
            // view at 80% resolution.
            case UltraLow:
                Set(shadows: 0, aa: 1, ssao: false, bloom: false, fog: true, water: false,
                    voxelDetail: true, scale: 0.8f, view: 4,
                    spriteDetail: 32, dynamicLights: 4, volumetricFog: false, weather: 60,
                    gi: false, taa: false, ssil: false);
                break;
            case Low:
                Set(shadows: 1, aa: 1, ssao: false, bloom: true, fog: true, water: false,
                    voxelDetail: true, scale: 0.9f, view: 5, spriteDetail: 32, dynamicLights: 8,
                    volumetricFog: false, weather: 100, gi: false, taa: false, ssil: false);
                break;
            case Medium:
                Set(shadows: 1, aa: 1, ssao: true, bloom: true, fog: true, water: true,
                    voxelDetail: true, scale: 1.0f, view: 6, spriteDetail: 48, dynamicLights: 12,
                    volumetricFog: false, weather: 250, gi: false, taa: false, ssil: false);
                break;
            case Ultra:
                Set(shadows: 2, aa: 3, ssao: true, bloom: true, fog: true, water: true,
                    voxelDetail: true, scale: 1.0f, view: 12, spriteDetail: 128, dynamicLights: 32,
                    volumetricFog: true, weather: 800, gi: false, taa: false, ssil: false);
                break;
            // Extreme and Insane are the only rows that turn on TAA and SSIL.
            case Extreme:
                Set(shadows: 2, aa: 3, ssao: true, bloom: true, fog: true, water: true,
                    voxelDetail: true, scale: 1.0f, view: 14, spriteDetail: 128, dynamicLights: 48,
                    volumetricFog: true, weather: 1200, gi: false, taa: true, ssil: true);
                break;
            // Every row passes gi: false, so SDFGI turns on only when GlobalIllumination is set
            // outside this method.
            case Insane:
                Set(shadows: 2, aa: 3, ssao: true, bloom: true, fog: true, water: true,
                    voxelDetail: true, scale: 1.15f, view: 16, spriteDetail: 128, dynamicLights: 64,
                    volumetricFog: true, weather: 1600, gi: false, taa: true, ssil: true);
                break;
            default:
                Set(shadows: 1, aa: 1, ssao: true, bloom: true, fog: true, water: true,
                    voxelDetail: true, scale: 1.0f, view: 8, spriteDetail: 64, dynamicLights: 16,
                    volumetricFog: false, weather: 450, gi: false, taa: false, ssil: false);
                break;
        }
    }

    /// <summary>
    /// Writes every render field except QualityPreset and DetailedModels, which ApplyPreset sets
    /// itself.
    /// </summary>
    private static void Set(int shadows, int aa, bool ssao, bool bloom, bool fog, bool water,
                            bool voxelDetail, float scale, int view, int spriteDetail, int dynamicLights,
                            bool volumetricFog, int weather, bool gi, bool taa, bool ssil)
    {
        Settings.Shadows = shadows; Settings.AntiAliasing = aa; Settings.Ssao = ssao;
        Settings.Bloom = bloom; Settings.DistanceFog = fog; Settings.FancyWater = water;
        Settings.VoxelDetail = voxelDetail;
        Settings.RenderScale3D = scale; Settings.ViewDistance = view;
        Settings.SpriteDetail = spriteDetail;
        Settings.DynamicLights = dynamicLights;
        Settings.VolumetricFog = volumetricFog; Settings.WeatherParticles = weather;
        Settings.GlobalIllumination = gi; Settings.Taa = taa; Settings.Ssil = ssil;
    }

    /// <summary>
    /// The mob model flag is copied before the null check, so it updates even when no viewport is
    /// passed.
    /// </summary>
    public static void ApplyViewport(Viewport? vp)
    {
        MobAvatar.DetailedMobModels = Settings.DetailedModels; // Ultra-low forces low-poly mobs
        if (vp == null) return;

        vp.Scaling3DScale = Settings.RenderScale3D;
        // The AntiAliasing mapping is 0 for off, 1 for FXAA only (no MSAA), 2 for MSAA 2x and 3
        // for MSAA 4x. Any other value disables both.
        vp.Msaa3D = Settings.AntiAliasing switch
        {
            2 => Viewport.Msaa.Msaa2X,
            3 => Viewport.Msaa.Msaa4X,
            _ => Viewport.Msaa.Disabled
        };
        vp.ScreenSpaceAA = (Settings.AntiAliasing == 1) ? Viewport.ScreenSpaceAAEnum.Fxaa : Viewport.ScreenSpaceAAEnum.Disabled;
        // TAA stays off on mobile even when the Taa setting is on.
        vp.UseTaa = Settings.Taa && !OS.HasFeature("mobile");
    }

    /// <summary>
    /// The sun and the environment are handled independently. A null sun skips the shadow setup,
    /// including the global RenderingServer shadow atlas and filter calls. A null env stops after
    /// the sun.
    /// </summary>
    public static void ApplyEnvironment(Godot.Environment? env, DirectionalLight3D? sun)
    {
        var vs = VisualStyle.Current;
        if (sun != null)
        {
            sun.ShadowEnabled = Settings.Shadows > 0;
            sun.ShadowOpacity = vs.ShadowOpacity;
            sun.DirectionalShadowMode = (Settings.Shadows >= 2)
                ? DirectionalLight3D.ShadowMode.Parallel4Splits
                : DirectionalLight3D.ShadowMode.Parallel2Splits;
            // VIEW-SCALED casting range so shadows reach the actual rendered distance.
            float shadowMax = Mathf.Max(64f, Settings.ViewDistance * 16f + 16f);
            // Only full shadows (2) get the whole view-scaled range; otherwise it is capped by
            // tier. For example, Low at view 5 gives shadowMax = max(64, 96) = 96, capped to 64.
            // Ultra at view 12 gives 208, used in full.
            sun.DirectionalShadowMaxDistance = (Settings.Shadows >= 2) ? shadowMax : Mathf.Min(shadowMax, (Tier <= Low) ? 64f : (Tier >= High) ? 128f : 112f);
            sun.DirectionalShadowBlendSplits = true;
            // Directional atlas rises with Tier: 16384 at Insane, 8192 at Extreme, otherwise 4096
            // (2048 for Low and below without full shadows).
            RenderingServer.DirectionalShadowAtlasSetSize(Settings.Shadows >= 2 ? (Tier >= Insane ? 16384 : (Tier >= Extreme ? 8192 : 4096)) : (Tier <= Low) ? 2048 : 4096, true);
            // Full shadows use larger biases (normal 9, depth 0.3) than single shadows (6, 0.2).
            sun.ShadowNormalBias = Settings.Shadows >= 2 ? 9f : 6f;
            sun.ShadowBias = Settings.Shadows >= 2 ? 0.3f : 0.2f;
            // Extreme and up use blur 1. Full shadows below Extreme use 1.5, and all other cases
            // use 1.
            sun.ShadowBlur = Tier >= Extreme ? 1f : (Settings.Shadows >= 2 ? 1.5f : 1f);
            // Angular distance widens the penumbra of the directional light on Extreme and up.
            sun.LightAngularDistance = Tier >= Extreme ? 0.5f : 0f;
            // Hard-edged directional shadows are used only on Low and below. Extreme gets SoftHigh
            // and Insane gets SoftUltra.
            RenderingServer.DirectionalSoftShadowFilterSetQuality(Tier >= Insane ? RenderingServer.ShadowQuality.SoftUltra : (Tier >= Extreme ? RenderingServer.ShadowQuality.SoftHigh : (Tier <= Low ? RenderingServer.ShadowQuality.Hard : RenderingServer.ShadowQuality.SoftMedium)));
            // Positional shadows are never Hard. They stay at SoftMedium below Extreme.
            RenderingServer.PositionalSoftShadowFilterSetQuality(Tier >= Insane ? RenderingServer.ShadowQuality.SoftUltra : (Tier >= Extreme ? RenderingServer.ShadowQuality.SoftHigh : RenderingServer.ShadowQuality.SoftMedium));
        }

        if (env == null) return;
        env.SsaoEnabled = Settings.Ssao;
        env.SsaoRadius = vs.SsaoRadius;
        env.SsaoIntensity = vs.SsaoIntensity;
        env.SsaoPower = 1.5f;
        // SSAO quality rises to High from Extreme, and the half-size flag is on for every tier
        // below Ultra.
        RenderingServer.EnvironmentSetSsaoQuality(
            Tier >= Extreme ? RenderingServer.EnvironmentSsaoQuality.High : RenderingServer.EnvironmentSsaoQuality.Medium, Tier < Ultra, 0.5f, 2, 50f, 300f);
        env.SsilEnabled = Settings.Ssil;
        if (Settings.Ssil)
        {
            env.SsilIntensity = 0.6f;
            env.SsilRadius = 3f;
            env.SsilSharpness = 0.98f;
        }
        // SSR turns on from Ultra. The step count is still written on lower tiers, where it has no
        // visible effect.
        env.SsrEnabled = Tier >= Ultra;
        env.SsrMaxSteps = Tier >= Insane ? 96 : (Tier >= Extreme ? 64 : 48);
        env.SsrFadeIn = 0.1f;
        env.SsrFadeOut = 3f;
        env.FogAerialPerspective = vs.FogAerial;
        env.FogSunScatter = 0.1f;
        env.FogSkyAffect = vs.FogSky;
        env.GlowEnabled = Settings.Bloom;
        if (Settings.Bloom) // bloom spreads light so candle/sun glows read clearly
        {
            env.GlowIntensity = vs.GlowIntensity;
            env.GlowStrength = 1f;
            env.GlowBloom = vs.BloomSoft;
            env.GlowHdrThreshold = vs.GlowThreshold;
            env.GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Softlight;
            // Levels 1 and 5 are zeroed, so the glow comes only from the middle mip levels,
            // weighted most toward level 2.
            env.SetGlowLevel(1, 0f);
            env.SetGlowLevel(2, 0.8f);
            env.SetGlowLevel(3, 0.7f);
            env.SetGlowLevel(4, 0.35f);
            env.SetGlowLevel(5, 0f);
        }
        env.VolumetricFogEnabled = Settings.VolumetricFog;
        // Anisotropy 0.78 = forward scatter, so light shafts read through the fog.
        if (Settings.VolumetricFog)
        {
            // Ultra and above use the denser fog. Below Ultra this branch runs only if
            // VolumetricFog is enabled by hand, since no lower preset sets it.
            env.VolumetricFogDensity = Tier >= Ultra ? 0.0046f : 0.003f;
            env.VolumetricFogAnisotropy = 0.78f;
            env.VolumetricFogLength = Tier >= Insane ? 128f : 96f;
            env.VolumetricFogAmbientInject = 0.05f;
            env.VolumetricFogDetailSpread = 2f;
            // The froxel grid grows from 96×64 to 128×96 at Insane, which matches the longer 128
            // fog length there.
            RenderingServer.EnvironmentSetVolumetricFogVolumeSize(Tier >= Insane ? 128 : 96, Tier >= Insane ? 96 : 64);
            RenderingServer.EnvironmentSetVolumetricFogFilterActive(true);
        }
        env.SdfgiEnabled = Settings.GlobalIllumination;
        if (Settings.GlobalIllumination)
        {
            // SDFGI reads sky light with occlusion off, and uses four cascades below Insane and
            // six at Insane.
            env.SdfgiUseOcclusion = false;
            env.SdfgiReadSkyLight = true;
            env.SdfgiBounceFeedback = 0.4f;
            env.SdfgiNormalBias = 2f;
            env.SdfgiMinCellSize = 1f;
            env.SdfgiYScale = Godot.Environment.SdfgiyScale.Scale75Percent;
            env.SdfgiEnergy = 1f;
            env.SdfgiCascades = Tier >= Insane ? 6 : 4;
            RenderingServer.GISetUseHalfResolution((Tier < Insane)); // only Insane runs full-res probes
        }
    }
}
