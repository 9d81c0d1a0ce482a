using Godot;
using System;
using System.Collections.Generic;
using QubeQraft.Combat;
using QubeQraft.Core;
using QubeQraft.Inventory;
using QubeQraft.Items;
using QubeQraft.Net;
using QubeQraft.Rules;
using QubeQraft.UI;
using QubeQraft.World;

namespace QubeQraft.Player;

public partial class Player : CharacterBody3D
{
    /// Human-readable name of what killed the player (for the death screen).
    private static string CauseFromType(DamageType dt) => dt switch
    {
        DamageType.Fire => "ogień",
        DamageType.Ice => "mróz",
        DamageType.Holy => "świętą magię",
        DamageType.Poison => "truciznę",
        DamageType.Arcane => "magię arkany",
        DamageType.Magic => "magię",
        _ => "obrażenia w walce",
    };

    // === death + respawn ===

    void Die()
    {
        // The guard makes repeated lethal hits within a frame, or before respawn, apply the
        // penalty only once.
        if (_dead) return;
        _dead = true;
        Audio.SoundManager.Instance?.Play(Audio.SoundManager.Sfx.PlayerDeath, 0f);
        InputBlocked = true;
        CancelBreak();
        ClearCast();
        _chargeSpell = null;
        CaptureMouse(false);

        // The penalty is applied before the death screen opens, so the screen can list what was
        // lost. DoRespawn runs as its callback, or immediately if there is no screen.
        var (lost, lostExp) = ApplyDeathPenalty();   // kara wg rulesetu
        if (DeathScreen != null)
            DeathScreen.ShowDeath(_lastHitCause, lost, lostExp, DoRespawn);
        else
            DoRespawn();
    }

    /// Po zgonie — odrodzenie w strefie ochronnej/domu/spawn.
    void DoRespawn()
    {
        Character?.Recompute(full: true);   // HP/MP/stamina back to max
        _burning = 0f;                      // no fire or lost breath carried over
        _breath = MaxBreathSeconds;
        Velocity = Vector3.Zero;

        // Respawn point: safe zone > dom > world default.
        var target = SpawnPosition;
        bool nearHome = false;
        bool safeZone = false;
        // Priority order: the first safe zone in this dimension, then the home from Net, then
        // SpawnPosition. If no World exists, dimension 0 is assumed.
        if (SafeZoneSpawn(World?.Dimension ?? 0, out var zonePos))
        {
            target = zonePos;
            safeZone = true;
        }
        else if (Net != null && Net.TryGetHome(Net.LocalId, World?.Dimension ?? 0, out var home))
        {
            target = home;
            nearHome = true;
        }
        GlobalPosition = target;
        // Resetting the fall peak to the spawn height stops the teleport from counting as a fall
        // from the death height.
        _fallPeakY = target.Y;
        _wasOnFloor = true;

        _dead = false;
        InputBlocked = false;
        CaptureMouse(!TouchMode);
        UpdateBars();

        if (safeZone) ShowToast("Odrodzenie w strefie ochronnej");
        else if (nearHome) ShowToast("Odrodzenie w domu");

        // Flushing after teleporting still uses the saved death position, never the respawn
        // target.
        FlushDeathDrops();
    }

    /// Środek pierwszej strefy bezpiecznej tego wymiaru (Y = powierzchnia lub podłoga strefy).
    bool SafeZoneSpawn(int dim, out Vector3 pos)
    {
        foreach (var z in SafeZoneDb.All)
        {
            if (z.Dimension != dim) continue;
            float cx = (z.MinX + z.MaxX) * 0.5f, cz = (z.MinZ + z.MaxZ) * 0.5f;
            int sy = World?.GetSurfaceY((int)Mathf.RoundToInt(cx), (int)Mathf.RoundToInt(cz)) ?? 0;
            // A surface height of 0 or less is treated as unknown, so the zone floor is used
            // instead. Either way the player is placed one block above.
            float y = sy > 0 ? sy + 1f : z.MinY + 1f;
            // Adding 0.5 centres the player on the block. Example: a zone spanning X 10..20 gives
            // cx 15 and a spawn X of 15.5.
            pos = new Vector3(cx + 0.5f, y, cz + 0.5f);
            return true;
        }
        pos = Vector3.Zero;
        return false;
    }

