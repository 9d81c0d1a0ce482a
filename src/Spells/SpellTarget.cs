namespace QubeQraft.Spells;

/// <summary>Na kogo działa czar (JSON "target": enemy | self | party | summon).</summary>
public enum SpellTarget
{
    Self,
    Enemy,
    Party,
    Summon,
}
