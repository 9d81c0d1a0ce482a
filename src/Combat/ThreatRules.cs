/*
 * Holds threat tuning constants and converts dealt damage into threat.
 */
using Godot;

namespace QubeQraft.Combat;

public static class ThreatRules
{
    public const float ThreatPerDamage = 1f;

    public const float TauntLead = 200f;

    public const float DecayRate = 4f;

    public static float FromDamage(int dealt)
    {
        // Zero or negative damage produces no threat; otherwise each point gives ThreatPerDamage
        // threat.
        if (dealt <= 0)
        {
            return 0f;
        }
        return (float)dealt * ThreatPerDamage;
    }
}
