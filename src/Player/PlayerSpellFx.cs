using System.Linq;
using Godot;
using QubeQraft.Audio;
using QubeQraft.Combat;
using QubeQraft.Core;
using QubeQraft.Mobs;
using QubeQraft.Spells;
using QubeQraft.UI;
using QubeQraft.World;

namespace QubeQraft.Player;

public partial class Player
{
    /// <summary>
    /// A REAL cast for enemy spell use — the same per-shape/element visual as the player, and a
    /// PROJECTILE: flies its line and the damage lands when it reaches the target. Priority: the
    /// spell's own projectile/cast fx fields → its element. <paramref name="homing"/> (enemy target)
    /// steers it at the moving target; <paramref name="onHit"/> runs on impact.
    /// </summary>
    private void CastEnemyFx(SpellDefinition sp, Vector3 at, bool mobTarget, Node3D homing, System.Action onHit)
    {
        string shape = ResolveProjectileShape(sp);
        SpawnFlagshipModel(at, sp);
        switch (ResolveCastFx(sp))
        {
            case "sky":
                SkyStrike(sp, at, mobTarget, homing, onHit);           // zigzag/beam/falling per shape
                break;
            case "arc":
            {
                // a real lightning arc tearing out of the bolt itself toward the target + a flash
                Vector3 boltFrom = _head.GlobalPosition
                    - _head.GlobalTransform.Basis.Z * 0.5f - _head.GlobalTransform.Basis.Y * 0.25f;
                SpawnLightningArc(boltFrom, at, sp.IconColor, 0.05f);
                SpawnSpellFlash(at, sp.IconColor,
                    mobTarget ? 6f : 3.5f, mobTarget ? 9f : 5f);
                SpawnSpellImpactParticles(at, sp.Element, sp.IconColor, mobTarget);
                // Damage lands 0.07 s later, after the 0.05 s arc has drawn.
                DelayedHit(0.07f, onHit);
                break;
            }
            case "strike":
                SpawnStrikeSlash(at, sp.IconColor, mobTarget);        // crescent slash at the target
                // A slash lands its damage at once, with no delay.
                onHit?.Invoke();
                break;
            case "ground":
                SpawnGroundSpikes(at, sp.IconColor, 4, 0.75f, 1.15f, "rock");  // earth runes erupt under the target
                SpawnSpellFlash(at, sp.IconColor, 4f, 6f);
                DelayedHit(0.14f, onHit);
                break;
            case "lob":
                // a lobbed sphere arcing to the target (catapult shot)
                SpawnSpellProjectile(at, sp.IconColor, sp.Element, mobTarget, homing, onHit, shape, null, true);
                break;
            default:
                SpawnSpellProjectile(at, sp.IconColor, sp.Element, mobTarget, homing, onHit, shape);
                break;
        }
    }

