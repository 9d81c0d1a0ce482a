/*
 * Holds a fixed table of three named look presets, each a Params bundle of tone mapping, grading,
 * lighting, fog, sky, post-effect and material values. The table is built on first access to All
 * and reused after that. Current picks the entry chosen by Settings.VisualStyle, clamped into
 * range. Names lists the preset names in table order, so a stored setting index and its name refer
 * to the same entry.
 */
using Godot;

namespace QubeQraft.Core;

public static class VisualStyle
{
    /// <summary>
    /// Params is a struct, so a value read from Current or copied out of All is independent, and
    /// changing it leaves the table untouched. Assigning through All[i].Field writes into the
    /// cached array and changes that entry for every later reader.
    /// </summary>
    public struct Params
    {
        public string Name;

        /// <summary>
        /// Uses Godot's Environment tone mapper enum; the first two presets use Filmic and the
        /// third uses ACES.
        /// </summary>
        public Godot.Environment.ToneMapper Tonemap;

        public float Exposure;

        public float White;

        public float Brightness;

        public float Contrast;

        public float Saturation;

        public float GradeWarm;

        public Color SunColor;

        public float SunEnergyMul;

        public Color AmbientNight;

        public float AmbientEnergy;

        public Color FogColor;

        /// <summary>
        /// Ranges from 0.0012 in the third preset to 0.004 in the second.
        /// </summary>
        public float FogDensity;

        public float FogAerial;

        public Color SkyTop;

        public Color SkyHorizon;

        public Color GroundHorizon;

        public float GlowIntensity;

        public float GlowThreshold;

        public float Roughness;

        public float ShadowOpacity;

        public float SsaoIntensity;

        public float SsaoRadius;

        public Color WaterDeep;

        /// <summary>
        /// Vignette, GradeCrush and GrainMul are all 0 in the third preset.
        /// </summary>
        public float Vignette;

        public Color CloudColor;

        public float CloudAmount;

        public float SunGlow;

        public float GradeCrush;

        public float NightAmbient;

        public float MoonEnergy;

        public Color FoliageTint;

        public float LavaGlow;

        public float GrainMul;

        public float BloomSoft;

        public float FogSky;
    }

    /// <summary>
    /// Count, the clamp bound in CurrentIndex, the loop in Names and the array size in Build all
    /// hard-code three presets, so adding a preset means changing each of them.
    /// </summary>
    public const int Count = 3;

    private static Params[] _styles;

    /// <summary>
    /// Out-of-range settings snap to the nearest end: -1 selects index 0 and 5 selects index 2.
    /// </summary>
    public static int CurrentIndex => Mathf.Clamp(Settings.VisualStyle, 0, 2);

    public static Params Current => All[CurrentIndex];

    /// <summary>
    /// Built on first read and stored in _styles, so every later access returns the same array.
    /// </summary>
    public static Params[] All => _styles ?? (_styles = Build());

    /// <summary>
    /// Returns a new array on each call, so callers may change it without touching the presets.
    /// </summary>
    public static string[] Names()
    {
        string[] array = new string[3];
        for (int i = 0; i < 3; i++)
        {
            array[i] = All[i].Name;
        }
        return array;
    }