    /// Kara śmierci wg rulesetu: utrata XP i przedmiotów (DropChance per slot);
    /// po respawnie przedmioty są upuszczane w miejscu śmierci.
    (List<string> lost, long lostExp) ApplyDeathPenalty()
    {
        var lost = new List<string>();
        long lostExp = 0;
        // Drops from an earlier death are discarded here. The new list is only turned into ground
        // items by FlushDeathDrops after respawn.
        _deathDrops.Clear();
        // The death position is captured before respawn moves the player, so drops land where the
        // player died, not at the spawn point.
        _deathPos = GlobalPosition;
        var rs = Ruleset ?? RulesetDb.Default;

        if (Character != null && rs.ExpLossPercent > 0f && Character.Exp > 0) // % wg rulesetu; skumulowany Exp
        {
            // World difficulty scales the EXP cost.
            float diffMul = Difficulty.Current.DeathExpLossMul;
            // Loss is capped at the current Exp, so Exp never goes negative even when the percent
            // times the difficulty multiplier exceeds 1. Example: Exp 1000, 10% loss, multiplier
            // 1.5 gives 150 lost.
            lostExp = System.Math.Min(Character.Exp, (long)(Character.Exp * rs.ExpLossPercent * diffMul));
            Character.Exp -= lostExp;
        }

        if (Inventory != null && rs.ItemLossOnDeath)
        {
            const int hbEnd = 18;   // sloty ekwipunku: 0-17 hotbar, 18-44 plecak
            const int bpEnd = 45;
            if (rs.DeathLoseBackpack)
                for (int i = hbEnd; i < bpEnd; i++)   // plecak przepada w całości
                {
                    var s = Inventory.Get(i);
                    if (s.IsEmpty) continue;
                    LoseItem(lost, s);
                    Inventory.Set(i, ItemStack.Empty);
                }

            // Drops are queued as closures over a copied slot index, so the DeathMaxItemsLost cap
            // can stop the rolls partway through. Hotbar slots are rolled before equipment, so
            // hotbar items use up the cap first.
            var slotList = new List<Action>();
            for (int i = 0; i < hbEnd; i++)
            {
                if (Inventory.Get(i).IsEmpty) continue;
                int slot = i;
                // Slots holding a spell are never queued for a drop roll, even when the slot is
                // not empty.
                if (Inventory.HasSpell(slot)) continue;   // zaklęcia nigdy nie padają
                slotList.Add(() =>
                {
                    LoseItem(lost, Inventory.Get(slot));
                    Inventory.Set(slot, ItemStack.Empty);
                });
            }
            if (Character?.Equipment is { } eq)
                foreach (var es in EquipmentSlots.All)
                {
                    if (eq.Get(es).IsEmpty) continue;
                    var slot = es;
                    slotList.Add(() =>
                    {
                        LoseItem(lost, eq.Get(slot));
                        eq.Set(slot, ItemStack.Empty);
                    });
                }

            int dropped = 0;
            foreach (var drop in slotList)   // każdy slot robi rzut DropChance
            {
                // Once the cap is reached, later slots get no roll at all. A cap of 0 means no
                // hotbar or equipment item is lost, but the backpack can still be emptied above.
                if (dropped >= rs.DeathMaxItemsLost) break;
                if (GD.Randf() < rs.DeathDropChance)
                {
                    drop();
                    dropped++;
                }
            }
            // Removing equipment can lower max HP/MP. A non-full recompute clamps the current
            // values without refilling them.
            Character?.Recompute(full: false);   // zmiana eq → max HP/MP clamp
        }

        return (lost, lostExp);
    }

    static void AddLostName(List<string> into, ItemStack s)
    {
        string name = s.Type?.Name ?? "przedmiot";
        into.Add(s.Count > 1 ? $"{name} ×{s.Count}" : name);
    }
    void LoseItem(List<string> lost, ItemStack s)
    {
        AddLostName(lost, s);
        _deathDrops.Add(((int)s.Id, s.Count));
    }
    /// Materializuje zgubione przedmioty po respawnie, w miejscu śmierci (drop na ziemię).
    void FlushDeathDrops()
    {
        foreach (var (id, cnt) in _deathDrops)
        {
            var pos = _deathPos + new Vector3(
                (float)GD.RandRange(-0.6, 0.6), 0.2f, (float)GD.RandRange(-0.6, 0.6));
            Net?.DropItemToGround(id, cnt, pos);
        }
        _deathDrops.Clear();
    }

    // === prog + level-up ===

    public void GainExp(int amount)
    {
        if (Character is null) return;
        Character.AddExp(Core.Difficulty.ScaleExp(amount));
        UpdateBars();
        UpdateXpHud();
        if (CharacterPanel is { Visible: true })
            CharacterPanel.Refresh(Character);
    }

