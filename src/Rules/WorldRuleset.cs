namespace QubeQraft.Rules;

/// <summary>Zasady świata (data/rulesets/*.json): ochrona domów i kara za śmierć.</summary>
public sealed class WorldRuleset
{
    public string Key;
    public string DisplayName;
    /// <summary>Cudzy teren prywatny jest chroniony przed edycją.</summary>
    public bool HouseProtection = true;
    public bool ItemLossOnDeath;
    /// <summary>Po śmierci przepada cały plecak.</summary>
    public bool DeathLoseBackpack;
    /// <summary>Najwięcej przedmiotów z rąk i ekwipunku traconych przy jednej śmierci.</summary>
    public int DeathMaxItemsLost;
    /// <summary>Szansa (0..1) utraty każdego przedmiotu z rąk i ekwipunku.</summary>
    public float DeathDropChance;
    /// <summary>Ułamek (0..1) PD bieżącego poziomu traconych przy śmierci (0.05 = 5%).</summary>
    public float ExpLossPercent;
}
