/*
 * Reduces raw damage by a defense value and picks a display color for each damage type.
 */
using Godot;

namespace QubeQraft.Combat;

public static class Combat
{
    private const float K = 50f;

    /// <summary>
    /// Negative defense counts as zero, so defense 0 leaves damage unchanged, and raw 100 against
    /// defense 50 gives 100*50/100 = 50. Any positive raw yields at least 1, even 0.3, which would
    /// otherwise round to 0.
    /// </summary>
    public static int Mitigate(float raw, float defense)
    {
        if (raw <= 0f)
        {
            return 0;
        }
        float r = raw * K / (K + Mathf.Max(0f, defense));
        return Mathf.Max(1, Mathf.RoundToInt(r));
    }

    public static Color ElementColor(DamageType t)
    {
        switch (t)
        {
            case DamageType.Fire:
                return new Color(1f, 0.45f, 0.15f);
            case DamageType.Ice:
                return new Color(0.5f, 0.8f, 1f);
            case DamageType.Holy:
                return new Color(1f, 0.92f, 0.5f);
            case DamageType.Poison:
                return new Color(0.45f, 0.85f, 0.3f);
            case DamageType.Arcane:
                return new Color(0.7f, 0.4f, 1f);
            // Any damage type without its own case gets this pale neutral grey.
            default:
                return new Color(0.85f, 0.85f, 0.92f);
        }
    }
}
