namespace QubeQraft.Items;

using System.Collections.Generic;
using QubeQraft.World;

/// <summary>
/// Rejestr przedmiotów (numer → typ). Dane ładuje ItemRegistry z data/items/*.json.
/// Liczy też czas kopania bloku i to, co z niego wypada.
/// </summary>
public static class ItemsDb
{
    static readonly ItemType[] _byId = new ItemType[ushort.MaxValue + 1];
    static readonly List<ItemType> _ordered = new();
    /// <summary>Blok → przedmiot, który go stawia (pierwszy zarejestrowany).</summary>
    static readonly Dictionary<BlockId, ItemId> _byBlock = new();

    /// <summary>Bloki, które wypadają jako inny przedmiot niż one same.</summary>
    static readonly Dictionary<BlockId, ItemId> _dropAs = new()
    {
        [BlockId.Stone] = ItemId.Cobblestone,
        [BlockId.Grass] = ItemId.Dirt,
        [BlockId.GemOre] = ItemId.Ruby,
        [BlockId.DoorOpen] = ItemId.Door,
        [BlockId.FenceGateOpen] = ItemId.FenceGate,
        [BlockId.DoorStoneOpen] = ItemId.DoorStone,
        [BlockId.DoorMetalOpen] = ItemId.DoorMetal,
    };

    /// <summary>Bloki, z których nic nie wypada.</summary>
    static readonly HashSet<BlockId> _noDrop = new()
    {
        BlockId.Air, BlockId.Water, BlockId.Lava, BlockId.Portal, BlockId.Leaves,
    };

    public static void Register(ItemType t)
    {
        if (t == null || t.Id == ItemId.Air) return;
        var old = _byId[(ushort)t.Id];
        if (old != null) _ordered.Remove(old);
        _byId[(ushort)t.Id] = t;
        _ordered.Add(t);
        if (t.IsPlaceable && t.PlaceableBlock != BlockId.Air && !_byBlock.ContainsKey(t.PlaceableBlock))
            _byBlock[t.PlaceableBlock] = t.Id;
    }

    public static void Clear()
    {
        System.Array.Clear(_byId);
        _ordered.Clear();
        _byBlock.Clear();
    }

    /// <summary>Typ przedmiotu albo null, gdy numer nieznany.</summary>
    public static ItemType Get(ItemId id) => _byId[(ushort)id];

    /// <summary>Wszystkie przedmioty w kolejności wczytania.</summary>
    public static IEnumerable<ItemType> All() => _ordered;

    static bool ToolFits(BlockType block, ItemType tool)
        => tool != null && tool.IsTool && block.PreferredTool != ToolClass.None
           && tool.ToolClass == block.PreferredTool;

    /// <summary>
    /// Czas kopania w sekundach: twardość × 1,5 s, gdy blok nie wymaga narzędzia albo kopie się
    /// właściwym (wtedy dzielone przez szybkość narzędzia); × 5 s bez wymaganego narzędzia.
    /// Twardość 0 = natychmiast.
    /// </summary>
    public static float BreakTime(BlockType block, ItemType tool)
    {
        if (block == null || block.Hardness <= 0f) return 0f;
        if (ToolFits(block, tool))
            return block.Hardness * 1.5f / System.Math.Max(0.1f, tool.MiningSpeed);
        return block.Hardness * (block.RequiresToolForDrop ? 5f : 1.5f);
    }

    /// <summary>
    /// Co wypada z wykopanego bloku (Empty = nic). Blok wymagający narzędzia wypada tylko, gdy
    /// kopano właściwym narzędziem.
    /// </summary>
    public static ItemStack DropFor(BlockId block, ItemType tool)
    {
        if (_noDrop.Contains(block)) return ItemStack.Empty;
        var bt = Blocks.Get((ushort)block);
        if (bt == null || bt.IsPlant) return ItemStack.Empty;
        if (bt.RequiresToolForDrop && !ToolFits(bt, tool)) return ItemStack.Empty;
        if (_dropAs.TryGetValue(block, out var asItem))
            return Get(asItem) != null ? ItemStack.Of(asItem, 1) : ItemStack.Empty;
        return _byBlock.TryGetValue(block, out var id) ? ItemStack.Of(id, 1) : ItemStack.Empty;
    }
}
