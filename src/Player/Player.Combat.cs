/*
 * Builds the first-person held-item and spell-hand visuals, animates both hands each frame, and
 * runs melee attacks, shield blocking and spell casting for the player. UpdateViewmodelMotion
 * poses both hands from walking bob and mouse sway. UpdateSwing then takes over the rotation and
 * position of whichever hand is mid-swing, and uses that hand's current position as its base.
 * TryAttack raycasts for a mob, rolls damage and sends the hit request through Net. DoCast checks
 * mana, stamina and cooldown, then resolves the spell at once or hands it to UpdateCasting (timed)
 * or UpdateCharging (hold to charge). Those two share the _castSpell and _chargeSpell state, and
 * DoCast refuses a new spell while either is set.
 */
using System;
using System.Linq;
using Godot;
using QubeQraft.Audio;
using QubeQraft.Combat;
using QubeQraft.Core;
using QubeQraft.Inventory;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.Spells;
using QubeQraft.UI;

namespace QubeQraft.Player;

public partial class Player
{
    /// <summary>
    /// Puts a procedural spell model under an "ItemModel" holder in place of the hand's box mesh: a
    /// shaped glowing core, a haze sphere, element-specific orbiting pieces, an optional billboard
    /// icon, endless tweens and a hand light. It is static, so it works only from its parameters.
    /// </summary>
    private static void BuildSpellHand(MeshInstance3D hand, StandardMaterial3D mat, string spell)
    {
        var parts = new ShardFxScope();
        var def   = SpellDb.Get(spell);
        // An unknown spell (null def) falls back to a fixed purple; every material below derives
        // its colour from glow.
        var glow  = def?.IconColor ?? new Color(0.6f, 0.4f, 0.9f);
        if (mat != null) mat.EmissionEnabled = false;       // box základu nechceme
        // With the mesh cleared, the hand shows only the child nodes added below.
        hand.Mesh = null;

        parts.Holder = new Node3D { Name = "ItemModel" };
        hand.AddChild(parts.Holder);

        // Jádro: menší, svítící, sladěné s emisí magie.
        bool viaAction = ResolveCastFx(def) == "strike";
        // Strike-style casts always show a slash core whatever their projectile shape, and beam
        // shapes are shown as a star.
        string shape = viaAction ? "slash" : ResolveProjectileShape(def);
        if (shape == "beam") shape = "star";
        var coreMat = new StandardMaterial3D
        {
            AlbedoColor     = glow.Lerp(Colors.White, 0.25f),
            EmissionEnabled = true,
            Emission        = glow,
            EmissionEnergyMultiplier = 2.3f,
            ShadingMode     = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        var core = BuildSpellCore(shape, coreMat, 0.055f);
        // Per-shape scale: zigzag 0.42, the elongated shapes 0.6, the large round shapes 0.75,
        // anything else 1. For example, a "meteor" core ends at 0.75 of its built size, and the
        // breathing tween below scales from that value.
        core.Scale = Vector3.One * (shape == "zigzag" ? 0.42f
            : shape is "arrow" or "arrow_large" or "slash" or "icicle_large" ? 0.6f
            : shape is "meteor" or "orb_large" or "orb_ornate" ? 0.75f : 1f);
        parts.Holder.AddChild(core);

        // Mlhovitý oblak kolem jádra.
        var aura = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.11f, Height = 0.22f } };
        // Front culling draws only the sphere's back faces. Additive blending at alpha 0.28
        // brightens what lies behind the haze instead of covering it.
        var auraMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(glow.R, glow.G, glow.B, 0.28f),
            EmissionEnabled = true, Emission = glow, EmissionEnergyMultiplier = 2.2f,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode    = BaseMaterial3D.BlendModeEnum.Add,
            ShadingMode  = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode     = BaseMaterial3D.CullModeEnum.Front,
        };
        aura.MaterialOverride = auraMat;
        parts.Holder.AddChild(aura);
        // Shard and spark material and meshes are stored on parts before any orbit helper is
        // called with parts by ref.
        parts.ShardMat = new StandardMaterial3D
        {
            AlbedoColor = glow.Lerp(Colors.White, 0.6f),
            EmissionEnabled = true, Emission = glow, EmissionEnergyMultiplier = 2.4f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        parts.ShardMesh = new BoxMesh { Size = new Vector3(0.02f, 0.072f, 0.02f) };
        parts.SparkMesh = new BoxMesh { Size = new Vector3(0.014f, 0.014f, 0.014f) };

        // Obíhající střepy/pásy/jiskry podle živlu kouzla.
        Node3D shardOrbit = null, bandOrbit = null, sparkOrbit = null;
        // sOrb and bOrb are orbit periods in seconds whose sign sets the spin direction (see the
        // tweens below). yOrb is the spark period, and sparks always spin negatively. For example,
        // bOrb -2.7 turns that orbit by -Tau every 2.7 s.
        float sOrb = 3.6f, bOrb = -2.7f, yOrb = 5.5f;
        // A missing def or damage type reads as "magic", which matches no case and lands in the
        // default branch.
        string elem = (def?.DamageType ?? "magic").ToLowerInvariant();
        // Shape is checked before the element switch, so a zigzag core always gets lightning-style
        // sparks whatever its element. Earth and rock are likewise handled before the switch.
        if (shape == "zigzag" || elem == "lightning")
        {
            sparkOrbit = MakeSparkOrbit(8, 0.10f, 0.09f, ref parts);
            yOrb = 1.1f;
        }
        else if (shape == "rock" || elem == "earth")
        {
            var rockMat = new StandardMaterial3D { AlbedoColor = new Color(0.45f, 0.4f, 0.34f), Roughness = 0.95f };
            var rockMesh = new BoxMesh { Size = new Vector3(0.032f, 0.026f, 0.03f) };
            // Only the rock orbit passes its own mesh and material; every other branch passes null
            // for both.
            shardOrbit = MakeOrbit(0.15f, new Vector3(0.35f, 0f, 0f), 3, 0f, rockMesh, rockMat, ref parts);
            sOrb = 5.2f;
        }
        else
        switch (elem)
        {
            case "fire":
                shardOrbit = MakeOrbit(0.14f, new Vector3(0.5f, 0f, 0f), 4, 0f, null, null, ref parts);
                sOrb = 1.6f;
                sparkOrbit = MakeSparkOrbit(5, 0.09f, 0.06f, ref parts);
                yOrb = 2.4f;
                break;
            case "ice":
                shardOrbit = MakeOrbit(0.15f, Vector3.Zero, 4, 0f, null, null, ref parts);
                bandOrbit  = MakeOrbit(0.12f, new Vector3(1.25f, 0f, 0f), 4, 0.4f, null, null, ref parts);
                sOrb = 5.5f; bOrb = -4.2f;
                break;
            case "holy":
                shardOrbit = MakeOrbit(0.15f, Vector3.Zero, 5, 0f, null, null, ref parts);
                bandOrbit  = MakeOrbit(0.11f, Vector3.Zero, 5, 0.3f, null, null, ref parts);
                sOrb = 4f; bOrb = -6f;
                // The holy band orbit is lifted above the shard ring so the two rings do not
                // overlap.
                bandOrbit.Position = new Vector3(0, 0.09f, 0);
                break;
            case "poison":
                sparkOrbit = MakeSparkOrbit(6, 0.11f, 0.10f, ref parts);
                yOrb = 7.5f;
                break;
            default:
                shardOrbit = MakeOrbit(0.14f, Vector3.Zero, 3, 0f, null, null, ref parts);
                bandOrbit  = MakeOrbit(0.115f, new Vector3(1.15f, 0f, 0f), 3, 0.5f, null, null, ref parts);
                sparkOrbit = MakeSparkOrbit(7, 0.085f, 0.07f, ref parts);
                break;
        }

        // Ikona kouzla jako billboard u jádra.
        var eff = ItemIcons.ForSpell(spell);
        // ItemIcons.ForSpell may return null; the model is then built without the icon quad.
        if (eff != null)
        {
            var icon = new MeshInstance3D { Position = new Vector3(0, 0, 0.02f) };
            icon.Mesh = new QuadMesh { Size = new Vector2(0.155f, 0.155f) };
            icon.MaterialOverride = new StandardMaterial3D
            {
                AlbedoTexture = eff, EmissionEnabled = true, EmissionTexture = eff,
                Emission = Colors.White, EmissionEnergyMultiplier = 1.7f,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
                TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
            parts.Holder.AddChild(icon);
        }

        // Animace: dýchání jádra, pulzování oblaku, oběžné dráhy.
        var s0 = core.Scale;
        // SetLoops() without a count repeats forever. The two tweeners run in sequence: grow to
        // 1.16x over 0.8 s, then shrink back over 0.8 s.
        var br = core.CreateTween().SetLoops();
        br.TweenProperty(core, "scale", s0 * 1.16f, 0.8).SetTrans(Tween.TransitionType.Sine);
        br.TweenProperty(core, "scale", s0, 0.8).SetTrans(Tween.TransitionType.Sine);
        core.CreateTween().SetLoops()
            .TweenProperty(core, "rotation:y", Mathf.Tau, 4.2);
        var au = aura.CreateTween().SetLoops();
        au.TweenProperty(aura, "scale", Vector3.One * 1.14f, 1.1).SetTrans(Tween.TransitionType.Sine);
        au.TweenProperty(aura, "scale", Vector3.One * 0.92f, 1.1).SetTrans(Tween.TransitionType.Sine);
        // Each orbit makes one full turn per period, in the direction given by the sign of its
        // value.
        if (shardOrbit != null)
            shardOrbit.CreateTween().SetLoops().TweenProperty(
                shardOrbit, "rotation:y", Mathf.Sign(sOrb) * Mathf.Tau, Mathf.Abs(sOrb));
        if (bandOrbit != null)
            bandOrbit.CreateTween().SetLoops().TweenProperty(
                bandOrbit, "rotation:y", Mathf.Sign(bOrb) * Mathf.Tau, Mathf.Abs(bOrb));
        if (sparkOrbit != null)
            sparkOrbit.CreateTween().SetLoops().TweenProperty(
                sparkOrbit, "rotation:y", -Mathf.Tau, yOrb);

        // Blesk: rychlé záblesky jádra.
        if (shape == "zigzag" || elem == "lightning")
        {
            // Lightning flicker alternates a fast 0.07 s flare to 3.6 with a 0.12 s fall to 1.8,
            // on the core material only.
            var zap = core.CreateTween().SetLoops();
            zap.TweenProperty(coreMat, "emission_energy_multiplier", 3.6f, 0.07);
            zap.TweenProperty(coreMat, "emission_energy_multiplier", 1.8f, 0.12);
        }

        // Switches the hand light on, tinted with the spell's glow colour.
        SetHandLight(hand, true, glow, 1.5f, 6f, 0.6f);
    }
    private static void SetHandBox(MeshInstance3D hand, Vector3 size)
    {
        // Resizes an existing BoxMesh in place and creates a new one only when the hand has no
        // box.
        if (hand.Mesh is BoxMesh bm)
        {
            bm.Size = size;
            return;
        }
        hand.Mesh = new BoxMesh { Size = size };
    }

    /// 3D model předmětu v ruce: .glb model, jinak sprite vytlačený z ikony.
    private bool TrySetHandModel(MeshInstance3D hand, ItemType t)
    {
        // Returning false tells the caller that no model was attached.
        if (hand == null || !hand.IsInsideTree() || t == null) return false;
        string slug = ItemIcons.Slug(t);
        string glb = ModelStyle.Resolve("items/" + slug);
        try
        {
            // The glTF path is tried only when detailed models are enabled, the slug is not listed
            // in BrokenItemModels and the resource exists. Otherwise, or after an exception, the
            // code falls through to sprite extrusion.
            if (MobAvatar.DetailedMobModels && !BrokenItemModels.Contains(slug)
                && ResourceLoader.Exists(glb))
            {
                var inst = ResourceLoader.Load<PackedScene>(glb)?.Instantiate<Node3D>();
                if (inst != null)
                {
                    inst.Name = "ItemModel";
                    hand.AddChild(inst);
                    ModelFit.ToMaxDim(inst, 0.5f);
                    // DevGripOverride (jen dev): přímá rotace modelu v pravé ruce;
                    // null = rotace podle typu zbraně.
                    bool left = hand == _heldItemLeft;
                    // Only the right hand honours DevGripOverride; the left hand always takes the
                    // pose for the classified weapon type.
                    inst.RotationDegrees = !left && DevGripOverride is Vector3 grip
                        ? grip
                        : WeaponPose.HoldRotationDeg(WeaponPose.Classify(t), left);
                    return true;
                }
            }
        }
        catch (Exception e) { GD.PushWarning("TrySetHandModel glTF failed (" + glb + "): " + e.Message); }

        var icon = ItemIcons.For(t);
        if (icon == null) return false;
        // The sprite detail setting is clamped to 16..128, so a value of 256 extrudes at 128. This
        // key uses the slug of t.Name, whereas the glTF path used the slug of t.
        var mesh = SpriteExtruder.FromTexture(icon, "x:" + ItemIcons.Slug(t.Name),
            Mathf.Clamp(Settings.SpriteDetail, 16, 128), 0.14f);
        if (mesh == null) return false;
        var mi = new MeshInstance3D { Name = "ItemModel", Mesh = mesh };
        hand.AddChild(mi);
        ModelFit.ToMaxDim(mi, 0.5f);
        bool leftSide = hand == _heldItemLeft;
        // The left hand mirrors HeldItemAngle by negating its Y and Z.
        mi.RotationDegrees = leftSide
            ? new Vector3(HeldItemAngle.X, -HeldItemAngle.Y, -HeldItemAngle.Z)
            : HeldItemAngle;
        return true;
    }


    private void ApplyBlockPose()
    {
        // Only the hand on the blocking side moves to its block position; the other hand stays at
        // rest.
        if (_heldItem != null)
            _heldItem.Position = (_blocking && !_blockLeft) ? RightBlockPos : RightRestPos;
        if (_heldItemLeft != null)
            _heldItemLeft.Position = (_blocking && _blockLeft) ? LeftBlockPos : LeftRestPos;
    }
    /// Pohyb viewmodelu: houpání při chůzi, jemné dýchání v klidu
    /// a sway za pohybem myši.
    private void UpdateViewmodelMotion(float dt)
    {
        // _vmTime drives the idle breathing, which runs independently of walking.
        _vmTime += dt;

        // Vodorovná rychlost určuje sílu houpání.
        Vector3 hv = Velocity;
        hv.Y = 0;
        float spd = hv.Length();
        // move reaches 1 at 6 units/s of horizontal speed. At 3 units/s, move is 0.5, so walking
        // bob and idle breathing each get half their amplitude.
        float move = Mathf.Clamp(spd / 6f, 0f, 1f);
        float mEnv = 1f - move;

        // Houpání při chůzi, v klidu jen jemné dýchání.
        _bobPhase += dt * (6.0f + spd * 1.2f);
        // Vertical bob uses half the phase, so it completes one cycle for every two sideways
        // cycles.
        float bobY = Mathf.Sin(_bobPhase * 0.5f) * 0.01f * move
                   + Mathf.Sin(_vmTime * 1.1f) * 0.005f * mEnv;
        float bobX = Mathf.Sin(_bobPhase) * 0.014f * move
                   + Mathf.Sin(_vmTime * 1.7f) * 0.005f * mEnv;

        // Sway za pohybem myši + náklon rotace.
        float curYaw = Rotation.Y;
        // AngleDifference handles wrap-around, so crossing ±π does not produce a huge yaw delta.
        float dYaw   = Mathf.AngleDifference(_prevYaw, curYaw);
        float dPitch = _pitch - _prevPitch;
        // Storing the previous yaw and pitch every call makes the deltas per call.
        _prevYaw = curYaw; _prevPitch = _pitch;
        Vector3 swayTarget = new Vector3(
            Mathf.Clamp(-dYaw * 0.18f, -0.05f, 0.05f),      // doleva/doprava
            Mathf.Clamp(dPitch * 0.16f, -0.05f, 0.05f),     // nahoru/dolů
            0f);
        // The lerp factor is clamped to 1, so a long frame snaps to the target instead of
        // overshooting it.
        float kdt = Mathf.Clamp(dt * 14f, 0f, 1f);
        _vmSway = _vmSway.Lerp(swayTarget, kdt);
        Vector3 momTarget = new Vector3(
            Mathf.Clamp(dPitch * 0.7f, -0.12f, 0.12f),
            Mathf.Clamp(-dYaw * 0.9f, -0.14f, 0.14f),       // stočení za otáčením
            Mathf.Clamp(dYaw * 0.5f, -0.1f, 0.1f));          // náklon do zatáčky
        _vmSwayRot = _vmSwayRot.Lerp(momTarget, Mathf.Clamp(dt * 12f, 0f, 1f));

        // The Z target of the sway is always 0, so its Z only eases back toward zero.
        Vector3 motion = new Vector3(
            bobX + _vmSway.X,
            bobY + _vmSway.Y,
            _vmSway.Z);

        // Both hands receive the same motion; PoseHand mirrors X for the left hand.
        PoseHand(_heldItem, false, motion);
        PoseHand(_heldItemLeft, true, motion);
    }
    /// Pozice/sklon jedné ruky. Bobování i sway zrcadlí doleva. Dev ukázka zbraní:
    /// jen pravá ruka, zbraň vystavená, bez bobu/swaye.
    private void PoseHand(MeshInstance3D hand, bool left, Vector3 motion)
    {
        if (hand == null) return;
        // In showcase mode the left hand is hidden and the right hand is fixed ahead with no bob
        // or sway. The left hand is not made visible again in this method.
        if (DevWeaponShowcase)
        {
            if (left) { hand.Visible = false; return; }
            hand.Position = new Vector3(0f, 0f, -0.40f);
            hand.Rotation = HandRestRot(false);
            return;
        }
        Vector3 baseP = left
            ? (_blocking && _blockLeft ? LeftBlockPos : LeftRestPos)
            : (_blocking && !_blockLeft ? RightBlockPos : RightRestPos);
        // Klidový offset podle typu zbraně (ne při bloku).
        if (!_blocking || _blockLeft != left)
            baseP += WeaponPose.RestOffset(left ? _kindLeft : _kindRight, left);
        float side = left ? -1f : 1f;
        hand.Position = baseP + new Vector3(motion.X * side, motion.Y, motion.Z);
        // While this hand is swinging, UpdateSwing owns its rotation, so the rest rotation and
        // sway tilt are not applied here.
        if (!_swinging || _swingLeft != left)
            hand.Rotation = HandRestRot(left) +
                new Vector3(_vmSwayRot.X, _vmSwayRot.Y * side, _vmSwayRot.Z * side);
    }
    // ---- štít a blokování ------------------------------------------

    /// Je předmět v daném slotu štít (offhand)?
    private bool IsShield(int slot)
    {
        // A null inventory or an empty slot type counts as not a shield.
        var t = Inventory?.Get(slot).Type;
        return t != null && t.EquipSlot == EquipmentSlot.OffHand;
    }

    /// Držené tlačítko se štítem v jeho slotu = blokování.
    private void UpdateBlocking()
    {
        bool lmb = LmbDown && IsShield(LmbSlot);
        bool rmb = RmbDown && IsShield(RmbSlot);
        _blocking = (lmb || rmb) && !InventoryOpen && !InputBlocked;
        // If both buttons hold shields, the left mouse button decides the side. When neither does,
        // _blockLeft keeps its last value.
        if (lmb) _blockLeft = LmbIsLeft;
        else if (rmb) _blockLeft = !LmbIsLeft;
    }

    // ---- Swing -----------------------------------------------------

    private static Vector3 HandRestRot(bool left)
    {
        if (!left) return HeldRestRot;
        // The left hand mirrors the rest rotation by negating Y and Z.
        return new Vector3(HeldRestRot.X, -HeldRestRot.Y, -HeldRestRot.Z);
    }

    /// Švih ruky (levá nebo pravá) s výchozí časovou osou.
    private void SwingHand(bool left)
    {
        // The default swing lasts 0.24 s and reaches contact at 45% of that time.
        StartSwing(left, 0.24f, 0.45f);
    }

    /// Švih s explicitní časovou osou (délka a podíl do zásahu).
    private void StartSwing(bool left, float duration, float contactFrac)
    {
        var hand = left ? _heldItemLeft : _heldItem;
        if (hand == null) return;
        _swinging      = true;
        _swingLeft     = left;
        _swingTime     = 0f;
        // The minimum duration and the clamp on the contact fraction keep every phase span below
        // non-zero.
        _swingDuration = Mathf.Max(0.14f, duration);
        _swingContact  = Mathf.Clamp(contactFrac, 0.15f, 0.85f);
        _swingArc      = WeaponPose.SwingArc(left ? _kindLeft : _kindRight, left);
        SpawnSwingTrail(hand);
        Net?.BroadcastAction(0, left, Colors.White);
    }

    /// Švih: nápřah → rychlý švih do bodu zásahu → pomalý návrat.
    /// Při zásahu se zbraň mírně posune dopředu a dolů.
    private void UpdateSwing(float dt)
    {
        // Hit-stop freezes swing progress by zeroing dt while its timer counts down.
        if (!_swinging) return;
        var hand = _swingLeft ? _heldItemLeft : _heldItem;
        if (hand == null) { _swinging = false; return; }
        if (_hitStopTimer > 0f) { _hitStopTimer -= dt; dt = 0f; }
        _swingTime += dt;
        Vector3 restR = HandRestRot(_swingLeft);
        // At the end the hand snaps back to its exact rest rotation and the swing flag clears.
        if (_swingTime >= _swingDuration)
        {
            _swinging = false;
            hand.Rotation = restR;      // návrat do klidové pozice
            return;
        }
        // Phases by fraction f: wind-up until 40% of the contact fraction, a strike up to contact,
        // then recovery. With 0.24 s and 0.45, wind-up ends at f 0.18 (0.0432 s) and contact comes
        // at 0.108 s.
        float f = _swingTime / _swingDuration;
        Vector3 straightened = restR + _swingArc;
        Vector3 snap = restR - _swingArc * 0.3f;
        float recStart = _swingContact * 0.4f;
        Vector3 r;
        float k;
        if (f < recStart)
        {
            float u = f / Mathf.Max(0.0001f, recStart);
            // Smoothstep easing for the wind-up toward snap, which sits 30% of the arc behind
            // rest.
            u = u * u * (3f - 2f * u);
            r = restR.Lerp(snap, u);               // nápřah
            k = 0f;
        }
        else if (f < _swingContact)
        {
            float u = (f - recStart) / Mathf.Max(0.0001f, _swingContact - recStart);
            // A quadratic ease-in speeds up into contact. k also scales the forward and down push,
            // peaking at 1 at contact.
            k = u * u;                             // rychlý švih
            r = snap.Lerp(straightened, k);
        }
        else
        {
            float u = (f - _swingContact) / Mathf.Max(0.0001f, 1f - _swingContact);
            u = u * u * (3f - 2f * u);             // pomalý návrat
            r = straightened.Lerp(restR, u);
            // During recovery k falls from 1 to 0, so the push eases out together with the
            // rotation.
            k = 1f - u;
        }
        float side = _swingLeft ? -1f : 1f;
        Vector3 basePos = hand.Position;
        // Rotace švihu kolem kotvy u rukojeti zbraně, zrcadleně pro levou ruku.
        Vector3 anchor = basePos + new Vector3(side * -0.16f, 0.3f, 0.55f);
        // The basis is the rotation from rest to the current pose. The hand position is turned
        // about the grip anchor by this same delta, so r equal to restR leaves the position
        // unchanged.
        Basis swing = new Basis(Quaternion.FromEuler(r))
                    * new Basis(Quaternion.FromEuler(restR)).Inverse();
        hand.Rotation = r;
        // Mírný posun dopředu a dolů, nejsilnější v bodě zásahu.
        hand.Position = anchor + swing * (basePos - anchor)
            + new Vector3(0f, -0.04f * k, -0.13f * k);
    }

    // ---- Inventář --------------------------------------------------

    /// Je otevřený panel postavy?
    private bool CharacterPanelOpen
        => CharacterPanel != null && CharacterPanel.Visible;

    /// Panel postavy: přepne zobrazení a mimo inventář podle něj zachytí myš.
    private void ToggleCharacterPanel()
    {
        if (CharacterPanel == null) return;
        // The mouse capture follows the panel only when the inventory is closed; touch mode never
        // captures it.
        CharacterPanel.Toggle(Character);
        if (!InventoryOpen)
            CaptureMouse(!CharacterPanel.Visible && !TouchMode);
    }

    /// Inventář: otevře nebo zavře.
    private void ToggleInventory()
    {
        if (InventoryUI == null) return;
        // CloseInventory is subscribed to CloseRequested only once, on first use.
        if (!_invCloseWired)
        {
            _invCloseWired = true;
            InventoryUI.CloseRequested += CloseInventory;
        }
        if (InventoryUI.IsOpen) CloseInventory();
        else OpenInventory();
    }

    private void OpenInventory()
    {
        CancelBreak();                  // cíl by se pod kurzorem mohl změnit
        InventoryUI.Open();
        if (Hotbar != null) Hotbar.Visible = false;
        CaptureMouse(false);
    }

    private void CloseInventory()
    {
        InventoryUI.Close();
        if (Hotbar != null) Hotbar.Visible = true;
        // Touch mode leaves the mouse free after closing.
        CaptureMouse(!TouchMode);
    }

    private void TryAttack(int slot)
    {
        if (World == null || Net == null || InventoryOpen) return;
        // Forcing the update makes the ray reflect the current aim rather than the last physics
        // step.
        _attackRay.ForceRaycastUpdate();
        if (!_attackRay.IsColliding()) return;
        var mob = _attackRay.GetCollider() as MobAvatar;
        if (mob == null) return;

        // Damage is rolled before the safe-zone check, which consumes the charge multiplier. The
        // sounds, hit-stop, burst and shake below still play when the request is not sent.
        int dmg = RollMeleeDamage(slot, out bool crit);
        if (!AttackBlockedBySafeZone())
            Net.RequestAttackMob(mob.EntityId, dmg, crit);
        SoundManager.Instance?.Play(SoundManager.Sfx.HitFlesh, crit ? 2f : 0f);
        if (crit) SoundManager.Instance?.Play(SoundManager.Sfx.CritHit);
        if (crit) HitStop(mob);
        if (Settings.CombatVfx)
            SpawnHitBurst(mob.GlobalPosition + Vector3.Up * (mob.Height * 0.5f),
                new Color(1f, 0.85f, 0.55f));
        AddShake(crit ? 0.09f : 0.05f);
    }

    /// Hitstop + kamerový kick při kritickém zásahu — mob krátce zamrzne, kamera škubne.
    private void HitStop(MobAvatar mob)
    {
        // Sets the swing freeze to 0.06 s and the FOV kick to 1.5. IsInstanceValid skips the
        // freeze if the mob has already been freed.
        _hitStopTimer = 0.06f;
        _fovPunch = 1.5f;
        if (GodotObject.IsInstanceValid(mob))
            mob.FreezeAnim(0.06f);
    }

    /// Poškození na blízko: útok postavy + bonus zbraně, násobek nabití;
    /// kritický zásah ×1,5. Výsledek nejméně 1.
    private int RollMeleeDamage(int slot, out bool crit)
    {
        // Without a Character the base is 1. Example: attack 10 plus weapon bonus 4 is 14; times a
        // charge of 1.5 is 21; a crit makes 31.5, which rounds to 32. The result is never below 1.
        float atk = Character?.Attack ?? 1f;
        var weapon = Inventory?.Get(slot).Type;
        float bonus;
        if (weapon?.StatBonuses != null && weapon.StatBonuses.TryGetValue("attack", out bonus))
            atk += bonus;

        atk *= _attackChargeMul;  // násobek nabitého útoku
        // The reset makes a charge apply to a single hit only.
        _attackChargeMul = 1f;    // platí jen pro jednu ránu
        crit = Character != null && GD.Randf() < Character.CritChance;
        if (crit) atk *= 1.5f;
        return Mathf.Max(1, Mathf.RoundToInt(atk));
    }

    /// Sesílá kouzlo držené ve slotu. Vrací false, když se neuplatňuje.
    private bool CastHandSpell(int invSlot)
    {
        string sp = Inventory?.GetSpell(invSlot);
        // False lets the caller treat a slot with no spell as something else.
        if (string.IsNullOrEmpty(sp)) return false;
        // Jen naučené kouzlo.
        if (Character != null && !Character.Knows(sp)) return false;
        DoCast(SpellDb.Get(sp), invSlot);
        return true;
    }

    /// Zvuk sesílání podle živlu; léčivá kouzla mají vlastní zvuk.
    private static SoundManager.Sfx SpellCastSfx(SpellDefinition sp)
    {
        // Healing scaling takes precedence over the element when choosing the sound.
        if (string.Equals(sp.Scaling, "healingPower", System.StringComparison.OrdinalIgnoreCase))
            return SoundManager.Sfx.Heal;
        return sp.Element switch
        {
            DamageType.Fire      => SoundManager.Sfx.SpellFire,
            DamageType.Ice       => SoundManager.Sfx.SpellIce,
            DamageType.Holy      => SoundManager.Sfx.SpellHoly,
            DamageType.Poison    => SoundManager.Sfx.SpellPoison,
            DamageType.Arcane    => SoundManager.Sfx.SpellArcane,
            DamageType.Physical  => SoundManager.Sfx.BowShoot,
            _                    => SoundManager.Sfx.Spell,
        };
    }

    private void DoCast(SpellDefinition sp, int slot = -1)
    {
        if (sp == null || InventoryOpen || InputBlocked || Character == null) return;
        if (_castSpell != null || _chargeSpell != null) return;      // rozdělané kouzlo blokuje další
        // A cooldown blocks only while positive; a spell without an entry is ready.
        if (_cooldowns.TryGetValue(sp.Key, out float cd) && cd > 0f) return;
        if (Character.Mana < sp.ManaCost)
        {
            SoundManager.Instance?.Play(SoundManager.Sfx.SpellFail);
            ShowToast($"{sp.Name}: za mało many ({Mathf.RoundToInt(sp.ManaCost)})", ToastResource);
            return;
        }
        if (Character.Stamina < sp.StaminaCost)
        {
            SoundManager.Instance?.Play(SoundManager.Sfx.SpellFail);
            ShowToast($"{sp.Name}: za mało kondycji ({sp.StaminaCost:0})", ToastResource);
            return;
        }
        SoundManager.Instance?.Play(SpellCastSfx(sp));
        // Chargeable is checked before CastTime, so a chargeable spell always charges even if it
        // also has a cast time.
        if (sp.Chargeable)
        {
            // Nabíjené kouzlo se sešle při puštění tlačítka.
            _chargeSpell = sp;
            _chargeSlot = slot;
            _chargeTime = 0f;
            ShowCastBar(0f, sp.Name);
            ShowToast($"Ładowanie {sp.Name}…", null);
            return;
        }
        if (sp.CastTime > 0f)
        {
            // Kouzlo s dobou sesílání se sešle po jejím uplynutí.
            _castSpell = sp;
            _castTotal = sp.CastTime;
            _castRemaining = sp.CastTime;
            ShowCastBar(0f, sp.Name);
            ShowToast($"Rzucanie {sp.Name}…", null);
            return;
        }
        // Instant spells resolve at power multiplier 1.
        ResolveCast(sp, 1f);
    }

    private void UpdateCasting(float dt)
    {
        if (_castSpell == null) return;
        // Otevřený inventář, blokovaný vstup nebo smrt sesílání přeruší.
        if (InventoryOpen || InputBlocked || Character == null || Character.Health <= 0)
        {
            // Interruption goes through CancelCast rather than ClearCast.
            CancelCast(null);
            return;
        }
        _castRemaining -= dt;
        if (_castRemaining <= 0f)
        {
            var sp = _castSpell;
            // The pending state is cleared before resolving, so ResolveCast runs with no spell
            // marked as in progress.
            ClearCast();
            ResolveCast(sp, 1f);
            return;
        }
        // Progress runs from 0 to 1: with a total of 2 s and 0.5 s remaining, the bar shows 0.75.
        ShowCastBar(1f - _castRemaining / Mathf.Max(0.01f, _castTotal));
    }

    private void UpdateCharging(float dt)
    {
        if (_chargeSpell == null) return;
        // Otevřený inventář, blokovaný vstup nebo smrt nabíjení zruší bez seslání.
        if (InventoryOpen || InputBlocked || Character == null || Character.Health <= 0)
        {
            // Cancelling a charge drops the spell without resolving it.
            _chargeSpell = null;
            HideCastBar();
            return;
        }
        if (HoldingSlot(_chargeSlot))
        {
            // Charge grows only while the slot is held and stops at MaxChargeTime.
            _chargeTime = Mathf.Min(_chargeSpell.MaxChargeTime, _chargeTime + dt);
            ShowCastBar(_chargeTime / Mathf.Max(0.01f, _chargeSpell.MaxChargeTime));
            return;
        }
        var sp = _chargeSpell;
        float ratio = Mathf.Clamp(_chargeTime / Mathf.Max(0.01f, sp.MaxChargeTime), 0f, 1f);
        _chargeSpell = null;
        HideCastBar();
        // Releasing resolves with power 1 + ratio × MaxChargeBonus. With a 2 s maximum, 1 s held
        // and a bonus of 1.5, ratio is 0.5 and power is 1.75.
        ResolveCast(sp, 1f + ratio * sp.MaxChargeBonus);
    }
}
