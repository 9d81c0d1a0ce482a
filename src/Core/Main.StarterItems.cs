/*
 * Gives the player starting items. GrantStartItem turns one configured start entry into an
 * equipped item plus inventory stacks, and the other two methods add fixed item sets. In
 * GrantStartItem, equipping comes first and takes one unit. The rest then go to a chosen hand's
 * slots, or else through the general inventory Add.
 */
using Godot;
using QubeQraft.Character;
using QubeQraft.Inventory;
using QubeQraft.Items;

namespace QubeQraft.Core;

public partial class Main : Node3D
{
    private void GrantStartItem(StartItem? si)
    {
        // A null entry or an id of zero or below grants nothing.
        if (si == null || si.Id <= 0) return;
        ItemId id = (ItemId)(ushort)si.Id;
        ItemType? t = ItemsDb.Get(id);
        // Ids that ItemsDb does not know are dropped without notice.
        if (t == null) return;
        // A Count of zero or below still grants one item.
        int remaining = System.Math.Max(1, si.Count);
        // equip first if an unfilled matching slot exists and equip is requested
        if (si.Equip && t.IsEquippable && _character.Equipment.Get(t.EquipSlot).IsEmpty)
        {
            _character.Equipment.Set(t.EquipSlot, ItemStack.Of(id, 1));
            // For example, Count 3 with Equip set equips one item and leaves 2 to place.
            remaining--;
        }
        if (remaining <= 0) return;
        // place in specific hand if requested
        if (!string.IsNullOrEmpty(si.Hand))
        {
            // "left" in any letter case searches slots 9–17, and any other non-empty hand searches
            // slots 0–8.
            int baseSlot = string.Equals(si.Hand, "left", System.StringComparison.OrdinalIgnoreCase) ? 9 : 0;
            for (int i = baseSlot; i < baseSlot + 9; i++)
            {
                // A slot holding a spell counts as taken. The whole remainder goes into the first
                // free slot as one stack.
                if (_inventory.Get(i).IsEmpty && !_inventory.HasSpell(i)) { _inventory.Set(i, ItemStack.Of(id, remaining)); return; }
            }
        }
        // Reached when no hand was named or no free hand slot was found.
        if (remaining > 0) _inventory.Add(ItemStack.Of(id, remaining));
    }

    private void AddSurvivalBasics()
    {
        _inventory.Add(ItemStack.Of(ItemId.WoodenPickaxe, 1));
        _inventory.Add(ItemStack.Of(ItemId.Wood, 16));
        // The first two stacks go through Add, and these go straight to the backpack.
        _inventory.AddToBackpack(ItemStack.Of(ItemId.Dirt, 32));
        _inventory.AddToBackpack(ItemStack.Of(ItemId.Cobblestone, 16));
        _inventory.AddToBackpack(ItemStack.Of(ItemId.Glass, 16));
        _inventory.AddToBackpack(ItemStack.Of(ItemId.Door, 4));
        _inventory.AddToBackpack(ItemStack.Of(ItemId.ClaimDeed, 1));
        _inventory.AddToBackpack(ItemStack.Of(ItemId.Obsidian, 24));
        _inventory.AddToBackpack(ItemStack.Of(ItemId.PortalIgniter, 1));
    }

    private void AddLegacySampleGear()
    {
        _inventory.Add(ItemStack.Of(ItemId.SteelLongsword, 1));
        _inventory.Add(ItemStack.Of(ItemId.AssassinKris, 1));
        _inventory.Add(ItemStack.Of(ItemId.BattleAxe, 1));
        _inventory.Add(ItemStack.Of(ItemId.CrystalWand, 1));
        _inventory.Add(ItemStack.Of(ItemId.IronShield, 1));
        _inventory.Add(ItemStack.Of(ItemId.LeatherHelmet, 1));
        _inventory.Add(ItemStack.Of(ItemId.LeatherTunic, 1));
        _inventory.Add(ItemStack.Of(ItemId.RingOfVigor, 1));
        _inventory.Add(ItemStack.Of(ItemId.WardingAmulet, 1));
        _inventory.Add(ItemStack.Of(ItemId.CloakOfTheVoid, 1));
    }
}