    /// <summary>
    /// The casting FX for an AREA cast. A "sky" cast fx drops falling shapes across the area (an
    /// arrow volley ends there with just a ring); a "volley" cast fx fans projectiles out across
    /// it. Then the spell's own <see cref="SpellDefinition.AoeFx"/> plays, or else the
    /// element-style burst.
    /// </summary>
    private void CastAreaFx(SpellDefinition sp, Vector3 center)
    {
        SpawnFlagshipModel(center, sp);
        Color color = sp.IconColor;

        string castFx = ResolveCastFx(sp);
        string shape = ResolveProjectileShape(sp);

        // ARROWS — the whole sky dumps arrows onto the area (the flagship's volley)!
        bool arrowVolley = castFx == "sky" && (shape == "arrow" || shape == "arrow_large");
        if (castFx == "sky")
        {
            int bolts = arrowVolley ? 16 : shape == "meteor" ? 3 : 5;
            for (int i = 0; i < bolts; i++)
            {
                // The first fall always hits the exact center; the rest scatter within 80% of the
                // radius on each axis.
                Vector3 spot = i == 0 ? center
                    : center + new Vector3((GD.Randf() * 2f - 1f) * sp.Aoe * 0.8f, 0f,
                                           (GD.Randf() * 2f - 1f) * sp.Aoe * 0.8f);
                // Falls are staggered by index, so the first always drops at once on the center:
                // meteors every 0.16 s, arrows every 0.03 s, others every 0.07 s.
                float delay = i * (shape == "meteor" ? 0.16f : arrowVolley ? 0.03f : 0.07f);
                if (delay <= 0f)
                {
                    SpawnSkyFall(sp, spot, false, null, null);
                }
                else
                {
                    GetTree().CreateTimer(delay).Timeout += () =>
                    {
                        // The player may be freed before a delayed fall fires, so the callback
                        // checks first.
                        if (GodotObject.IsInstanceValid(this)) SpawnSkyFall(sp, spot, false, null, null);
                    };
                }
            }
        }

        // An arrow volley skips both the volley fan and the AoeFx burst below.
        if (arrowVolley)
        {
            // The volley is the shot itself — only a ring marks the area.
            SpawnAoeRing(center, sp.Aoe, color);
            return;
        }

        // A row of projectiles fanned out sideways across the area.
        if (castFx == "volley")
        {
            // Basis.X is the head's sideways axis, so the four projectiles fan out left to right
            // at -1.35, -0.45, 0.45 and 1.35 m.
            Vector3 fwdU = _head.GlobalTransform.Basis.X;
            for (int i = 0; i < 4; i++)
            {
                Vector3 spot = center + fwdU * ((i - 1.5f) * 0.9f)
                    + new Vector3(0f, (GD.Randf() - 0.5f) * 0.6f, 0f);
                SpawnSpellProjectile(spot, color, sp.Element, false, null, null, shape);
            }
        }

        // AoeFx is matched case-insensitively and ignoring surrounding spaces; a null or unknown
        // value falls to the element burst.
        switch (sp.AoeFx?.Trim().ToLowerInvariant())
        {
            case "ring":
                SpawnAoeRing(center, sp.Aoe, color);
                // The flash range grows with the area at twice its radius but never drops below 6.
                SpawnSpellFlash(center, color, 6f, Mathf.Max(6f, sp.Aoe * 2f));
                SpawnSpellImpactParticles(center, sp.Element, color, true);
                break;
            case "nova":
                SpawnAoeRing(center, sp.Aoe, color);
                SpawnGroundSpikes(center, color, 8, sp.Aoe * 0.72f, 1.3f, "ice");
                SpawnSpellFlash(center, color, 7f, Mathf.Max(6f, sp.Aoe * 2.2f));
                break;
            case "quake":
                SpawnAoeRing(center, sp.Aoe, new Color(0.45f, 0.36f, 0.24f), true);
                SpawnGroundSpikes(center, color, 6, sp.Aoe * 0.6f, 1.0f, "rock");
                SpawnParticles(center, new Color(0.5f, 0.42f, 0.3f), 26, 5.5f, 0.11f, false);
                AddShake(0.55f);
                break;
            case "vines":
                SpawnGroundSpikes(center, color, 9, sp.Aoe * 0.8f, 1.5f, "nature");
                SpawnSpellImpactParticles(center, DamageType.Poison, color, true);
                SpawnSpellFlash(center, color, 5f, Mathf.Max(6f, sp.Aoe * 2f));
                break;
            case "swarm":
                SpawnWispSwarm(center, sp.Aoe, color);
                SpawnSpellFlash(center, color, 5f, Mathf.Max(6f, sp.Aoe * 2f));
                break;
            case "pillar":
                // The column starts 11 m above the center and ignores ceilings, unlike the sky
                // strikes that go through SkyTop.
                SpawnBeamColumn(center + Vector3.Up * 11f, center, color,
                    Mathf.Max(0.8f, sp.Aoe * 0.28f), 0.55f);
                SpawnAoeBurst(center, sp.Aoe, color, sp.Element);
                break;
            default:
                SpawnAoeBurst(center, sp.Aoe, color, sp.Element);
                break;
        }
    }

    // ── Cast FX shapes ───────────────────────────────────────────────
    /// <summary>Run <paramref name="onHit"/> after a short beat — the spell lands on impact.</summary>
    private void DelayedHit(float delay, System.Action onHit)
    {
        // With no callback no timer is created at all.
        if (onHit == null) return;
        // The callback does not check whether this node still exists when the timer fires.
        GetTree().CreateTimer(delay).Timeout += () => onHit();
    }

