/*
 * Renders an animated main-menu backdrop. It is a small voxel world split into angular realm
 * sectors around its centre, drawn into an offscreen viewport whose texture is exposed as
 * Background. _Ready only creates the viewport and texture rect. The first _Process after one
 * skipped frame runs BuildWorld, which picks realms, builds per-sector sky moods, generates
 * _blocks, meshes them, spawns mobs and places the camera. After that, each frame the centred
 * camera holds on a sector for HoldTime, glides to the next, switches weather when the faced
 * sector changes, and steps every mob's wander loop over the shared _blocks grid.
 */
using System;
using System.Collections.Generic;
using Godot;
using QubeQraft.Core;
using QubeQraft.World;

namespace QubeQraft.UI;

/// <summary>Each quadrant is a travel realm - meadow (surface sample) or a dimension.</summary>
public partial class MenuPanorama : Node
{
	/// <summary>
	/// Created in _Ready but not added to any parent here; it only shows the viewport texture once
	/// something places it in a UI tree.
	/// </summary>
	public TextureRect Background { get; private set; } = null!;

	/// <summary>
	/// Caps how many sectors receive top/hor sky parameters in ApplyAllSectorSkies; InitRealms
	/// yields at most nine sectors (meadow plus eight themes).
	/// </summary>
	const int MaxSectors = 10;
	/// <summary>
	/// Three 16-column chunks per axis cover exactly W = 48 columns.
	/// </summary>
	const int Chunks = 3;
	/// <summary>
	/// W is the extent on both x and z, so the world is square; H is the vertical extent.
	/// </summary>
	const int W = 48;
	const int H = 48;
	/// <summary>
	/// Columns whose top is below this level get liquid filled up to and including it; mob spawns
	/// and wander targets also reject tops below it.
	/// </summary>
	const int Water = 9;
	/// <summary>
	/// Centre column (24, 24): camera position and origin for all sector angle maths.
	/// </summary>
	const int Cx = W / 2;
	const int Cz = W / 2;

	DimensionDefinition[] _dims = System.Array.Empty<DimensionDefinition>();
	RealmVisual[] _visuals = System.Array.Empty<RealmVisual>();
	/// <summary>
	/// Set by InitRealms; every per-sector array (_visuals, _moods) has exactly this length.
	/// </summary>
	int _n = 1; // sector count (1 meadow + dims)
	readonly List<MeshInstance3D> _chunkMeshes = new();
	readonly List<MobAgent> _mobs = new();
	ushort[,,] _blocks = null!;
	SubViewport _vp = null!;
	Camera3D? _cam;
	float _angle;
	const float Speed = 0.05f;
	int _focusSector;          // realm whose hold we're on
	float _holdTimer;
	float _targetAngle;
	bool _advancing;
	const float HoldTime = 5.5f;     // seconds to linger on each realm
	const float AdvanceSpeed = 0.50f; // rad/s while gliding to the next realm (slower)
	float _eyeY;
	ShaderMaterial? _skyMat;
	DirectionalLight3D? _sun;
	Godot.Environment? _env;
	WeatherManager? _weather;
	/// <summary>
	/// Starts at -1 so the first comparison in UpdateFacedSector always differs.
	/// </summary>
	int _facedSector = -1; // sector currently under the camera (quadrant weather)
	const int WeatherAmount = 140;
	RandomNumberGenerator? _mobRng;
	bool _built;
	/// <summary>
	/// Counts skipped frames before BuildWorld runs on the next _Process.
	/// </summary>
	int _bootFrames;
	Mood[] _moods = null!; // one mood per sector

	/// <summary>Dev skip: when >= 0, start focused on that realm sector
	/// instead of the meadow, so the Main Menu can be previewed per realm.</summary>
	public static int DevStartRealm = -1;

