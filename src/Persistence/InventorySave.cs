using System;
using Godot;
using QubeQraft.Items;

namespace QubeQraft.Persistence;

/// <summary>
/// Per-character persistence of the backpack, both hand bars (with spells bound to hand slots)
/// and the worn equipment, in a sidecar `user://characters/<name>.inv`:
/// magic 'QQIV' · version u32 · slotCount u32 · slotCount × { u16 id · i32 count · i32 durability
/// · pascal spell key ("" = none) } · equipCount u32 · equipCount × { pascal slot · u16 id · i32 count
/// · i32 durability }.
/// </summary>
public static class InventorySave
{
    private const string Dir = "user://characters";
    private const uint Magic = 0x51_51_49_56; // 'QQIV'
    private const uint Version = 1;

    private static string PathFor(string name) => $"{Dir}/{CharacterSaveManager.Sanitize(name)}.inv";

    public static void Save(string charName, Inventory.Inventory inv, Equipment equipment)
    {
        if (inv == null) return;
        if (!DirAccess.DirExistsAbsolute(Dir)) DirAccess.MakeDirRecursiveAbsolute(Dir);
        string path = PathFor(charName);
        string tmp = SaveIo.TempPath(path);
        using (var f = FileAccess.Open(tmp, FileAccess.ModeFlags.Write))
        {
            if (f == null) return;
            f.Store32(Magic);
            f.Store32(Version);
            f.Store32((uint)inv.Size);
            for (int i = 0; i < inv.Size; i++)
            {
                StoreStack(f, inv.Get(i));
                f.StorePascalString(inv.GetSpell(i) ?? "");
            }
            var slots = Enum.GetValues<EquipmentSlot>();
            int worn = 0;
            foreach (var s in slots) if (equipment != null && !equipment.Get(s).IsEmpty) worn++;
            f.Store32((uint)worn);
            foreach (var s in slots)
            {
                if (equipment == null) break;
                var st = equipment.Get(s);
                if (st.IsEmpty) continue;
                f.StorePascalString(s.ToString());
                StoreStack(f, st);
            }
        }
        SaveIo.ReplaceAtomic(tmp, path);
    }

    /// <summary>False when there is no save (the caller then hands out the starter kit).</summary>
    public static bool Load(string charName, Inventory.Inventory inv, Equipment equipment)
    {
        if (inv == null) return false;
        string path = PathFor(charName);
        if (!FileAccess.FileExists(path)) return false;
        try
        {
            using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            if (f == null || f.Get32() != Magic) return false;
            f.Get32(); // version
            int n = (int)f.Get32();
            if (n < 0 || n > 4096) return false;
            for (int i = 0; i < n; i++)
            {
                var st = ReadStack(f);
                string spell = f.GetPascalString();
                // Slots beyond this build's inventory size are read and dropped.
                if (i >= inv.Size) continue;
                inv.Set(i, st);
                inv.SetSpell(i, string.IsNullOrEmpty(spell) ? null : spell);
            }
            int worn = (int)f.Get32();
            for (int i = 0; i < worn; i++)
            {
                string slot = f.GetPascalString();
                var st = ReadStack(f);
                if (equipment != null && Enum.TryParse<EquipmentSlot>(slot, out var s)) equipment.Set(s, st);
            }
            return true;
        }
        catch (Exception ex)
        {
            GD.PushError($"Ekwipunek '{charName}' uszkodzony — pomijam ({ex.Message}).");
            return false;
        }
    }

    private static void StoreStack(FileAccess f, ItemStack st)
    {
        f.Store16(st.IsEmpty ? (ushort)0 : (ushort)st.Id);
        f.Store32((uint)(st.IsEmpty ? 0 : st.Count));
        f.Store32((uint)st.Durability);
    }

    private static ItemStack ReadStack(FileAccess f)
    {
        var id = (ItemId)f.Get16();
        int count = (int)f.Get32();
        int dur = (int)f.Get32();
        if (id == ItemId.Air || count <= 0) return ItemStack.Empty;
        return new ItemStack { Id = id, Count = count, Durability = dur };
    }
}
