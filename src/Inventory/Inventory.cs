namespace QubeQraft.Inventory;

using QubeQraft.Items;

/// <summary>
/// Serwerowy ekwipunek gracza:
/// <para><b>Hotbar</b> (2 × 9) — dwa sety szybkiego dostępu: RightBase (0–8) i LeftBase (9–17).
/// Sloty hotbara mogą zamiast przedmiotu trzymać spell.</para>
/// <para><b>Backpack</b> (27) — slots 18–44.</para>
/// <para>Łączny rozmiar = 45.</para>
/// </summary>
public sealed class Inventory
{
    public event System.Action Changed;

    public const int HandSize = 9;
    /// <summary>Liczba setów Hotbar.</summary>
    public const int Hotbars = 2;
    /// <summary>Łączny rozmiar setów Hotbar: 2 × 9 = 18.</summary>
    public const int HotbarSize = Hotbars * HandSize;
    /// <summary>Backpack = slots 18–44.</summary>
    public const int MainSize = 27;
    /// <summary>Łączny rozmiar: Hotbars(2×9) + Backpack(27) = 45.</summary>
    public const int TotalSize = HotbarSize + MainSize;
    /// <summary>Indeks początku set 0.</summary>
    public const int RightBase = 0;
    /// <summary>Indeks początku set 1.</summary>
    public const int LeftBase = HandSize;

    /// <summary>
    /// Indices 0–8 are the right set, 9–17 the left set and 18–44 the backpack; every range check
    /// below relies on this layout.
    /// </summary>
    readonly ItemStack[] _slots = new ItemStack[TotalSize];
    /// <summary>
    /// A hotbar slot holds either a spell key or an item, never both; Set and SetSpell each clear
    /// the other, and Add skips slots that hold a spell.
    /// </summary>
    readonly string[] _spells = new string[HotbarSize];
    public int Size => TotalSize;

    public ItemStack Get(int index) => (index >= 0 && index < TotalSize) ? _slots[index] : ItemStack.Empty;

    public void Set(int index, ItemStack stack)
    {
        if (index < 0 || index >= TotalSize) return;
        // Any empty stack is normalised to ItemStack.Empty so that IsEmpty checks elsewhere see
        // one uniform value.
        _slots[index] = stack.IsEmpty ? ItemStack.Empty : stack;
        // Putting a real item into a hotbar slot drops its spell, while an empty stack leaves the
        // spell in place.
        if (!stack.IsEmpty && index < HotbarSize) _spells[index] = null;
        Changed?.Invoke();
    }

    public string GetSpell(int index) => (index >= 0 && index < HotbarSize) ? _spells[index] : null;
    public void SetSpell(int index, string key)
    {
        if (index < 0 || index >= HotbarSize) return;
        // Empty and null keys are both stored as null, so HasSpell reports false for either.
        _spells[index] = string.IsNullOrEmpty(key) ? null : key;
        // Assigning a spell removes whatever item was in the slot, with no return or drop of that
        // item.
        if (_spells[index] != null) _slots[index] = ItemStack.Empty;
        Changed?.Invoke();
    }
    public bool HasSpell(int index) => GetSpell(index) != null;

    /// <summary>Dodaje przedmioty najpierw do backpacku (18–44) — np. loot ze skrzyni. Reszta idzie przez Add; zwraca to, co się nie zmieściło.</summary>
    public int AddToBackpack(ItemStack stack)
    {
        // Items with no type are reported as fully placed (0 left over) instead of failing.
        if (stack.IsEmpty || stack.Type == null) return 0;
        int remaining = stack.Count;
        for (int i = HotbarSize; i < TotalSize && remaining > 0; i++)
        {
            if (_slots[i].IsEmpty)
            {
                // A free backpack slot is filled up to MaxStack, for example 40 of a 16-stack
                // gives 16, 16, 8.
                int n = System.Math.Min(remaining, stack.Type.MaxStack);
                _slots[i] = new ItemStack { Id = stack.Id, Count = n, Durability = stack.Durability };
                remaining -= n;
            }
            else if (_slots[i].Id == stack.Id && stack.Type.MaxStack > 1)
            {
                int n = System.Math.Min(stack.Type.MaxStack - _slots[i].Count, remaining);
                if (n > 0) { _slots[i] = ItemStack.Of(stack.Id, _slots[i].Count + n); remaining -= n; }
            }
        }
        // This fires even when nothing was placed; Add then raises its own event for the overflow.
        Changed?.Invoke();
        // Whatever the backpack cannot hold goes through Add, which merges and fills from slot 0
        // onwards, hotbar included.
        return remaining > 0 ? Add(stack with { Count = remaining }) : 0;
    }

