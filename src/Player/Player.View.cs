using Godot;
using QubeQraft.Character;
using QubeQraft.Mobs;
using QubeQraft.Inventory;
using System.Linq;
using System;
using System.Text.Json;
using System.Collections.Generic;
using QubeQraft.Core;
using QubeQraft.World;
using QubeQraft.Items;
using QubeQraft.UI;

namespace QubeQraft.Player;

public partial class Player
{
    private void SetupBodyAnim(Node root)
    {
        _bodyAnim = FindAnim(root);
        _bodyCur = null;
        if (_bodyAnim == null) return;
        var clips = _bodyAnim.GetAnimationList();
        _bodyIdle = PickAnimClip(clips, "idle");
        _bodyWalk = PickAnimClip(clips, "walk");
        // Run falls back to walk, so a model with only walk still animates at speed; both may
        // still be null.
        _bodyRun  = PickAnimClip(clips, "run") ?? _bodyWalk;
        // arm-raised (holding an item) variants: the player model supplies idle_hold / walk_hold /
        // run_hold; anything missing falls back to the plain clip, so the player never freezes in a
        // strange pose.
        _bodyIdleHold = PickAnimClip(clips, "idle_hold") ?? _bodyIdle;
        _bodyWalkHold = PickAnimClip(clips, "walk_hold") ?? _bodyWalk;
        _bodyRunHold  = PickAnimClip(clips, "run_hold")  ?? _bodyRun;
        SetClipLoop(_bodyAnim, _bodyIdle);
        SetClipLoop(_bodyAnim, _bodyWalk);
        SetClipLoop(_bodyAnim, _bodyRun);
        SetClipLoop(_bodyAnim, _bodyIdleHold);
        SetClipLoop(_bodyAnim, _bodyWalkHold);
        SetClipLoop(_bodyAnim, _bodyRunHold);
        // With no idle clip this plays the first clip in the list; with an empty list nothing
        // plays.
        PlayBodyClip(_bodyIdle ?? (clips.Length > 0 ? clips[0] : null));
    }

    /// <summary>Show the held item model on the body model's own hand bone while in third person.
    /// Re-resolved only when the held item changes; placeable blocks and the low-detail profile show
    /// nothing on the body hand.</summary>
    private void RefreshBodyHeldItem()
    {
        if (_bodyHandAttach == null || !GodotObject.IsInstanceValid(_bodyHandAttach)) return;
        var stack = RightHandItem;
        // The token is empty for an empty hand and the numeric id otherwise; an unchanged token
        // skips the rebuild so the model is not reloaded each frame.
        string token = stack.Type == null ? "" : ((ushort)stack.Id).ToString();
        if (token == _bodyItemToken) return;
        _bodyItemToken = token;
        // The old model is freed immediately, before any early return, so switching to a block or
        // an empty hand leaves the bone bare.
        _bodyHandAttach.GetNodeOrNull<Node3D>("ItemModel")?.Free();
        if (stack.Type == null || stack.Type.IsPlaceable) return;     // blocks ride the 1P hand only
        if (!MobAvatar.DetailedMobModels) return;                     // low profile: no held props
        string stackSlug = QubeQraft.UI.ItemIcons.Slug(stack.Type);
        if (BrokenItemModels.Contains(stackSlug)) return;             // asset known broken
        string path = QubeQraft.Core.ModelStyle.Resolve("items/" + stackSlug);
        try
        {
            Node3D model;
            if (ResourceLoader.Exists(path))
            {
                model = ResourceLoader.Load<PackedScene>(path)?.Instantiate<Node3D>();
                if (model == null) return;
            }
            else return;

            model.Name = "ItemModel";
            _bodyHandAttach.AddChild(model);
            // fit divided by the body container's uniform scale so the parent/bone scaling doesn't
            // double it; pose from the weapon family.
            ModelFit.ToMaxDim(model, 0.55f / _bodyModelScale);
            model.RotationDegrees = WeaponPose.HoldRotationDeg(WeaponPose.Classify(stack.Type), false);
        }
        catch (Exception e)
        {
            GD.PushWarning($"RefreshBodyHeldItem failed ({path}): {e.Message}");
        }
    }

