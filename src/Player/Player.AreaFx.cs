/*
 * Spawns short-lived spell visuals as top-level nodes under the player's parent: ground spikes
 * that burst up and sink back, an expanding flat ring, and a burst of wisps. It also holds two
 * cheat-panel helpers, one binding a spell to a hotbar slot and one replaying a spell's impact
 * effect. Each effect node is added to the parent first and only then given its global position.
 * Its own Tween animates it and ends in QueueFree, so callers never have to remove anything.
 * Spikes and rings snap to the first solid surface within 4 units below the requested point, or
 * use that point unchanged.
 */
using Godot;
using QubeQraft.Audio;
using QubeQraft.Core;
using QubeQraft.Inventory;
using QubeQraft.Items;
using QubeQraft.Spells;
using QubeQraft.World;

namespace QubeQraft.Player;

public partial class Player : CharacterBody3D
{
#region ARENA MECHANICS
#region GROUND SPIKES
    /// <summary>
    /// Scatters count spikes around one ground point. Style "ice" and "nature" get their own
    /// materials, and any other string gets the rock look. The raw style string still names the
    /// model asset. Only an exact "rock" gets four-sided cones and the dirt burst.
    /// </summary>
    private void SpawnGroundSpikes(Vector3 at, Color color, int count,
        float radius, float height, string style)
    {
        var scene = GetParent();
        if (scene == null) return;
        var basePos = at;
        // If nothing solid lies within 4 units below, the spikes start from the given point, even
        // if it is in midair.
        if (FirstSolidAlong(at, at + Vector3.Down * 4.0f, out var hit))
            basePos = hit;

        StandardMaterial3D mat;
        switch (style)
        {
            case "ice":
                mat = new StandardMaterial3D
                {
                    AlbedoColor = new Color(color.R, color.G, color.B, 0.8f),
                    EmissionEnabled = true,
                    Emission = color,
                    EmissionEnergyMultiplier = 1.1f,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    Roughness = 0.2f,
                };
                break;
            case "nature":
                mat = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.22f, 0.50f, 0.16f, 1.0f),
                    EmissionEnabled = true,
                    Emission = color,
                    EmissionEnergyMultiplier = 0.5f,
                    Roughness = 0.80f,
                };
                break;
            default: // rock
                mat = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.42f, 0.37f, 0.3f, 1.0f),
                    Roughness = 0.95f,
                };
                break;
        }

        // Swappable per-element spike model (the styled CylinderMesh is the
        // fallback used when no model asset is found).
        PackedScene spikeScene = null;
        // The material built above is only used by the cylinder fallback. A loaded model keeps its
        // own materials.
        if (SpellFxModels)
        {
            string path = ModelStyle.Resolve("spellfx/spike_" + style);
            if (ResourceLoader.Exists(path))
                spikeScene = ResourceLoader.Load<PackedScene>(
                    path, null, ResourceLoader.CacheMode.Reuse);
        }

        for (int k = 0; k < count; k++)
        {
            float ang = GD.Randf() * Mathf.Tau;
            // The first spike always sits exactly on basePos. The others land between 35% and 100%
            // of radius away, so radius 2 gives offsets of 0.7 to 2.0.
            float offr = k == 0 ? 0f : radius * (0.35f + 0.65f * GD.Randf());
            var pos = basePos + new Vector3(
                Mathf.Cos(ang) * offr, 0f, Mathf.Sin(ang) * offr);
            // Each spike is 70% to 120% of the requested height, so height 1.0 gives 0.7 to 1.2.
            float hgt = height * (0.7f + 0.5f * GD.Randf());
            // Nature spikes have a fixed thin base of 0.09. Other styles get a random base radius
            // from 0.20 to 0.32.
            float baseR = style == "nature" ? 0.09f : 0.20f + 0.12f * GD.Randf();

            Node3D spike;
            var modelScene = spikeScene?.Instantiate<Node3D>();
            if (modelScene != null)
            {
                ModelFit.ToHeight(modelScene, hgt);
                modelScene.Position += Vector3.Down * (hgt * 0.5f);
                SpellModelShadowsOff(modelScene);
                // Wrap in a root that carries the spike's world transform
                // (the model's children already have their own scale, so
                // parenting it under a scaled node would double-scale it).
                var root = new Node3D { TopLevel = true };
                root.AddChild(modelScene);
                root.RotationDegrees = new Vector3(
                    (GD.Randf() - 0.5f) * (style == "nature" ? 26f : 12f),
                    GD.Randf() * 360f,
                    (GD.Randf() - 0.5f) * (style == "nature" ? 26f : 12f));
                spike = root;
            }
            else
            {
                spike = new MeshInstance3D
                {
                    Mesh = new CylinderMesh
                    {
                        TopRadius = 0f,
                        BottomRadius = baseR,
                        Height = hgt,
                        RadialSegments = style == "rock" ? 4 : 5,
                    },
                    MaterialOverride = mat,
                    TopLevel = true,
                    RotationDegrees = new Vector3(
                        (GD.Randf() - 0.5f) * (style == "nature" ? 34f : 16f),
                        GD.Randf() * 360f,
                        (GD.Randf() - 0.5f) * (style == "nature" ? 34f : 16f)),
                };
            }
            scene.AddChild(spike);
            // Each spike starts fully buried, one full height below pos. With hgt 1.0 it starts at
            // pos-1, pops to pos+0.42 and holds there. It then sinks back to pos-1 and is freed.
            spike.GlobalPosition = pos - Vector3.Up * hgt;
            var rise = pos + Vector3.Up * (hgt * 0.42f);
            var rt = spike.CreateTween();
            // A random delay of up to 0.08 s staggers the spikes. The whole sequence then takes at
            // most about 0.99 s.
            rt.TweenInterval(GD.Randf() * 0.08f);
            rt.TweenProperty(spike, "global_position", rise, 0.16f)
              .SetTrans(Tween.TransitionType.Back)
              .SetEase(Tween.EaseType.Out);
            rt.TweenInterval(0.40f);
            rt.TweenProperty(spike, "global_position",
                pos - Vector3.Up * hgt, 0.35f)
              .SetTrans(Tween.TransitionType.Quad)
              .SetEase(Tween.EaseType.In);
            rt.TweenCallback(Callable.From(spike.QueueFree));
        }

        // The default branch also covers unknown styles, but they get no dirt burst because this
        // check needs exactly "rock".
        if (style == "rock")
        {
            // Brief dirt kick where the spike tears out of the ground.
            SpawnParticles(basePos + Vector3.Up * 0.3f,
                new Color(0.5f, 0.42f, 0.3f), 14, 3.5f, 0.09f);
        }
    }
    #endregion

    #endregion

    #region AOE
    /// <summary>Expanding elemental shockwave for self-centered spells.</summary>
    private void SpawnAoeRing(Vector3 center, float radius, Color color, bool dark = false)
    {
        var scene = GetParent();
        if (scene == null) return;
        var ground = center;
        if (FirstSolidAlong(center, center + Vector3.Down * 4f, out var hit))
            ground = hit + Vector3.Up * 0.12f;

        // The dark variant uses mix blending with lower emission and alpha. Otherwise additive
        // blending makes the ring glow.
        var mat = new StandardMaterial3D
        {
            AlbedoColor = new Color(color.R, color.G, color.B, dark ? 0.5f : 0.6f),
            EmissionEnabled = true,
            Emission = color,
            EmissionEnergyMultiplier = dark ? 0.7f : 2.0f,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BlendMode = dark ? BaseMaterial3D.BlendModeEnum.Mix : BaseMaterial3D.BlendModeEnum.Add,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        // The torus has outer radius 1, so scale.x and scale.z equal the ring's world radius. The
        // fixed y scale of 0.16 keeps it flat.
        var ring = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 0.78f, OuterRadius = 1.0f, Rings = 32, RingSegments = 6 },
            MaterialOverride = mat,
            TopLevel = true,
            Scale = new Vector3(0.3f, 0.16f, 0.3f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        scene.AddChild(ring);
        ring.GlobalPosition = ground;

        var t = ring.CreateTween();
        // The ring grows from radius 0.3 to radius over 0.32 s. Its alpha fades over 0.42 s in
        // parallel, so it is freed 0.42 s after spawning.
        t.TweenProperty(ring, "scale", new Vector3(radius, 0.16f, radius), 0.32f)
         .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        t.Parallel().TweenProperty(mat, "albedo_color:a", 0f, 0.42f);
        t.TweenCallback(Callable.From(ring.QueueFree));
    }

    /// <summary>Swarming wisps around a hit target (the above-target layer).</summary>
    private void SpawnWispSwarm(Vector3 center, float radius, Color color)
    {
        var scene = GetParent();
        if (scene == null) return;
        var mat = new StandardMaterial3D
        {
            AlbedoColor = color.Lerp(Colors.White, 0.35f),
            EmissionEnabled = true,
            Emission = color,
            EmissionEnergyMultiplier = 2.6f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        };
        // Seven wisps start evenly spaced, about 0.9 rad apart.
        int n = 7;
        for (int i = 0; i < n; i++)
        {
            float a = Mathf.Tau * i / n;
            var orb = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.11f, Height = 0.22f },
                MaterialOverride = (StandardMaterial3D)mat.Duplicate(),
                TopLevel = true,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            scene.AddChild(orb);
            orb.GlobalPosition = center;
            // The end point is turned 1.9 rad past the start angle, which makes the paths swirl.
            // It sits at full radius, 0.9 to 2.1 above center.
            var end = center + new Vector3(
                Mathf.Cos(a + 1.9f) * radius, 0.9f + GD.Randf() * 1.2f,
                Mathf.Sin(a + 1.9f) * radius);
            // The waypoint lies at 45% of radius and 0.5 above center, along the orb's own angle.
            var mid = center + new Vector3(
                Mathf.Cos(a) * radius * 0.45f, 0.5f,
                Mathf.Sin(a) * radius * 0.45f);
            var mm = (StandardMaterial3D)orb.MaterialOverride;
            var t = orb.CreateTween();
            t.TweenProperty(orb, "global_position", mid, 0.22f)
             .SetTrans(Tween.TransitionType.Sine);
            t.TweenProperty(orb, "global_position", end, 0.40f)
             .SetTrans(Tween.TransitionType.Sine);
            // This fade runs only alongside the second leg, so the orb stays fully opaque for the
            // first 0.22 s.
            t.Parallel().TweenProperty(mm, "albedo_color:a", 0f, 0.40f);
            t.TweenCallback(Callable.From(orb.QueueFree));
        }
    }
    #endregion

    #region SPELL ENGINE

    /// <summary>Bind a catalogue spell to the selected hotbar slot.</summary>
    public void DevBindSpell(string key)
    {
        // Without an inventory nothing happens. Otherwise the held item is refreshed so the newly
        // bound spell shows at once.
        if (Inventory == null) return;
        Inventory.SetSpell(_selectedSlot, key);
        UpdateHeldItem();
    }

    /// <summary>Play one spell's impact FX on the first mob found, or ahead of the camera (cheat panel).</summary>
    public void DevCastFx(string spellKey)
    {
        var sp = SpellDb.Get(spellKey);
        // A missing _head also prints the "unknown spell" message, even when the key is valid.
        if (sp == null || _head == null)
        {
            GD.Print("DevCastFx: unknown spell '" + spellKey + "'");
            return;
        }
        Node3D hit = null;
        // The first Node3D in the "mob" group is the target, in whatever order the tree returns
        // the group.
        foreach (Node n in GetTree().GetNodesInGroup("mob"))
        {
            if (n is Node3D nd) { hit = nd; break; }
        }
        // The target point is 0.9 above the mob's origin. With no mob, it is 8 units ahead of the
        // head along its -Z axis, which is Godot's forward.
        var at = hit != null
            ? hit.GlobalPosition + Vector3.Up * 0.9f
            : _head.GlobalPosition + -_head.GlobalTransform.Basis.Z * 8f;
        // Any spell with a positive Aoe plays the area effect. Otherwise CastEnemyFx is told
        // whether a mob was found, is given that node, and gets null as its last argument.
        if (sp.Aoe > 0f)
            CastAreaFx(sp, at);
        else
            CastEnemyFx(sp, at, hit != null, hit, null);
    }
    #endregion

}
