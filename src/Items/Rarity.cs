namespace QubeQraft.Items;

using Godot;

public enum Rarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
    Mythic,
}

/// <summary>Kolory rzadkości (nazwy w sklepie, dymki).</summary>
public static class Rarities
{
    /// <summary>
    /// The default branch covers Common and any value outside the enum, giving light grey.
    /// </summary>
    public static Color Color(Rarity r) => r switch
    {
        Rarity.Uncommon => new Color(0.45f, 0.9f, 0.4f),
        Rarity.Rare => new Color(0.35f, 0.6f, 1f),
        Rarity.Epic => new Color(0.72f, 0.42f, 1f),
        Rarity.Legendary => new Color(1f, 0.62f, 0.18f),
        Rarity.Mythic => new Color(1f, 0.3f, 0.35f),
        _ => new Color(0.92f, 0.92f, 0.92f),
    };
}
