using System;
using Godot;
using QubeQraft.Net;
using QubeQraft.Mobs;
using QubeQraft.Dungeons;
using QubeQraft.Core;
namespace QubeQraft.World;

/// <summary>
/// Environment population driver. Every <see cref="ScanInterval"/> seconds it visits each
/// player position in the current dimension. For each one it lets the
/// <see cref="DungeonPlacer"/>, <see cref="StructurePlacer"/> and
/// <see cref="TemplateStructurePlacer"/> tick, and it samples a few surface spots for
/// mycelium spread.
/// </summary>

[Godot.ScriptPath("res://src/World/WorldPopulationDriver.cs")]
public sealed partial class WorldPopulationDriver : Godot.Node
{
    // Seconds between scans around the players.
    private const float ScanInterval = 2.5f;
    private NetSync _net;
    private QubeQraft.World.World _world;
    private readonly System.Random _rng = new System.Random();
    // Mycelium spreads onto mustard soil next to mycelium over time. Number of random
    // surface samples per player per scan, and the block-offset window they are taken in.
    private const int MyceliumScanRadius = 7;
    private const int MyceliumSamples = 10;
    public DungeonPlacer Dungeon => _dungeon;
    private DungeonPlacer _dungeon;
    private StructurePlacer _structure;
    private TemplateStructurePlacer _template;
    private float _accum;

    public void Setup(NetSync net, QubeQraft.World.World world, MobManager mobs)
    {
        _net = net;
        _world = world;
        _dungeon = new DungeonPlacer(net, world, mobs);
        _structure = new StructurePlacer(net, world, mobs);
        _template = new TemplateStructurePlacer(net, world);
    }

    public override void _PhysicsProcess(double delta)
    {
        // Nothing runs until Setup has been called.
        if (_net == null || _world == null) return;
        // In builder mode nothing is placed and the mycelium does not spread.
        if (GameConfig.BuilderMode) return;
        _accum += (float)delta;
        if (_accum < ScanInterval) return;
        // Overshoot past the interval is dropped, and each placer is told exactly ScanInterval
        // elapsed.
        _accum = 0f;
        int dim = _world.Dimension;
        foreach (var kv in _net.PlayerPositionsInDim(dim))
        {
            var pos = kv.Value;
            _dungeon.Tick(pos, ScanInterval);
            _structure.Tick(pos, ScanInterval);
            _template.Tick(pos, ScanInterval);
            TickMycelium(pos);
        }
    }

    // At random surface spots around a player, a mustard soil block touching mycelium
    // converts to mycelium with the dimension's MyceliumSpread chance per sample.
    private void TickMycelium(Godot.Vector3 pos)
    {
        int dim = _world.Dimension;
        float spread = DimensionDb.ByIndex(dim)?.MyceliumSpread ?? 0f;
        // An unknown dimension or a zero chance means no sampling at all.
        if (spread <= 0f) return;
        int bx0 = Mathf.FloorToInt(pos.X), by0 = Mathf.FloorToInt(pos.Y), bz0 = Mathf.FloorToInt(pos.Z);
        for (int s = 0; s < MyceliumSamples; s++)
        {
            // The upper bound of Next is exclusive, so offsets run from -7 to 7, a 15 by 15
            // square.
            int x = bx0 + _rng.Next(-MyceliumScanRadius, MyceliumScanRadius + 1);
            int z = bz0 + _rng.Next(-MyceliumScanRadius, MyceliumScanRadius + 1);
            int ty = Int32.MinValue;
            // Scans from 4 blocks above the player's block down to 10 below, 15 levels at most,
            // and never reaches y 0 or lower.
            for (int y = by0 + 4; y >= by0 - 10 && y > 0; y--)
                if (_world.GetBlock(x, y, z) != 0 && _world.GetBlock(x, y + 1, z) == 0) { ty = y; break; }
            if (ty == Int32.MinValue || _world.GetBlock(x, ty, z) != 2) continue; // only mustard soil
            // Only the four horizontal neighbours at the same height count; blocks above, below or
            // diagonal do not.
            if (_world.GetBlock(x + 1, ty, z) != 24 && _world.GetBlock(x - 1, ty, z) != 24 &&
                _world.GetBlock(x, ty, z + 1) != 24 && _world.GetBlock(x, ty, z - 1) != 24) continue;
            // NextDouble is in [0, 1), so a chance of 0.05 converts about 1 sample in 20, and a
            // chance of 1 or more always converts.
            if (_rng.NextDouble() > spread) continue;
            _net.ForceEditInDim(dim, x, ty, z, 24); // mustard → mycelium
        }
    }
}