    /// <summary>Czy całość [stack] zmieści się, z opcjonalnym wyłączeniem [excludeIndex] (np. własnego slotu w ruchu).</summary>
    public bool HasRoomFor(ItemStack stack, int excludeIndex = -1)
    {
        if (stack.IsEmpty) return true;
        ItemType it = stack.Type; if (it == null) return true;
        int remaining = stack.Count;
        // The stack-merge pass runs first, matching the order Add uses, so that the check agrees
        // with the real placement.
        if (it.MaxStack > 1)
        {
            for (int i = 0; i < TotalSize && remaining > 0; i++)
                if (i != excludeIndex && _slots[i].Id == stack.Id && _slots[i].Count < it.MaxStack)
                    remaining -= System.Math.Min(it.MaxStack - _slots[i].Count, remaining);
        }
        // Empty hotbar slots holding a spell do not count as room, the same way Add skips them.
        for (int i = 0; i < TotalSize && remaining > 0; i++)
            if (i != excludeIndex && _slots[i].IsEmpty && !(i < HotbarSize && _spells[i] != null))
                remaining -= System.Math.Min(it.MaxStack, remaining);
        return remaining <= 0;
    }

    /// <summary>Dodaje stack do ekwipunku. Zwraca nadmiar który nie zmieścił się (0 = cały dodany).</summary>
    public int Add(ItemStack stack)
    {
        if (stack.IsEmpty) return 0;
        ItemType it = stack.Type;
        if (it == null) return 0;
        int remaining = stack.Count;

        // Existing partial stacks are topped up before any empty slot is used; this keeps the item
        // count in as few slots as possible.
        if (it.MaxStack > 1)
        {
            for (int i = 0; i < TotalSize && remaining > 0; i++)
            {
                if (_slots[i].Id != stack.Id || _slots[i].Count >= it.MaxStack) continue;
                int add = System.Math.Min(it.MaxStack - _slots[i].Count, remaining);
                // The slot is updated in place through the array element, so Count changes without
                // building a new stack.
                _slots[i].Count += add;
                remaining -= add;
            }
        }
        for (int i = 0; i < TotalSize && remaining > 0; i++)
        {
            if (!_slots[i].IsEmpty) continue;
            if (i < HotbarSize && _spells[i] != null) continue; // spell'ów nie nadpisujemy
            int add = System.Math.Min(it.MaxStack, remaining);
            // New slots copy the incoming Durability, as the empty-slot path of AddToBackpack does.
            _slots[i] = new ItemStack { Id = stack.Id, Count = add, Durability = stack.Durability };
            remaining -= add;
        }
        // Changed fires only if something was actually placed.
        if (remaining != stack.Count) Changed?.Invoke();
        return remaining;
    }

    public bool ConsumeOne(int index)
    {
        if (index < 0 || index >= TotalSize || _slots[index].IsEmpty) return false;
        // When the last unit is used up the slot becomes Empty, not a stack with zero count.
        if (--_slots[index].Count <= 0) _slots[index] = ItemStack.Empty;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Ile sztuk danego przedmiotu jest w CAŁYM inventory (dla craftingu).</summary>
    public int CountItem(int itemId)
    {
        int n = 0;
        for (int i = 0; i < TotalSize; i++)
            if (!_slots[i].IsEmpty && (int)_slots[i].Id == itemId) n += _slots[i].Count;
        return n;
    }

    /// <summary>Zużywa jedną sztukę danego przedmiotu (pierwszy znaleziony slot). Do składników receptur.</summary>
    public bool ConsumeItem(int itemId)
    {
        for (int i = 0; i < TotalSize; i++)
            if (!_slots[i].IsEmpty && (int)_slots[i].Id == itemId) return ConsumeOne(i);
        return false;
    }

    /// <summary>Zużywa 1 punkt wytrzymałości narzędzia w slocie; usuwa je przy 0.</summary>
    public void DamageTool(int index)
    {
        if (index < 0 || index >= TotalSize) return;
        ItemType it = _slots[index].Type;
        if (it == null || !it.IsTool) return;
        // One durability point is taken per call; reaching 0 or less removes the tool.
        if (--_slots[index].Durability <= 0) _slots[index] = ItemStack.Empty;
        Changed?.Invoke();
    }

    public void NotifyChanged() => Changed?.Invoke();
}