    /// <summary>A spot directly above <paramref name="at"/> by <paramref name="height"/> — below
    /// any ceiling in the way, so cast FX never arc OUT through the roof of a cave or vault.</summary>
    private Vector3 SkyTop(Vector3 at, float height)
    {
        Vector3 top = at + Vector3.Up * height;
        // Probes from 0.6 m above the target so the floor block under it is not taken as the
        // ceiling; the top is then set 0.2 m below the hit.
        if (FirstSolidAlong(at + Vector3.Up * 0.6f, top, out Vector3 hit))
            top = hit - Vector3.Up * 0.2f;
        return top;
    }

    /// <summary>
    /// Strikes descend from the SKY, aimed at the target — the same per-shape falls the player's
    /// casts use: zigzag = forked lightning bolt, beam = pillar of light from above, other falling
    /// shapes fall as the shape; the strike itself lands with an impact burst. The spell's damage
    /// lands ON IMPACT via <paramref name="onHit"/>, so heavier spells fall slower (the descent
    /// takes longer to reach the target).
    /// </summary>
    private void SkyStrike(SpellDefinition sp, Vector3 at, bool mobTarget, Node3D homing, System.Action onHit)
    {
        string shape = ResolveProjectileShape(sp);
        Color color = sp.IconColor;

        if (shape == "zigzag")
        {
            Vector3 skyR = SkyTop(at, 24f);
            // descend FAST (0.10 s, as the player's bolts) — the damage then lands ON the bolt flash
            SpawnLightningArc(skyR, at, color, 0.10f);
            SpawnSpellFlash(at + Vector3.Up * 1.2f, color.Lerp(Colors.White, 0.6f),
                mobTarget ? 10f : 7f, 14f);
            SpawnSpellImpactParticles(at, sp.Element, color, mobTarget);
            AddShake(mobTarget ? 0.34f : 0.22f);
            DelayedHit(0.10f, onHit);
        }
        else if (shape == "beam")
        {
            Vector3 beamTop = SkyTop(at, 18f);
            SpawnBeamColumn(beamTop, at, color, 0.55f, 0.5f);
            SpawnSpellFlash(at, color, mobTarget ? 7f : 5f, 10f);
            SpawnSpellImpactParticles(at, sp.Element, color, mobTarget);
            DelayedHit(0.16f, onHit);
        }
        else
        {
            // Falling shape from above: meteor / rock / arrow / fireball — aimed at the target and
            // removed on impact (the strike burst lands there via onHit).
            SpawnSkyFall(sp, at, mobTarget, homing, onHit);
        }
    }