    /// Wyrób przedmiotu — per gracz: postęp profesji + perk Harvestera.
    public void OnCrafted(ItemStack result)
    {
        if (result.IsEmpty || Professions == null) return;
        string? key = Professions.OnCrafted((ushort)result.Id, result.Count);
        if (key == null) return;   // nie dotyczy żadnej profesji
        string name = QubeQraft.Professions.ProfessionDb.Get(key)?.DisplayName ?? key;
        QubeQraft.Professions.HarvestResult harvest = Professions.OnCraftPerk((ushort)result.Id, result.Count, _harvestRng);
        int bonus = 0;
        if (harvest.BonusCount > 0 && Inventory != null)
            bonus = harvest.BonusCount - Inventory.Add(ItemStack.Of(result.Id, harvest.BonusCount));
        if (harvest.RareItemId > 0)
            Inventory?.Add(ItemStack.Of((ItemId)(ushort)harvest.RareItemId, 1));
        if (bonus > 0 || harvest.RareItemId > 0)
            ShowToast(name + ": " +
                (bonus > 0 ? $"+{bonus} premia" : "rzadki materiał"), ToastHeal);
        else
            ShowToast($"{name}: +PD");
    }

    /// Item od mob-a / gathering / vendor.
    public void GainItem(int itemId, int count)
    {
        if (count > 0)
        {
            int left = Inventory?.Add(ItemStack.Of((ItemId)(ushort)itemId, count)) ?? 0;
            if (count - left > 0) Quests?.OnItemGained(itemId, count - left);
        }
    }

    // === party HUD + toast messagebox ===

    /// Update PartyLabel content. 1 member = hide (single-player by default).
    public void SetPartyInfo(int memberCount)
    {
        if (PartyLabel == null) return;
        // The label is hidden for counts of 0 or 1 but its text is still updated.
        PartyLabel.Visible = memberCount > 1;
        PartyLabel.Text = $"Party: {memberCount}";
    }

    /// Toast message (overlay, 4s).
    public void ShowToast(string message, Color? color = null)
    {
        if (ToastLabel == null) return;
        ToastLabel.Text = message;
        ToastLabel.AddThemeColorOverride("font_color", color ?? ToastGold);
        ToastLabel.Visible = true;
        // The toast timer restarts on every call, so a newer message replaces the current one and
        // gets a full 4 seconds.
        _toastTimer = 4.0f;
    }

    // === Monetizacja: limit wersji Lite + zakup pełnej wersji ===

    /// Serwer przy Lite wymusił limit poziomu: komunikat + oferta pełnej wersji.
    void OnLiteCapReached()
    {
        ShowToast("Poziom 8 to limit wersji Lite — kup pełną wersję, by rozwijać się dalej.",
            new Color(1f, 0.85f, 0.4f));
        OpenFullVersionOffer();
    }

    /// Store status / confirmed transaction.
    void OnStoreStatus(string message, bool isError)
    {
        ShowToast(message, isError ? new Color(1f, 0.55f, 0.45f) : new Color(0.6f, 1f, 0.6f));
    }

    /// Dialog zakupu pełnej wersji.
    public void OpenFullVersionOffer()
    {
        if (Core.Entitlements.FullVersion)
        {
            ShowToast("Masz już pełną wersję — dziękujemy!", new Color(0.6f, 1f, 0.6f));
            return;
        }
        UI.StorePurchaseDialog.Open(this);
    }

    /// Server potwierdził ENTITLEMENT → efekty odblokowania.
    void OnEntitlementChanged()
    {
        // Expy banked at the Lite cap level up now.
        if (Character != null && Character.ApplyBankedExp())
            CharacterPanel?.Refresh(Character);
        UpdateBars();
        RefreshSpells();
        if (Core.Entitlements.FullVersion)
            ShowToast("Pełna wersja odblokowana — limit poziomu zdjęty!", new Color(0.6f, 1f, 0.6f));
        // The entitlement flag is saved as soon as it changes rather than on exit.
        Core.Settings.Save();   // flaga nie może czekać na zamknięcie gry
    }

    /// Cheat: odblokowuje pełną wersję bez platformy.
    public void CheatUnlockFull()
    {
        Core.Entitlements.SetFullVersion(true);
    }

