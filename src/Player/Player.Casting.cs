using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QubeQraft.Audio;
using QubeQraft.Combat;
using QubeQraft.Core;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.Quests;
using QubeQraft.Spells;
using QubeQraft.UI;
using QubeQraft.World;

namespace QubeQraft.Player;

// Voxel avatar player: looping walk animation, first-person hands,
// attack, mining and block placement (voxel raycast).
public partial class Player : CharacterBody3D
{
    void UpdateMeleeCharge(float dt)
    {
        if (_meleeChargeSlot < 0) return;
        // Opening the inventory, blocked input, a missing character or death drops the charge
        // without swinging.
        if (InventoryOpen || InputBlocked || Character == null || Character.Health <= 0)
        {
            _meleeChargeSlot = -1;
            HideCastBar();
            return;
        }
        if (HoldingSlot(_meleeChargeSlot))
        {
            // Charge saturates at one second; holding longer adds nothing.
            _meleeChargeTime = Mathf.Min(MaxMeleeCharge, _meleeChargeTime + dt);
            ShowCastBar(_meleeChargeTime / MaxMeleeCharge);
        }
        else
        {
            ReleaseMeleeCharge();
        }
    }

    void ReleaseMeleeCharge()
    {
        int slot = _meleeChargeSlot;
        bool left = _meleeChargeLeft;
        float normalized = Mathf.Clamp(_meleeChargeTime / MaxMeleeCharge, 0f, 1f);
        // Charge state is cleared before the cooldown check, so a release during cooldown still
        // ends the charge and hides the bar, but swings nothing.
        _meleeChargeSlot = -1;
        HideCastBar();
        if (_attackCooldown > 0f || _attackQueued) return;
        var item = Inventory?.Get(slot).Type;
        float aps = item != null && item.AttackSpeed > 0f ? item.AttackSpeed : 1.6f;
        // Weapon attack speed defaults to 1.6 swings/s when absent or non-positive; the 0.2 floor
        // caps the cooldown at 5 s. Example: aps 1.6 gives a cooldown of 0.625 s.
        float cooldown = 1f / Mathf.Max(0.2f, aps);
        // Windup runs from 45% of the cooldown for a tap up to 95% at full charge. Example:
        // normalized 1 and cooldown 0.625 give a 0.59 s windup.
        float windupFraction = 0.45f + normalized * 0.5f;
        // Damage multiplier runs from 1.0 (tap) to 2.5 (full charge); InterruptMelee resets it to
        // 1.
        _attackChargeMul = 1f + normalized * MeleeChargeBonus;
        _attackHandLeft = left;
        _attackSlot = slot;
        _attackWindup = cooldown * windupFraction;
        // Full charge also lengthens recovery by up to 40%: 0.625 s becomes 0.875 s.
        _attackCooldown = cooldown * (1f + normalized * 0.4f);
        StartSwing(left, cooldown, windupFraction);
        PlaySwingSfx(left);
        _attackQueued = true;
        MusicManager.Instance?.CombatPing();
    }

    bool HoldingSlot(int slot)
    {
        if (LmbDown && LmbSlot == slot) return true;
        if (RmbDown && RmbSlot == slot) return true;
        // Touch breaking counts as holding the left-button slot.
        return _touchBreak && LmbSlot == slot;
    }

    void InterruptMelee()
    {
        // Captured before clearing so the toast shows only when a swing or charge was really cut
        // off.
        bool wasBusy = _attackQueued || _meleeChargeSlot >= 0;
        _attackQueued = false;
        _attackChargeMul = 1f;
        if (_meleeChargeSlot >= 0)
        {
            _meleeChargeSlot = -1;
            HideCastBar();
        }
        if (wasBusy) ShowToast("Atak przerwany!");
    }

    void CancelCast(string reason = null)
    {
        if (_castSpell == null) return;
        ClearCast();
        ShowToast(reason ?? "Cast interrupted!");
    }

    void ClearCast()
    {
        _castSpell = null;
        _castRemaining = 0f;
        HideCastBar();
    }

    void ShowCastBar(float fraction, string? label = null)
    {
        if (CastBar == null) return;
        CastBar.Visible = true;
        CastBar.Value = Mathf.Clamp(fraction, 0f, 1f);
        if (label != null && CastLabel != null)
        {
            CastLabel.Text = label;
            CastLabel.Visible = true;
        }
    }