	public override void _Ready()
	{
		// OwnWorld3D keeps the panorama's nodes in a separate 3D world, and UpdateMode.Always
		// re-renders every frame so the texture animates.
		_vp = new SubViewport
		{
			Size = new Vector2I(1920, 1080),
			RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
			RenderTargetClearMode = SubViewport.ClearMode.Always,
			Msaa3D = Viewport.Msaa.Msaa4X,
			OwnWorld3D = true
		};
		AddChild(_vp);

		Background = new TextureRect
		{
			Texture = _vp.GetTexture(),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		Background.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
	}

	/// <summary>
	/// Order matters: InitRealms sets _n and _visuals, which BuildSky and GenerateWorld read;
	/// GenerateWorld sets _eyeY for SetupCamera; the camera must exist before the weather Setup
	/// call.
	/// </summary>
	void BuildWorld()
	{
		InitRealms();
		BuildSky();
		GenerateWorld();
		BuildChunks();
		SpawnMobs();
		SetupCamera();
		// Weather for the realm the camera is looking at.
		_weather = new WeatherManager();
		_vp.AddChild(_weather);
		_weather.Setup(_cam!);
		// force makes the starting sector's weather apply regardless of _facedSector.
		UpdateFacedSector(true);
	}

	/// <summary>Builds the realm list (meadow + up to (MaxSectors-1) unique
	/// dimensions + per-realm visual parameters + matching mob names).</summary>
	void InitRealms()
	{
		// Sector order follows this list; a theme with no matching dimension is skipped and later
		// ones shift down, e.g. without Frost, Crystal becomes sector 2. Desert has no case in
		// VisualFor, so it gets the default visual.
		var themeOrder = new[]
		{
			WorldTheme.Ember, WorldTheme.Frost, WorldTheme.Crystal,
			WorldTheme.Shadow, WorldTheme.Lunar, WorldTheme.Fungal,
			WorldTheme.Toxic, WorldTheme.Desert,
		};
		var picks = new List<DimensionDefinition>();
		foreach (var th in themeOrder)
		{
			// Takes the first dimension whose generator maps to the theme, so each theme appears
			// at most once.
			var d = FindDimByTheme(th);
			if (d != null) picks.Add(d);
		}
		_dims = picks.ToArray();
		_n = 1 + _dims.Length;
		_visuals = new RealmVisual[_n];

		_visuals[0] = new RealmVisual
		{
			Surface = BlockId.Grass,
			Speckle = BlockId.Air,
			Sub = BlockId.Dirt,
			Deep = BlockId.Stone,
			Liquid = BlockId.Water,
			Accent = BlockId.Air,
			Meadow = true,
			Mobs = new[] { "Wolf", "Goblin", "Spirit_Wolf", "Skeleton", "Pig", "Horse", "Chicken" },
		};
		for (int s = 1; s < _n; s++)
			_visuals[s] = VisualFor(_dims[s - 1]);
	}

	/// <summary>
	/// Linear scan over DimensionDb.All(); returns null when no generator key maps to the theme.
	/// </summary>
	static DimensionDefinition? FindDimByTheme(WorldTheme theme)
	{
		foreach (var d in DimensionDb.All())
			if (WorldGenerator.ThemeFromKey(d.Generator) == theme) return d;
		return null;
	}

	/// <summary>
	/// Themes without a case fall through to a generic visual whose surface is the dimension's
	/// frame block, or Stone when the name lookup yields 0.
	/// </summary>
	static RealmVisual VisualFor(DimensionDefinition d)
	{
		var theme = WorldGenerator.ThemeFromKey(d.Generator);
		switch (theme)
		{
			case WorldTheme.Shadow:
				return new RealmVisual
				{
					Surface = BlockId.Obsidian, Speckle = BlockId.Stone,
					Sub = BlockId.CrackedStone, Deep = BlockId.Stone,
					Liquid = BlockId.Air, Accent = BlockId.Crystal, Meadow = false,
					Mobs = new[] { "Shadow_Stalker", "Void_Reaver", "Dread_Knight", "Sentinel", "Obsidian_Golem" },
				};
			case WorldTheme.Ember:
				return new RealmVisual
				{
					Surface = BlockId.EmberStone, Speckle = BlockId.Air,
					Sub = BlockId.Stone, Deep = BlockId.Stone,
					Liquid = BlockId.Lava, Accent = BlockId.Glowstone, Meadow = false,
					Mobs = new[] { "Ember_Archer", "Ember_Brute", "Magma_Hound", "Demon", "Infernal_Colossus" },
				};
			case WorldTheme.Frost:
				return new RealmVisual
				{
					Surface = BlockId.Snow, Speckle = BlockId.Air,
					Sub = BlockId.FrostStone, Deep = BlockId.Stone,
					Liquid = BlockId.Ice, Accent = BlockId.Crystal, Meadow = false,
					Mobs = new[] { "Yeti", "Frost_Revenant", "Glacial_Titan", "Glacier_Brute", "Ice_Shard" },
				};
			case WorldTheme.Lunar:
				return new RealmVisual
				{
					Surface = BlockId.MoonStone, Speckle = BlockId.Air,
					Sub = BlockId.Stone, Deep = BlockId.Stone,
					Liquid = BlockId.Air, Accent = BlockId.Crystal, Meadow = false,
					Mobs = new[] { "Void_Reaver", "Sentinel", "Spirit_Wolf", "Cave_Bat" },
				};
			case WorldTheme.Fungal:
				return new RealmVisual
				{
					Surface = BlockId.Mycelite, Speckle = BlockId.Air,
					Sub = BlockId.Dirt, Deep = BlockId.Stone,
					Liquid = BlockId.Air, Accent = BlockId.GlowSpore, Meadow = false,
					Mobs = new[] { "Cave_Spider", "Spitter", "Goblin", "Cave_Bat" },
				};
			case WorldTheme.Crystal:
				return new RealmVisual
				{
					Surface = BlockId.Amethyst, Speckle = BlockId.Air,
					Sub = BlockId.Stone, Deep = BlockId.Stone,
					Liquid = BlockId.Air, Accent = BlockId.Crystal, Meadow = false,
					Mobs = new[] { "Sentinel", "Obsidian_Golem", "Elder_Wyrm", "Void_Reaver" },
				};
			case WorldTheme.Toxic:
				return new RealmVisual
				{
					Surface = BlockId.BlightStone, Speckle = BlockId.Air,
					Sub = BlockId.Stone, Deep = BlockId.Stone,
					Liquid = BlockId.Air, Accent = BlockId.GlowSpore, Meadow = false,
					Mobs = new[] { "Spitter", "Cave_Spider", "Skeleton", "Goblin" },
				};
		}
		var frame = Blocks.IdFromName(d.FrameBlock);
		var top = frame == 0 ? BlockId.Stone : (BlockId)frame;
		return new RealmVisual
		{
			Surface = top, Speckle = BlockId.Air,
			Sub = BlockId.Stone, Deep = BlockId.Stone,
			Liquid = BlockId.Air, Accent = BlockId.Crystal, Meadow = false,
			Mobs = new[] { "Sentinel", "Void_Reaver", "Skeleton" },
		};
	}

	/// <summary>
	/// BuildMoods must run first, because ApplyAllSectorSkies returns early while _moods is null.
	/// Fog is depth-only: density 0 and a fade from 11 to 26 units, which hides the 48-wide world's
	/// edges.
	/// </summary>
	void BuildSky()
	{
		var st = VisualStyle.Current;
		BuildMoods(st);

		var sunDir = (new Vector3(0.474f, 0.697f, 0.470f)).Normalized();   // matches in-game Main sun
		var env = new Godot.Environment();
		env.BackgroundMode = Godot.Environment.BGMode.Sky;

		var skyMat = new ShaderMaterial
		{
			Shader = GD.Load<Shader>("res://assets/shaders/menu_sky.gdshader")
		};
		skyMat.SetShaderParameter("sector_count", _n);
		skyMat.SetShaderParameter("ground", new Color(0.30f, 0.32f, 0.28f));
		var sky = new Sky { SkyMaterial = skyMat };
		env.Sky = sky;
		_skyMat = skyMat;
		ApplyAllSectorSkies();

		env.AmbientLightSource = Godot.Environment.AmbientSource.Sky;
		env.AmbientLightColor = st.AmbientNight;
		env.AmbientLightSkyContribution = 1.0f;
		env.AmbientLightEnergy = st.AmbientEnergy * QubeQraft.Core.GraphicsQuality.GiAmbientFactor;

		env.FogEnabled = true;
		env.FogMode = Godot.Environment.FogModeEnum.Depth;
		env.FogDepthBegin = 11f;
		env.FogDepthEnd = 26f;
		env.FogLightColor = st.FogColor;
		env.FogDensity = 0f;

		env.TonemapMode = st.Tonemap;
		env.TonemapExposure = st.Exposure * 1.22f;
		env.TonemapWhite = st.White;

		env.AdjustmentEnabled = true;
		env.AdjustmentBrightness = st.Brightness * QubeQraft.Core.Settings.DisplayBrightness;
		env.AdjustmentContrast = st.Contrast;
		env.AdjustmentSaturation = st.Saturation;
		env.AdjustmentColorCorrection = Main.BuildGradeLut(st.GradeWarm, st.GradeCrush);

		_env = env;
		_vp.AddChild(new WorldEnvironment { Environment = env });

		_sun = new DirectionalLight3D
		{
			SkyMode = DirectionalLight3D.SkyModeEnum.LightAndSky,
			ShadowEnabled = true,
			LightColor = new Color(1.0f, 0.96f, 0.88f),
			LightEnergy = 1.7f
		};
		_vp.AddChild(_sun);
		// Aiming from the origin toward -sunDir makes the light shine along -sunDir, so sunDir
		// points toward the sun.
		_sun.LookAtFromPosition(Vector3.Zero, -sunDir, Vector3.Up);
		// The shadow distance and SSAO settings after this call override whatever ApplyEnvironment
		// set.
		QubeQraft.Core.GraphicsQuality.ApplyEnvironment(env, _sun);
		_sun.DirectionalShadowMaxDistance = 40f;
		env.SsaoEnabled = false;
	}

	/// <summary>
	/// Writes per-sector colours as numbered parameters (top0, hor0, top1, …) to the sky shader,
	/// which also receives sector_count.
	/// </summary>
	void ApplyAllSectorSkies()
	{
		if (_skyMat == null || _moods == null) return;
		for (int s = 0; s < _n && s < MaxSectors; s++)
		{
			_skyMat.SetShaderParameter("top" + s, _moods[s].SkyTop);
			_skyMat.SetShaderParameter("hor" + s, _moods[s].SkyHorizon);
		}
	}

	void ApplyRealmWeather(int r)
	{
		if (_weather == null) return;
		// Sector r > 0 maps to _dims[r - 1]; the meadow always uses Motes.
		var k = r == 0 ? WeatherManager.Kind.Motes : WeatherManager.KindFromKey(_dims[r - 1]?.Weather);
		_weather.SetWeather(k, WeatherAmount);
	}

	/// <summary>
	/// Arrays shorter than three elements fall back; elements beyond the third are ignored.
	/// </summary>
	static Color RgbOr(float[]? a, Color fb)
		=> a != null && a.Length >= 3 ? new Color(a[0], a[1], a[2]) : fb;
	/// <summary>
	/// Scales all channels by one factor so the brightest reaches the floor, keeping hue. Example:
	/// (0.05, 0.02, 0.10) with floor 0.20 gives f = 2 and (0.10, 0.04, 0.20). Near-black colours
	/// (max ≤ 0.001) are returned as is, avoiding a huge factor.
	/// </summary>
	static Color LiftSky(Color c, float floor)
	{
		float m = Mathf.Max(c.R, Mathf.Max(c.G, c.B));
		if (m >= floor || m <= 0.001f) return c;
		float f = floor / m;
		return new Color(Mathf.Min(1f, c.R * f), Mathf.Min(1f, c.G * f), Mathf.Min(1f, c.B * f));
	}

	/// <summary>Per-realm sky/fog/ambient; realm 0 = meadow (alive-zone palette);
	/// 1..N = dimensions from data.</summary>
	void BuildMoods(QubeQraft.Core.VisualStyle.Params st)
	{
		_moods = new Mood[_n];
		_moods[0] = new Mood
		{
			SkyTop = st.SkyTop,
			SkyHorizon = st.SkyHorizon,
			GroundHorizon = st.GroundHorizon,
			GroundBottom = new Color(0.30f, 0.32f, 0.28f),
			Cloud = st.CloudColor,
			Fog = st.FogColor,
			Sun = st.SunColor,
			Ambient = st.AmbientNight,
			SunGlow = st.SunGlow,
			SunEnergy = 1.27f * st.SunEnergyMul,
			AmbientEnergy = st.AmbientEnergy,
		};
		for (int s = 1; s < _n; s++)
		{
			var d = _dims[s - 1];
			// A null dimension entry reuses the meadow mood so the array has no gaps.
			if (d == null) { _moods[s] = _moods[0]; continue; }
			var fog = RgbOr(d.Fog, new Color(0.35f, 0.12f, 0.12f));
			// Example with the fallback fog (0.35, 0.12, 0.12): the max channel is 0.35, so lum =
			// 0.35 + 0.2275 = 0.5775.
			float lum = 0.35f + 0.65f * Mathf.Max(fog.R, Mathf.Max(fog.G, fog.B));
			// realm "weather": a warped-looking thick heavy sky - cloud tint
			// derived from the realm fog so each realm has its own storm look.
			var cloud = new Color(lum * 0.9f, lum * 0.82f, lum * 0.80f).Lerp(fog, 0.35f);
			_moods[s] = new Mood
			{
				SkyTop = LiftSky(RgbOr(d.SkyTop, new Color(0.12f, 0.04f, 0.06f)), 0.20f),
				SkyHorizon = LiftSky(RgbOr(d.SkyHorizon, new Color(0.40f, 0.13f, 0.10f)), 0.38f),
				GroundHorizon = RgbOr(d.GroundHorizon, new Color(0.30f, 0.10f, 0.09f)),
				GroundBottom = RgbOr(d.GroundBottom, new Color(0.10f, 0.04f, 0.05f)),
				Cloud = cloud,
				Fog = fog,
				Sun = RgbOr(d.Sun, new Color(1f, 0.55f, 0.45f)),
				Ambient = RgbOr(d.Ambient, new Color(0.45f, 0.22f, 0.22f)),
				SunGlow = 1.2f,
				SunEnergy = d.SunEnergy > 0 ? d.SunEnergy : 0.70f,
				AmbientEnergy = d.AmbientEnergy > 0 ? d.AmbientEnergy : 0.5f,
			};
		}

	}

	ushort B(BlockId b) => (ushort)b;

	/// <summary>
	/// Fixed seeds (2024 for noise, 99 for flora) give the same terrain and flora every run; only
	/// mobs use a randomized generator.
	/// </summary>
	void GenerateWorld()
	{
		_blocks = new ushort[W, H, W];

		// Noise heightmap
		var noise = new FastNoiseLite
		{
			NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
			Frequency = 0.08f,
			Seed = 2024
		};

		var rng = new RandomNumberGenerator { Seed = 99 };

		int cx = Cx;
		int cz = Cz;
		for (int x = 0; x < W; x++)
			for (int z = 0; z < W; z++)
			{
				// Each column takes the visual of the sector its angle from the centre falls in,
				// so realm borders are straight rays.
				var vis = _visuals[Realm(x - cx, z - cz)];
				int wave = Mathf.RoundToInt(noise.GetNoise2D(x, z) * 2.5f);
				// The base ground height is 10, and the noise adds
				// roughly -2..+2. Columns whose top lands below Water (9) become shore or water
				// columns.
				int top = 10 + wave;
				// With wave ranging about -2..+2, top spans 8..12; only top 8 is below Water, so
				// water columns carry a single liquid block at y 9.
				bool water = top < Water;

				for (int y = 0; y <= top && y < H; y++)
				{
					BlockId b;
					if (y == top)
					{
						if (vis.Meadow)
							b = water ? BlockId.Sand : vis.Surface;
						else if (vis.Speckle != BlockId.Air)
							b = ((x + z) % 3 == 0) ? vis.Speckle : vis.Surface;
						else
							b = vis.Surface;
					}
					else if (y > top - 3)
						b = vis.Sub;
					else
						b = vis.Deep;

					_blocks[x, y, z] = (ushort)b;
				}

				// Realms with Liquid = Air leave low columns as bare ground dips.
				if (water && vis.Liquid != BlockId.Air)
					for (int y = top + 1; y <= Water && y < H; y++)
						_blocks[x, y, z] = (ushort)vis.Liquid;
			}

		// Realm flavor: flora for the meadow, spikes for dimensions (grow
		// them straight up from the ground at sampled spots).
		for (int x = 2; x < W - 2; x++)
			for (int z = 2; z < W - 2; z++)
			{
				int dx = x - cx, dz = z - cz;
				// Leaves a disc of radius about 3.5 around the centre clear so nothing grows at
				// the camera's position.
				if (dx * dx + dz * dz < 12) continue;
				int top = TopSolid(x, z);
				if (top < 0) continue;

				var surface = _blocks[x, top, z];
				var vis = _visuals[Realm(dx, dz)];
				// Thresholds below split the roll: on grass, 5% tree, 12% tall grass, 5% flower,
				// 3% fern, 2% bush.
				float roll = (float)rng.Randf();
				if (vis.Meadow)
				{
					if (surface == B(BlockId.Grass))
					{
						if (roll < 0.05f) PlaceTree(x, top, z, false);
						else if (roll < 0.17f) Set(x, top + 1, z, BlockId.TallGrass);
						else if (roll < 0.22f) Set(x, top + 1, z, BlockId.Flower);
						else if (roll < 0.25f) Set(x, top + 1, z, BlockId.Fern);
						else if (roll < 0.27f) Set(x, top + 1, z, BlockId.Bush);
					}
				}
				else if (surface == B(vis.Surface) || (vis.Speckle != BlockId.Air && surface == B(vis.Speckle)))
				{
					// On realm ground, 6% of columns get a surface spike of height 3 and a further
					// 5% an accent spike of height 2.
					if (roll < 0.06f) PlaceSpike(x, top, z, vis.Surface, 3);
					else if (vis.Accent != BlockId.Air && roll < 0.11f) PlaceSpike(x, top, z, vis.Accent, 2);
				}
			}

		// Eye sits 2.1 above the centre column's top solid block.
		_eyeY = TopSolid(cx, cz) + 2.1f;
	}

	/// <summary>Like <see cref="Set"/>, but only writes inside one realm quadrant;
	/// flora/mob spawns must not cross the realm borders.</summary>
	void SetInRealm(int realm, int x, int y, int z, BlockId b)
	{
		// Only x and z are checked here; Set rejects an out-of-range y.
		if (x < 0 || x >= W || z < 0 || z >= W) return;
		if (Realm(x - Cx, z - Cz) != realm) return;
		Set(x, y, z, b);
	}

	/// <summary>
	/// Spikes on even x+z also get two side blocks at the first level, each dropped if it would
	/// cross into another sector.
	/// </summary>
	void PlaceSpike(int x, int surface, int z, BlockId block, int height)
	{
		int realm = Realm(x - Cx, z - Cz);
		for (int i = 1; i <= height; i++) SetInRealm(realm, x, surface + i, z, block);
		if ((x + z) % 2 == 0)
		{
			SetInRealm(realm, x + 1, surface + 1, z, block);
			SetInRealm(realm, x, surface + 1, z + 1, block);
		}
	}

	/// <summary>0..2 mobs per realm, only within its own sector.</summary>
	void SpawnMobs()
	{
		_mobRng = new RandomNumberGenerator();
		_mobRng.Randomize();
		for (int r = 0; r < _n; r++)
		{
			var names = _visuals[r].Mobs;
			if (names == null || names.Length == 0) continue;
			// Each sector independently gets 0, 1 or 2 mobs.
			int want = _mobRng!.RandiRange(0, 2);
			for (int i = 0; i < want; i++)
			{
				// Up to 16 random spots per mob; if all are rejected the mob is silently not
				// spawned.
				for (int attempt = 0; attempt < 16; attempt++)
				{
					int x = _mobRng.RandiRange(4, W - 5);
					int z = _mobRng.RandiRange(4, W - 5);
					int dx = x - Cx, dz = z - Cz;
					// Rejects spots outside this sector or within about 6.3 blocks of the camera.
					if (Realm(dx, dz) != r || dx * dx + dz * dz < 40) continue;
					int top = TopSolid(x, z);
					if (top < Water) continue; // no spawns on wet sandbars near the coast
					SpawnOneMob(names[_mobRng!.RandiRange(0, names.Length - 1)], r, x, z);
					break;
				}
			}
		}
	}

	/// <summary>
	/// Missing or non-Node3D scenes leave no mob; the same PackedScene is reused from the cache for
	/// repeated names.
	/// </summary>
	void SpawnOneMob(string name, int realm, int x, int z)
	{
		string path = ModelStyle.Resolve("mobs/" + name);
		var scene = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse);
		var model = scene?.Instantiate<Node3D>();
		if (model == null) return;
		// Slightly varied sizes.
		ModelFit.ToHeight(model, _mobRng!.RandfRange(2.6f, 3.6f));
		// Feet are placed on top of the column's highest solid block, at the cell centre.
		var pos = new Vector3(x + 0.5f, GroundY(x, z), z + 0.5f);
		model.Position = pos;
		_vp.AddChild(model);

		var agent = new MobAgent
		{
			Model = model,
			Realm = realm,
			Pos = pos,
			Speed = _mobRng!.RandfRange(0.6f, 1.0f),
			IdleTimer = _mobRng.RandfRange(0f, 2.5f),
			Moving = false
		};
		var anim = FindAnimPlayer(model);
		if (anim != null)
		{
			// Animation names vary per model ("Run", "Walk", "Idle"...) -
			// use whatever exists; pick a moving clip and an idle clip,
			// fall back gracefully.
			agent.Anim = anim;
			// Walk is preferred over Run; with only Run present, IdleClip falls back to it, so
			// that model keeps running while idle.
			agent.MoveClip = anim.HasAnimation("Walk") ? "Walk"
				: anim.HasAnimation("Run") ? "Run" : null;
			agent.IdleClip = anim.HasAnimation("Idle") ? "Idle"
				: (agent.MoveClip ?? null);
			// Forces both chosen clips to loop, so idle and move cycles play continuously.
			foreach (string? c in new[] { agent.MoveClip, agent.IdleClip })
			{
				if (c == null) continue;
				var anim2 = anim.GetAnimation(c);
				if (anim2 != null) anim2.LoopMode = Animation.LoopModeEnum.Linear;
			}
			PlayClip(agent, agent.IdleClip);
		}
		_mobs.Add(agent);
	}

