namespace QubeQraft.Items;

/// <summary>Miejsce, w którym przedmiot się nosi. OffHand = tarcza / fokus w drugiej ręce.</summary>
public enum EquipmentSlot
{
    None,
    MainHand,
    OffHand,
    Head,
    Chest,
    Legs,
    Feet,
    Hands,
    Amulet,
    Ring,
}