    void HideCastBar()
    {
        if (CastBar != null) CastBar.Visible = false;
        if (CastLabel != null) CastLabel.Visible = false;
    }

    void ResolveCast(SpellDefinition? sp, float chargeMul = 1f)
    {
        if (sp == null || Character == null) return;
        Net?.BroadcastAction(1, false, sp.IconColor);
        // Charge scales the spell amount, which never falls below 1 even when the spell's base
        // amount is zero.
        int amount = Mathf.Max(1, Mathf.RoundToInt(sp.Amount(Character) * chargeMul));
        if (sp.TargetKind == SpellTarget.Summon)
        {
            var smPet = MonsterDb.Get(sp.SummonKey);
            // 60 is the fallback base health when the summon key has no monster entry.
            int petBaseHp = smPet != null ? smPet.MaxHealth : 60;
            // Pet health grows 6% per level above 1 and 1.5% per magic power point. Example: level
            // 11 with 20 magic power gives scale 1.9, so a 60 HP base becomes 114.
            float petScale = 1f + (Character.Level - 1) * 0.06f + Character.MagicPower * 0.015f;
            // The Max keeps the pet at least at base health if the scale ever drops below 1.
            int petHp = Mathf.Max(petBaseHp, Mathf.RoundToInt(petBaseHp * petScale));
            Net?.RequestSummonPet(sp.SummonKey, sp.SummonDuration, amount, petHp);
            MusicManager.Instance?.CombatPing();
            ShowToast(sp.Name + "!");
        }
        else if (sp.TargetKind == SpellTarget.Enemy)
        {
            int type = (int)sp.Element;
            MusicManager.Instance?.CombatPing();
            // The spell itself hits with its element. Crit only if it scales on Attack.
            bool spellCrit = sp.Scaling == "attack" && GD.Randf() < Character.CritChance;
            if (spellCrit) amount = Mathf.RoundToInt(amount * 1.5f);
            // Dimension bonus for the spell's element.
            amount = Mathf.Max(1, Mathf.RoundToInt(amount * DimensionElementMul(sp.Element)));
            if (sp.Aoe > 0f)
            {
                CastAreaSpell(sp, amount, type);
            }
            else if (TryGetSpellTarget(sp.Range, out var target))
            {
                // Target id and spell fields are copied now because the hit callback runs after
                // the projectile flies, when the mob may already be freed.
                int mobId = target.EntityId;
                var debuffKind = sp.DebuffKind;
                var debuffAmount = sp.DebuffAmount;
                var debuffDuration = sp.DebuffDuration;
                var taunt = sp.Taunt;
                var chainFrom = target;        // original primary — next hop starts from it
                var chainPos = target.GlobalPosition;
                CastEnemyFx(sp, target.GlobalPosition + Vector3.Up * (target.Height * 0.5f), true, target, () =>
                {
                    if (!AttackBlockedBySafeZone())
                        Net?.RequestSpellOnMob(mobId, amount, type, spellCrit);
                    if (spellCrit) SoundManager.Instance?.Play(SoundManager.Sfx.CritHit);
                    if (!string.IsNullOrEmpty(debuffKind))
                        Net?.RequestMobDebuff(mobId, debuffKind, debuffAmount, debuffDuration);
                    if (taunt) Net?.RequestTaunt(mobId);
                    // Chain: the next foe within ChainRange takes a reduced hit.
                    if (sp.ChainCount > 0)
                    {
                        // Chains from the primary's current position if it is still alive,
                        // otherwise from where it stood at cast time.
                        if (GodotObject.IsInstanceValid(chainFrom)) chainPos = chainFrom.GlobalPosition;
                        // The hit set starts with the primary so the chain never bounces back onto
                        // it.
                        ChainHop(sp, chainPos, new HashSet<int> { mobId }, amount, 1);
                    }
                });
                ShowToast(spellCrit ? $"{sp.Name}: {amount} obr. KRYT!" : $"{sp.Name}: {amount} obr.", ToastDamage);
            }
            else
            {
                // Miss — don't let the visual projectile be the only feedback (it reads as
                // "the spell did nothing"). Play the forward burst at the aim point so the
                // player clearly sees a live cast that hit nothing.
                CastEnemyFx(sp, AimEndPoint(sp.Range), false, null, null);
                ShowToast(sp.Name + ": pudło", ToastMiss);
            }
        }
        else
        {
            // A self spell can light, heal, buff and transform in one cast; each branch checks its
            // own field.
            if (sp.LightSeconds > 0f)
            {
                ActivateCastLight(sp);
                // The light toast shows only for pure light spells, so it does not stack with heal
                // or buff toasts.
                if (sp.Power <= 0f && string.IsNullOrEmpty(sp.EffectStat))
                    ShowToast($"{sp.Name} — światło ({sp.LightSeconds:0}s)", ToastResource);
            }
            if (sp.Power > 0f)
            {
                Character.Health = Mathf.Min(Character.MaxHealth, Character.Health + amount);
                ShowToast($"{sp.Name}: +{amount} HP", ToastHeal);
            }
            if (!string.IsNullOrEmpty(sp.EffectStat))
            {
                Character.AddBuff(sp.EffectStat, sp.EffectAmount, sp.EffectDuration,
                                  sp.Key, sp.ExclusiveGroup);
                if (!string.IsNullOrEmpty(sp.Effect2Stat))
                    Character.AddBuff(sp.Effect2Stat, sp.Effect2Amount, sp.EffectDuration,
                                      sp.Key, sp.ExclusiveGroup);
                if (sp.Power <= 0f)
                    ShowToast($"{sp.Name}: {StatPl(sp.EffectStat)} +{sp.EffectAmount:0} ({sp.EffectDuration:0}s)", ToastResource);
            }
            if (!string.IsNullOrEmpty(sp.FormOutfit)) EnterForm(sp);
            // Ally spell (e.g. Healing Touch): also applies to nearby players via the network.
            if (sp.TargetKind == SpellTarget.Party)
                Net?.RequestPartyBuff(sp.Key, amount);
        }
        // Mana, stamina and cooldown are charged on every resolved cast, including misses and area
        // casts with no target.
        Character.Mana   = Mathf.Max(0, Character.Mana - Mathf.RoundToInt(sp.ManaCost));
        Character.Stamina = Mathf.Max(0f, Character.Stamina - sp.StaminaCost);
        _cooldowns[sp.Key] = sp.Cooldown;
        UpdateBars();
    }