	/// <summary>
	/// Returns one above the top solid block; a column with no solid block falls back to Water + 1.
	/// </summary>
	float GroundY(int x, int z)
	{
		int top = TopSolid(x, z);
		return (top < 0 ? Water : top) + 1;
	}

	/// <summary>
	/// Tries 16 steps of 1.5–3.5 blocks in random directions, keeping targets within the 4-block
	/// border, inside the mob's own sector, at least 8 blocks from centre and not wet. If every try
	/// fails it returns the start, which StepMob treats as staying put.
	/// </summary>
	Vector3 PickWanderTarget(int realm, Vector3 from)
	{
		for (int attempt = 0; attempt < 16; attempt++)
		{
			float ang = _mobRng!.RandfRange(0f, Mathf.Tau);
			float dist = _mobRng.RandfRange(1.5f, 3.5f);
			int nx = Mathf.RoundToInt(from.X + Mathf.Cos(ang) * dist);
			int nz = Mathf.RoundToInt(from.Z + Mathf.Sin(ang) * dist);
			if (nx < 4 || nx >= W - 4 || nz < 4 || nz >= W - 4) continue;
			int dx = nx - Cx, dz = nz - Cz;
			if (Realm(dx, dz) != realm || dx * dx + dz * dz < 64) continue;
			int top = TopSolid(nx, nz);
			if (top < Water) continue;
			return new Vector3(nx + 0.5f, GroundY(nx, nz), nz + 0.5f);
		}
		return from;
	}