    /// <summary>One falling shape from the sky toward <paramref name="at"/> — used for single strikes
    /// and each of a meteor's salvo.</summary>
    private void SpawnSkyFall(SpellDefinition sp, Vector3 at, bool mobTarget, Node3D homing, System.Action onHit)
    {
        string shape = ResolveProjectileShape(sp);
        Color color = sp.IconColor;
        bool mundane = IsMundaneShape(shape);
        // The start is jittered up to 0.8 m sideways so a salvo of falls onto one spot does not
        // stack into a single line.
        Vector3 topPos = SkyTop(at, 20f) + new Vector3((GD.Randf() - 0.5f) * 1.6f, 0f,
                   (GD.Randf() - 0.5f) * 1.6f);

        float size = shape == "meteor" ? 0.19f : 0.13f;
        var emissive = new StandardMaterial3D
        {
            AlbedoColor = color, EmissionEnabled = true, Emission = color,
            EmissionEnergyMultiplier = 2.2f, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
        };
        var bolt = new SpellBolt { TopLevel = true };
        bolt.AddChild(BuildSpellCore(shape, emissive, size));
        if (!mundane) bolt.AddChild(MakeSpellLight(color, 3.5f, 8f));
        GetParent()?.AddChild(bolt);
        bolt.GlobalPosition = topPos;
        if (shape is "rock" or "meteor" or "cannonball")
            bolt.CreateTween().SetLoops(0).TweenProperty(bolt.GetChild(0), "rotation",
                new Vector3(Mathf.Pi * 2f, Mathf.Pi * 1.2f, 0f), 0.9);
        CpuParticles3D trail = null;
        if (Settings.VoxelDetail && !mundane)
        {
            trail = MakeSpellTrail(sp.Element, color);
            bolt.AddChild(trail);
        }
        Vector3 dir = (at - topPos).Normalized();
        float speed = shape == "meteor" ? 17f : mundane ? 46f : 19f;   // arrows/cannonballs are FAST
        float grav = 5f;
        const float tol = 2.5f;                                        // ~enemy body + 1 m
        // Only mob targets are chased; against other targets the fall flies straight to the aimed
        // spot.
        Node3D strikeHoming = mobTarget ? homing : null;
        bolt.Launch(dir, speed, grav, strikeHoming, at, threshold: tol,
            onImpact: (impactAt, reachedTarget) =>
            {
                // With a homing target, damage lands only if the bolt reached it; a non-homing
                // fall always counts as landing wherever it hits.
                if (reachedTarget || strikeHoming == null) onHit?.Invoke();   // a shot that lands: damage
                if (!mundane)
                    // mundane falls (arrows, cannonballs) leave no flash behind
                    SpawnSpellFlash(impactAt, color, mobTarget ? 7f : 4.5f, mobTarget ? 11f : 7f);
                SpawnSpellImpactParticles(impactAt, sp.Element, color, (mobTarget || shape == "meteor") && !mundane);
                if (mundane) QubeQraft.Audio.SoundManager.Instance?.Play(
                    QubeQraft.Audio.SoundManager.Sfx.ArrowHit, pitchVar: 0f);
                if (shape == "meteor") AddShake(0.3f);
                if (trail != null && GodotObject.IsInstanceValid(trail))
                {
                    trail.Emitting = false;
                    // The trail is pulled off the bolt and kept in world space so already-emitted
                    // particles finish fading instead of vanishing with the bolt.
                    trail.Reparent(GetParent(), true);
                    var tref = trail;
                    // Freed after one particle lifetime plus a margin, by which point the last
                    // emitted particle has expired.
                    GetTree().CreateTimer(tref.Lifetime + 0.2f).Timeout += () =>
                    {
                        // Checked again because the trail's new parent can be freed before the
                        // timer fires.
                        if (GodotObject.IsInstanceValid(tref)) tref.QueueFree();
                    };
                }
            });
    }