    private static Params[] Build()
    {
        // An entry's position is the index stored in settings, so reordering the entries changes
        // which preset a saved setting selects.
        return new Params[3]
        {
            new Params
            {
                // The presets differ most in grading strength: the second has the highest Contrast
                // (1.3) and lowest Saturation (0.78), while the third uses the mildest contrast
                // (1.06).
                Name = "Kinowy",
                Tonemap = Godot.Environment.ToneMapper.Filmic,
                Exposure = 0.84f,
                White = 8f,
                Brightness = 1f,
                Contrast = 1.16f,
                Saturation = 1.05f,
                GradeWarm = 0.16f,
                SunColor = new Color(1f, 0.92f, 0.78f),
                SunEnergyMul = 1.06f,
                AmbientNight = new Color(0.11f, 0.15f, 0.27f),
                AmbientEnergy = 0.93f,
                FogColor = new Color(0.66f, 0.71f, 0.79f),
                FogDensity = 0.0025f,
                FogAerial = 0.55f,
                SkyTop = new Color(0.38f, 0.57f, 0.88f),
                SkyHorizon = new Color(0.72f, 0.77f, 0.83f),
                GroundHorizon = new Color(0.50f, 0.52f, 0.46f),
                GlowIntensity = 0.36f,
                GlowThreshold = 1.6f,
                Roughness = 0.97f,
                ShadowOpacity = 0.7f,
                SsaoIntensity = 0.45f,
                SsaoRadius = 0.7f,
                WaterDeep = new Color(0.05f, 0.16f, 0.27f),
                Vignette = 0.18f,
                CloudColor = new Color(1.00f, 0.96f, 0.89f),
                CloudAmount = 0.55f,
                SunGlow = 1.6f,
                GradeCrush = 0.12f,
                NightAmbient = 0.19f,
                MoonEnergy = 0.11f,
                FoliageTint = new Color(1.0f, 0.98f, 0.88f),
                LavaGlow = 1.1f,
                GrainMul = 1.3f,
                BloomSoft = 0.04f,
                FogSky = 0.45f
            },
            new Params
            {
                Name = "Mroczne fantasy",
                Tonemap = Godot.Environment.ToneMapper.Filmic,
                Exposure = 0.98f,
                White = 9f,
                Brightness = 0.95f,
                Contrast = 1.3f,
                Saturation = 0.78f,
                GradeWarm = 0.06f,
                SunColor = new Color(0.92f, 0.95f, 1f),
                SunEnergyMul = 0.92f,
                AmbientNight = new Color(0.10f, 0.13f, 0.24f),
                AmbientEnergy = 1f,
                FogColor = new Color(0.42f, 0.47f, 0.54f),
                FogDensity = 0.004f,
                FogAerial = 0.72f,
                SkyTop = new Color(0.26f, 0.40f, 0.62f),
                SkyHorizon = new Color(0.52f, 0.600f, 0.68f),
                GroundHorizon = new Color(0.40f, 0.42f, 0.40f),
                GlowIntensity = 0.30f,
                GlowThreshold = 1.7f,
                Roughness = 0.99f,
                ShadowOpacity = 0.84f,
                SsaoIntensity = 0.7f,
                SsaoRadius = 0.6f,
                WaterDeep = new Color(0.04f, 0.09f, 0.13f),
                Vignette = 0.34f,
                CloudColor = new Color(0.62f, 0.66f, 0.72f),
                CloudAmount = 0.66f,
                SunGlow = 0.85f,
                GradeCrush = 0.22f,
                NightAmbient = 0.30f,
                MoonEnergy = 0.15f,
                FoliageTint = new Color(0.86f, 0.90f, 0.82f),
                LavaGlow = 0.92f,
                GrainMul = 1.5f,
                BloomSoft = 0.02f,
                FogSky = 0.50f
            },
            new Params
            {
                Name = "Naturalny",
                Tonemap = Godot.Environment.ToneMapper.Aces,
                Exposure = 0.82f,
                White = 8.5f,
                Brightness = 1f,
                Contrast = 1.06f,
                Saturation = 1.06f,
                GradeWarm = 0.02f,
                SunColor = new Color(1f, 0.98f, 0.94f),
                SunEnergyMul = 1f,
                AmbientNight = new Color(0.13f, 0.18f, 0.31f),
                AmbientEnergy = 0.98f,
                FogColor = new Color(0.70f, 0.78f, 0.90f),
                FogDensity = 0.0012f,
                FogAerial = 0.30f,
                SkyTop = new Color(0.45f, 0.65f, 1.00f),
                SkyHorizon = new Color(0.75f, 0.85f, 0.98f),
                GroundHorizon = new Color(0.55f, 0.60f, 0.54f),
                GlowIntensity = 0.34f,
                GlowThreshold = 1.55f,
                Roughness = 0.98f,
                ShadowOpacity = 0.74f,
                SsaoIntensity = 0.25f,
                SsaoRadius = 0.8f,
                WaterDeep = new Color(0.05f, 0.24f, 0.45f),
                Vignette = 0f,
                CloudColor = new Color(1f, 1f, 1f),
                CloudAmount = 0.42f,
                SunGlow = 0.9f,
                GradeCrush = 0f,
                NightAmbient = 0.21f,
                MoonEnergy = 0.12f,
                FoliageTint = new Color(0.97f, 1.08f, 0.90f),
                LavaGlow = 1f,
                GrainMul = 0f,
                BloomSoft = 0.005f,
                FogSky = 0.20f
            }
        };
    }
}
