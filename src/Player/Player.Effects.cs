/*
 * Drives the player's transient visuals, target lock, HUD refresh, spell cooldown ticking, hit
 * direction and input polling. The cast light is created once as a child of the player, re-armed
 * by ActivateCastLight and faded each frame by UpdateCastLight. Cube bursts pass two gates, the
 * detail setting and a CombatFx slot, and every acquired slot is given back when the burst leaves
 * the tree. Swing trail meshes are cached per weapon kind and hand, and all trails share one
 * material. Spell targeting tries the locked target first, then the spell ray, then a widening
 * cone.
 */
using QubeQraft.Core;
using QubeQraft.Combat;
using QubeQraft.World;
using QubeQraft.Spells;
using QubeQraft.Mobs;
using QubeQraft.Items;
using QubeQraft.Economy;
using Godot;
using System;
using System.Collections.Generic;
using System.Text;

namespace QubeQraft.Player;

public partial class Player
{
	// SPELL CAST LIGHT

	private void ActivateCastLight(SpellDefinition sp)
	{
		// The colour falls back to a warm default when LightRgb is null or has fewer than three
		// entries.
		float[] rgb = sp.LightRgb;
		Color c = rgb != null && rgb.Length >= 3
			? new Color(sp.LightRgb[0], sp.LightRgb[1], sp.LightRgb[2])
			: new Color(1f, 0.85f, 0.6f);
		// The range never drops below 2.
		float range = Mathf.Max(2f, sp.LightRadius);

		// The light is reused across casts. It is built on the first cast and parented to the
		// player so it follows them, and later casts only recolour and resize it.
		if (_castLight == null)
		{
			_castLight = MakeSpellLight(c, sp.LightEnergy, range);
			_castLight.Name = "CastLight";
			_castLight.Position = new Vector3(0, 1.4f, 0);
			AddChild(_castLight);           // child of the player — never left behind
		}
		else
		{
			_castLight.LightColor = c;
			_castLight.OmniRange  = range;
		}

		// Energy is floored at 0.1 and saved in the "base_energy" meta, so UpdateCastLight scales
		// from the full value each frame instead of compounding an already faded one.
		float energy = Mathf.Max(0.1f, sp.LightEnergy);
		_castLight.LightEnergy = energy;
		_castLight.SetMeta("base_energy", energy);
		_castLight.Visible     = true;
		_castLightLeft         = sp.LightSeconds;
	}

	private void UpdateCastLight(float dt)
	{
		// This does nothing once the timer has run out, so an expired light stays hidden until the
		// next cast.
		if (_castLight == null || _castLightLeft <= 0f) return;

		_castLightLeft -= dt;
		if (_castLightLeft <= 0f)
		{
			_castLight.Visible = false;
			return;
		}

		// The fade scales base energy by the remaining seconds clamped to 0..1, so the light stays
		// at full strength until the last second and then ramps down linearly. For example, base 3
		// with 0.5 s left gives 1.5.
		float baseEnergy = _castLight.HasMeta("base_energy")
			? (float)_castLight.GetMeta("base_energy")
			: _castLight.LightEnergy;
		_castLight.LightEnergy = baseEnergy * Mathf.Clamp(_castLightLeft, 0f, 1f);
	}

	// SPELL VFX

	private static OmniLight3D MakeSpellLight(Color color, float energy, float range)
	{
		// These are shared settings for the cast light and impact flashes: no shadows and an
		// attenuation of 1.6.
		var l = new OmniLight3D();
		l.LightColor      = color;
		l.LightEnergy     = energy;
		l.OmniRange       = range;
		l.OmniAttenuation = 1.6f;
		l.ShadowEnabled   = false;
		return l;
	}

