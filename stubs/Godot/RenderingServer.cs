// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain: the rendering settings are accepted and not used, as nothing is rendered.
namespace Godot;

public static partial class RenderingServer
{
    public enum EnvironmentSsaoQuality : long
    {
        VeryLow = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Ultra = 4,
    }

    public enum ShadowQuality : long
    {
        Hard = 0,
        SoftVeryLow = 1,
        SoftLow = 2,
        SoftMedium = 3,
        SoftHigh = 4,
        SoftUltra = 5,
        Max = 6,
    }

    public static void DirectionalShadowAtlasSetSize(int size, bool is16Bits) { }

    public static void DirectionalSoftShadowFilterSetQuality(ShadowQuality quality) { }

    public static void PositionalSoftShadowFilterSetQuality(ShadowQuality quality) { }

    public static void EnvironmentSetSsaoQuality(EnvironmentSsaoQuality quality, bool halfSize, float adaptiveTarget, int blurPasses, float fadeOutFrom, float fadeOutTo) { }

    public static void EnvironmentSetVolumetricFogVolumeSize(int size, int depth) { }

    public static void EnvironmentSetVolumetricFogFilterActive(bool active) { }

    public static void GISetUseHalfResolution(bool halfResolution) { }
}
