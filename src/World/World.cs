using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using QubeQraft.Core;

namespace QubeQraft.World;

/// <summary>
/// Streaming dei chunk attorno al viewer entro ViewDistance (distanza Chebyshev), mesh greedy
/// costruite su thread di lavoro e applicate a budget sul thread principale, edit per dimensione
/// e simulazione di acqua e lava.
/// </summary>
public partial class World : Node3D, IFluidGrid
{
    [Export] public int ViewDistance = 6;
    private int GenBudget = 2, MeshBudget = 4, MeshApplyBudget = 3, UnloadBudget = 4, FluidBudget = 256;

    private const double FluidTickInterval = 0.15; // s tra tick acqua (~6/s)
    private const double LavaTickInterval = 0.9;   // s tra tick lava (piu' lento dell'acqua)
    private double _fluidTickAccum, _lavaTickAccum;
    private FluidSimulator _fluid;

    // Spruzzo (SOLO VISIVO, mai sulla simulazione): una piccola esplosione di particelle dove
    // la simulazione genera nuovo fluido.
    private readonly System.Collections.Generic.Dictionary<Vector3I, ulong> _lastSplash = new();
    private const ulong SplashCooldownMs = 350UL; // non riesplodere nello stesso punto
    private int _splashesThisTick;                // cap per tick nei picchi grossi
    private const int MaxSplashesPerTick = 6;

    // Profondita' dei batch di edit: dentro un batch niente rimesh immediato ne' risveglio dei
    // fluidi per ogni edit; i chunk restano dirty e li rimesha lo streaming.
    private int _bulkEditDepth;

    private WorldGenerator _generator;
    private ShaderMaterial _material;
    private ShaderMaterial _waterMaterial;
    private ShaderMaterial _lavaMaterial, _portalMaterial, _plantMaterial;
    private Node3D _viewer;

    private readonly Dictionary<ChunkCoord, Chunk> _chunks = new();
    private readonly Dictionary<ChunkCoord, StaticBody3D> _renderNodes = new();
    private readonly HashSet<ChunkCoord> _meshing = new();
    private readonly ConcurrentQueue<MeshJob> _meshDone = new();

    // Seed e tema dimensionali, nell'istanza World.
    private long _seed = 1337, _baseSeed = 1337;
    private Dictionary<Vector3I, ushort> _edits = new();
    private Dictionary<long, List<Vector3I>> _editIndex = new(); // ChunkKey -> edit (overlay per chunk)
    private readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<Vector3I, ushort>> _dimEdits = new();

    public bool Active = true;

    private WorldTheme _theme;
    public WorldTheme Theme => _theme;
    private int _dimension; // dimensione corrente
    private int _genId; // generazione attiva; i task stale (post-switch) sono scartati

    // Hub: zona protetta attorno al centro (HubX, HubZ), in ogni dimensione tranne la 0.
    public const int HubX = 8, HubZ = 8;           // centro-hub in OGNI mondo
    public SignStore Signs;                        // segnali con testo, nell'istanza

    public long Seed => _seed;
    public long BaseSeed => _baseSeed;
    public int Dimension => _dimension;          // dimensione corrente
    public bool IsDimensionHubProtected(int x, int z) => IsHubProtectedInDim(_dimension, x, z);
    // Protezione anti-distruzione del rettangolo dell'hub nella dimensione indicata.
    public bool IsHubProtectedInDim(int dim, int x, int z)
    {
        if (dim == 0) return false; // overworld: non protetto
        // The rectangle spans x from 6 to 11 and z from 6 to 12, both ends included, around (8,
        // 8).
        return x >= HubX - 2 && x <= HubX + 3 && z >= HubZ - 2 && z <= HubZ + 4;
    }

    public string BiomeAt(int wx, int wz) => _generator?.BiomeName(wx, wz) ?? "forest";

    public void SwitchDimension(int dim, long seed, WorldTheme theme, Vector3 around)
    {
        // The outgoing dimension's live edit dictionary is stored by reference before the swap, so
        // edits made since the last switch are not lost.
        _dimEdits[_dimension] = _edits;
        // The key list is copied first because UnloadChunk removes entries from _chunks, and
        // removing from a dictionary while enumerating its keys would throw.
        foreach (var k in new List<ChunkCoord>(_chunks.Keys)) UnloadChunk(k);
        _meshing.Clear();
        _fluid?.Clear();
        _lastSplash.Clear();
        ClearPlacedText();
        // Bumping the generation makes every mesh task still running for the old dimension land
        // with a stale Gen, and DrainFinishedMeshes drops it instead of drawing old terrain into
        // the new world.
        _genId++;
        _dimension = dim;
        _theme = theme;
        _seed = seed;
        _generator = new WorldGenerator((int)seed, theme);
        // A dimension visited for the first time gets an empty edit set, stored back into
        // _dimEdits so later switches and saves see the same instance.
        if (!_dimEdits.TryGetValue(dim, out var e)) _dimEdits[dim] = e = new System.Collections.Generic.Dictionary<Vector3I, ushort>();
        _edits = e;
        // The per-chunk index must match the new _edits before PreloadAround generates chunks,
        // because ApplyOverlayTo reads only the index.
        RebuildEditIndex();
        // Runs after the generator, theme and edits are swapped, so the preloaded chunks belong to
        // the new dimension.
        PreloadAround(around, 2); // sincrono: chunk e mesh pronti al ritorno
    }

    public override void _Ready()
    {
        _generator = new WorldGenerator((int)_seed, _theme);
        _material = VoxelTextures.CreateMaterial();
        _waterMaterial = VoxelTextures.CreateWaterMaterial();
        _lavaMaterial = VoxelTextures.CreateLavaMaterial();
        _portalMaterial = VoxelTextures.CreatePortalMaterial();
        _plantMaterial = VoxelTextures.CreatePlantMaterial();
        ApplyVisualQuality();
        // Mobile: budget ridotti per non saturare il thread principale.
        if (OS.HasFeature("mobile")) { GenBudget = 1; MeshBudget = 2; MeshApplyBudget = 1; UnloadBudget = 2; }
    }