    void OnLevelUp()
    {
        UpdateXpHud();
        CharacterPanel?.Refresh(Character);
        RefreshSpells();
        var lu = Audio.SoundManager.Instance;
        lu?.Play(lu.HasBank(Audio.SoundManager.Sfx.LevelUp)
            ? Audio.SoundManager.Sfx.LevelUp : Audio.SoundManager.Sfx.Pickup, 2f);
        ShowToast($"Awans na poziom {Character!.Level}!");
        if (LevelLabel != null)
        {
            LevelLabel.Modulate = new Color(1.6f, 1.4f, 0.6f);
            // The boosted colour above 1 makes the label flash brighter, then it fades back to
            // white over 0.6 seconds.
            LevelLabel.CreateTween().TweenProperty(LevelLabel, "modulate", Colors.White, 0.6);
        }
    }

    public void OnStatsChanged() { UpdateBars(); if (CharacterPanel is { Visible: true }) CharacterPanel.Refresh(Character); }

    void UpdateBars()
    {
        if (Character is null) return;
        if (HealthBar != null) { HealthBar.MaxValue = Character.MaxHealth; HealthBar.Value = Character.Health; }
        if (StaminaBar != null) { StaminaBar.MaxValue = Character.MaxStamina; StaminaBar.Value = Character.Stamina; }
        // The bar maximum is clamped to at least 1 so a character with no mana still gets a valid
        // range.
        if (ManaBar != null) { ManaBar.MaxValue = Mathf.Max(1, Character.MaxMana); ManaBar.Value = Character.Mana; }
    }


    /// Shape of the default bullet per element.
    private static string DefaultProjectileShape(DamageType element) => element switch
    {
        DamageType.Ice => "icicle",
        DamageType.Fire => "flame",
        DamageType.Physical => "arrow",
        DamageType.Poison => "thorn",
        DamageType.Holy => "star",
        DamageType.Arcane => "wisp",
        _ => "orb",
    };

    /// Which figure to fire for a spell. Explicit "projectile" field wins;
    /// otherwise the shape is guessed from the spell key / name / element, then from power.
    private static string ResolveProjectileShape(Spells.SpellDefinition? sp)
    {
        if (sp is null) return "orb";
        // An explicit projectile value is trimmed and lowercased, so "Rock " and "rock" match the
        // same shape.
        if (!string.IsNullOrWhiteSpace(sp.Projectile)) return sp.Projectile.Trim().ToLowerInvariant();

        // The element name is included in the searched text, so an element such as "Fire" alone
        // can pick the flame shape. The keyword checks run in order and the first match wins, so
        // lightning beats fire.
        string t = (sp.Key + " " + sp.Name + " " + sp.DamageType).ToLowerInvariant();
        if (t.Contains("lightning") || t.Contains("spark") || t.Contains("thunder") || t.Contains("piorun") || t.Contains("błysk")) return "zigzag";
        if (t.Contains("earth") || t.Contains("stone") || t.Contains("boulder") || t.Contains("głaz") || t.Contains("kamie")) return "rock";
        if (t.Contains("arrow") || t.Contains("shot") || t.Contains("strzał") || sp.ClassKey == "archer") return "arrow";
        // The "lod" and "mro" checks are substring matches and can hit unrelated words containing
        // those letters.
        if (t.Contains("frost") || t.Contains("ice") || t.Contains("lód") || t.Contains("lod") || t.Contains("mró") || t.Contains("mro")) return "icicle";
        if (t.Contains("fire") || t.Contains("flame") || t.Contains("ogni") || t.Contains("żar")
                               || t.Contains("płomie") || t.Contains("plomie")) return "flame";
        // A Power of 30 or more gives the large orb only when no earlier keyword matched.
        if (t.Contains("meteor") || t.Contains("wielk") || t.Contains("great")
            || t.Contains("nova") || t.Contains("ultimate") || sp.Power >= 30f) return "orb_large";
        return DefaultProjectileShape(sp.Element);
    }

    /// Author-specified cast FX. "" when unset.
    private static string ResolveCastFx(Spells.SpellDefinition? sp)
        => sp?.CastFx?.Trim().ToLowerInvariant() ?? "";

    /// Projectile speed per shape.
    private static float ShapeSpeed(string shape) => shape switch
    {
        "zigzag" or "rivet" => 26f,              // lightweight bolts are fast
        "arrow" or "arrow_large" => 34f,         // arrows fastest
        "meteor" or "rock" or "cannonball" => 12f, // heavy shots slowest
        _ => 15f,                                  // orb, icicle, flame, wisp, thorn, star
    };

    /// Mundane (bow) shots.
    private static bool IsMundaneShape(string shape) => shape is "arrow" or "arrow_large";
}