    /// <summary>Turn the visible body toward the view direction. In first person it follows the
    /// camera at once; in third person it eases after it, quicker while moving than while standing.</summary>
    private void UpdateBodyYaw(float dt)
    {
        if (_bodyMesh == null) return;
        float camYaw = Rotation.Y;
        if (!_bodyYawInit) { _bodyYawWorld = camYaw; _bodyYawInit = true; }

        if (_thirdPerson)
        {
            bool moving = new Vector2(Velocity.X, Velocity.Z).Length() > 0.6f;
            // slow follow when standing, a heavier follow while walking so the body re-aims toward
            // wherever you're going.
            const float HeavyFollow = 10f;
            float k = moving ? HeavyFollow : 2.2f;
            // The blend factor is capped at 1 so a long frame snaps to the camera instead of
            // overshooting. At 60 fps a factor of 10 covers about 17% of the gap each frame, while
            // 2.2 covers about 4%.
            _bodyYawWorld = Mathf.LerpAngle(_bodyYawWorld, camYaw, Mathf.Min(1f, k * dt));
        }
        else
        {
            _bodyYawWorld = camYaw;
        }
        // _bodyYawOffset: the model-orientation convention.
        _bodyMesh.Rotation = new Vector3(0f, Mathf.AngleDifference(camYaw, _bodyYawWorld) + _bodyYawOffset, 0f);
    }

    private void UpdateBodyAnim()
    {
        if (_bodyAnim == null) return;
        // pick idle/walk/run from horizontal speed
        float hs = new Vector2(Velocity.X, Velocity.Z).Length();
        bool hold = RightHandItem.Type != null;   // arms raised while holding an item
        string idleClip = hold ? _bodyIdleHold : _bodyIdle, walkClip = hold ? _bodyWalkHold : _bodyWalk,
               runClip  = hold ? _bodyRunHold  : _bodyRun;
        // Below 0.6 horizontal speed plays idle and above 7 plays run; in between plays walk. Each
        // band falls back to the other move clip when its own is missing, and the whole pick falls
        // back to idle.
        string clip = hs < 0.6f ? idleClip : hs > 7f ? (runClip ?? walkClip) : (walkClip ?? runClip);
        PlayBodyClip(clip ?? idleClip);
        float sp = 1f;
        // Moving forward plays the rig's move clip reversed, moving backward plays it forward.
        // Idle keeps the clip's own pace.
        if (hs >= 0.6f && clip != _bodyIdle)
        {
            var fwd = -GlobalTransform.Basis.Z;
            // A positive dot product of facing and velocity means forward motion, which gives -1;
            // 0.6 matches the idle threshold used for the clip choice.
            sp = fwd.X * Velocity.X + fwd.Z * Velocity.Z > 0f ? -1f : 1f;
        }
        _bodyAnim.SpeedScale = sp;
    }

    private void PlayBodyClip(string clip)
    {
        // Replaying the current clip is skipped so a looping clip is not restarted from its first
        // frame every frame.
        if (clip == null || clip == _bodyCur || _bodyAnim == null) return;
        _bodyAnim.Play(clip);
        _bodyCur = clip;
    }

    private static void SetClipLoop(AnimationPlayer ap, string clip)
    {
        if (clip == null) return;
        var a = ap.GetAnimation(clip);
        if (a != null) a.LoopMode = Animation.LoopModeEnum.Linear;
    }

    private static string PickAnimClip(string[] clips, string key)
    {
        string bestPrefixed = null;
        foreach (var c in clips)
        {
            string lc = c.ToLowerInvariant();
            if (lc == key) return c;                       // exact name wins
            // Without an exact match, the first clip that contains the key and has no underscore
            // wins, so "walk_hold" is never picked for "walk" while a plain variant exists.
            if (bestPrefixed == null && lc.Contains(key) && !c.Contains('_')) bestPrefixed = c;
        }
        // As a last resort any clip containing the key is taken, even one with an underscore; null
        // only when nothing matches.
        return bestPrefixed ?? clips.FirstOrDefault(c => c.ToLowerInvariant().Contains(key));
    }