	private void SpawnSpellFlash(Vector3 pos, Color color, float flashR, float flashRange)
	{
		// The flash energy comes from flashR. TopLevel with the player's parent as owner keeps the
		// flash fixed at pos while the player moves.
		var flash = MakeSpellLight(color, flashR, flashRange);
		flash.TopLevel = true;
		GetParent()?.AddChild(flash);
		flash.GlobalPosition = pos;

		// Energy eases to 0 over 0.3 s, and then the node frees itself.
		var tw = flash.CreateTween();
		tw.TweenProperty(flash, "light_energy", 0f, 0.3f)
		  .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
		tw.TweenCallback(Callable.From(flash.QueueFree));
	}

	/// <summary>
	/// Cube burst. Skipped in performance mode and when the global cap on
	/// live bursts is reached.
	/// </summary>
	private void SpawnParticles(Vector3 pos, Color color, int count, float speed,
		float size, bool glow = false)
	{
		// Once TryAcquire succeeds, every exit must release the slot. The missing-parent branch
		// releases directly, and otherwise the TreeExiting handler below does it.
		if (!Settings.VoxelDetail) return;     // performance mode — no burst
		if (!CombatFx.TryAcquire()) return;    // global cap — performance
		var cubeMat = new StandardMaterial3D();
		cubeMat.VertexColorUseAsAlbedo = true;
		if (glow)
		{
			cubeMat.EmissionEnabled          = true;
			cubeMat.Emission                 = color;
			cubeMat.EmissionEnergyMultiplier = 2f;
		}

		var p = new CpuParticles3D();
		p.TopLevel      = true;
		p.Emitting      = true;
		p.OneShot       = true;
		p.Explosiveness = 0.9f;
		p.Amount        = count;
		p.Lifetime      = 0.7;
		p.Mesh          = new BoxMesh { Size = Vector3.One * size, Material = cubeMat };
		p.Direction     = Vector3.Up;
		p.Spread        = 75f;
		p.Gravity       = new Vector3(0, -9.8f, 0);
		p.InitialVelocityMin = speed * 0.4f;
		p.InitialVelocityMax = speed;
		p.Color         = color;

		Node parent = GetParent();
		if (parent == null) { CombatFx.Release(); return; }
		parent.AddChild(p);
		p.GlobalPosition = pos;

		// Release the burst's slot whenever it leaves the tree — covers free
		// from any cause (timeout, scene change, parent gone).
		p.TreeExiting += () => CombatFx.Release();
		// The burst is freed after 1.4 s, twice its 0.7 s lifetime. Freeing it fires TreeExiting,
		// which returns the CombatFx slot. The validity check covers a node that was already
		// freed.
		GetTree().CreateTimer(0.7 + 0.7).Timeout += () =>
		{
			if (GodotObject.IsInstanceValid(p)) p.QueueFree();
		};
	}

	/// <summary>Plain cube spray in the given color.</summary>
	private void SpawnBlockBurst(Vector3 pos, Color color)
		=> SpawnParticles(pos, color, 10, 3f, 0.09f, false);

	/// <summary>Glowing cube spray in the given color.</summary>
	private void SpawnHitBurst(Vector3 pos, Color color)
		=> SpawnParticles(pos, color, 12, 4f, 0.06f, true);

	/// <summary>Kick the camera; the stronger of the current and new shake wins.</summary>
	private void AddShake(float amp)
		=> _shakeAmp = Godot.Mathf.Max(_shakeAmp, amp);

	/// <summary>
	/// Dust is taken from the block 0.2 below the player's origin. Block id 0 counts as empty, so
	/// no dust appears.
	/// </summary>
	private void SpawnFootDust()
	{
		if (World == null) return;

		// FloorToInt rounds negative coordinates downward, so an X of -0.3 samples block -1.
		int fx = Mathf.FloorToInt(GlobalPosition.X);
		int fy = Mathf.FloorToInt(GlobalPosition.Y - 0.2f);
		int fz = Mathf.FloorToInt(GlobalPosition.Z);

		ushort underFoot = World.GetBlock(fx, fy, fz);
		if (underFoot == 0) return;  // airborne

		SpawnParticles(GlobalPosition, Blocks.Get(underFoot).TopColor,
			5, 1.1f, 0.055f, false);
	}