    // Chain hop: after the primary hit, the spell bounces to the nearest not-yet-hit foe
    // within ChainRange, dealing a falloff hit, then to the one after, up to ChainCount
    // legs total. Visuals: a bolt leg per hop.
    void ChainHop(SpellDefinition sp, Vector3 fromPos, HashSet<int> hit, int prevAmount, int hop)
    {
        // Hop numbering starts at 1, so ChainCount is the number of extra foes after the primary.
        if (sp == null || hop > sp.ChainCount || Net == null) return;
        // nearest mob within ChainRange of the previous hit, not already struck
        MobAvatar? next = null;
        // Search radius is never below 1; best shrinks as closer mobs are found, so the nearest
        // one within range wins.
        float best = Mathf.Max(1f, sp.ChainRange);
        foreach (var m in Net.MobAvatars)
        {
            if (m == null || !GodotObject.IsInstanceValid(m) || hit.Contains(m.EntityId)) continue;
            float d = fromPos.DistanceTo(m.GlobalPosition);
            if (d <= best) { best = d; next = m; }
        }
        if (next == null) return;
        // Falloff compounds per hop. Example: 100 damage with falloff 0.7 gives 70, then 49.
        int dmg = Mathf.Max(1, Mathf.RoundToInt(prevAmount * sp.ChainFalloff));
        int nextId = next.EntityId;
        // Marked as hit before the delayed callback so the recursive search skips it.
        hit.Add(nextId);
        // Capture hop state BEFORE hit: by then the next mob may be dead/queue-freed.
        var hopFrom = next;
        var hopPos = next.GlobalPosition;
        var debuffKind = sp.DebuffKind;
        var debuffAmount = sp.DebuffAmount;
        var debuffDuration = sp.DebuffDuration;
        var endPos = next.GlobalPosition + Vector3.Up * (next.Height * 0.5f);
        Action hopHit = () =>
        {
            if (!AttackBlockedBySafeZone())
                Net?.RequestSpellOnMob(nextId, dmg, (int)sp.Element, false);
            if (!string.IsNullOrEmpty(debuffKind))
                Net?.RequestMobDebuff(nextId, debuffKind, debuffAmount, debuffDuration);
            // advance from the struck foe's position (its pre-hit position if it died)
            if (GodotObject.IsInstanceValid(hopFrom)) hopPos = hopFrom.GlobalPosition;
            // Recursion happens only after each hit lands, so legs play one after another and the
            // chain ends once no eligible mob remains or the hop limit is passed.
            ChainHop(sp, hopPos, hit, dmg, hop + 1);
        };
        if (ResolveProjectileShape(sp) == "zigzag")
        {
            // Chain Lightning reads as lightning between foes: a jagged electric arc instead
            // of a travelling voxel shaft, plus a flash + spark burst on the next foe.
            SpawnLightningArc(fromPos + Vector3.Up * 0.9f, endPos, sp.IconColor);
            SpawnSpellFlash(endPos, sp.IconColor, flashR: 5f, flashRange: 7f);
            SpawnSpellImpactParticles(endPos, sp.Element, sp.IconColor);
            // The arc is instant, so the hit is only briefly delayed to line up with the flash.
            DelayedHit(0.07f, hopHit);
        }
        else
        {
            SpawnSpellProjectile(endPos, sp.IconColor, sp.Element, true, next, hopHit,
                ResolveProjectileShape(sp), fromPos + Vector3.Up * 0.6f);
        }
        ShowToast($"{sp.Name}: łańcuch {dmg} obr.", ToastDamage);
    }