	static void PlayClip(MobAgent m, string? clip)
	{
		if (m.Anim == null || clip == null) return;
		// Skips replaying the current clip so it is not restarted every frame.
		if (m.Anim.CurrentAnimation == clip) return;
		m.Anim.Play(clip);
	}

	/// <summary>
	/// Pos is authoritative; Model.Position is copied from it at the end of every call, whether
	/// moving or idle.
	/// </summary>
	void StepMob(MobAgent m, float dt)
	{
		if (m.Moving)
		{
			var to = m.Target - m.Pos;
			to.Y = 0f;
			float dist = to.Length();
			// Distance is horizontal only, since Y is snapped to ground every step.
			if (dist < 0.35f)
			{
				m.Moving = false;
				m.IdleTimer = _mobRng!.RandfRange(1.2f, 3.5f);
				PlayClip(m, m.IdleClip);
			}
			else
			{
				var dir = to / dist;
				m.Pos += dir * (m.Speed * dt);
				int gx = Mathf.Clamp(Mathf.RoundToInt(m.Pos.X), 0, W - 1);
				int gz = Mathf.Clamp(Mathf.RoundToInt(m.Pos.Z), 0, W - 1);
				// Height follows the ground of the nearest cell, clamped into the grid, so mobs
				// step up and down block edges instantly.
				m.Pos.Y = GroundY(gx, gz);
				// Yaw comes from the heading with a half-turn offset added.
				m.Model.Rotation = new Vector3(0, Mathf.Atan2(dir.X, dir.Z) + Mathf.Pi, 0);
			}
		}
		else
		{
			m.IdleTimer -= dt;
			if (m.IdleTimer <= 0f)
			{
				m.Target = PickWanderTarget(m.Realm, m.Pos);
				// A target equal to the start (no valid spot found) has length 0, so the mob waits
				// another second and retries.
				if ((m.Target - m.Pos).LengthSquared() > 0.5f)
				{
					m.Moving = true;
					PlayClip(m, m.MoveClip);
				}
				else
				{
					m.IdleTimer = 1.0f;
				}
			}
		}
		m.Model.Position = m.Pos;
	}