	// SWING TRAIL

	private static StandardMaterial3D TrailMat()
	{
		// One material is built lazily and shared by every trail. It is additive and unshaded, and
		// culling is off so the ribbon shows from both sides.
		if (_trailMat == null)
		{
			var mat = new StandardMaterial3D();
			mat.VertexColorUseAsAlbedo = true;
			mat.Transparency           = BaseMaterial3D.TransparencyEnum.Alpha;
			mat.ShadingMode            = BaseMaterial3D.ShadingModeEnum.Unshaded;
			mat.BlendMode              = BaseMaterial3D.BlendModeEnum.Add;
			mat.CullMode               = BaseMaterial3D.CullModeEnum.Disabled;
			mat.DisableReceiveShadows  = true;
			_trailMat = mat;
		}
		return _trailMat;
	}

	/// <summary>Ribbon strip along the swing arc, fading towards the start.</summary>
	private ArrayMesh BuildTrailMesh(bool left)
	{
		// The hand's rest rotation is blended toward rest plus swing arc in 9 steps (t = 0, 1/8 …
		// 1), giving 18 strip vertices. Each step places an inner vertex 0.24 and an outer vertex
		// 0.62 along the rotated -Z. Alpha climbs from 0.06 to 0.36, and the outer edge gets 60%
		// of it. For example, t = 0.5 gives 0.21 inner and 0.126 outer.
		Vector3 rest = HandRestRot(left);
		Vector3 arc  = WeaponPose.SwingArc(left ? _kindLeft : _kindRight, left);

		var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.TriangleStrip);
		for (int i = 0; i < 9; i++)
		{
			float t = i / 8f;
			Basis basis = Basis.FromEuler(rest.Lerp(rest + arc, t), EulerOrder.Yxz);
			float alpha = 0.06f + 0.3f * t;
			st.SetColor(new Color(1f, 1f, 1f, alpha));
			st.AddVertex(basis * new Vector3(0f, 0f, -0.24f));
			st.SetColor(new Color(1f, 1f, 1f, alpha * 0.6f));
			st.AddVertex(basis * new Vector3(0f, 0f, -0.62f));
		}
		return st.Commit();
	}

	/// <summary>Fading ribbon left along the arc the hand just swept.</summary>
	private void SpawnSwingTrail(MeshInstance3D hand)
	{
		if (hand == null || !Settings.VoxelDetail) return;  // performance mode

		(WeaponKind, bool) key = (_swingLeft ? _kindLeft : _kindRight, _swingLeft);
		ArrayMesh mesh;
		if (!TrailMeshes.TryGetValue(key, out mesh))
			TrailMeshes[key] = mesh = BuildTrailMesh(_swingLeft);

		var trail = new MeshInstance3D { Mesh = mesh };
		trail.MaterialOverride = TrailMat();
		// The trail sits at the hand's local position under the hand's parent and copies its
		// render layers, so it appears wherever the hand is drawn.
		trail.Position    = hand.Position;
		trail.Layers      = hand.Layers;
		trail.CastShadow  = GeometryInstance3D.ShadowCastingSetting.Off;
		hand.GetParent()?.AddChild(trail);

		var tw = trail.CreateTween();
		// The fade lasts the swing duration but never less than 0.18 s, and then the trail is
		// freed.
		tw.TweenProperty(trail, "transparency", 1f, Mathf.Max(0.18f, _swingDuration))
		  .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
		tw.TweenCallback(Callable.From(trail.QueueFree));
	}

	// BLOCK SHATTER

	private void SpawnBlockShatter(Vector3 pos, ushort blockId)
	{
		// In performance mode the shatter falls back to a plain coloured burst, which its own
		// gates may still skip.
		if (!Settings.VoxelDetail)
		{
			SpawnBlockBurst(pos, Blocks.Get(blockId).TopColor);
			return;
		}

		// The shard material uses face texture 1 of the block, or the block's top colour when no
		// texture exists.
		Texture2D tex = VoxelTextures.FaceTex((BlockId)blockId, 1);
		var mat = new StandardMaterial3D();
		mat.TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest;
		if (tex != null) mat.AlbedoTexture = tex;
		else             mat.AlbedoColor   = Blocks.Get(blockId).TopColor;

		// The scale curve holds full size for 70% of the lifetime, then shrinks to zero.
		var shrink = new Curve();
		shrink.AddPoint(new Vector2(0f, 1f));
		shrink.AddPoint(new Vector2(0.7f, 1f));
		shrink.AddPoint(new Vector2(1f, 0f));

		var p = new CpuParticles3D();
		p.TopLevel      = true;
		p.Emitting      = true;
		p.OneShot       = true;
		p.Explosiveness = 0.9f;
		p.Amount        = 14;
		p.Lifetime      = 0.8f;
		p.Mesh          = new BoxMesh { Size = Vector3.One * 0.16f, Material = mat };
		p.Direction     = Vector3.Up;
		p.Spread        = 70f;
		p.Gravity       = new Vector3(0, -13f, 0);
		p.InitialVelocityMin = 1.5f;
		p.InitialVelocityMax = 4.2f;
		p.AngularVelocityMin = -400f;
		p.AngularVelocityMax = 400f;
		p.ScaleAmountCurve   = shrink;

		// This burst does not take a CombatFx slot. It is freed by timer after 1.6 s, twice its
		// 0.8 s lifetime.
		GetParent()?.AddChild(p);
		p.GlobalPosition = pos;

		GetTree().CreateTimer(1.6f).Timeout += () =>
		{
			if (GodotObject.IsInstanceValid(p)) p.QueueFree();
		};
	}

	// SPELL IMPACT / TRAIL PARTICLES

	private void SpawnSpellImpactParticles(Vector3 pos, DamageType element, Color color, bool bigHit = false)
	{
		if (!Settings.VoxelDetail) return;     // performance mode

		// Big hits double the count and raise size and speed, and the element switch then adjusts
		// these values. Elements not listed keep the defaults. Example: an Ice big hit gives 22 +
		// 6 = 28 cubes at speed 5 × 0.8 = 4, lasting 0.9 s.
		int   count   = bigHit ? 22 : 11;
		float size    = bigHit ? 0.08f : 0.055f;
		float speed   = bigHit ? 5f : 3f;
		float spread  = 75f;
		float gravity = -9.8f;
		float life    = 0.7f;

		switch (element)
		{
			case DamageType.Fire:
				// Fire has positive gravity, so its sparks rise instead of falling.
				spread = 35f; gravity = 3.5f; speed *= 1.2f; life = 0.5f;
				break;
			case DamageType.Ice:
				spread = 60f; gravity = -14f; speed *= 0.8f; count += 6; life = 0.9f;
				break;
			case DamageType.Holy:
				spread = 25f; gravity = -1.5f; speed *= 0.9f; life = 1f;
				break;
			case DamageType.Poison:
				spread = 90f; gravity = -3f; speed *= 0.5f; life = 1.1f;
				break;
			case DamageType.Arcane:
				spread = 180f; gravity = 0f; speed *= 0.9f; life = 0.8f;
				break;
		}

		var mat = new StandardMaterial3D();
		mat.VertexColorUseAsAlbedo   = true;
		mat.EmissionEnabled          = true;
		mat.Emission                 = color;
		mat.EmissionEnergyMultiplier = 2.2f;

		var p = new CpuParticles3D();
		p.TopLevel      = true;
		p.Emitting      = true;
		p.OneShot       = true;
		p.Explosiveness = 0.85f;
		p.Amount        = count;
		p.Lifetime      = life;
		p.Mesh          = new BoxMesh { Size = Vector3.One * size, Material = mat };
		p.Direction     = Vector3.Up;
		p.Spread        = spread;
		p.Gravity       = new Vector3(0, gravity, 0);
		p.InitialVelocityMin = speed * 0.4f;
		p.InitialVelocityMax = speed;
		p.Color         = color;

		GetParent()?.AddChild(p);
		p.GlobalPosition = pos;

		// The node is freed 0.7 s after its lifetime ends, and this burst also bypasses the
		// CombatFx cap.
		GetTree().CreateTimer(life + 0.7f).Timeout += () =>
		{
			if (GodotObject.IsInstanceValid(p)) p.QueueFree();
		};
	}

	/// <summary>
	/// Returns an unparented, continuously emitting trail that the caller must add and free.
	/// LocalCoords is false, so emitted cubes stay in world space as the emitter moves and form a
	/// trail. Ice and Poison blend with Mix, and every other element, including the default, blends
	/// additively.
	/// </summary>
	private static CpuParticles3D MakeSpellTrail(DamageType element, Color color)
	{
		int   amount;
		float size, velMin, velMax, life, gravity, spread;
		bool  additive = true;

		switch (element)
		{
			case DamageType.Fire:
				amount = 28; size = 0.085f; velMin = 0.2f; velMax = 0.9f;
				life = 0.45f; gravity = 2.5f; spread = 18f;
				break;
			case DamageType.Ice:
				amount = 24; size = 0.065f; velMin = 0.1f; velMax = 0.6f;
				life = 0.55f; gravity = -3f; spread = 22f;
				additive = false;
				break;
			case DamageType.Holy:
				amount = 18; size = 0.05f; velMin = 0.1f; velMax = 0.5f;
				life = 0.6f; gravity = -1f; spread = 18f;
				break;
			case DamageType.Poison:
				amount = 18; size = 0.06f; velMin = 0.05f; velMax = 0.4f;
				life = 0.7f; gravity = -2f; spread = 30f;
				additive = false;
				break;
			case DamageType.Arcane:
				amount = 22; size = 0.055f; velMin = 0.2f; velMax = 0.7f;
				life = 0.5f; gravity = 0f; spread = 55f;
				break;
			default:
				amount = 14; size = 0.05f; velMin = 0.1f; velMax = 0.5f;
				life = 0.4f; gravity = 0f; spread = 28f;
				break;
		}

		var mat = new StandardMaterial3D();
		mat.VertexColorUseAsAlbedo   = true;
		mat.EmissionEnabled          = true;
		mat.Emission                 = color;
		mat.EmissionEnergyMultiplier = 2.5f;
		mat.ShadingMode              = BaseMaterial3D.ShadingModeEnum.Unshaded;
		mat.Transparency             = BaseMaterial3D.TransparencyEnum.Alpha;
		mat.BlendMode                = additive ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix;

		// The scale shrinks linearly from full size to zero over each particle's life.
		var shrink = new Curve();
		shrink.AddPoint(new Vector2(0f, 1f));
		shrink.AddPoint(new Vector2(1f, 0f));

		var p = new CpuParticles3D { Emitting = true, LocalCoords = false, Amount = amount, Lifetime = life };
		p.Mesh               = new BoxMesh { Size = Vector3.One * size, Material = mat };
		p.Direction          = Vector3.Up;
		p.Spread             = spread;
		p.Gravity            = new Vector3(0, gravity, 0);
		p.InitialVelocityMin = velMin;
		p.InitialVelocityMax = velMax;
		p.ScaleAmountCurve   = shrink;
		p.Color              = color;
		return p;
	}

	// TARGETING

	private bool LockedTargetValid =>
		_lockedTarget != null
		&& GodotObject.IsInstanceValid(_lockedTarget)
		&& _lockedTarget.IsInsideTree()
		&& GlobalPosition.DistanceTo(_lockedTarget.GlobalPosition) <= 37.5f;

	/// <summary>
	/// Cycles the lock through mobs in view. Each mob is aimed at mid-height, and only those ahead
	/// within TargetRange and inside a cone with cosine 0.3 (about 72.5°) qualify. They are sorted
	/// by distance along the view axis. The lock advances to the next entry, wrapping around, and
	/// starts at the nearest when the current target is absent. Example: with 3 candidates and the
	/// lock at index 2, the next is 0.
	/// </summary>
	private void CycleTarget()
	{
		if (_head == null) return;

		Vector3 origin  = _head.GlobalPosition;
		Vector3 forward = (-_head.GlobalTransform.Basis.Z).Normalized();
		var candidates  = new List<(MobAvatar Mob, float Dist)>();

		foreach (Node node in GetTree().GetNodesInGroup("mob"))
		{
			if (node is not MobAvatar mob || !GodotObject.IsInstanceValid(mob)) continue;

			Vector3 toMob = mob.GlobalPosition + Vector3.Up * (mob.Height * 0.5f) - origin;
			float along = forward.Dot(toMob);
			// along is the projection onto the view direction, not the straight-line distance.
			if (along <= 0.01f || along > TargetRange) continue;
			// Rejects mobs whose direction is further off the view axis than a cosine of 0.3.
			if (toMob.Normalized().Dot(forward) < 0.3f) continue;
			candidates.Add((mob, along));
		}

		if (candidates.Count == 0)
		{
			ClearTarget("Brak celu w zasięgu");
			return;
		}

		candidates.Sort((x, y) => x.Dist.CompareTo(y.Dist));

		int next = 0;
		if (_lockedTarget != null)
		{
			int current = candidates.FindIndex(c => c.Mob == _lockedTarget);
			next = current < 0 ? 0 : (current + 1) % candidates.Count;
		}

		_lockedTarget = candidates[next].Mob;
		ShowToast("Cel namierzony");
	}

	/// <summary>
	/// A toast appears only when a reason is given, so UpdateTargetMarker's call clears silently.
	/// </summary>
	private void ClearTarget(string why = null)
	{
		_lockedTarget = null;
		TargetMarker?.Clear();
		if (why != null) ShowToast(why);
	}

	private void UpdateTargetMarker()
	{
		// The lock is dropped once the target is freed, leaves the tree or is more than 37.5 from
		// the player.
		if (!LockedTargetValid)
		{
			if (_lockedTarget != null) ClearTarget();
			return;
		}
		if (TargetMarker == null || _camera == null) return;

		Vector3 aim = _lockedTarget.GlobalPosition + Vector3.Up * (_lockedTarget.Height * 0.6f);
		// UnprojectPosition still returns a screen point for positions behind the camera, so the
		// marker is hidden instead.
		if (_camera.IsPositionBehind(aim))
		{
			TargetMarker.Clear();
			return;
		}

		Vector2 screen = _camera.UnprojectPosition(aim);
		TargetMarker.Track(screen, GlobalPosition.DistanceTo(_lockedTarget.GlobalPosition));
	}

	/// <summary>
	/// Tries three sources in order. First the locked target if it lies within range of the head,
	/// then the spell ray's hit if it is a mob within range, and last the cone search.
	/// </summary>
	private bool TryGetSpellTarget(float range, out MobAvatar mob)
	{
		mob = null;
		if (_spellRay == null || _head == null) return false;

		if (LockedTargetValid
			&& _head.GlobalPosition.DistanceTo(_lockedTarget.GlobalPosition) <= range)
		{
			mob = _lockedTarget;
			return true;
		}

		// This forces the ray to refresh against the current head pose before it is read, instead
		// of using the last physics step's result.
		_spellRay.ForceRaycastUpdate();
		if (_spellRay.IsColliding()
			&& _spellRay.GetCollider() is MobAvatar hit
			&& _head.GlobalPosition.DistanceTo(_spellRay.GetCollisionPoint()) <= range)
		{
			mob = hit;
			return true;
		}

		// Nearest mob inside a cone around the view ray that widens with distance.
		Vector3 origin  = _head.GlobalPosition;
		Vector3 forward = (-_head.GlobalTransform.Basis.Z).Normalized();
		float best = float.MaxValue;

		foreach (Node node in GetTree().GetNodesInGroup("mob"))
		{
			if (node is not MobAvatar candidate) continue;

			Vector3 toMob = candidate.GlobalPosition + Vector3.Up * (candidate.Height * 0.5f) - origin;
			float along = forward.Dot(toMob);
			if (along <= 0.01f || along > range) continue;

			// The cone test uses the perpendicular distance from the view ray. reach widens with
			// distance: height 2 at along 10 gives 1 + 0.45 + 0.9 = 2.35. Among the mobs that fit,
			// the smallest along wins.
			float offAxis = (toMob - forward * along).Length();
			float reach   = candidate.Height * 0.5f + 0.45f + along * 0.09f;
			if (offAxis <= reach && along < best)
			{
				best = along;
				mob  = candidate;
			}
		}
		return mob != null;
	}

	// HUD

	private void UpdateXpHud()
	{
		if (Character == null) return;

		if (LevelLabel != null)
			LevelLabel.Text = $"Poz. {Character.Level}";

		if (XpBar != null)
		{
			// When ExpToNext is zero or negative, the bar shows full at 1 of 1 and never gets a
			// zero MaxValue.
			long toNext = Character.ExpToNext;
			XpBar.MaxValue = toNext > 0 ? toNext : 1;
			XpBar.Value    = toNext > 0 ? Character.Exp : 1;
		}

		UpdateCurrencyHud();
	}

	private void UpdateCurrencyHud()
	{
		if (CurrencyLabel == null || Character == null) return;

		// Builds one entry per currency in CurrencyDb.All order, written as symbol, space,
		// balance, with three spaces between entries.
		var sb = new StringBuilder();
		foreach (CurrencyDefinition cur in CurrencyDb.All())
		{
			if (sb.Length > 0) sb.Append("   ");
			sb.Append(cur.Symbol).Append(' ').Append(Character.Balance(cur.Key));
		}
		CurrencyLabel.Text = sb.ToString();
	}

	public void RefreshWalletHud() => UpdateCurrencyHud();

	/// <summary>
	/// The character panel is refreshed only while it is visible.
	/// </summary>
	public void RefreshStatsHud()
	{
		UpdateBars();
		UpdateXpHud();
		if (CharacterPanel != null && CharacterPanel.Visible)
			CharacterPanel.Refresh(Character);
	}

	/// <summary>
	/// The toast uses the currency's display name, or the raw key when CurrencyDb has no definition
	/// for it.
	/// </summary>
	public void GainCurrency(string currency, int amount)
	{
		if (Character == null) return;

		Character.AddCurrency(currency, amount);
		UpdateCurrencyHud();
		CurrencyDefinition def = CurrencyDb.Get(currency);
		ShowToast($"+{amount} {def?.DisplayName ?? currency}");
	}

	private void TickSpellCooldowns(float dt)
	{
		if (_cooldowns.Count > 0)
		{
			// Iterates a snapshot of the keys, so entries can be removed or rewritten inside the
			// loop.
			foreach (string id in new List<string>(_cooldowns.Keys))
			{
				float left = _cooldowns[id] - dt;
				if (left <= 0f) _cooldowns.Remove(id);
				else            _cooldowns[id] = left;
			}
		}

		if (Inventory == null || Hotbar == null) return;

		// Every one of the 18 slots is refreshed each tick. Empty slots, unknown spells, zero
		// cooldowns and spells with no running timer all report 0, 0. Otherwise the fraction is
		// remaining over total, so 2 s left of 8 gives 0.25.
		for (int slot = 0; slot < 18; slot++)
		{
			string spellId = Inventory.GetSpell(slot);
			float fraction = 0f;
			float seconds  = 0f;
			if (!string.IsNullOrEmpty(spellId))
			{
				SpellDefinition sp = SpellDb.Get(spellId);
				if (sp != null && sp.Cooldown > 0f && _cooldowns.TryGetValue(spellId, out float left))
				{
					fraction = left / sp.Cooldown;
					seconds  = left;
				}
			}
			Hotbar.SetSpellCooldown(slot, fraction, seconds);
		}
	}

	// DAMAGE

	public void ApplyDamage(int amount, int type)
		=> TakeDamage(amount, type, default, null);

	public void ApplyDamage(int amount, int type, Vector3 source)
		=> TakeDamage(amount, type, source, null);

	/// <summary>
	/// Vector3.Zero counts as no source, which is what the overload without a source passes as
	/// default.
	/// </summary>
	private void ShowDamageFrom(Vector3 source)
	{
		if (DamageIndicator == null || source == Vector3.Zero) return;

		// Direction is measured on the horizontal plane only, and sources within 0.1 of the player
		// are ignored.
		Vector3 dir = source - GlobalPosition;
		dir.Y = 0f;
		if (dir.LengthSquared() < 0.01f) return;
		dir = dir.Normalized();

		Vector3 forward = -GlobalTransform.Basis.Z;
		forward.Y = 0f;
		forward = forward.Normalized();

		Vector3 right = GlobalTransform.Basis.X;
		right.Y = 0f;
		right = right.Normalized();

		// The angle is relative to the player's facing: 0 straight ahead, +π/2 to the right and ±π
		// behind.
		DamageIndicator.Hit(Mathf.Atan2(dir.Dot(right), dir.Dot(forward)));
	}

	// INPUT

	private void CaptureMouse(bool capture)
	{
		// SuppressMouseCapture overrides any capture request. _mouseCaptured gates the mouse part
		// of LmbDown and RmbDown, so clicks don't count while the cursor is free.
		if (SuppressMouseCapture) capture = false;
		_mouseCaptured = capture;
		Input.MouseMode = capture ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
	}

	/// <summary>Axis of the chosen pad, or the strongest deflection over all pads.</summary>
	private static float PadRawAxis(JoyAxis axis)
	{
		// InputMode 2 reads only the configured device. Otherwise the value with the largest
		// magnitude across connected pads wins and keeps its sign, so -0.6 and 0.4 give -0.6.
		if (Settings.InputMode == 2)
			return Input.GetJoyAxis(Settings.GamepadDevice, axis);

		float strongest = 0f;
		foreach (int device in Input.GetConnectedJoypads())
		{
			float v = Input.GetJoyAxis(device, axis);
			if (Mathf.Abs(v) > Mathf.Abs(strongest)) strongest = v;
		}
		return strongest;
	}

	private static float PadAxis(JoyAxis axis)
	{
		float v = PadRawAxis(axis);
		// Values inside the deadzone become 0 and larger ones pass unscaled, so the output jumps
		// from 0 straight to the deadzone value.
		return Mathf.Abs(v) < Settings.PadDeadzone ? 0f : v;
	}

	private static bool PadButton(JoyButton b)
	{
		if (Settings.InputMode == 2)
			return Input.IsJoyButtonPressed(Settings.GamepadDevice, b);

		// Any connected pad holding the button counts as a press.
		foreach (int device in Input.GetConnectedJoypads())
			if (Input.IsJoyButtonPressed(device, b)) return true;
		return false;
	}

	/// <summary>
	/// An action with no pad binding always reads as not pressed.
	/// </summary>
	private static bool PadAction(string action)
		=> Settings.PadBinds.TryGetValue(action, out JoyButton button) && PadButton(button);

	/// <summary>
	/// Mouse buttons count only while captured, and the pad and touch flags are ORed in.
	/// </summary>
	private bool LmbDown =>
		(_mouseCaptured && Input.IsMouseButtonPressed(MouseButton.Left)) || _padLmb || _touchLmb;

	private bool RmbDown =>
		(_mouseCaptured && Input.IsMouseButtonPressed(MouseButton.Right)) || _padRmb || _touchRmb;
}
