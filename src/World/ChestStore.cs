/*
 * Keeps each chest's slot array in memory, keyed by block cell, and writes all of them to one
 * binary file per world. GetOrCreate makes a 27-slot empty chest on first use, Put replaces a
 * cell's array, and RemoveAndDrain forgets a chest while returning its non-empty stacks. Arrays
 * are stored and handed out by reference, so a caller's edits to a returned array become part of
 * the saved state. Load discards every chest in memory before reading.
 */
using System.Collections.Generic;
using Godot;
using QubeQraft.Items;

namespace QubeQraft.World;

/// <summary>
/// Zawartość skrzyń świata według komórki. Plik `user://saves/&lt;świat&gt;.chests`:
/// magic 'QQCH' · version u32 · count u32 · count × { i32 x, y, z · u32 sloty ·
/// sloty × { u16 id · i32 ilość · i32 trwałość } }.
/// </summary>
public sealed class ChestStore
{
    private const string Dir = "user://saves";
    private const uint Magic = 0x51_51_43_48; // 'QQCH'
    private const uint Version = 1;
    /// <summary>Pojemność nowej skrzyni.</summary>
    private const int Slots = 27;

    private readonly Dictionary<Vector3I, ItemStack[]> _chests = new Dictionary<Vector3I, ItemStack[]>();

    /// <summary>Sloty skrzyni w tej komórce (zapisywalna tablica); nowa skrzynia jest pusta.</summary>
    public ItemStack[] GetOrCreate(Vector3I cell)
    {
        if (!_chests.TryGetValue(cell, out var slots))
        {
            slots = new ItemStack[Slots];
            for (int i = 0; i < slots.Length; i++) slots[i] = ItemStack.Empty;
            _chests[cell] = slots;
        }
        return slots;
    }

    /// <summary>
    /// A null array is ignored. Any array length is accepted, and Save writes that length.
    /// </summary>
    public void Put(Vector3I cell, ItemStack[] contents)
    {
        if (contents == null) return;
        _chests[cell] = contents;
    }

    /// <summary>Zapomina skrzynię i zwraca jej niepuste stosy (do wysypania).</summary>
    public IEnumerable<ItemStack> RemoveAndDrain(Vector3I cell)
    {
        var list = new List<ItemStack>();
        // An unknown cell gives an empty list.
        if (!_chests.Remove(cell, out var slots)) return list;
        foreach (var s in slots)
            if (!s.IsEmpty) list.Add(s);
        return list;
    }

    public void Load(string world)
    {
        // Clearing first means a missing file or a wrong magic number leaves the store empty.
        _chests.Clear();
        string path = PathFor(world);
        if (!FileAccess.FileExists(path)) return;
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (f == null || f.Get32() != Magic) return;
        // The version is skipped without being checked.
        f.Get32(); // version
        uint count = f.Get32();
        // Reading stops at end of file even if the count promised more entries.
        for (uint i = 0; i < count && !f.EofReached(); i++)
        {
            // Values are stored as u32 and cast back, so negatives round-trip: -5 is written as
            // 4294967291 and read back as -5.
            var cell = new Vector3I((int)f.Get32(), (int)f.Get32(), (int)f.Get32());
            var slots = new ItemStack[f.Get32()];
            for (int s = 0; s < slots.Length; s++)
            {
                var id = (ItemId)f.Get16();
                int n = (int)f.Get32();
                int dur = (int)f.Get32();
                // A slot with a count of zero or less, or with the Air id, becomes an empty stack.
                slots[s] = n > 0 && id != ItemId.Air ? new ItemStack { Id = id, Count = n, Durability = dur } : ItemStack.Empty;
            }
            _chests[cell] = slots;
        }
    }

    public void Save(string world)
    {
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
        using var f = FileAccess.Open(PathFor(world), FileAccess.ModeFlags.Write);
        if (f == null) return;
        f.Store32(Magic);
        f.Store32(Version);
        f.Store32((uint)_chests.Count);
        foreach (var kv in _chests)
        {
            f.Store32((uint)kv.Key.X); f.Store32((uint)kv.Key.Y); f.Store32((uint)kv.Key.Z);
            f.Store32((uint)kv.Value.Length);
            foreach (var s in kv.Value)
            {
                // Empty slots are written as zeros, which Load turns back into empty stacks.
                bool empty = s.IsEmpty;
                f.Store16(empty ? (ushort)0 : (ushort)s.Id);
                f.Store32(empty ? 0u : (uint)s.Count);
                f.Store32(empty ? 0u : (uint)s.Durability);
            }
        }
    }

    private static string PathFor(string world) => $"{Dir}/{Persistence.WorldMetaStore.Sanitize(world)}.chests";
}
