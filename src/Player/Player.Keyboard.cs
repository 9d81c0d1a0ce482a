using Godot;
using QubeQraft.Core;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.World;

namespace QubeQraft.Player;

public partial class Player
{
    // ----- keyboard -----
    /// <summary>Keyboard twin of UpdateGamepad, for every pressed key _Input passes on. Panel
    /// keys (inventory, character, Esc) also close what they opened; the gameplay keys are
    /// ignored while the inventory is open. A key that triggered something is marked handled, so a
    /// screen it opens does not see the same press and close again.</summary>
    private void HandleKey(InputEventKey key)
    {
        // Held keys repeat as echo events; every action here fires once per press.
        if (key.Echo || Settings.InputMode == 2) return;

        if (key.Keycode == Key.Escape)
        {
            // Esc backs out of the open panel first and pauses only when none is open.
            if (CharacterPanelOpen) ToggleCharacterPanel();
            else if (InventoryOpen) ToggleInventory();
            else PauseRequested?.Invoke();
            KeyHandled();
            return;
        }
        if (InputSetup.Matches(key, "inventory")) { ToggleInventory(); KeyHandled(); return; }
        if (InputSetup.Matches(key, "character")) { ToggleCharacterPanel(); KeyHandled(); return; }
        if (InventoryOpen) return;

        // Digits 1-9 pick a slot of the active hand's bar, by position like the binds.
        var code = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
        if (code >= Key.Key1 && code <= Key.Key9)
        {
            SelectSlot((int)(code - Key.Key1));
            KeyHandled();
            return;
        }

        foreach (var (name, run) in KeyActions())
        {
            if (!InputSetup.Matches(key, name)) continue;
            run();
            KeyHandled();
            return;
        }
    }

    /// <summary>Gameplay key actions, the same set and targets as the pad's EdgePad list.</summary>
    private (string action, System.Action run)[] KeyActions() => new (string, System.Action)[]
    {
        ("interact", DoInteract),
        ("swap_hand", SwapActiveHand),
        ("camera_view", ToggleCameraView),
        ("drop_item", DropActiveHandItem),
        ("quick_heal", QuickHeal),
        ("target_lock", CycleTarget),
        ("skills", () => OpenSkillsRequested?.Invoke()),
        ("wardrobe", () => OpenWardrobeRequested?.Invoke()),
        ("quest_log", () => OpenQuestLogRequested?.Invoke()),
        // Any mode other than Survival switches to Survival; only Survival goes to Creative.
        ("toggle_mode", () => SetMode(_mode != GameMode.Survival ? GameMode.Survival : GameMode.Creative)),
        ("party_invite", () => Net?.RequestPartyInvite()),
        ("party_leave", () => Net?.RequestLeaveParty()),
        ("claim_post", () => Net?.RequestPlaceClaimPost(Mathf.FloorToInt(GlobalPosition.X), Mathf.FloorToInt(GlobalPosition.Y), Mathf.FloorToInt(GlobalPosition.Z))),
    };

    private void KeyHandled()
    {
        if (IsInsideTree()) GetViewport().SetInputAsHandled();
    }

    // ----- interaction -----
    /// <summary>Use key: the NPC in front (3 m) first, then the sign, chest or door under the
    /// crosshair.</summary>
    private void DoInteract()
    {
        var npc = NearestNpc();
        if (npc != null)
        {
            // Main's dialogue offers trade and quests itself; without it a quest giver opens its
            // quests and a merchant its shop directly.
            if (OpenNpcRequested != null) OpenNpcRequested(npc);
            else if (npc is QuestGiver giver) OpenQuestGiverRequested?.Invoke(giver);
            else if (npc is Merchant merchant) OpenShopRequested?.Invoke(merchant.NpcKey);
            return;
        }
        if (TryFindSign(out var sign)) { OpenSignRequested?.Invoke(sign); return; }
        if (TryFindChest(out var chest)) { OpenChestRequested?.Invoke(chest); return; }
        // The server checks the claim's door permission and sends the toggled block back.
        if (TryFindDoor(out var door)) Net?.RequestToggleDoor(door.X, door.Y, door.Z);
    }

    /// <summary>Throws one item of the active hand's stack on the ground in front of the player.</summary>
    private void DropActiveHandItem()
    {
        if (Inventory == null || Net == null) return;
        int slot = ActiveSlot;
        var stack = Inventory.Get(slot);
        if (stack.IsEmpty) return;
        Vector3 forward = -GlobalTransform.Basis.Z;
        forward.Y = 0f;
        forward = forward.LengthSquared() > 1e-6f ? forward.Normalized() : Vector3.Forward;
        // 1.2 m ahead at chest height, so the drop lands in front of the feet and not inside them.
        Net.DropItemToGround((int)stack.Id, 1, GlobalPosition + forward * 1.2f + Vector3.Up * 1.2f);
        Inventory.ConsumeOne(slot);
        UpdateHeldItem();
        RefreshHotbar();
        ShowToast($"Wyrzucono: {stack.Type?.Name ?? stack.Id.ToString()}");
    }

    /// <summary>Bread in hand on an aimed animal: the server puts it in love (breeding). The bread
    /// is used up unless in Creative. False when no tame-able animal is aimed at, so the bread is
    /// eaten instead.</summary>
    private bool TryFeedAnimal(int slot, bool leftHand)
    {
        if (Net == null || Inventory == null || _attackRay == null) return false;
        _attackRay.ForceRaycastUpdate();
        if (!_attackRay.IsColliding() || _attackRay.GetCollider() is not MobAvatar mob) return false;
        var def = MonsterDb.ByIndex(mob.Kind);
        if (def == null || def.IsHostile) return false;
        Net.RequestFeedMob(mob.EntityId);
        if (_mode != GameMode.Creative) Inventory.ConsumeOne(slot);
        SwingHand(leftHand);
        ShowToast($"Karmisz: {def.DisplayName}", ToastHeal);
        return true;
    }

    /// <summary>Quick-heal key: uses the first healing consumable, hotbars first, then the
    /// backpack.</summary>
    private void QuickHeal()
    {
        if (Inventory == null || Character == null) return;
        for (int i = 0; i < Inventory.Size; i++)
        {
            var type = Inventory.Get(i).Type;
            if (type == null || !type.IsConsumable || type.RestoreHealth <= 0) continue;
            Consume(i, type, !_rightActive);
            return;
        }
        ShowToast("Brak mikstury leczniczej");
    }
}