    private static AnimationPlayer FindAnim(Node node)
    {
        if (node is AnimationPlayer p) return p;
        foreach (Node child in node.GetChildren())
            if (FindAnim(child) is AnimationPlayer f) return f;
        return null;
    }

    /// <summary>Debug: force the third-person view.</summary>
    public void DevThirdPerson() { if (!_thirdPerson) ToggleCameraView(); }
    public void DevSwing() => StartSwing(false, WeaponPose.SwingDuration(_kindRight), 0.45f);

    private void ToggleCameraView()
    {
        _thirdPerson = !_thirdPerson;
        // the full body (torso + limbs) shows only in third person; in first person you see only your
        // held item and arms at the bottom of the screen (Roblox-style immersion)
        if (_bodyMesh != null) _bodyMesh.Visible = _thirdPerson;
        // Either hand hides while the other holds a two-handed item, so the two-handed model is
        // drawn alone.
        if (_heldItem != null) _heldItem.Visible = !_thirdPerson && (LeftHandItem.Type == null || !LeftHandItem.Type.TwoHanded);
        if (_heldItemLeft != null) _heldItemLeft.Visible = !_thirdPerson && (RightHandItem.Type == null || !RightHandItem.Type.TwoHanded);
        ShowToast(_thirdPerson ? "Third-person view" : "First-person view");
    }

    /// <summary>Camera system: spring-arm distance + collision, FOV lerp, camera shake.
    /// First-person camera rests at the head pivot with just shake; third-person backs off along the
    /// camera arm, shortening when a wall is in the way.</summary>
    private void UpdateCameraRig(float dt)
    {
        if (_camera == null || _head == null) return;
        // smooth FOV toward target (sprint / punch)
        float fovTarget = Settings.Fov + (_sprintingNow ? 8f : 0f) + _fovPunch;
        _camera.Fov = Mathf.Lerp(_camera.Fov, fovTarget, Mathf.Min(1f, 8f * dt));
        _fovPunch = Mathf.Lerp(_fovPunch, 0f, Mathf.Min(1f, 10f * dt));

        // one-shot screen shake (explosion jolt), fades out
        if (!_thirdPerson)
        {
            // Shake amplitude fades linearly at 0.5 per second, so an amplitude of 0.1 lasts 0.2
            // s.
            _shakeAmp = Mathf.MoveToward(_shakeAmp, 0f, dt * 0.5f);
            // Below 0.0005 the jitter is dropped and the camera eases back to the pivot.
            Vector3 shake = _shakeAmp > 0.0005f
                ? new Vector3((GD.Randf() - 0.5f) * _shakeAmp, (GD.Randf() - 0.5f) * _shakeAmp, 0f)
                : Vector3.Zero;
            _camera.Position = _camera.Position.Lerp(shake, Mathf.Min(1f, 30f * dt));
            return;
        }

        // Third person: a fixed shoulder-offset arm that backs off along the camera direction,
        // shortened by walls.
        const float armLen = 3.2f;
        Vector3 shoulder = new(0.55f, 0.15f, 0f);
        float maxDist = armLen;
        _camRay.Position = shoulder;
        // The ray runs 0.4 beyond the arm length so a wall just behind the full arm still shortens
        // it.
        _camRay.TargetPosition = new Vector3(0f, 0f, armLen + 0.4f);
        _camRay.ForceRaycastUpdate();
        if (_camRay.IsColliding())
            maxDist = Mathf.Clamp(_head.ToGlobal(shoulder).DistanceTo(_camRay.GetCollisionPoint()) - 0.3f, 0.6f, armLen);
        // Distance changes are eased, both when pulling in and when backing out, so the view does
        // not jump at wall edges.
        _camDistance = Mathf.Lerp(_camDistance, maxDist, Mathf.Min(1f, 12f * dt));
        _camera.Position = shoulder + Vector3.Back * _camDistance;
    }
    // Held item + Roblox-style arm in the camera frame (_head is the pitch pivot = the view's own
    // frame): the item hangs at the lower right (left hand mirrored).
    private void BuildHeldItemView()
    {
        if (_head == null) return;
        _heldItem = MakeHandMesh("HeldItemR", new Vector3(0.3f, -0.32f, -0.55f), HeldRestRot);
        // The left hand mirrors the right one across the view's vertical plane: negated X
        // position, with the Y and Z rotations flipped.
        _heldItemLeft = MakeHandMesh("HeldItemL", new Vector3(-0.3f, -0.32f, -0.55f),
            new Vector3(HeldRestRot.X, -HeldRestRot.Y, -HeldRestRot.Z));
        UpdateHeldItem();
    }

