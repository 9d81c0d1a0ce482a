namespace QubeQraft.Items;

using System.Collections.Generic;
using Godot;
using QubeQraft.World;

/// <summary>
/// Definicja przedmiotu (data/items/*.json, pola publiczne, nazwy bez względu na wielkość liter).
/// </summary>
public sealed class ItemType
{
    public ItemId Id;
    public string Name;
    /// <summary>Kolor zastępczej ikony; w JSON tablica [r, g, b].</summary>
    public Color Color = new Color(0.62f, 0.66f, 0.74f);
    public int MaxStack = 64;

    public bool IsTool;
    public bool IsPlaceable;
    public bool IsConsumable;
    public bool IsEquippable;
    public bool TwoHanded;
    /// <summary>Nie do sprzedania u kupców.</summary>
    public bool NoSell;

    public BlockId PlaceableBlock;
    public EquipmentSlot EquipSlot;

    /// <summary>Narzędzie: rodzaj, mnożnik szybkości kopania i pełna trwałość.</summary>
    public ToolClass ToolClass;
    public float MiningSpeed = 1f;
    public int Durability;

    /// <summary>Rodzina broni (pozy ręki); Generic = wg rodzaju narzędzia.</summary>
    public WeaponKind Weapon;
    /// <summary>Ataki na sekundę; 0 = jak pięść.</summary>
    public float AttackSpeed;
    /// <summary>Premie do statystyk po założeniu / w ręce (klucz np. "attack", "armor", "maxhealth").</summary>
    public Dictionary<string, float> StatBonuses;

    public int RestoreHealth;
    public int RestoreMana;
    public float RestoreStamina;
    public string BuffStat;
    public int BuffAmount;
    public float BuffDuration;

    public int RequiredLevel;
    public string RequiredClass;
    /// <summary>Cena kupna w złocie (sprzedaż za połowę).</summary>
    public int ShopValue;
    public Rarity Rarity;
}
