namespace QubeQraft.Items;

/// <summary>
/// Stos przedmiotów w slocie. Struktura zmienna: Inventory zmienia Count i Durability
/// bezpośrednio w elementach tablicy.
/// </summary>
public struct ItemStack
{
    public ItemId Id;
    public int Count;
    /// <summary>Pozostała trwałość narzędzia (0 dla przedmiotów bez trwałości).</summary>
    public int Durability;

    public static ItemStack Empty => new ItemStack { Id = ItemId.Air, Count = 0 };

    public readonly bool IsEmpty => Id == ItemId.Air || Count <= 0;

    /// <summary>Typ z ItemsDb; null dla nieznanego numeru.</summary>
    public readonly ItemType Type => ItemsDb.Get(Id);

    public readonly int MaxStack => Type?.MaxStack ?? 1;

    public readonly bool CanStackWith(ItemStack other)
        => !IsEmpty && !other.IsEmpty && Id == other.Id && MaxStack > 1;

    /// <summary>Nowy stos; narzędzia dostają pełną trwałość z ItemsDb.</summary>
    public static ItemStack Of(ItemId id, int count)
    {
        if (id == ItemId.Air || count <= 0) return Empty;
        var t = ItemsDb.Get(id);
        return new ItemStack { Id = id, Count = count, Durability = t != null && t.IsTool ? t.Durability : 0 };
    }
}