	/// <summary>
	/// Depth-first search returning the first AnimationPlayer found at any depth.
	/// </summary>
	static AnimationPlayer? FindAnimPlayer(Node n)
	{
		foreach (Node c in n.GetChildren())
		{
			if (c is AnimationPlayer ap) return ap;
			var f = FindAnimPlayer(c);
			if (f != null) return f;
		}
		return null;
	}

	static float Frac(float x) => x - Mathf.Floor(x);

	/// <summary>Realm (0..N-1) for a point relative to world center.
	/// Realm 0 is the meadow; the other realms map onto dimensions.</summary>
	int Realm(int dx, int dz)
	{
		if (_n <= 1) return 0;
		if (dx == 0 && dz == 0) return 0;
		float a = Frac(Mathf.Atan2(dz, dx) / Mathf.Tau + 1f);
		return Mathf.Min((int)(a * _n), _n - 1);
	}

	/// <summary>Realm (0..N-1) whose quadrant is currently under the camera.</summary>
	int FacedSector()
	{
		if (_n <= 1) return 0;
		return Mathf.Min((int)(Frac(_angle / Mathf.Tau + 1f) * _n), _n - 1);
	}

	int TopSolid(int x, int z)
	{
		for (int y = H - 1; y >= 0; y--)
		{
			var v = _blocks[x, y, z];
			// Water and lava count as empty, so wet columns report their ground; ice and other
			// blocks count as solid.
			if (v != 0 && v != B(BlockId.Water) && v != B(BlockId.Lava)) return y;
		}
		return -1;
	}