    static string StatPl(string key) => key?.ToLowerInvariant() switch
    {
        "attack" => "atak", "magicpower" or "magic_power" => "moc magii",
        "armor" => "pancerz", "magicresist" or "magic_resist" => "odp. mag.",
        "healingpower" or "healing" => "leczenie", "health" or "maxhealth" => "życie",
        "maxmana" or "mana" => "mana", "maxstamina" or "stamina" => "kondycja",
        "critchance" or "crit" => "kryt.", "speed" or "movementspeed" => "szybkość",
        _ => key,
    };

    // Ally's magic (e.g. Healing Touch) reaching THIS player.
    public void ApplyPartyBuff(string spellKey, int amount)
    {
        var sp = SpellDb.Get(spellKey);
        // Only Party spells are accepted from the network; other keys are ignored.
        if (sp == null || Character == null || sp.TargetKind != SpellTarget.Party) return;
        // Heals only when the sender's amount is positive.
        if (sp.Power > 0f && amount > 0)
        {
            Character.Health = Mathf.Min(Character.MaxHealth, Character.Health + amount);
            ShowToast($"{sp.Name}: +{amount} HP (wsparcie)", ToastHeal);
        }
        if (!string.IsNullOrEmpty(sp.EffectStat))
        {
            Character.AddBuff(sp.EffectStat, sp.EffectAmount, sp.EffectDuration,
                              sp.Key, sp.ExclusiveGroup);
            if (!string.IsNullOrEmpty(sp.Effect2Stat))
                Character.AddBuff(sp.Effect2Stat, sp.Effect2Amount, sp.EffectDuration,
                                  sp.Key, sp.ExclusiveGroup);
            if (sp.Power <= 0f) ShowToast($"{sp.Name}: wsparcie {StatPl(sp.EffectStat)} +{sp.EffectAmount:0}", ToastResource);
        }
        UpdateBars();
    }

    void CastAreaSpell(SpellDefinition sp, int amount, int type)
    {
        // Center the AoE on the targeted mob; if none targeted, on the aimed block.
        Vector3 center;
        if (TryGetSpellTarget(sp.Range, out var tgt))
        {
            center = tgt.GlobalPosition + Vector3.Up * (tgt.Height * 0.5f);
        }
        else if (TryGetAimBlock(out var blk))
        {
            // Targets the top centre of the aimed block, one unit above its base.
            center = new Vector3(blk.X + 0.5f, blk.Y + 1f, blk.Z + 0.5f);
        }
        else
        {
            // Aim at empty air — clamp to range but don't snap to the surface below.
            var origin = _head.GlobalPosition;
            var fwd = -_head.GlobalTransform.Basis.Z;
            // Free aim is capped at 12 units rather than the full spell range.
            center = origin + fwd * Mathf.Min(sp.Range, 12f);
        }
        // If the chosen point sits inside solid terrain, lift the AoE center to the
        // walkable surface so the burst is visible.
        if (World != null)
        {
            int bx = Mathf.FloorToInt(center.X);
            int bz = Mathf.FloorToInt(center.Z);
            int by = Mathf.FloorToInt(center.Y);
            // Only a centre inside a solid block moves; a centre in open air keeps its height.
            if (Blocks.IsSolid(World.GetBlock(bx, by, bz)))
            {
                int surf = World.GetSurfaceY(bx, bz);
                center.Y = surf + 0.5f;
            }
        }
        Net?.RequestSpellArea(center.X, center.Y, center.Z, amount, type, sp.Aoe);
        // Show the shape client-side at once.
        CastAreaFx(sp, center);
        ShowToast(sp.Name + "!");
    }