    public void SetViewer(Node3D viewer) => _viewer = viewer;

    // Parametri shader dei materiali secondo impostazioni, preset di qualita' e stile visivo.
    public void ApplyVisualQuality()
    {
        VisualStyle.Params style = VisualStyle.Current;
        _material?.SetShaderParameter("detail", Settings.VoxelDetail ? 1f : 0f);
        _material?.SetShaderParameter("surf_rough", style.Roughness);
        float relief = Settings.QualityPreset switch
        {
            0 => 0.25f,
            1 => 0.4f,
            2 => 0.55f,
            3 => 0.8f,
            _ => 1f,
        };
        _material?.SetShaderParameter("relief", relief);
        float rich = GraphicsQuality.Tier >= 4 ? 1f : 0f;
        _material?.SetShaderParameter("relief_rich", rich);
        _material?.SetShaderParameter("micro_spec", rich);
        _waterMaterial?.SetShaderParameter("water_rich", rich);
        _plantMaterial?.SetShaderParameter("plant_rich", GraphicsQuality.Tier >= 2 ? 1f : 0f);
        _waterMaterial?.SetShaderParameter("fancy", Settings.FancyWater ? 1f : 0f);
        _waterMaterial?.SetShaderParameter("deep_tint", style.WaterDeep);
        _waterMaterial?.SetShaderParameter("refl_top", style.SkyTop);
        _waterMaterial?.SetShaderParameter("refl_horizon", style.SkyHorizon);
        _plantMaterial?.SetShaderParameter("plant_tint", style.FoliageTint);
        _lavaMaterial?.SetShaderParameter("fancy", Settings.FancyWater ? 1f : 0f);
        _lavaMaterial?.SetShaderParameter("emission_strength", 2.4f * style.LavaGlow);
    }

    public void SetWaterNight(float n) => _waterMaterial?.SetShaderParameter("night", n);

    public void SetSunUniforms(Vector3 dir, float day)
    {
        _material?.SetShaderParameter("sun_dir_w", dir);
        _material?.SetShaderParameter("sun_day", day);
        _waterMaterial?.SetShaderParameter("sun_dir_w", dir);
    }

    public void SetSeed(long seed)
    {
        _seed = seed;
        _baseSeed = seed;
        _generator = new WorldGenerator((int)seed, _theme);
    }

    public void SetSeed(long seed, WorldTheme theme)
    {
        _theme = theme;
        SetSeed(seed);
    }