	void Set(int x, int y, int z, BlockId b)
	{
		if (x < 0 || x >= W || y < 0 || y >= H || z < 0 || z >= W) return;
		_blocks[x, y, z] = (ushort)b;
	}

	/// <summary>
	/// Trunk is 4 (or 5 for spruce) blocks. Leaves fill a diamond where |dx|+|dz|+dy ≤ 3 across
	/// layers top-1..top+1, plus a cap at top+2. With surface 10, the trunk spans 11..14 and the
	/// leaf layers at 13 and 14 replace its upper two blocks.
	/// </summary>
	void PlaceTree(int x, int surface, int z, bool spruce)
	{
		int realm = Realm(x - Cx, z - Cz);
		int trunk = spruce ? 5 : 4;
		for (int i = 1; i <= trunk; i++)
			SetInRealm(realm, x, surface + i, z, BlockId.Wood);
		int top = surface + trunk;
		for (int dx = -2; dx <= 2; dx++)
			for (int dz = -2; dz <= 2; dz++)
				for (int dy = 0; dy <= 2; dy++)
				{
					if (Mathf.Abs(dx) + Mathf.Abs(dz) + dy > 3) continue;
					SetInRealm(realm, x + dx, top - 1 + dy, z + dz, BlockId.Leaves);
				}
		SetInRealm(realm, x, top + 1, z, BlockId.Leaves);
	}

