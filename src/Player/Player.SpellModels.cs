/*
 * Builds the scene nodes that show spell projectiles, plus a short-lived ground effect for spells
 * that name a flagship model. BuildSpellCore first tries to load a packed model for the shape when
 * SpellFxModels is on. A loaded model is sized, turned and stripped of shadows, may be recoloured,
 * and gets a glow sphere and sparks. Otherwise the core is assembled from primitive meshes through
 * the ornament helpers, all bound to one root. SpawnFlagshipModel drops a spinning model and a
 * light onto the ground below a point, then tweens it in, holds it, shrinks it and frees it.
 */
namespace QubeQraft.Player;

using System;
using Godot;
using QubeQraft.Core;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.Spells;

public partial class Player : CharacterBody3D
{
	/// <summary>
	/// Returns a new root holding the core's parts. r is the base size that most offsets and radii
	/// multiply. mat is the spell's material. Parts that pass null for their material, or default
	/// for scale, position or rotation, hand those values to AddMeshPart unchanged.
	/// </summary>
	private static Node3D BuildSpellCore(string shape, StandardMaterial3D mat, float r)
	{
		// Makes a fresh non-emissive, nearly fully rough material for physical-looking parts such
		// as wood, stone and feathers.
		StandardMaterial3D Matte(Color color)
		{
			var material = new StandardMaterial3D();
			material.AlbedoColor = color;
			material.Roughness = 0.95f;
			return material;
		}

		var root = new Node3D();
		// The glow tint is the emission colour when emission is on, otherwise the albedo. The glow
		// helpers and the model recolouring both use it.
		var glowC = mat.EmissionEnabled ? mat.Emission : mat.AlbedoColor;
		// Short names for the shared ornament helpers of Player.FxParts.cs, all bound to this root.
		var fx = new OrnamentFxScope { Root = root, Mat = mat, GlowColor = glowC };
		// fx is passed by ref, so any change a helper makes to the shared scope is seen by the
		// calls that follow.
		void AddPart(Mesh m, Vector3 scale, Vector3 pos, Vector3 rotDeg, StandardMaterial3D useMat) => AddMeshPart(ref fx, m, scale, pos, rotDeg, useMat);
		void GlowSphere(float radius, float alpha, float pulse) => AddGlowSphere(ref fx, radius, alpha, pulse);
		void OrbitSparks(int n, float orbit, float sparkR, float spinY) => AddOrbitSparks(ref fx, n, orbit, sparkR, spinY);
		void GlowRing(float radius, Vector3 tiltDeg, Vector3 spin, float thick) => AddGlowRing(ref fx, radius, tiltDeg, spin, thick);
		// Short-circuiting means no load is attempted while SpellFxModels is off. Example: with r
		// = 0.1 an "icicle" model is fitted to a largest dimension of 0.1 * 4.2 = 0.42.
		if (SpellFxModels && TryLoadSpellFxModel(shape, out var fxModel))
		{
			ModelFit.ToMaxDim(fxModel, r * SpellModelScale(shape));
			var modelRot = SpellModelRot(shape);
			if (modelRot != Vector3.Zero)
			{
				fxModel.RotationDegrees = modelRot;
			}
			SpellModelShadowsOff(fxModel);
			// Only shapes listed in IsRecolorSpellShape lose their authored materials. Every other
			// model keeps its own colours.
			if (IsRecolorSpellShape(shape))
			{
				RecolorSpellModel(fxModel, glowC);
			}
			root.AddChild(fxModel);
			// The model path adds a fixed glow and three sparks, then returns early so none of the
			// procedural shapes below are built.
			GlowSphere(r * 1.5f, 0.16f, 0.08f);
			OrbitSparks(3, r * 1.6f, r * 0.12f, 220f);
			return root;
		}

		// Procedural fallback. Any shape name not listed falls to the default glowing sphere.
		switch (shape)
		{
			case "icicle":
			case "icicle_large":
			{
				// A cylinder with a zero top radius is a cone. The -90 degree X turn points its
				// tip toward -Z. Example for "icicle_large" with r = 0.1: b = 0.115, the side
				// cones have a 0.046 base and 0.45 height, and they sit at x = ±0.1265, 0.18
				// behind the tip.
				float h = shape == "icicle_large" ? 0.9f : 0.5f;
				float b = r * (shape == "icicle_large" ? 1.15f : 0.85f);
				AddPart(new CylinderMesh { TopRadius = 0f, BottomRadius = b, Height = h, RadialSegments = 6 }, default, default, new Vector3(-90f, 0f, 0f), null);
				if (shape == "icicle_large")
				{
					AddPart(new CylinderMesh { TopRadius = 0f, BottomRadius = b * 0.4f, Height = h * 0.5f, RadialSegments = 6 }, default, new Vector3(b * 1.1f, 0f, 0.18f), new Vector3(-90f, 0f, 0f), null);
					AddPart(new CylinderMesh { TopRadius = 0f, BottomRadius = b * 0.4f, Height = h * 0.5f, RadialSegments = 6 }, default, new Vector3(-b * 1.1f, 0f, 0.18f), new Vector3(-90f, 0f, 0f), null);
				}
				GlowSphere(b * 2.1f, 0.1f, 0.05f);
				OrbitSparks(3, b * 1.6f, r * 0.1f, 240f);
				break;
			}
			case "arrow":
			case "arrow_large":
			{
				// The large arrow multiplies its dimensions by 1.45. The head sits forward at z =
				// -0.45 * sc and the two crossed feather boxes sit at the tail. Arrows get no glow
				// or sparks.
				float sc = shape == "arrow_large" ? 1.45f : 1f;
				var shaft = Matte(new Color(0.44f, 0.31f, 0.17f));
				var head = new StandardMaterial3D();
				head.AlbedoColor = new Color(0.62f, 0.63f, 0.66f, 1f);
				head.Metallic = 0.65f;
				head.Roughness = 0.35f;
				var feather = Matte(new Color(0.9f, 0.88f, 0.8f));
				AddPart(new CylinderMesh { TopRadius = r * 0.18f * sc, BottomRadius = r * 0.18f * sc, Height = 0.72f * sc, RadialSegments = 6 }, default, default, new Vector3(-90f, 0f, 0f), shaft);
				AddPart(new CylinderMesh { TopRadius = 0f, BottomRadius = r * 0.5f * sc, Height = 0.22f * sc, RadialSegments = 6 }, default, new Vector3(0f, 0f, -0.45f * sc), new Vector3(-90f, 0f, 0f), head);
				AddPart(new BoxMesh { Size = new Vector3(0.015f, 0.11f * sc, 0.16f * sc) }, default, new Vector3(0f, 0f, 0.3f * sc), default, feather);
				AddPart(new BoxMesh { Size = new Vector3(0.11f * sc, 0.015f, 0.16f * sc) }, default, new Vector3(0f, 0f, 0.3f * sc), default, feather);
				break;
			}
			case "flame":
				// Scaling the sphere 1.5 in Y stretches it into a tall flame.
				AddPart(new SphereMesh { Radius = r, Height = r * 2f }, new Vector3(0.95f, 1.5f, 0.95f), default, default, null);
				GlowSphere(r * 1.7f, 0.2f, 0.11f);
				OrbitSparks(4, r * 1.4f, r * 0.12f, 300f);
				break;
			case "orb_small":
				AddPart(new SphereMesh { Radius = r * 0.7f, Height = r * 1.4f }, default, default, default, null);
				GlowSphere(r * 1.15f, 0.16f, 0.07f);
				GlowRing(r * 1.05f, new Vector3(64f, 0f, 12f), new Vector3(0f, 150f, 0f), 0.03f);
				break;
			case "orb_large":
			// orb_large and orb_ornate share one geometry, built at 1.7 times r.
			case "orb_ornate":
				AddPart(new SphereMesh { Radius = r * 1.7f, Height = r * 3.4f }, default, default, default, null);
				GlowSphere(r * 2.5f, 0.15f, 0.06f);
				GlowRing(r * 2.2f, new Vector3(78f, 0f, 0f), new Vector3(0f, 70f, 0f), 0.1f);
				GlowRing(r * 2.5f, new Vector3(20f, 0f, 55f), new Vector3(0f, -45f, 0f), 0.06f);
				OrbitSparks(5, r * 2.3f, r * 0.16f, 120f);
				break;
			case "zigzag":
			{
				var core = new StandardMaterial3D();
				// The core is 75 percent of the way from the spell's albedo to white, keeps its
				// emission, and is unshaded so lighting never darkens the bolt.
				var tint = mat.AlbedoColor;
				core.AlbedoColor = tint.Lerp(Colors.White, 0.75f);
				core.EmissionEnabled = true;
				core.Emission = mat.Emission;
				core.EmissionEnergyMultiplier = 3.6f;
				core.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
				float seg = r * 0.34f;
				float stepZ = 0.16f;
				float spread = r * 0.7f;
				// Five segments run from z = -0.32 to 0.32 in 0.16 steps and alternate sides.
				// Example: i = 0 sits at x = 0.35r, y = 0.175r, yawed +24 degrees. Each segment is
				// 1.45 steps long, so neighbours overlap into one jagged line.
				for (int i = 0; i < 5; i++)
				{
					float z = -0.32f + i * stepZ;
					float side = i % 2 == 0 ? spread : -spread;
					AddPart(new BoxMesh { Size = new Vector3(seg, seg, stepZ * 1.45f) }, default, new Vector3(side * 0.5f, (i % 2 == 0 ? 1 : -1) * spread * 0.25f, z), new Vector3(0f, i % 2 == 0 ? 24 : -24, 0f), core);
				}
				// Two small shards stick out on opposite sides to roughen the outline.
				AddPart(new BoxMesh { Size = new Vector3(seg * 0.7f, seg * 0.7f, 0.09f) }, default, new Vector3(spread, spread * 0.4f, -0.1f), new Vector3(0f, 40f, 20f), core);
				AddPart(new BoxMesh { Size = new Vector3(seg * 0.7f, seg * 0.7f, 0.09f) }, default, new Vector3(-spread, -spread * 0.4f, 0.1f), new Vector3(0f, -40f, -20f), core);
				break;
			}
			case "rock":
			{
				var stone = Matte(new Color(0.42f, 0.38f, 0.33f));
				var chip = Matte(new Color(0.3f, 0.27f, 0.23f));
				AddPart(new BoxMesh { Size = new Vector3(r * 2.1f, r * 1.8f, r * 2f) }, default, default, default, stone);
				AddPart(new BoxMesh { Size = new Vector3(r * 1.4f, r * 1.5f, r * 1.4f) }, default, new Vector3(r * 0.7f, r * 0.5f, -r * 0.4f), new Vector3(20f, 35f, 10f), chip);
				AddPart(new BoxMesh { Size = new Vector3(r * 1.2f, r * 1.1f, r * 1.3f) }, default, new Vector3(-r * 0.6f, -r * 0.5f, r * 0.4f), new Vector3(-15f, 20f, -25f), stone);
				// Two thin strips with the null material are laid across the matte stone boxes.
				AddPart(new BoxMesh { Size = new Vector3(r * 2.16f, r * 0.16f, r * 0.16f) }, default, new Vector3(0f, r * 0.2f, 0f), new Vector3(0f, 15f, 8f), null);
				AddPart(new BoxMesh { Size = new Vector3(r * 0.16f, r * 0.16f, r * 2.06f) }, default, new Vector3(r * 0.2f, -r * 0.3f, 0f), new Vector3(6f, 0f, 12f), null);
				break;
			}
			case "meteor":
			{
				// The meteor reuses the rock build at 1.15 times r as a child, then wraps it in a
				// shell.
				var core = BuildSpellCore("rock", mat, r * 1.15f);
				root.AddChild(core);
				var glow = new StandardMaterial3D();
				glow.AlbedoColor = new Color(mat.Emission.R, mat.Emission.G, mat.Emission.B, 0.34f);
				glow.EmissionEnabled = true;
				glow.Emission = mat.Emission;
				glow.EmissionEnergyMultiplier = 2.6f;
				// The shell is 34 percent alpha and additive. Culling its front faces draws only
				// its back faces. It is stretched 1.35 along Z.
				glow.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
				glow.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
				glow.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
				glow.CullMode = BaseMaterial3D.CullModeEnum.Front;
				AddPart(new SphereMesh { Radius = r * 2.1f, Height = r * 4.2f }, new Vector3(1f, 1f, 1.35f), default, default, glow);
				break;
			}
			case "thorn":
				// A five-sided cone forms the thorn, with two thin fins crossed behind it and
				// tilted 30 degrees.
				AddPart(new CylinderMesh { TopRadius = 0f, BottomRadius = r * 0.72f, Height = 0.46f, RadialSegments = 5 }, default, default, new Vector3(-90f, 0f, 0f), null);
				AddPart(new BoxMesh { Size = new Vector3(0.02f, r * 1.7f, r * 1.1f) }, default, new Vector3(0f, 0f, 0.2f), new Vector3(30f, 0f, 0f), null);
				AddPart(new BoxMesh { Size = new Vector3(r * 1.7f, 0.02f, r * 1.1f) }, default, new Vector3(0f, 0f, 0.22f), new Vector3(0f, -30f, 0f), null);
				GlowSphere(r * 1.4f, 0.1f, 0.06f);
				OrbitSparks(3, r * 1.3f, r * 0.09f, 160f);
				break;
			case "wisp":
				AddPart(new SphereMesh { Radius = r * 0.75f, Height = r * 1.5f }, default, default, default, null);
				// Three trailing puffs shrink to 0.78, 0.56 and 0.34 of size and fall back 0.14
				// further each time. The cos and sin of different multiples of i scatter them
				// irregularly.
				for (int i = 1; i <= 3; i++)
				{
					float scale = 1f - i * 0.22f;
					AddPart(new SphereMesh { Radius = r * 0.35f * scale, Height = r * 0.7f * scale }, default, new Vector3(Mathf.Cos(i * 2.1f) * r * 0.9f, Mathf.Sin(i * 1.7f) * r * 0.6f, 0.14f * i), default, null);
				}
				GlowSphere(r * 1.5f, 0.18f, 0.1f);
				break;
			case "rivet":
			{
				var metal = new StandardMaterial3D();
				metal.AlbedoColor = new Color(0.62f, 0.63f, 0.66f, 1f);
				metal.Metallic = 0.7f;
				metal.Roughness = 0.35f;
				// Shaft, then a flat head at the rear (z = 0.17), then a cone tip at z = -0.22
				// that uses the null material.
				AddPart(new CylinderMesh { TopRadius = r * 0.24f, BottomRadius = r * 0.24f, Height = 0.34f, RadialSegments = 6 }, default, default, new Vector3(-90f, 0f, 0f), metal);
				AddPart(new CylinderMesh { TopRadius = r * 0.42f, BottomRadius = r * 0.42f, Height = 0.05f, RadialSegments = 6 }, default, new Vector3(0f, 0f, 0.17f), new Vector3(-90f, 0f, 0f), metal);
				AddPart(new CylinderMesh { TopRadius = 0f, BottomRadius = r * 0.24f, Height = 0.12f, RadialSegments = 6 }, default, new Vector3(0f, 0f, -0.22f), new Vector3(-90f, 0f, 0f), null);
				break;
			}
			case "cannonball":
			{
				var iron = new StandardMaterial3D();
				iron.AlbedoColor = new Color(0.17f, 0.17f, 0.19f, 1f);
				iron.Metallic = 0.5f;
				iron.Roughness = 0.6f;
				// A low-poly sphere with 10 segments and 6 rings, plus a small box on top at y =
				// 1.2r.
				var sm = new SphereMesh();
				sm.Radius = r * 1.15f;
				sm.Height = r * 2.3f;
				sm.RadialSegments = 10;
				sm.Rings = 6;
				AddPart(sm, default, default, default, iron);
				AddPart(new BoxMesh { Size = new Vector3(r * 0.3f, r * 0.3f, r * 0.3f) }, default, new Vector3(0f, r * 1.2f, 0f), default, null);
				break;
			}
			case "star":
			{
				var sm = new SphereMesh();
				sm.Radius = r * 0.55f;
				sm.Height = r * 1.1f;
				AddPart(sm, default, default, default, null);
				// These bars skip AddPart. They use mat directly with shadows off, and spin with
				// the SpellOrnament about Z at 55 degrees per second.
				var orn = new SpellOrnament();
				orn.SpinDegPerSec = new Vector3(0f, 0f, 55f);
				// Two long bars form a cross. Two shorter bars, both turned 45 degrees, form a
				// diagonal cross, giving eight points.
				var tilts = new (Vector3 size, float deg)[]
				{
					(new Vector3(r * 0.34f, r * 3.1f, r * 0.34f), 0f),
					(new Vector3(r * 3.1f, r * 0.34f, r * 0.34f), 0f),
					(new Vector3(r * 0.22f, r * 2f, r * 0.22f), 45f),
					(new Vector3(r * 2f, r * 0.22f, r * 0.22f), 45f),
				};
				foreach (var tilt in tilts)
				{
					var bar = new MeshInstance3D();
					var box = new BoxMesh();
					box.Size = tilt.size;
					bar.Mesh = box;
					bar.MaterialOverride = mat;
					bar.RotationDegrees = new Vector3(0f, 0f, tilt.deg);
					bar.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
					orn.AddChild(bar);
				}
				root.AddChild(orn);
				GlowSphere(r * 1.6f, 0.16f, 0.07f);
				GlowRing(r * 1.9f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, -35f), 0.05f);
				break;
			}
			case "slash":
				// Seven boxes lie on an arc of radius 0.42 from -65 to +65 degrees, with the arc
				// dropped by 0.2. Example: i = 3 gives a = 0, placed at (0, 0.22), with w = 1 and
				// thickness 0.11. The ends have w ≈ 0.571 and thickness ≈ 0.084. Rolling by -a
				// follows the arc.
				for (int i = 0; i < 7; i++)
				{
					float a = Mathf.DegToRad(-65f + 130f * i / 6f);
					float w = 1f - Mathf.Abs(i - 3f) / 7f;
					AddPart(new BoxMesh { Size = new Vector3(0.16f, 0.05f + 0.06f * w, 0.05f + 0.06f * w) }, default, new Vector3(Mathf.Sin(a) * 0.42f, Mathf.Cos(a) * 0.42f - 0.2f, 0f), new Vector3(0f, 0f, -Mathf.RadToDeg(a)), null);
				}
				break;
			default:
			{
				AddPart(new SphereMesh { Radius = r, Height = r * 2f }, default, default, default, null);
				GlowSphere(r * 1.55f, 0.16f, 0.07f);
				GlowRing(r * 1.4f, new Vector3(70f, 0f, 15f), new Vector3(0f, 120f, 0f), 0.04f);
				OrbitSparks(3, r * 1.5f, r * 0.13f, 190f);
				break;
			}
		}
		return root;
	}

	/// <summary>
	/// Names the shapes whose loaded models are repainted with the glow material.
	/// </summary>
	private static bool IsRecolorSpellShape(string shape) => shape switch
	{
		"orb" or "orb_small" or "orb_large" or "orb_ornate" or "ball" or "wisp" or "star" or "beam" or "zigzag" or "slash" => true,
		_ => false,
	};

	/// <summary>
	/// Multiplier of r that gives a loaded model's largest dimension. Any shape not listed uses
	/// 3.2.
	/// </summary>
	private static float SpellModelScale(string shape) => shape switch
	{
		"icicle" or "arrow" or "thorn" => 4.2f,
		"icicle_large" or "arrow_large" => 5.4f,
		"meteor" or "orb_large" or "orb_ornate" => 3.6f,
		"orb_small" => 2.2f,
		_ => 3.2f,
	};

	/// <summary>
	/// Zero means the caller leaves the model's own rotation alone.
	/// </summary>
	private static Vector3 SpellModelRot(string shape) => shape switch
	{
		"icicle" or "zigzag" or "icicle_large" or "thorn" or "rivet" or "slash" or "star" => new Vector3(-90f, 0f, 0f),
		_ => Vector3.Zero,
	};

	/// <summary>
	/// Strips the first suffix in _fxSuffix that the shape ends with, so the order of that list
	/// decides ties. Tries the full name first, then the base name. On any failure inst stays null
	/// and false is returned.
	/// </summary>
	private static bool TryLoadSpellFxModel(string shape, out Node3D inst)
	{
		inst = null;
		if (string.IsNullOrEmpty(shape))
		{
			return false;
		}
		var baseShape = shape;
		foreach (var suffix in _fxSuffix)
		{
			if (shape.EndsWith(suffix))
			{
				baseShape = shape[..^suffix.Length];
				break;
			}
		}
		// A single key when nothing was stripped, so the same path is never tried twice.
		var keys = baseShape == shape ? new[] { shape } : new[] { shape, baseShape };
		foreach (var key in keys)
		{
			var path = ModelStyle.Resolve("spellfx/" + key);
			if (ResourceLoader.Exists(path))
			{
				try
				{
					// Reuse shares the loaded scene resource, and each call instantiates a fresh
					// node tree. A null load or instance, or a thrown exception, moves on to the
					// next key.
					inst = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse)?.Instantiate<Node3D>();
				}
				catch (Exception e)
				{
					GD.PushWarning("spellfx model '" + key + "' load failed: " + e.Message);
					inst = null;
				}
				if (inst != null)
				{
					return true;
				}
			}
		}
		return false;
	}

	private static void SpellModelShadowsOff(Node3D model)
	{
		// Recursive search. Passing owned = false also matches mesh nodes that have no owner set.
		foreach (var node in model.FindChildren("*", "MeshInstance3D", true, false))
		{
			if (node is MeshInstance3D mi)
			{
				mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
			}
		}
	}

	private static void RecolorSpellModel(Node3D model, Color glow)
	{
		// One shared material replaces every surface of every mesh: albedo 20 percent toward
		// white, emission at 1.8, unshaded.
		var mat = new StandardMaterial3D();
		mat.AlbedoColor = glow.Lerp(Colors.White, 0.2f);
		mat.EmissionEnabled = true;
		mat.Emission = glow;
		mat.EmissionEnergyMultiplier = 1.8f;
		mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
		foreach (var node in model.FindChildren("*", "MeshInstance3D", true, false))
		{
			if (node is MeshInstance3D mi && mi.Mesh != null)
			{
				for (var surface = 0; surface < mi.Mesh.GetSurfaceCount(); surface++)
				{
					mi.SetSurfaceOverrideMaterial(surface, mat);
				}
			}
		}
	}

	/// <summary>
	/// Every missing piece ends the call silently: the feature is off, there is no model name or
	/// parent, the file is absent, or the load fails or returns null.
	/// </summary>
	private void SpawnFlagshipModel(Vector3 at, SpellDefinition sp)
	{
		if (!SpellFxModels || string.IsNullOrEmpty(sp?.SpellFxModel))
		{
			return;
		}
		var parent = GetParent();
		if (parent == null)
		{
			return;
		}
		var path = ModelStyle.Resolve("spellfx/" + sp.SpellFxModel);
		if (!ResourceLoader.Exists(path))
		{
			return;
		}
		Node3D inst;
		try
		{
			inst = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse)?.Instantiate<Node3D>();
		}
		catch (Exception e)
		{
			GD.PushWarning("flagship model '" + sp.SpellFxModel + "' failed: " + e.Message);
			return;
		}
		if (inst == null)
		{
			return;
		}
		var ground = at;
		// Probes from 0.4 above to 4 below the point. If nothing solid is hit, the effect stays at
		// the point itself.
		if (FirstSolidAlong(at + Vector3.Up * 0.4f, at + Vector3.Down * 4f, out var landed))
		{
			ground = landed;
		}
		// Half the area of effect, clamped to 1.5–3.2. Examples: an Aoe of 0 gives 2.2, 4 gives 2,
		// and 10 gives 3.2.
		var size = Mathf.Clamp(sp.Aoe > 0f ? sp.Aoe * 0.5f : 2.2f, 1.5f, 3.2f);
		ModelFit.ToHeight(inst, size);
		SpellModelShadowsOff(inst);
		var spin = new SpellOrnament();
		spin.SpinDegPerSec = new Vector3(0f, 80f, 0f);
		spin.AddChild(inst);
		var holder = new Node3D();
		// TopLevel detaches the holder from its parent's transform, so it stays where it is
		// placed.
		holder.TopLevel = true;
		holder.AddChild(spin);
		holder.AddChild(MakeSpellLight(sp.IconColor, 4.5f, Mathf.Max(8f, size * 2.5f)));
		// The holder goes under the player's parent, and its global position is set only after it
		// is in the tree.
		parent.AddChild(holder);
		holder.GlobalPosition = ground;
		holder.Scale = Vector3.One * 0.18f;
		// Grows from 0.18 to full size over 0.28 s with a Back overshoot, holds for 0.6 s, shrinks
		// to 0.01 over 0.32 s, then frees itself, about 1.2 s in all.
		var tween = holder.CreateTween();
		tween.TweenProperty(holder, "scale", Vector3.One, 0.28).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		tween.TweenInterval(0.6f);
		tween.TweenProperty(holder, "scale", Vector3.One * 0.01f, 0.32).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
		tween.TweenCallback(Callable.From(holder.QueueFree));
		// The flash rises 0.4 of the size above the ground, and the camera shake runs alongside
		// it.
		SpawnSpellFlash(ground + Vector3.Up * size * 0.4f, sp.IconColor, 8f, Mathf.Max(7f, size * 2f));
		AddShake(0.3f);
	}
}
