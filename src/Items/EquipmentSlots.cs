namespace QubeQraft.Items;

using System.Collections.Generic;

/// <summary>
/// Sloty zakładanego ekwipunku (okno postaci). Broń i tarcze trzyma się w rękach (hotbar),
/// więc MainHand i OffHand nie są tu wymienione.
/// </summary>
public static class EquipmentSlots
{
    static readonly EquipmentSlot[] _all =
    {
        EquipmentSlot.Head, EquipmentSlot.Chest, EquipmentSlot.Hands, EquipmentSlot.Legs,
        EquipmentSlot.Feet, EquipmentSlot.Amulet, EquipmentSlot.Ring,
    };

    public static IEnumerable<EquipmentSlot> All => _all;

    public static string DisplayName(EquipmentSlot slot) => slot switch
    {
        EquipmentSlot.MainHand => "Prawa ręka",
        EquipmentSlot.OffHand => "Lewa ręka",
        EquipmentSlot.Head => "Głowa",
        EquipmentSlot.Chest => "Tułów",
        EquipmentSlot.Legs => "Nogi",
        EquipmentSlot.Feet => "Stopy",
        EquipmentSlot.Hands => "Dłonie",
        EquipmentSlot.Amulet => "Amulet",
        EquipmentSlot.Ring => "Pierścień",
        _ => "—",
    };

    /// <summary>Czy slot <paramref name="slot"/> przyjmie przedmiot noszony w <paramref name="itemSlot"/>.</summary>
    public static bool Accepts(EquipmentSlot slot, EquipmentSlot itemSlot)
        => itemSlot != EquipmentSlot.None && slot == itemSlot;
}