	/// <summary>
	/// Adds a cobblestone block and, on even x+z, a stone block above it.
	/// </summary>
	void PlaceRock(int x, int surface, int z)
	{
		Set(x, surface + 1, z, BlockId.Cobblestone);
		if ((x + z) % 2 == 0)
			Set(x, surface + 2, z, BlockId.Stone);
	}

	void BuildChunks()
	{
		var mat = VoxelTextures.CreateMaterial();
		if (mat is ShaderMaterial sm)
			sm.SetShaderParameter("relief", 0f);
		var waterMat = VoxelTextures.CreateWaterMaterial();
		var plantMat = VoxelTextures.CreatePlantMaterial();
		for (int cx = 0; cx < Chunks; cx++)
			for (int cz = 0; cz < Chunks; cz++)
			{
				// Each view reads the shared grid at a 16-column offset and returns 0 outside the
				// world, so faces on the outer border are emitted.
				var source = new View { Blocks = _blocks, Ox = cx * 16, Oz = cz * 16, W = W, H = H };
				var r = GreedyMesher.ToMesh(GreedyMesher.BuildGeometry(source));
				if (r.Mesh == null) continue;
				var mi = new MeshInstance3D
				{
					Mesh = r.Mesh,
					Position = new Vector3(cx * 16, 0, cz * 16)
				};
				// Surface indices come from the mesher; -1 means the chunk has no surface of that
				// kind.
				if (r.SolidSurface >= 0) mi.SetSurfaceOverrideMaterial(r.SolidSurface, mat);
				if (r.FluidSurface >= 0) mi.SetSurfaceOverrideMaterial(r.FluidSurface, waterMat);
				if (r.PlantSurface >= 0) mi.SetSurfaceOverrideMaterial(r.PlantSurface, plantMat);
				_chunkMeshes.Add(mi);
				_vp.AddChild(mi);
			}
	}