    private FluidSimulator Fluid
    {
        get
        {
            if (_fluid == null)
            {
                // Created lazily on first use, so the simulator is built only when a tick or an
                // edit first needs it.
                _fluid = new FluidSimulator(this, 0, 10, 265, 11, 9, 0, 64, 7, 3)
                {
                    // Spruzzi visivi sugli eventi di spawn della simulazione.
                    OnSpawn = OnFluidSpawn
                };
            }
            return _fluid;
        }
    }
    private void OnFluidSpawn(Vector3I p, ushort id, bool fromAbove)
    {
        // The per-tick cap is reset by both the water tick and the lava tick in _Process.
        if (!Settings.VoxelDetail || _splashesThisTick >= MaxSplashesPerTick) return;
        ushort below = GetBlock(p.X, p.Y - 1, p.Z);
        // A pour only counts when the fluid falls onto something that is neither air nor the two
        // fluid ids checked here.
        bool pour = fromAbove && below != Blocks.Air && below != 10 && below != 265;
        // Diradamento: se non e' un versamento dall'alto, esplode solo un evento su cinque.
        if (!pour && _lastSplash.Count % 5 != 0) return;
        ulong now = Time.GetTicksMsec();
        // The same block cannot splash again within 350 ms.
        if (_lastSplash.TryGetValue(p, out ulong prev) && now - prev < SplashCooldownMs) return;
        _lastSplash[p] = now;
        // Pruning only removes entries older than the cooldown, so the map stays bounded without
        // losing live cooldowns.
        if (_lastSplash.Count > 512) PruneSplashes(now);
        _splashesThisTick++;
        SpawnFluidSplash(new Vector3(p.X + 0.5f, p.Y + 0.15f, p.Z + 0.5f), id, pour);
    }
    private void PruneSplashes(ulong now)
    {
        List<Vector3I> dead = new();
        foreach (var kv in _lastSplash)
            if (now - kv.Value >= SplashCooldownMs) dead.Add(kv.Key);
        foreach (Vector3I k in dead) _lastSplash.Remove(k);
    }
    private void SpawnFluidSplash(Vector3 pos, ushort id, bool big)
    {
        bool lava = id == 265;
        Color c = lava ? new Color(1f, 0.55f, 0.18f) : new Color(0.85f, 0.93f, 1f);
        var m = new StandardMaterial3D { VertexColorUseAsAlbedo = true };
        if (lava)
        {
            m.EmissionEnabled = true;
            m.Emission = c;
            m.EmissionEnergyMultiplier = 2.5f;
        }
        int amount = big ? 14 : 5;
        float speed = big ? 2.6f : 1.2f;
        var fx = new CpuParticles3D
        {
            TopLevel = true,
            Emitting = true,
            OneShot = true,
            Explosiveness = 0.85f,
            Amount = amount,
            Lifetime = big ? 0.9 : 0.55,
            Mesh = new BoxMesh { Size = Vector3.One * (big ? 0.07f : 0.05f), Material = m },
            Direction = Vector3.Up,
            Spread = big ? 55f : 35f,
            Gravity = new Vector3(0f, -9.8f, 0f),
            InitialVelocityMin = speed * 0.45f,
            InitialVelocityMax = speed,
            Color = c,
        };
        AddChild(fx, false);
        fx.GlobalPosition = pos;
        // The timer frees the emitter after its particles are done; IsInstanceValid guards against
        // a node already freed, for example by a dimension switch.
        GetTree().CreateTimer(big ? 1.6 : 1.1).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(fx)) fx.QueueFree();
        };
    }

    // Scrive un blocco fluido; con drop != 0 registra anche il metadato di caduta nel chunk.
    public bool SetFluidBlock(int x, int y, int z, ushort id, byte drop = 0)
    {
        // SetBlock fails outside the height range or in an unloaded chunk; the drop is then not
        // written either.
        if (!SetBlock(x, y, z, id)) return false;
        if (drop != 0)
        {
            // FloorDiv keeps negative coordinates in the right chunk: x = -1 gives chunk -1 and
            // local 15.
            int ccx = FloorDiv(x, 16), ccz = FloorDiv(z, 16);
            if (_chunks.TryGetValue(new ChunkCoord(ccx, ccz), out var ch))
                ch.SetFluidDrop(x - ccx * 16, y, z - ccz * 16, drop);
        }
        return true;
    }
    public bool IsFluidSource(int x, int y, int z) => Fluid.IsSource(x, y, z);

    public override void _Process(double delta)
    {
        if (_viewer == null || !Active) return;

        ChunkCoord center = WorldToChunk(_viewer.GlobalPosition);
        StreamChunks(center);
        DrainFinishedMeshes();
        _fluidTickAccum += delta;
        // The accumulator resets to zero rather than subtracting the interval, so after a long
        // frame the extra time is dropped and no catch-up ticks run.
        if (_fluidTickAccum >= FluidTickInterval)
        {
            _fluidTickAccum = 0;
            _splashesThisTick = 0;
            Fluid.StepRing(FluidBudget, false);
        }
        _lavaTickAccum += delta;
        // Lava runs on its own slower clock, but it goes through the same simulator and the same
        // FluidBudget.
        if (_lavaTickAccum >= LavaTickInterval)
        {
            _lavaTickAccum = 0;
            _splashesThisTick = 0;
            Fluid.StepRing(FluidBudget, true);
        }
    }

    // Applica sul thread principale le mesh pronte dai task, al massimo MeshApplyBudget per frame.
    // Scarta i risultati di una generazione precedente, di chunk scaricati o gia' di nuovo dirty.
    private void DrainFinishedMeshes()
    {
        int applied = 0;
        while (applied < MeshApplyBudget && _meshDone.TryDequeue(out MeshJob job))
        {
            // Removed before the staleness checks, so a chunk whose result is thrown away can
            // still be dispatched again.
            _meshing.Remove(job.Coord);
            if (job.Failed) continue;
            // Results from the previous dimension are discarded without counting against
            // MeshApplyBudget.
            if (job.Gen != _genId) continue; // task dimensione precedente
            if (!_chunks.TryGetValue(job.Coord, out Chunk chunk)) continue;
            // When a chunk was edited after its snapshot was taken, the result is outdated; Dirty
            // is set again, so streaming sends a fresh mesh job later.
            if (chunk.Dirty) continue; // nel frattempo modificato: scarta, ridisegno successivo
            ApplyMesh(job.Coord, job.Geo);
            applied++;
        }
    }

    // Generazione e mesh a budget per frame.
    private void StreamChunks(ChunkCoord center)
    {
        int generated = 0, meshed = 0;

        // Dall'interno verso i bordi: prima i chunk vicini al viewer.
        for (int d = 0; d <= ViewDistance; d++)
        {
            for (int dz = -d; dz <= d; dz++)
            {
                for (int dx = -d; dx <= d; dx++)
                {
                    // Only the outline of square ring d is handled, so chunks are visited in
                    // growing Chebyshev distance. Ring 2, for example, holds 16 chunks and skips
                    // the 9 inside it.
                    if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != d) continue; // solo il bordo del quadrato
                    ChunkCoord coord = new ChunkCoord(center.X + dx, center.Z + dz);

                    if (!_chunks.ContainsKey(coord))
                    {
                        if (generated < GenBudget)
                        {
                            GenerateChunk(coord);
                            generated++;
                        }
                        // A missing chunk past the generation budget is skipped for this frame and
                        // picked up by a later _Process call.
                        continue;
                    }

                    // A chunk already in _meshing is not dispatched again until its result is
                    // drained.
                    if (_chunks[coord].Dirty && !_meshing.Contains(coord) && meshed < MeshBudget)
                    {
                        DispatchMesh(coord);
                        meshed++;
                    }
                }
            }
        }

        // Scarica al massimo UnloadBudget chunk per frame, solo quelli oltre ViewDistance+1 (zona di isteresi).
        for (int i = 0; i < UnloadBudget; i++)
        {
            // Each pass takes the first far chunk it finds. With ViewDistance 6, chunks stay
            // loaded up to distance 7, so moving back and forth across one chunk border does not
            // reload them.
            ChunkCoord? far = null;
            foreach (var coord in _chunks.Keys)
            {
                // Breaking out right away avoids changing _chunks while enumerating it; the unload
                // happens after the loop.
                if (coord.ChebyshevDistance(center) > ViewDistance + 1) { far = coord; break; }
            }
            if (far == null) break;
            UnloadChunk(far.Value);
        }
    }

    private void GenerateChunk(ChunkCoord coord)
    {
        Chunk chunk = new Chunk(coord);
        _generator.Generate(chunk);
        // The player's edits go onto the freshly generated terrain before the chunk becomes
        // visible or is meshed.
        ApplyOverlayTo(chunk);
        _chunks[coord] = chunk;
        // Neighbours are marked dirty too: their border faces were built while this chunk was
        // absent, and those faces need to be re-culled against the new blocks.
        MarkDirty(coord);
        MarkDirty(coord.North);
        MarkDirty(coord.South);
        MarkDirty(coord.East);
        MarkDirty(coord.West);
    }

    // Copia raw del chunk + bordi e lancia il mesher su un thread di lavoro (Task.Run, niente await).
    private void DispatchMesh(ChunkCoord coord)
    {
        if (!_chunks.TryGetValue(coord, out Chunk chunk)) return;
        ChunkSnapshot snap = Snapshot(coord, chunk);

        // Dirty is cleared before the task starts, so an edit made while the task runs sets it
        // again and the result is rejected on drain.
        chunk.Dirty = false;
        _meshing.Add(coord);
        // The generation is captured on the main thread; the task must not read _genId, which may
        // change before it finishes.
        int gen = _genId;
        // The task only reads the cloned arrays in snap and enqueues into a concurrent queue; all
        // scene-tree changes stay in ApplyMesh on the main thread.
        Task.Run(() =>
        {
            // A failed job still comes back, so the coord leaves _meshing on drain.
            try
            {
                var geo = GreedyMesher.BuildGeometry(snap);
                _meshDone.Enqueue(new MeshJob { Coord = coord, Geo = geo, Gen = gen });
            }
            catch (System.Exception) { _meshDone.Enqueue(new MeshJob { Coord = coord, Gen = gen, Failed = true }); }
        });
    }

    // Mesh sincrona sul thread principale.
    private void BuildMeshSync(ChunkCoord coord)
    {
        if (!_chunks.TryGetValue(coord, out Chunk chunk)) return;
        ChunkSnapshot snap = Snapshot(coord, chunk);
        chunk.Dirty = false;
        ApplyMesh(coord, GreedyMesher.BuildGeometry(snap));
    }

    // Main thread: è l'unico posto che tocca il rendering.
    private void ApplyMesh(ChunkCoord coord, GreedyMesher.Geometry geo)
    {
        if (!_chunks.TryGetValue(coord, out Chunk chunk)) return;
        GreedyMesher.Result res = GreedyMesher.ToMesh(geo);

        if (!_renderNodes.TryGetValue(coord, out StaticBody3D body))
        {
            body = new StaticBody3D { Name = $"Chunk_{coord.X}_{coord.Z}" };
            body.Position = new Vector3(chunk.OriginX, 0, chunk.OriginZ);
            body.AddChild(new MeshInstance3D { Name = "Mesh" });
            body.AddChild(new CollisionShape3D { Name = "Collision" });
            AddChild(body);
            _renderNodes[coord] = body;
        }

        MeshInstance3D meshInstance = body.GetNode<MeshInstance3D>("Mesh");
        CollisionShape3D collision = body.GetNode<CollisionShape3D>("Collision");

        meshInstance.Mesh = res.Mesh;
        if (res.Mesh != null)
        {
            if (res.SolidSurface >= 0) meshInstance.SetSurfaceOverrideMaterial(res.SolidSurface, _material);
            if (res.FluidSurface >= 0) meshInstance.SetSurfaceOverrideMaterial(res.FluidSurface, _waterMaterial);
            if (res.LavaSurface >= 0) meshInstance.SetSurfaceOverrideMaterial(res.LavaSurface, _lavaMaterial);
            if (res.PortalSurface >= 0) meshInstance.SetSurfaceOverrideMaterial(res.PortalSurface, _portalMaterial);
            if (res.PlantSurface >= 0) meshInstance.SetSurfaceOverrideMaterial(res.PlantSurface, _plantMaterial);
        }
        collision.Shape = res.Shape;

        PropRenderer.Populate(body, chunk, this);
    }

    private ChunkSnapshot Snapshot(ChunkCoord coord, Chunk chunk)
    {
        // Fluid drop metadata is cloned the same way as block data, so the worker never reads
        // arrays the main thread can still change.
        byte[] DropOf(ChunkCoord c) => _chunks.TryGetValue(c, out Chunk ch) ? (byte[])ch.RawFluidDrop.Clone() : null;
        return new ChunkSnapshot(
            (ushort[])chunk.Raw.Clone(),
            Borde(coord.West), Borde(coord.East), Borde(coord.North), Borde(coord.South),
            (byte[])chunk.RawFluidDrop.Clone(),
            DropOf(coord.West), DropOf(coord.East), DropOf(coord.North), DropOf(coord.South));
    }

    // Copia dei blocchi di un chunk vicino, null se non caricato.
    private ushort[] Borde(ChunkCoord c) => _chunks.TryGetValue(c, out Chunk ch) ? (ushort[])ch.Raw.Clone() : null;

    private sealed class ChunkSnapshot : GreedyMesher.IChunkView
    {
        private readonly ushort[] _c, _w, _e, _n, _s;
        private readonly byte[] _dc, _dw, _de, _dn, _ds;

        public ChunkSnapshot(ushort[] c, ushort[] w, ushort[] e, ushort[] n, ushort[] s, byte[] dc,
                             byte[] dw, byte[] de, byte[] dn, byte[] ds)
        {
            _c = c; _w = w; _e = e; _n = n; _s = s;
            _dc = dc; _dw = dw; _de = de; _dn = dn; _ds = ds;
        }

        // Diagonal neighbours are not copied: x and z both outside 0..15 read as air.
        private static bool Corner(int x, int z) =>
            (x < 0 || x >= Chunk.SizeBlocks) && (z < 0 || z >= Chunk.SizeBlocks);

        public ushort Get(int x, int y, int z)
        {
            // Above or below the column reads as air, so top and bottom faces are always emitted.
            if (y < 0 || y >= Chunk.HeightBlocks) return Blocks.Air;
            if (Corner(x, z)) return Blocks.Air;
            // Outside the central chunk, the facing border column of the neighbour is read: x -1
            // maps to column 15 of the west chunk. A neighbour that is not loaded reads as air.
            if (x < 0) return _w != null ? _w[Chunk.Index(15, y, z)] : Blocks.Air;
            if (x >= Chunk.SizeBlocks) return _e != null ? _e[Chunk.Index(0, y, z)] : Blocks.Air;
            if (z < 0) return _n != null ? _n[Chunk.Index(x, y, 15)] : Blocks.Air;
            if (z >= Chunk.SizeBlocks) return _s != null ? _s[Chunk.Index(x, y, 0)] : Blocks.Air;
            return _c[Chunk.Index(x, y, z)];
        }

        public byte FluidDrop(int x, int y, int z)
        {
            if (y < 0 || y >= Chunk.HeightBlocks || Corner(x, z)) return 0;
            // Ai bordi si legge il metadato del chunk vicino, 0 se non caricato.
            if (x < 0) return _dw != null ? _dw[Chunk.Index(15, y, z)] : (byte)0;
            if (x >= Chunk.SizeBlocks) return _de != null ? _de[Chunk.Index(0, y, z)] : (byte)0;
            if (z < 0) return _dn != null ? _dn[Chunk.Index(x, y, 15)] : (byte)0;
            if (z >= Chunk.SizeBlocks) return _ds != null ? _ds[Chunk.Index(x, y, 0)] : (byte)0;
            return _dc[Chunk.Index(x, y, z)];
        }
    }

    private struct MeshJob
    {
        public ChunkCoord Coord;
        public GreedyMesher.Geometry Geo;
        public int Gen;
        public bool Failed;
    }

    private void UnloadChunk(ChunkCoord coord)
    {
        if (_renderNodes.TryGetValue(coord, out StaticBody3D body))
        {
            body.QueueFree();
            _renderNodes.Remove(coord);
        }
        _chunks.Remove(coord);
        _meshing.Remove(coord);
    }

    private void MarkDirty(ChunkCoord coord)
    {
        if (_chunks.TryGetValue(coord, out Chunk chunk)) chunk.Dirty = true;
    }

    // ---- API pubblica ----

    /// <summary>
    /// Divisione in Floor (divide verso -inf) — la divisione intera C# di x/16 e' troncata
    /// verso zero: su x negativo darebbe il chunk sbagliato.
    /// </summary>
    public static int FloorDiv(int a, int b) => (a < 0) ? -((-a + b - 1) / b) : a / b;

    public static ChunkCoord WorldToChunk(Vector3 pos)
    {
        int wx = Mathf.FloorToInt(pos.X);
        int wz = Mathf.FloorToInt(pos.Z);
        return new ChunkCoord(FloorDiv(wx, Chunk.SizeBlocks), FloorDiv(wz, Chunk.SizeBlocks));
    }

    /// <summary>Diagnostica di caricamento: chunk in memoria, renderizzati, centro caricato, dimensione.</summary>
    public string LoadDiag(Vector3 pos)
    {
        var cc = WorldToChunk(pos);
        return $"data={_chunks.Count} render={_renderNodes.Count} center={_chunks.ContainsKey(cc)} "
            + $"dim={Dimension} active={Active} vd={ViewDistance}";
    }

    /// <summary>Chunk della posizione + 4 vicini gia' renderizzati.</summary>
    public bool VisualsReadyAround(Vector3 pos)
    {
        var cc = WorldToChunk(pos);
        return _renderNodes.ContainsKey(cc)
            && _renderNodes.ContainsKey(new ChunkCoord(cc.X + 1, cc.Z))
            && _renderNodes.ContainsKey(new ChunkCoord(cc.X - 1, cc.Z))
            && _renderNodes.ContainsKey(new ChunkCoord(cc.X, cc.Z + 1))
            && _renderNodes.ContainsKey(new ChunkCoord(cc.X, cc.Z - 1));
    }

    /// <summary>Blocco in coordinate mondo; aria fuori altezza o in chunk non caricati.</summary>
    public ushort GetBlock(int wx, int wy, int wz)
    {
        if (wy < 0 || wy >= Chunk.HeightBlocks) return Blocks.Air;

        int cx = FloorDiv(wx, Chunk.SizeBlocks);
        int cz = FloorDiv(wz, Chunk.SizeBlocks);
        ChunkCoord coord = new ChunkCoord(cx, cz);

        if (!_chunks.TryGetValue(coord, out Chunk chunk)) return Blocks.Air;
        return chunk.GetBlock(wx - cx * Chunk.SizeBlocks, wy, wz - cz * Chunk.SizeBlocks);
    }

    /// <summary>SetBlock locale: marca dirty il chunk e i vicini sul bordo; false se il chunk non e' caricato.</summary>
    public bool SetBlock(int wx, int wy, int wz, ushort id)
    {
        // Out-of-height writes are rejected before any chunk lookup.
        if (wy < 0 || wy >= Chunk.HeightBlocks) return false;

        int cx = FloorDiv(wx, Chunk.SizeBlocks);
        int cz = FloorDiv(wz, Chunk.SizeBlocks);
        ChunkCoord coord = new ChunkCoord(cx, cz);

        if (!_chunks.TryGetValue(coord, out Chunk chunk)) return false;

        int lx = wx - cx * Chunk.SizeBlocks;
        int lz = wz - cz * Chunk.SizeBlocks;
        chunk.SetBlock(lx, wy, lz, id);
        MarkDirty(coord);
        // An edit on a chunk border changes which faces the neighbour shows, so that neighbour is
        // remeshed too. Interior edits touch only this chunk.
        if (lx == 0) MarkDirty(coord.West);
        if (lx == Chunk.SizeBlocks - 1) MarkDirty(coord.East);
        if (lz == 0) MarkDirty(coord.North);
        if (lz == Chunk.SizeBlocks - 1) MarkDirty(coord.South);

        return true;
    }

    public void RefreshPropsAt(int wx, int wz) => MarkDirty(new ChunkCoord(FloorDiv(wx, Chunk.SizeBlocks), FloorDiv(wz, Chunk.SizeBlocks)));

    public bool ApplyEdit(int wx, int wy, int wz, ushort id)
    {
        if (wy < 0 || wy >= Chunk.HeightBlocks) return false;

        Vector3I key = new Vector3I(wx, wy, wz);
        // The index gets an entry only for a new key; overwriting an existing edit does not add a
        // duplicate to the chunk's list.
        if (!_edits.ContainsKey(key)) IndexAdd(key);
        // The edit is recorded even when the chunk is not loaded; ApplyOverlayTo applies it when
        // the chunk is generated.
        _edits[key] = id;

        bool changed = SetBlock(wx, wy, wz, id);

        // Rimuovendo la base (blocco non solido), una pianta appena sopra si rompe anch'essa.
        // NON durante un batch bulk: il batch salta questo controllo per edit.
        if (changed && _bulkEditDepth == 0 && !Blocks.IsSolid(id) && wy + 1 < Chunk.HeightBlocks
            && Blocks.IsPlant(GetBlock(wx, wy + 1, wz)))
            ApplyEdit(wx, wy + 1, wz, Blocks.Air);

        // Outside a batch, the change is visible in the same frame instead of waiting for the
        // threaded stream. Fluids next to the edit are woken.
        if (changed && _bulkEditDepth == 0) { RemeshTouchedNow(wx, wz); Fluid.Touch(wx, wy, wz); }
        return changed;
    }

    // Bulk: sospende il rimesh immediato e il risveglio dei fluidi per edit.
    public void BeginBulkEdit() => _bulkEditDepth++;
    /// <summary>
    /// Clamped at zero, so an extra End cannot push the depth negative and turn off immediate
    /// remeshing for good.
    /// </summary>
    public void EndBulkEdit() { if (_bulkEditDepth > 0) _bulkEditDepth--; }

    // Edit per una dimensione specifica. Dim attiva -> ApplyEdit normale; altra dim -> solo
    // salvataggio in _dimEdits, senza rendering/fluidi/rimesh.
    public bool ApplyEditInDim(int dim, int wx, int wy, int wz, ushort id)
    {
        if (wy < 0 || wy >= Chunk.HeightBlocks) return false;
        if (dim == _dimension) return ApplyEdit(wx, wy, wz, id);
        if (!_dimEdits.TryGetValue(dim, out System.Collections.Generic.Dictionary<Vector3I, ushort> e))
            _dimEdits[dim] = e = new System.Collections.Generic.Dictionary<Vector3I, ushort>();
        // Edits to another dimension skip the chunk index; RebuildEditIndex creates that index
        // when the dimension becomes active.
        e[new Vector3I(wx, wy, wz)] = id;
        return true;
    }

    /// Edit in un punto per una dimensione specifica, senza cambiare dim attiva:
    /// _edits per la dim corrente, _dimEdits per le altre, miss -> 0 (nessuna generazione qui).
    public ushort EditAtInDim(int dim, int x, int y, int z) =>
        (dim == _dimension ? _edits : _dimEdits.TryGetValue(dim, out var e) ? e : null) is { } t
        && t.TryGetValue(new Vector3I(x, y, z), out ushort v) ? v : Blocks.Air;

    /// <summary>
    /// Remesh del chunk + 4 vicini subito, senza aspettare drain/MeshApplyBudget.
    /// </summary>
    private void RemeshTouchedNow(int wx, int wz)
    {
        int cx = FloorDiv(wx, Chunk.SizeBlocks);
        int cz = FloorDiv(wz, Chunk.SizeBlocks);
        ChunkCoord coord = new ChunkCoord(cx, cz);
        RemeshNow(coord);
        RemeshNow(coord.West);
        RemeshNow(coord.East);
        RemeshNow(coord.North);
        RemeshNow(coord.South);
    }
    private void RemeshNow(ChunkCoord coord)
    {
        // A chunk already being meshed on a worker is skipped; it stays dirty, so the worker's
        // result is discarded later and streaming builds it again.
        if (_chunks.TryGetValue(coord, out Chunk chunk) && chunk.Dirty && !_meshing.Contains(coord))
            BuildMeshSync(coord);
    }


    public void ImportEdits(int[] xs, int[] ys, int[] zs, int[] ids)
    {
        if (xs == null) return;
        // Only the common length of the four arrays is imported; extra items in longer arrays are
        // ignored.
        int n = Mathf.Min(xs.Length, Mathf.Min(ys.Length, Mathf.Min(zs.Length, ids.Length)));
        for (int i = 0; i < n; i++)
        {
            var k = new Vector3I(xs[i], ys[i], zs[i]);
            if (!_edits.ContainsKey(k)) IndexAdd(k);
            _edits[k] = (ushort)ids[i];
            SetBlock(xs[i], ys[i], zs[i], (ushort)ids[i]);
        }
        // Remeshing waits until every edit is written, so each chunk is built once with the final
        // data instead of once per edit.
        for (int i = 0; i < n; i++) { RemeshTouchedNow(xs[i], zs[i]); Fluid.Touch(xs[i], ys[i], zs[i]); } // dopo il commit di tutti
    }

    public void EditsSnapshot(out int[] xs, out int[] ys, out int[] zs, out int[] ids)
    {
        int n = _edits.Count;
        xs = new int[n]; ys = new int[n]; zs = new int[n]; ids = new int[n];
        int i = 0;
        foreach (var kv in _edits)
        {
            xs[i] = kv.Key.X; ys[i] = kv.Key.Y; zs[i] = kv.Key.Z; ids[i] = kv.Value; i++;
        }
    }

    // Solo gli edit entro radius (in X e Z) dal punto dato, non tutto il mondo modificato.
    public void EditsSnapshotNear(int cx, int cz, int radius, out int[] xs, out int[] ys, out int[] zs, out int[] ids)
    {
        var tmp = new List<(Vector3I k, ushort v)>();
        foreach (var kv in _edits)
            if (Mathf.Abs(kv.Key.X - cx) <= radius && Mathf.Abs(kv.Key.Z - cz) <= radius)
                tmp.Add((kv.Key, kv.Value));
        xs = new int[tmp.Count]; ys = new int[tmp.Count]; zs = new int[tmp.Count]; ids = new int[tmp.Count];
        for (int i = 0; i < tmp.Count; i++) { xs[i] = tmp[i].k.X; ys[i] = tmp[i].k.Y; zs[i] = tmp[i].k.Z; ids[i] = tmp[i].v; }
    }

    // Edits per-dimensione: ogni dim ha il proprio _edits; prima di leggere
    // si riallinea _dimEdits[_dimension] con _edits.
    public int[] EditedDimensions()
    {
        // _edits can be replaced or changed since the last switch, so the current dimension's
        // entry is refreshed before the keys are read.
        _dimEdits[_dimension] = _edits; // sync di sicurezza
        var dims = new int[_dimEdits.Count];
        _dimEdits.Keys.CopyTo(dims, 0);
        return dims;
    }
    public void EditsSnapshotForDim(int dim, out int[] xs, out int[] ys, out int[] zs, out int[] ids)
    {
        if (dim == _dimension) _dimEdits[_dimension] = _edits; // sync
        if (!_dimEdits.TryGetValue(dim, out var src)) src = new Dictionary<Vector3I, ushort>();
        int n = src.Count;
        xs = new int[n]; ys = new int[n]; zs = new int[n]; ids = new int[n];
        int i = 0;
        foreach (var kv in src)
        {
            xs[i] = kv.Key.X; ys[i] = kv.Key.Y; zs[i] = kv.Key.Z; ids[i] = kv.Value; i++;
        }
    }
    public void ImportEditsForDim(int dim, int[] xs, int[] ys, int[] zs, int[] ids)
    {
        if (xs == null) return;
        if (dim == _dimension) { ImportEdits(xs, ys, zs, ids); return; }
        int n = Mathf.Min(xs.Length, Mathf.Min(ys.Length, Mathf.Min(zs.Length, ids.Length)));
        // The dictionary replaces that dimension's edits entirely instead of merging with them.
        var e = new Dictionary<Vector3I, ushort>(xs.Length);
        for (int i = 0; i < n; i++)
            e[new Vector3I(xs[i], ys[i], zs[i])] = (ushort)ids[i];
        _dimEdits[dim] = e;
    }

    /// <summary>
    /// cx goes in the high 32 bits and cz, cast through uint so negative values don't sign-extend,
    /// in the low 32 bits. (1, -1) gives 0x1_FFFFFFFF.
    /// </summary>
    private static long ChunkKey(int cx, int cz) => ((long)cx << 32) | (uint)cz;

    /// <summary>
    /// Indice per chunk su _edits, mantenuto in lockstep con le mutazioni di _edits
    /// (ApplyEdit/RevertRegion/ImportEdits/RebuildEditIndex/SwitchDimension): l'overlay di un
    /// chunk legge solo i suoi edit invece di scansionarli tutti.
    /// </summary>
    private void IndexAdd(Vector3I p)
    {
        long k = ChunkKey(FloorDiv(p.X, Chunk.SizeBlocks), FloorDiv(p.Z, Chunk.SizeBlocks));
        if (!_editIndex.TryGetValue(k, out List<Vector3I> l)) _editIndex[k] = l = new List<Vector3I>();
        l.Add(p);
    }
    private void IndexRemove(Vector3I p)
    {
        long k = ChunkKey(FloorDiv(p.X, Chunk.SizeBlocks), FloorDiv(p.Z, Chunk.SizeBlocks));
        // An empty list is removed, so TryGetValue in ApplyOverlayTo also means there are edits in
        // that chunk.
        if (_editIndex.TryGetValue(k, out List<Vector3I> l)) { l.Remove(p); if (l.Count == 0) _editIndex.Remove(k); }
    }
    private void RebuildEditIndex()
    {
        _editIndex.Clear();
        foreach (var p in _edits.Keys) IndexAdd(p);
    }

    // Overlay edits: applicabile sia per un chunk gia' attivo sia per uno appena generato;
    // solo gli edit che toccano quel chunk.
    private void ApplyOverlayTo(Chunk chunk)
    {
        if (_edits.Count == 0) return;
        if (!_editIndex.TryGetValue(ChunkKey(chunk.Coord.X, chunk.Coord.Z), out List<Vector3I> inChunk)) return;
        foreach (var p in inChunk)
            if (p.Y >= 0 && p.Y < Chunk.HeightBlocks)
                chunk.SetBlock(p.X - chunk.OriginX, p.Y, p.Z - chunk.OriginZ, _edits[p]);
    }

    // Solo dati, non tocca il rendering: i chunk generati qui restano dirty per il normale
    // _process -> mesh threaded.
    public void EnsureDataAround(Vector3 pos, int radius)
    {
        ChunkCoord c = WorldToChunk(pos);
        for (int dz = -radius; dz <= radius; dz++) for (int dx = -radius; dx <= radius; dx++)
        {
            var ch = new ChunkCoord(c.X + dx, c.Z + dz);
            if (!_chunks.ContainsKey(ch)) GenerateChunk(ch);
        }
    }

    // Ripristino deterministico (/revert): rimuove gli edit nel volume, rigenera i
    // chunk toccati dalla base pura e riapplica gli edit superstiti.
    public int RevertRegion(Vector3I min, Vector3I max)
    {
        var ops = new List<Vector3I>();
        foreach (var k in _edits.Keys)
            if (k.X >= min.X && k.X <= max.X && k.Y >= min.Y && k.Y <= max.Y && k.Z >= min.Z && k.Z <= max.Z) ops.Add(k);
        // Edits are gathered first and removed afterwards, because _edits cannot change while its
        // keys are being enumerated.
        foreach (var k in ops) { _edits.Remove(k); IndexRemove(k); }
        // rigenera solo i chunk caricati dentro il volume: il resto non e' toccato
        int cx0 = FloorDiv(min.X, Chunk.SizeBlocks), cx1 = FloorDiv(max.X, Chunk.SizeBlocks);
        int cz0 = FloorDiv(min.Z, Chunk.SizeBlocks), cz1 = FloorDiv(max.Z, Chunk.SizeBlocks);
        for (int cz = cz0; cz <= cz1; cz++) for (int cx = cx0; cx <= cx1; cx++)
        {
            var coord = new ChunkCoord(cx, cz);
            if (_chunks.TryGetValue(coord, out Chunk ch))
            {
                // The chunk is regenerated in place from the seed, and the remaining edits are
                // laid back on top, so only edits inside the volume are undone.
                _generator.Generate(ch);
                ApplyOverlayTo(ch);
                // Neighbours are remeshed too, because the regenerated border blocks change their
                // faces.
                MarkDirty(coord); MarkDirty(coord.West); MarkDirty(coord.East); MarkDirty(coord.North); MarkDirty(coord.South);
            }
        }
        return ops.Count;
    }

    // Primo blocco solido dall'alto nella colonna; 32 se la colonna e' vuota o non caricata.
    public int GetSurfaceY(int wx, int wz)
    {
        // The scan starts at 63, so blocks above that height are not seen by this search.
        for (int y = 63; y >= 0; y--)
        {
            // Returns the height you stand at, one above the solid block: a top block at 40 gives
            // 41.
            if (Blocks.IsSolid(GetBlock(wx, y, wz))) return y + 1; // in piedi SOPRA il blocco che vedi
        }
        return 32;
    }

    public bool IsColumnLoaded(int wx, int wz) => _chunks.ContainsKey(new ChunkCoord(FloorDiv(wx, Chunk.SizeBlocks), FloorDiv(wz, Chunk.SizeBlocks)));

    /// <summary>
    /// Bounds XZ di tutti gli edit della dimensione indicata. False se la dimensione
    /// non ha edit.
    /// </summary>
    public bool TryGetEditBoundsXZ(int dim, out Vector2I min, out Vector2I max)
    {
        var d = dim == _dimension ? _edits : _dimEdits.TryGetValue(dim, out var e) ? e : null;
        min = default; max = default;
        if (d == null || d.Count == 0) return false;
        int mnX = int.MaxValue, mnZ = int.MaxValue, mxX = int.MinValue, mxZ = int.MinValue;
        foreach (var k in d.Keys)
        {
            if (k.X < mnX) mnX = k.X;
            if (k.X > mxX) mxX = k.X;
            if (k.Z < mnZ) mnZ = k.Z;
            if (k.Z > mxZ) mxZ = k.Z;
        }
        min = new Vector2I(mnX, mnZ);
        max = new Vector2I(mxX, mxZ);
        return true;
    }

    public int GroundSurfaceY(int wx, int wz) => (_generator?.SurfaceHeight(wx, wz) ?? 31) + 1;
    public int SeaLevel => _generator?.SeaLevel ?? 26;
    public int FloorBelow(int wx, int wz, int startY)
    {
        // startY is capped at 63 like GetSurfaceY; -1 means no solid block below.
        for (int y = Mathf.Min(startY, 63); y >= 0; y--)
            if (Blocks.IsSolid(GetBlock(wx, y, wz))) return y + 1;
        return -1;
    }

    /// <summary>
    /// Blocco solido piu' alto con due blocchi d'aria sopra; -1 se prima si incontra fluido o nulla.
    /// </summary>
    private int GroundTop(int wx, int wz)
    {
        // Stops at 61 so the two air checks at y+1 and y+2 stay at or below 63, and at 1 so y 0 is
        // never returned.
        for (int y = 61; y >= 1; y--)
        {
            ushort b = GetBlock(wx, y, wz);
            if (b == Blocks.Air) continue;
            // Hitting either of these block ids before solid ground rejects the whole column.
            if (b == 5 || b == 6) return -1;
            // Otherwise the first non-air block from the top decides the whole column.
            return Blocks.IsSolid(b) && GetBlock(wx, y + 1, wz) == Blocks.Air && GetBlock(wx, y + 2, wz) == Blocks.Air ? y : -1;
        }
        return -1;
    }

    /// <summary>Punto di spawn su terreno reale, cercato ad anelli crescenti attorno a (wx, wz).</summary>
    public Vector3 FindSafeSpawn(int wx, int wz)
    {
        for (int r = 0; r < 16; r++)
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                {
                    // Rings of growing radius, as in StreamChunks, so the nearest valid column is
                    // found first.
                    if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != r) continue;
                    int y = GroundTop(wx + dx, wz + dz);
                    // The 1.1 offset puts the player just above the ground block, so the spawn
                    // does not start inside it.
                    if (y >= 0) return new Vector3(wx + dx + 0.5f, y + 1.1f, wz + dz + 0.5f);
                }
        return new Vector3(wx + 0.5f, 32f, wz + 0.5f); // nessun punto sicuro nel raggio
    }

    /// <summary>
    /// Prepara chunk + mesh attorno a un punto in modo sincrono, cosi' l'area e' visibile
    /// subito.
    /// </summary>
    public void PreloadAround(Vector3 pos, int radius)
    {
        ChunkCoord c = WorldToChunk(pos);
        for (int dz = -radius; dz <= radius; dz++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                ChunkCoord coord = new ChunkCoord(c.X + dx, c.Z + dz);
                if (!_chunks.ContainsKey(coord)) GenerateChunk(coord);
            }
        // Meshing waits until every chunk in the square is generated, so inner chunks see their
        // neighbours' data; edge chunks still see missing outer neighbours as air.
        for (int dz = -radius; dz <= radius; dz++)
            for (int dx = -radius; dx <= radius; dx++)
                BuildMeshSync(new ChunkCoord(c.X + dx, c.Z + dz)); // mesh sincrona di tutti
    }
}
