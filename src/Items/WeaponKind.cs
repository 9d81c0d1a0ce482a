namespace QubeQraft.Items;

/// <summary>Rodzina broni — decyduje o pozie ręki i łuku zamachu.</summary>
public enum WeaponKind
{
    Generic = 0,
    Sword,
    Dagger,
    Axe,
    Pickaxe,
    Shovel,
    Mace,
    Bow,
    Staff,
    Wand,
    Gun,
    Shield,
}
