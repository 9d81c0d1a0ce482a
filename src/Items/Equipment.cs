namespace QubeQraft.Items;

using System.Collections.Generic;

/// <summary>Przedmioty założone przez postać, po jednym na slot.</summary>
public sealed class Equipment
{
    readonly Dictionary<EquipmentSlot, ItemStack> _worn = new();

    /// <summary>Założony przedmiot albo ItemStack.Empty.</summary>
    public ItemStack Get(EquipmentSlot slot)
        => _worn.TryGetValue(slot, out var s) ? s : ItemStack.Empty;

    public void Set(EquipmentSlot slot, ItemStack stack)
    {
        if (stack.IsEmpty) _worn.Remove(slot);
        else _worn[slot] = stack;
    }
}