    private MeshInstance3D MakeHandMesh(string name, Vector3 pos, Vector3 rot)
    {
        var hand = new MeshInstance3D { Name = name,
            Mesh = new BoxMesh { Size = new Vector3(0.12f, 0.12f, 0.12f) },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.85f, 0.72f, 0.58f, 1f) },
            Position = pos, Rotation = rot };
        var hl = MakeSpellLight(Colors.White, 0f, 6f);   // hand glow (off until needed)
        hl.Name = "SpellLight";
        hl.Visible = false;
        hand.AddChild(hl);
        // The arm and glove pieces hang off the hand, so Sleeve and SleeveTrim are found by name
        // later when the outfit tint changes.
        BuildArm(hand, left: name.EndsWith("L"));
        _head.AddChild(hand);
        return hand;
    }

    // Forearm reaching back from the held item (the hand mesh is the wrist): sleeve, bracer, glove
    // palm + four fingers and a thumb. Purely visual — children of the hand, so they inherit its
    // motion for free.
    private void BuildArm(MeshInstance3D hand, bool left)
    {
        // s mirrors every X offset and side rotation for the left hand.
        float s = left ? -1f : 1f;
        var skin = new Color(0.85f, 0.72f, 0.58f, 1f);
        var gauntlet = new Color(0.32f, 0.23f, 0.16f, 1f);   // brown leather wrappings
        var knuckleDark = new Color(0.20f, 0.14f, 0.09f, 1f);
        var bracerLeather = new Color(0.26f, 0.18f, 0.11f, 1f);
        var stud = new Color(0.71f, 0.58f, 0.28f, 1f);
        Vector3 armRot = new(-1.05f, 0.1f * s, 0f);   // forearm axis aims back toward the elbow
        AddArmBox(hand, "Arm",        new Vector3(0.10f, 0.10f, 0.16f), skin,        new Vector3(0.02f * s, -0.075f, 0.155f), armRot);
        AddArmBox(hand, "Bracer",     new Vector3(0.126f, 0.126f, 0.10f), bracerLeather, new Vector3(0.035f * s, -0.135f, 0.225f), armRot);
        AddArmBox(hand, "BracerStud", new Vector3(0.018f, 0.018f, 0.05f), stud,      new Vector3(0.093f * s, -0.135f, 0.225f), armRot);
        AddArmBox(hand, "SleeveTrim", new Vector3(0.152f, 0.152f, 0.05f), ArmCuffColor().Darkened(0.28f), new Vector3(0.045f * s, -0.175f, 0.268f), armRot);
        AddArmBox(hand, "Sleeve",     new Vector3(0.145f, 0.145f, 0.17f), ArmCuffColor(), new Vector3(0.055f * s, -0.215f, 0.33f), armRot);
        AddArmBox(hand, "GloveWrist",     new Vector3(0.125f, 0.11f, 0.075f), knuckleDark, new Vector3(0f, -0.03f, 0.11f), Vector3.Zero);
        AddArmBox(hand, "GlovePalm",      new Vector3(0.12f, 0.10f, 0.11f), gauntlet, new Vector3(0f, -0.03f, 0.03f), Vector3.Zero);
        AddArmBox(hand, "GloveBackPlate", new Vector3(0.098f, 0.026f, 0.08f), knuckleDark, new Vector3(0f, 0.028f, 0.035f), Vector3.Zero);
        // four tapered fingers curling downward over the grip (longer at the middle, shorter at the outside)
        float[] fl = { 0.105f, 0.115f, 0.105f, 0.088f };
        for (int f = 0; f < 4; f++)
        {
            // Fingers sit 0.029 apart, centered on the palm: -0.0435, -0.0145, 0.0145 and 0.0435.
            float x = (-0.0435f + 0.029f * f) * s;
            AddArmBox(hand, $"GloveFinger{f}", new Vector3(0.0245f, 0.055f, fl[f]), gauntlet,
                new Vector3(x, -0.077f, -0.028f), new Vector3(0.38f, 0f, 0f));
            AddArmBox(hand, $"GloveFingerTip{f}", new Vector3(0.0245f, 0.045f, 0.032f), knuckleDark,
                new Vector3(x, -0.096f, -0.028f - fl[f] * 0.48f), new Vector3(0.62f, 0f, 0f));
        }
        // knuckle plate across the fingers' base and a thumb along the side
        AddArmBox(hand, "GloveKnuckle", new Vector3(0.12f, 0.028f, 0.085f), knuckleDark, new Vector3(0f, 0.012f, -0.02f), new Vector3(0.35f, 0f, 0f));
        AddArmBox(hand, "GloveThumb", new Vector3(0.045f, 0.05f, 0.055f), gauntlet,
            new Vector3(-0.062f * s, -0.015f, 0.03f), new Vector3(0f, 0f, 0.5f * s));
        AddArmBox(hand, "GloveThumbTip", new Vector3(0.038f, 0.042f, 0.05f), knuckleDark,
            new Vector3(-0.075f * s, -0.028f, -0.012f), new Vector3(0.3f, 0f, 0.55f * s));
    }

    private static void AddArmBox(MeshInstance3D hand, string name, Vector3 size, Color color, Vector3 pos, Vector3 rot)
    {
        var box = new MeshInstance3D { Name = name,
            Mesh = new BoxMesh { Size = size },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = color,
                Roughness = 0.85f },
            Position = pos, Rotation = rot,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        hand.AddChild(box);
    }

    // Outfit-derived cuff color: the outfit's tint; leather default.
    private Color ArmCuffColor()
    {
        float[] tint = QubeQraft.Cosmetics.OutfitDb.Get(Character?.OutfitKey)?.Tint;
        // Outfits with no tint or fewer than three components get the leather default.
        if (tint == null || tint.Length < 3) return new Color(0.3f, 0.22f, 0.14f, 1f);
        return new Color(tint[0], tint[1], tint[2], 1f);
    }
    private void RefreshArmTint()
    {
        var cuff = ArmCuffColor();
        foreach (var h in new[] { _heldItem, _heldItemLeft })
        {
            if ((h?.GetNodeOrNull<MeshInstance3D>("Sleeve")?.MaterialOverride) is StandardMaterial3D m)
                m.AlbedoColor = cuff;
            if ((h?.GetNodeOrNull<MeshInstance3D>("SleeveTrim")?.MaterialOverride) is StandardMaterial3D t)
                t.AlbedoColor = cuff.Darkened(0.28f);
        }
    }

    // Toggle a held hand's glow light.
    private static void SetHandLight(MeshInstance3D hand, bool on, Color color,
        float energy = 1.5f, float range = 6f, float whiten = 0.6f)
    {
        var hl = hand?.GetNodeOrNull<OmniLight3D>("SpellLight");
        if (hl == null) return;
        hl.Visible = on;
        if (on)
        {   // remembered so the proximity fade can scale from it
            // The base energy is stored so the proximity fade can scale it without compounding
            // across frames.
            hl.SetMeta("base_energy", energy);
            // pulled toward white by the given amount
            hl.LightColor = color.Lerp(Colors.White, whiten);
            hl.LightEnergy = energy;
            hl.OmniRange = range;
        }
    }

    /// <summary>Distance from the head to the nearest solid voxel within <paramref name="max"/>
    /// blocks horizontally (one block up and down). Returns <paramref name="max"/> when nothing
    /// solid is in range.</summary>
    private float NearestWallDistance(float max)
    {
        if (World == null || _head == null) return max;
        Vector3 o = _head.GlobalPosition;
        int r = Mathf.CeilToInt(max);
        int bx = Mathf.FloorToInt(o.X), by = Mathf.FloorToInt(o.Y), bz = Mathf.FloorToInt(o.Z);
        float best = max;
        // Only the three block layers around the head are scanned, out to a square of radius
        // ceil(max); for max 2.6 that is a 7×7×3 area.
        for (int dy = -1; dy <= 1; dy++) for (int dz = -r; dz <= r; dz++) for (int dx = -r; dx <= r; dx++)
        {
            int wx = bx + dx, wy = by + dy, wz = bz + dz;
            if (!Blocks.IsSolid(World.GetBlock(wx, wy, wz))) continue;
            // nearest point of the voxel: closest point of q ∈ [w, w+1]^3 to o
            float qx = Mathf.Clamp(o.X, wx, wx + 1f), qy = Mathf.Clamp(o.Y, wy, wy + 1f), qz = Mathf.Clamp(o.Z, wz, wz + 1f);
            float ddx = qx - o.X, ddy = qy - o.Y, ddz = qz - o.Z;
            float d = new Vector3(ddx, ddy, ddz).Length();
            // Strict less-than keeps max when nothing is closer, so an empty area returns max.
            if (d >= best) continue;
            best = d;
        }
        return best;
    }

    /// <summary>Dims the lit hand glow lights when the head is near a solid block (the nearest wall
    /// or the targeted voxel): down to half brightness up close, eased over time.</summary>
    private void UpdateHandLightProximity(float dt)
    {
        var lightR = _heldItem?.GetNodeOrNull<OmniLight3D>("SpellLight");
        var lightL = _heldItemLeft?.GetNodeOrNull<OmniLight3D>("SpellLight");
        bool onR = lightR != null && lightR.Visible;
        bool onL = lightL != null && lightL.Visible;
        if (!onR && !onL) return;
        if (_head == null || !_head.IsInsideTree()) return;
        float dist = NearestWallDistance(2.6f);
        if (RaycastVoxel(out Vector3I hit, out _))
        {
            // The targeted voxel is measured to its center, not its nearest face, so it dims less
            // than an equally near wall.
            float d = (new Vector3(hit.X + 0.5f, hit.Y + 0.5f, hit.Z + 0.5f) - _head.GlobalPosition).Length();
            dist = Mathf.Min(dist, d);
        }
        // Distances of 0.9 or less give half brightness, 2.6 or more give full brightness, and the
        // range between is linear. Example: 1.75 gives 0.75.
        float target = 0.5f + 0.5f * Mathf.Clamp(Mathf.InverseLerp(0.9f, 2.6f, dist), 0f, 1f);
        // The exponential blend makes the easing rate independent of frame rate.
        _handLightFade = Mathf.Lerp(_handLightFade, target, 1f - Mathf.Exp(-10f * dt));
        // Lights turned on without SetHandLight carry no base energy and are left alone.
        if (onR && lightR.HasMeta("base_energy"))
            lightR.LightEnergy = (float)lightR.GetMeta("base_energy") * _handLightFade;
        if (onL && lightL.HasMeta("base_energy"))
            lightL.LightEnergy = (float)lightL.GetMeta("base_energy") * _handLightFade;
    }

    private void UpdateHeldItem()
    {
        RefreshHand(_heldItem, _selectedSlot, RightHandItem, ref _rightVisual);
        RefreshHand(_heldItemLeft, _leftSlot, LeftHandItem, ref _leftVisual);
        RefreshBodyHeldItem();   // third-person body copy rides the body's own hand bone
        ApplyBlockPose();
        // Visibility is re-applied after each refresh because a newly held two-handed item changes
        // which hand shows.
        if (_heldItem != null) _heldItem.Visible = !_thirdPerson && (LeftHandItem.Type == null || !LeftHandItem.Type.TwoHanded);
        if (_heldItemLeft != null) _heldItemLeft.Visible = !_thirdPerson && (RightHandItem.Type == null || !RightHandItem.Type.TwoHanded);
    }

    /// <summary>(Re)render one first-person hand: spell view, voxel block (textured cube + light),
    /// imported model, or a colored box.</summary>
    private void RefreshHand(MeshInstance3D hand, int slot, ItemStack stack, ref string lastVisual)
    {
        if (hand == null) return;
        string spellKey = Inventory?.GetSpell(slot);
        bool empty = stack.Id == 0 || stack.Type == null;
        // The hand's weapon family drives its swing arc (a sword stabs/chops, not a punch);
        // spells start a cast instead, so they record as generic.
        WeaponKind kind = (empty || !string.IsNullOrEmpty(spellKey)) ? WeaponKind.Generic
            : WeaponPose.Classify(stack.Type);
        // The weapon kind is recorded before the visual-key check, so it updates even when the
        // visual stays the same.
        if (hand == _heldItemLeft) _kindLeft = kind; else _kindRight = kind;

        // detail level is part of the key so switching the detail setting swaps the
        // imported item models back for the generic shapes and back again, live.
        string visual = !string.IsNullOrEmpty(spellKey) ? "s:" + spellKey
            : empty ? "empty" : $"i:{(int)stack.Id}@{Core.Settings.SpriteDetail}";
        // The spell, empty or item key skips rebuilding an unchanged hand. Including the detail
        // setting rebuilds the hand when that setting changes.
        if (visual == lastVisual) return;
        lastVisual = visual;
        var mat = hand.MaterialOverride as StandardMaterial3D;
        ClearHandModel(hand);   // imported held-model of the previous stack

        if (!string.IsNullOrEmpty(spellKey))
        {
            try { BuildSpellHand(hand, mat, spellKey); }
            catch (Exception e) { GD.PushWarning($"RefreshHand spell view failed: {e.Message}"); SetHandLight(hand, false, default); SetHandBox(hand, new Vector3(0.12f, 0.12f, 0.12f)); }
            return;   // spell view sets its own materials & glow; skip voxel render below

        }
        // A light-emitting placeable block (a torch) lights up the hand.
        var blockType = !empty && stack.Type.IsPlaceable ? Blocks.Get((ushort)stack.Type.PlaceableBlock) : null;
        bool isTorch = blockType is not null && blockType.LightLevel > 0f;
        if (isTorch)
            SetHandLight(hand, true, blockType.LightColor, 1.6f + blockType.LightLevel * 1.4f,
                8f + blockType.LightLevel * 6f, 0.35f);
        else
            SetHandLight(hand, false, default);
        if (mat != null)
        {
            mat.EmissionEnabled = false;
            mat.AlbedoColor = empty ? new Color(0.85f, 0.72f, 0.58f, 1f) : stack.Type.Color;
            mat.AlbedoTexture = null;
        }
        if (!empty && !stack.Type.IsPlaceable)
        {
            // imported models when held; colored box if missing
            try
            {
                // An imported model replaces the box mesh. Without one, the item keeps its flat
                // color and gets the thin stick box below.
                if (TrySetHandModel(hand, stack.Type)) { hand.Mesh = null; return; }
            }
            catch (Exception e) { GD.PushWarning($"RefreshHand model failed for {stack.Type.Name}: {e.Message}"); }
        }
        if (!empty && stack.Type.IsPlaceable && mat != null)
        {   // block-textured preview in the hand
            mat.AlbedoColor = Colors.White;
            // The block texture replaces the color set above, and white albedo keeps the texture
            // untinted.
            mat.AlbedoTexture = VoxelTextures.FaceTex(stack.Type.PlaceableBlock, 0);
            mat.TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest;
        }

        if (empty) { hand.Mesh = null; return; }   // bare fist
        SetHandBox(hand, stack.Type.IsPlaceable ? new Vector3(0.26f, 0.26f, 0.26f) : new Vector3(0.07f, 0.42f, 0.07f));
    }

    /// <summary>Free the imported held-model node on a hand (deferred — never mid-frame).</summary>
    private static void ClearHandModel(MeshInstance3D hand)
    {
        if (hand == null) return;
        // Detach first (synchronously gone from the tree), free after: no name clashes.
        var olds = new List<Node>();
        foreach (var c in hand.GetChildren(false))
            if (c.Name == "ItemModel") olds.Add(c);
        // Models are removed from the tree right away so a replacement named "ItemModel" is not
        // renamed by Godot. The free itself is queued.
        foreach (var o in olds) { o.ProcessMode = ProcessModeEnum.Disabled; hand.RemoveChild(o); o.QueueFree(); }
    }
}