    // Expanding magic burst (fallback for spells with no form).
    void SpawnAoeBurst(Vector3 center, float radius, Color color, DamageType element = DamageType.Magic)
    {
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(color.R, color.G, color.B, 0.35f);
        mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        mat.EmissionEnabled = true;
        mat.Emission = color;
        var burst = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 1f, Height = 2f },
            MaterialOverride = mat,
            TopLevel = true,
            Scale = Vector3.One * 0.2f
        };
        // Parenting to the world keeps the burst in place while the player moves.
        GetParent()?.AddChild(burst);   // added to the world, NOT under the player
        burst.GlobalPosition = center;
        // A flash + a burst of element-coloured embers over the blast spot.
        SpawnSpellFlash(center, color, flashR: 7f, flashRange: Mathf.Max(6f, radius * 2.2f));
        SpawnSpellImpactParticles(center, element, color, true);
        var tw = burst.CreateTween();
        // The sphere mesh has radius 1, so scale equals the world radius; it grows from 0.2 while
        // fading over 0.35 s and is freed after both finish.
        tw.TweenProperty(burst, "scale", Vector3.One * radius, 0.25f)
          .SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.Out);
        tw.Parallel().TweenProperty(mat, "albedo_color",
                                    new Color(color.R, color.G, color.B, 0f), 0.35f);
        tw.TweenCallback(Callable.From(burst.QueueFree));
    }

    // Magic bolt to the target — optionally lobbed in an arc. The bolt starts at the
    // hand/wand unless an origin is given.
    void SpawnSpellProjectile(Vector3 to, Color color, DamageType element = DamageType.Magic,
                              bool mobTarget = false, Node3D? homing = null, Action? onHit = null,
                              string? shape = null, Vector3? origin = null, bool lob = false)
    {
        if (_head == null) return;
        // The spell leaves from the hand/wand.
        Vector3 from = origin ?? _head.GlobalPosition + (-_head.GlobalTransform.Basis.Z) * 0.5f
                              - _head.GlobalTransform.Basis.Y * 0.25f;
        // Fallback direction when the target sits on the launch point, which avoids normalizing a
        // zero vector.
        Vector3 dir = (to - from).LengthSquared() > 0.0001f
            ? (to - from).Normalized() : -_head.GlobalTransform.Basis.Z;
        // A projectile that meets solid terrain BEFORE the target fizzles at the wall.
        // Lobbed shots always travel on to their own drop point.
        Vector3 endPoint = to;
        // Lobbed shots skip the wall check; for others, a wall shortens flight and drops homing
        // and the big impact.
        bool blocked = !lob && FirstSolidAlong(from, to, out endPoint);
        Vector3 flightEnd = blocked ? endPoint : to;
        // Voxel mini-projectile matching the form, sized by element.
        float radius = element switch
        {
            DamageType.Fire => 0.16f,
            DamageType.Ice => 0.115f,
            _ => 0.13f,
        };
        var pmat = new StandardMaterial3D();
        pmat.AlbedoColor = color;
        pmat.EmissionEnabled = true;
        pmat.Emission = color;
        pmat.EmissionEnergyMultiplier = element == DamageType.Fire ? 2.6f : 1.8f;
        pmat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        // In flight every bolt gets a voxel core + a dim element-coloured light so it reads
        // as magic (mundane shapes skip the light — they're solid things, not wisps).
        string form = shape ?? DefaultProjectileShape(element);
        bool mundane = IsMundaneShape(form);
        var proj = new SpellBolt { TopLevel = true };
        Node3D core = BuildSpellCore(form, pmat, radius);
        proj.AddChild(core);
        if (!mundane) proj.AddChild(MakeSpellLight(color, element == DamageType.Fire ? 4.2f : 3.5f, 7f));
        GetParent()?.AddChild(proj);   // added to the world, NOT under the player
        proj.GlobalPosition = from;
        // Fire reads as restless flame in flight too (emission flicker).
        if (element == DamageType.Fire)
        {
            var flick = proj.CreateTween().SetLoops();
            flick.TweenProperty(pmat, "emission_energy_multiplier", 3.3f, 0.07f);
            flick.TweenProperty(pmat, "emission_energy_multiplier", 2.1f, 0.09f);
        }
        CpuParticles3D? trail = null;
        if (Settings.VoxelDetail && !mundane)   // voxel mode: an element trail chasing the spell; never on plain projectiles
        {
            trail = MakeSpellTrail(element, color);
            proj.AddChild(trail);
            // A few embers right where the shot leaves the hand too.
            SpawnSpellImpactParticles(from + dir * 0.6f, element, color);
        }
        // Solid forms TUMBLE like little meteorites.
        if (form == "rock" || form == "cannonball" || form == "meteor")
        {
            var spin = core.CreateTween().SetLoops();
            spin.TweenProperty(core, "rotation", new Vector3(Mathf.Pi * 2f, Mathf.Pi * 1.2f, 0f), 0.9);
        }
        Node3D? homingTarget = (homing != null && !blocked) ? homing : null;
        // A bolt that hits a mob gets a sturdier flash-and-sparks the moment it connects.
        bool bigHit = mobTarget && !blocked;
        // Shape flies at its own pace.
        float speed = ShapeSpeed(form);
        Vector3 launchDir = dir;
        float launchArc = 0f;
        if (lob)
        {
            // Lob rides a ballistic arc: toss the bolt up and over with a launch vector that
            // carries it to the target spot (speed sized to the distance).
            float dist = from.DistanceTo(flightEnd);
            // Lob scale is distance over 13, clamped to 0.4–1.15. Example: 13 units gives 1, so v0
            // is the offset plus 9.5 up.
            float scaleUp = Mathf.Clamp(dist / 13f, 0.4f, 1.15f);
            Vector3 v0 = (flightEnd - from) / scaleUp + Vector3.Up * (9.5f * scaleUp);
            launchDir = v0.Normalized();
            speed = v0.Length();
            launchArc = 19f;
        }
        proj.Launch(launchDir, speed, 7f, homingTarget, flightEnd, 3f,
            (Vector3 at, bool reachedTarget) =>
        {
            // onHit runs only when the bolt reaches its target, never on a wall stop or timeout.
            if (reachedTarget) onHit?.Invoke();
            if (!mundane) SpawnSpellFlash(at, color,
                flashR: bigHit ? 7f : 3.5f, flashRange: bigHit ? 11f : 5f);
            SpawnSpellImpactParticles(at, element, color, bigHit && !mundane);
            if (mundane) SoundManager.Instance?.Play(SoundManager.Sfx.ArrowHit, pitchVar: 0f);  // thok
            if (trail != null && GodotObject.IsInstanceValid(trail))
            {
                trail.Emitting = false;
                // The trail is moved into the world so its live particles outlive the bolt, and is
                // freed once their lifetime has passed.
                trail.Reparent(GetParent(), true);
                var tref = trail;
                GetTree().CreateTimer(tref.Lifetime + 0.2f, true, false, false).Timeout +=
                    () => { if (GodotObject.IsInstanceValid(tref)) tref.QueueFree(); };
            }
        }, arc: launchArc);
    }

    // Telegraph disc on the ground (boss special attacks).
    public void SpawnBossTelegraph(Vector3 center, float radius, float duration)
    {
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = new Color(1f, 0.2f, 0.15f, 0.42f);
        mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        mat.EmissionEnabled = true;
        mat.Emission = new Color(1f, 0.25f, 0.15f, 1f);
        mat.EmissionEnergyMultiplier = 1.4f;
        mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        var disc = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = 0.12f, RadialSegments = 28 },
            MaterialOverride = mat,
            TopLevel = true,
        };
        // Unlike the other effects the disc is a child of the player; TopLevel keeps it from
        // following the player's movement.
        AddChild(disc);
        disc.GlobalPosition = new Vector3(center.X, center.Y + 0.1f, center.Z);
        var tw = disc.CreateTween();
        // Fades to transparent over at least 0.1 s, then frees itself.
        tw.TweenProperty(mat, "albedo_color:a", 0f, Mathf.Max(0.1f, duration));
        tw.TweenCallback(Callable.From(disc.QueueFree));
    }

    // Hitscan spells (Force Bolt): a short element-coloured projectile, stopped at the first SOLID
    // voxel along its line instead of passing through walls.
    public void SpawnTracerProjectile(Vector3 from, Vector3 to, DamageType element)
    {
        var color = Combat.Combat.ElementColor(element);
        bool blocked = FirstSolidAlong(from, to, out var hit);
        Vector3 end = blocked ? hit : to;
        // Glowing sphere projectile in the element colour.
        var mat = new StandardMaterial3D();
        mat.AlbedoColor = color;
        mat.EmissionEnabled = true;
        mat.Emission = color;
        mat.EmissionEnergyMultiplier = 2.2f;
        mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        var proj = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.13f, Height = 0.26f },
            MaterialOverride = mat,
            TopLevel = true,
        };
        GetParent()?.AddChild(proj);   // added to the world, NOT under the player
        proj.GlobalPosition = from;
        proj.AddChild(MakeSpellLight(color, 3f, 6f));
        CpuParticles3D? trail = null;
        if (Settings.VoxelDetail)   // never on the plain (non-voxel) build
        {
            trail = MakeSpellTrail(element, color);
            proj.AddChild(trail);   // trail chases the bolt along the hitscan
        }
        // Flight time is distance over 22 units/s, held between 0.12 and 0.9 s.
        float travel = Mathf.Clamp(from.DistanceTo(end) / 22f, 0.12f, 0.9f);
        var tw = proj.CreateTween();
        tw.TweenProperty(proj, "global_position", end, travel);
        tw.TweenCallback(Callable.From(() =>
        {
            SpawnSpellFlash(end, color, flashR: 3.5f, flashRange: 5f);   // hit flash where the bolt stopped
            SpawnSpellImpactParticles(end, element, color);
            if (trail != null && GodotObject.IsInstanceValid(trail))
            {
                trail.Emitting = false;
                trail.Reparent(GetParent(), true);
                var tref = trail;
                GetTree().CreateTimer(tref.Lifetime + 0.2f, true, false, false).Timeout +=
                    () => { if (GodotObject.IsInstanceValid(tref)) tref.QueueFree(); };
            }
            proj.QueueFree();
        }));
    }

    // First SOLID voxel along the segment from→to (terrain/village/dungeon). Empty → false.
    bool FirstSolidAlong(Vector3 from, Vector3 to, out Vector3 hitPoint)
    {
        hitPoint = to;
        if (World == null) return false;
        var delta = to - from;
        float total = delta.Length();
        // A segment shorter than 0.001 is treated as unblocked.
        if (total < 1e-3f) return false;
        Vector3 dir = delta / total;
        var walker = VoxelRay.Begin(from, dir, total);
        while (walker.Next())
        {
            ushort block = World.GetBlock(walker.Cell.X, walker.Cell.Y, walker.Cell.Z);
            if (block != 0 && Blocks.IsSolid(block))
            {
                // The hit point is nudged 0.01 past the cell entry, never beyond the segment end.
                hitPoint = from + dir * Mathf.Min(total, walker.T + 0.01f);
                return true;
            }
        }
        return false;
    }

    // Where the beam actually points: the aim RayCast's hit point, otherwise the free-cast
    // end point at `range` (capped at 24) along the crosshair.
    Vector3 AimEndPoint(float range)
    {
        var aim = -_head.GlobalTransform.Basis.Z;
        if (_spellRay != null)
        {
            _spellRay.ForceRaycastUpdate();
            if (_spellRay.IsColliding())
            {
                var hp = _spellRay.GetCollisionPoint();
                var d = hp - _head.GlobalPosition;
                float flat = new Vector2(d.X, d.Z).Length();
                // Ignore hits far below the head: the drop may be at most ~70% of the
                // flat distance plus 0.5.
                if (d.Y >= -flat * 0.7f - 0.5f) return hp;
            }
        }
        // Free aim reaches at most 24 units whatever the spell range.
        return _head.GlobalPosition + aim * Mathf.Min(range, 24f);
    }
}