    /// <summary>A jagged lightning bolt REALLY arcing from <paramref name="from"/> to
    /// <paramref name="to"/> — several segmented strands walking a jittered path (plus short
    /// forks), BLAZING white-hot before they strobe out. Shared by the player's casts and the
    /// enemy wizards' arcs.</summary>
    private void SpawnLightningArc(Vector3 from, Vector3 to, Color color, float thick = 0.05f)
    {
        Node parent = GetParent();
        if (parent == null) return;
        var mat = new StandardMaterial3D
        {
            AlbedoColor = Colors.White, EmissionEnabled = true,
            Emission = color.Lerp(Colors.White, 0.35f), EmissionEnergyMultiplier = 4.2f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha
        };
        Node3D root = new Node3D { TopLevel = true };
        void Strand(Vector3 a, Vector3 b, float t)
        {
            Vector3 v = b - a;
            float len = v.Length();
            if (len < 0.01f) return;
            Vector3 dir = v / len;
            // Basis.LookingAt fails when the direction is parallel to up, so a vertical strand
            // swaps its up vector to Right.
            Vector3 up = Mathf.Abs(dir.Dot(Vector3.Up)) > 0.98f ? Vector3.Right : Vector3.Up;
            root.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(t, t, len * 1.06f) },
                MaterialOverride = mat, Position = (a + b) * 0.5f,
                Basis = Basis.LookingAt(dir, up),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            });
        }
        parent.AddChild(root);
        // Strand builds each segment at world coordinates, so the root must sit at the origin with
        // no offset of its own or every strand would be shifted.
        root.GlobalPosition = Vector3.Zero;   // segments already live in world space
        Vector3 delta = to - from;
        float total = delta.Length();
        // The empty root is already in the tree and is never freed if this returns, so a near-zero
        // arc leaves an empty node behind.
        if (total < 0.05f) return;
        // About one segment per 1.4 m, clamped to 3..14; a 14 m arc gives 10 segments and anything
        // beyond roughly 19 m stays at 14.
        int segs = Mathf.Clamp(Mathf.RoundToInt(total / 1.4f), 3, 14);
        Vector3 axis = delta / total;
        // Cross with a near-parallel reference would collapse to zero length, so a nearly vertical
        // arc uses Right instead of Up.
        Vector3 ref1 = Mathf.Abs(axis.Dot(Vector3.Up)) > 0.98f ? Vector3.Right : Vector3.Up;
        Vector3 perpA = axis.Cross(ref1).Normalized();
        Vector3 perpB = axis.Cross(perpA);
        var pts = new Vector3[segs + 1];
        // Jitter is 5.5% of the length, clamped to 0.35..1.35 m; a 10 m arc wiggles up to 0.55 m
        // each way.
        float jitter = Mathf.Clamp(total * 0.055f, 0.35f, 1.35f);
        for (int i = 0; i <= segs; i++)
        {
            float f = i / (float)segs;
            Vector3 p = from + delta * f;
            if (i > 0 && i < segs)
            {
                // The sine envelope is zero at f = 0 and f = 1, so the arc still starts and ends
                // exactly on from and to, and bends most in the middle.
                float j = jitter * Mathf.Sin(f * Mathf.Pi);   // pinned at both ends
                p += perpA * ((GD.Randf() * 2f - 1f) * j) + perpB * ((GD.Randf() * 2f - 1f) * j);
            }
            pts[i] = p;
        }
        for (int i = 0; i < segs; i++) Strand(pts[i], pts[i + 1], thick);
        for (int f = 0; f < 2 && segs > 2; f++)
        {
            // short forks spearing off part-way along the arc
            int anchor = 1 + (int)(GD.Randf() * (segs - 2));
            Vector3 a0 = pts[anchor];
            Vector3 side = (perpA * (GD.Randf() * 2f - 1f) + perpB * (GD.Randf() * 2f - 1f)).Normalized();
            Strand(a0, a0 + (axis * 0.5f + side).Normalized() * (0.7f + GD.Randf() * 0.8f), thick * 0.55f);
        }
        if (Settings.VoxelDetail)
        {
            int lightsN = Mathf.Clamp(segs / 3, 2, 4);
            for (int i = 0; i <= lightsN; i++)
            {
                // Lights are spread evenly from the first point to the last; the clamp keeps the
                // index inside pts when the integer division rounds up.
                Vector3 p = pts[Mathf.Clamp(i * segs / lightsN, 0, segs)];
                var lt = new OmniLight3D
                {
                    LightColor = color.Lerp(Colors.White, 0.4f), LightEnergy = 3f,
                    OmniRange = 6.5f, OmniAttenuation = 1.6f, ShadowEnabled = false, Position = p
                };
                root.AddChild(lt);
                root.CreateTween().TweenProperty(lt, "light_energy", 0f, 0.22);
            }
        }
        Tween tw = root.CreateTween();
        tw.TweenProperty(mat, "albedo_color:a", 0.35f, 0.05);   // blink off
        tw.TweenProperty(mat, "albedo_color:a", 1f, 0.05);      // ...and back
        tw.TweenProperty(mat, "albedo_color:a", 0f, 0.16);      // vanish
        tw.TweenCallback(Callable.From(root.QueueFree));
    }

    /// <summary>A BEAM COLUMN of light from above: a bright core cylinder + a wider halo that
    /// swells out and fades, rooted at the <paramref name="at"/> spot. Used by the sky beams
    /// and the pillar area effect.</summary>
    private void SpawnBeamColumn(Vector3 top, Vector3 at, Color color, float radius, float life)
    {
        Node parent = GetParent();
        if (parent == null) return;
        // At least 1.5 m tall, so a top at or below the target still gives a visible column.
        float height = Mathf.Max(1.5f, top.Y - at.Y);
        var glowMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(color.R, color.G, color.B, 0.42f),
            EmissionEnabled = true, Emission = color, EmissionEnergyMultiplier = 2.6f,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };
        var pillar = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius * 0.8f,
                Height = height, RadialSegments = 12 },
            MaterialOverride = glowMat, TopLevel = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        // The core gets its own copy of the material so its alpha can fade apart from the halo.
        var coreMat = (StandardMaterial3D)glowMat.Duplicate();
        coreMat.AlbedoColor = new Color(color.R, color.G, color.B, 0.6f).Lerp(Colors.White, 0.4f);
        var core = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = radius * 0.35f, BottomRadius = radius * 0.3f,
                Height = height, RadialSegments = 8 },
            MaterialOverride = coreMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        pillar.AddChild(core);
        parent.AddChild(pillar);
        // A cylinder mesh is centered on its origin, so it is raised by half its height to stand
        // on the target spot.
        pillar.GlobalPosition = new Vector3(at.X, at.Y + height * 0.5f, at.Z);
        pillar.Scale = new Vector3(1.5f, 1f, 1.5f);    // clean cylinder; MORPHS = scale changes
        Tween tw = pillar.CreateTween();
        tw.TweenProperty(pillar, "scale", new Vector3(0.8f, 1f, 0.8f), life * 0.4f)
            .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        tw.Parallel().TweenProperty(glowMat, "albedo_color:a", 0.5f, life * 0.4f);
        tw.TweenProperty(glowMat, "albedo_color:a", 0f, life * 0.6f);
        tw.Parallel().TweenProperty(coreMat, "albedo_color:a", 0f, life * 0.6f);
        tw.TweenCallback(Callable.From(pillar.QueueFree));
    }

    /// <summary>The EXECUTION blade — a pair of crossing crescent arcs snapping in at the target
    /// and fading in a beat, for melee specials and shockwaves (each crescent is a fan of glowing
    /// segments). <paramref name="bigHit"/> = the stronger version: a second crossing crescent,
    /// a wider snap, a bigger flash and a harder shake.</summary>
    private void SpawnStrikeSlash(Vector3 at, Color color, bool bigHit)
    {
        Node parent = GetParent();
        if (parent == null) return;
        var mat = new StandardMaterial3D
        {
            AlbedoColor = color.Lerp(Colors.White, 0.55f), EmissionEnabled = true,
            Emission = color, EmissionEnergyMultiplier = 3f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha
        };
        Node3D MakeCrescent(float rollDeg)
        {
            var arc = new Node3D
            {
                RotationDegrees = new Vector3(0f, GD.Randf() * 360f, rollDeg)   // varied cut
            };
            const int segs = 7;
            float span = Mathf.DegToRad(140f);
            for (int i = 0; i < segs; i++)
            {
                // Seven segments spread evenly over 140 degrees, from -70 to +70, on a 0.62 m
                // radius.
                float a = -span * 0.5f + span * i / (segs - 1);
                // Edge is 1 in the middle and drops toward the tips; for 7 segments the tips get
                // about 0.57.
                float edge = 1f - Mathf.Abs(i - (segs - 1) * 0.5f) / segs;   // thinner at the tips
                Node3D sp = new Node3D { Position = new Vector3(Mathf.Sin(a) * 0.62f, Mathf.Cos(a) * 0.62f, 0f),
                    RotationDegrees = new Vector3(0f, 0f, -Mathf.RadToDeg(a)) };
                sp.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.3f, 0.05f + 0.08f * edge, 0.05f + 0.08f * edge) },
                    MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                });
                arc.AddChild(sp);
            }
            return arc;
        }
        var root = new Node3D { TopLevel = true };
        root.AddChild(MakeCrescent(GD.Randf() * 60f - 30f));
        if (bigHit) root.AddChild(MakeCrescent(90f + GD.Randf() * 40f - 20f));
        parent.AddChild(root);
        root.GlobalPosition = at;
        // The slash starts at 45% size and the Back transition overshoots as it grows, giving the
        // snap-in.
        root.Scale = Vector3.One * 0.45f;
        Tween tw = root.CreateTween();
        tw.TweenProperty(root, "scale", Vector3.One * (bigHit ? 1.25f : 1f), 0.08)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);   // snaps in
        tw.TweenProperty(mat, "albedo_color:a", 0f, 0.20);
        tw.TweenCallback(Callable.From(root.QueueFree));
        SpawnSpellFlash(at, color, bigHit ? 5f : 3.5f, bigHit ? 8f : 5f);
        SpawnSpellImpactParticles(at, DamageType.Physical, color, bigHit);
        AddShake(bigHit ? 0.20f : 0.12f);
    }
}