	void SetupCamera()
	{
		_cam = new Camera3D
		{
			Fov = Mathf.Clamp(280f / _n, 30f, 70f),
			Far = 50f
		};
		_vp.AddChild(_cam);
		_cam.Position = new Vector3(Cx, _eyeY, Cz);
		_focusSector = DevStartRealm >= 0 ? DevStartRealm : 0;
		// Faces the middle of the sector, (s + 0.5)/_n of a turn; with _n = 9, sector 0 is at
		// about 0.349 rad.
		_angle = Mathf.Tau * ((_focusSector + 0.5f) / _n);
		_holdTimer = HoldTime;
		_advancing = false;
		AimCamera();
	}

	void AimCamera()
	{
		// Looks 10 units out and 2.2 down, tilting the view toward the terrain.
		var target = _cam!.Position + new Vector3(
			Mathf.Cos(_angle) * 10f, -2.2f, Mathf.Sin(_angle) * 10f);
		_cam.LookAt(target, Vector3.Up);
	}

	public override void _Process(double delta)
	{
		// Geometry is not built in _Ready: wait until the node has settled
		// in the tree (skip one idle frame) before building.
		if (!_built)
		{
			if (_bootFrames++ < 1) return;
			BuildWorld();
			_built = true;
			return;
		}
		float dt = (float)delta;
		if (_advancing)
		{
			// glide slowly to the next sector, then linger again
			float diff = Mathf.Wrap(_targetAngle - _angle, -Mathf.Pi, Mathf.Pi);
			float step = AdvanceSpeed * dt;
			if (Mathf.Abs(diff) <= step)
			{
				// Snapping to the target exactly avoids overshoot, then restarts the hold.
				_angle = _targetAngle;
				_advancing = false;
				_holdTimer = HoldTime;
			}
			else _angle += Mathf.Sign(diff) * step;
		}
		else
		{
			_holdTimer -= dt;
			// With a single sector the camera never advances.
			if (_holdTimer <= 0f && _n > 1)
			{
				_focusSector = (_focusSector + 1) % _n;
				_targetAngle = Mathf.Tau * ((_focusSector + 0.5f) / _n);
				_advancing = true;
			}
		}
		if (_cam != null) AimCamera();
		// Weather changes when the view crosses a sector border mid-glide, not when the glide
		// starts.
		UpdateFacedSector(false);
		foreach (var m in _mobs) StepMob(m, dt);
	}

	/// <summary>Applies the realm's weather while the faced quadrant changes.</summary>
	void UpdateFacedSector(bool force)
	{
		int s = FacedSector();
		if (!force && s == _facedSector) return;
		_facedSector = s;
		ApplyRealmWeather(s);
	}

	sealed class MobAgent
	{
		public Node3D Model = null!;
		public int Realm;
		public Vector3 Pos;
		public Vector3 Target;
		public float Speed;
		public bool Moving;
		public float IdleTimer;
		public AnimationPlayer? Anim;
		public string? MoveClip;
		public string? IdleClip;
	}

	/// <summary>
	/// Adapts the shared grid to chunk-local coordinates for the mesher; Ox and Oz are the chunk's
	/// world offset.
	/// </summary>
	sealed class View : GreedyMesher.IChunkView
	{
		public ushort[,,] Blocks = null!;
		public int Ox;
		public int Oz;
		public int W;
		public int H;

		public ushort Get(int x, int y, int z)
		{
			int wx = Ox + x;
			int wz = Oz + z;
			if (wx < 0 || wx >= W || wz < 0 || wz >= W || y < 0 || y >= H) return 0;
			return Blocks[wx, y, wz];
		}
	}

	/// <summary>
	/// Per-sector lighting palette built in BuildMoods; sky colours from it are pushed to the sky
	/// shader.
	/// </summary>
	struct Mood
	{
		public Color SkyTop;
		public Color SkyHorizon;
		public Color GroundHorizon;
		public Color GroundBottom;
		public Color Cloud;
		public Color Fog;
		public Color Sun;
		public Color Ambient;
		public float SunGlow;
		public float SunEnergy;
		public float AmbientEnergy;
	}

	/// <summary>
	/// Per-sector block set for terrain generation; Air in Speckle, Liquid or Accent turns that
	/// feature off.
	/// </summary>
	struct RealmVisual
	{
		public BlockId Surface;
		public BlockId Speckle;
		public BlockId Sub;
		public BlockId Deep;
		public BlockId Liquid;
		public BlockId Accent;
		public bool Meadow;
		public string[] Mobs;
	}
}
