/*
 * Places template structures, solved with a WFC solver, on a grid of 224-block cells around the
 * player, keyed by cell X, cell Z and world dimension. Tick adds up frame time and, every 2.5
 * seconds, scans the 3x3 cells around the player's cell. It stops after the first cell that
 * actually stamps, so at most one structure is built per scan. A cell goes into _built once it is
 * settled: it has no plan, it was already stamped, the solver returned nothing, or it was stamped
 * now. A cell that is too far from the player or too low is left out and tried again on a later
 * scan.
 */
using System.Collections.Generic;
using Godot;
using QubeQraft.Net;
using QubeQraft.Structures;

namespace QubeQraft.World;

/// <summary>
/// Rozmieszcza szablonowe struktury (WFC) wokół gracza. Działa w kratach komórek; gdy gracz
/// jest w pobliżu niezbudowanej kraty, jej plan WFC jest budowany, najwyżej jedna krata
/// co kilka sekund.
/// </summary>
public sealed class TemplateStructurePlacer
{
    private const float TickInterval = 2.5f;
    private const int ScanRadiusCells = 1;
    private const float CellSize = 224f;

    private readonly NetSync _net;
    private readonly World _world;
    private readonly HashSet<(int, int, int)> _built = new();
    private float _accum;

    public TemplateStructurePlacer(NetSync net, World world)
    {
        _net = net;
        _world = world;
    }

    public void Tick(Vector3 playerPos, float dt)
    {
        if (_net == null || _world == null || TileSetDb.Sets.Count == 0 || TemplateDb.Count == 0) return;
        _accum += dt;
        if (_accum < TickInterval) return;
        _accum = 0f;

        int dim = _world.Dimension;
        // Floor division keeps negative positions in the right cell, e.g. X=500 gives cell 2 and
        // X=-10 gives cell -1.
        int pcx = Mathf.FloorToInt(playerPos.X / CellSize);
        int pcz = Mathf.FloorToInt(playerPos.Z / CellSize);

        for (int dz = -ScanRadiusCells; dz <= ScanRadiusCells; dz++)
        for (int dx = -ScanRadiusCells; dx <= ScanRadiusCells; dx++)
        {
            int cx = pcx + dx, cz = pcz + dz;
            if (_built.Contains((cx, cz, dim))) continue;
            if (TryBuildCell(cx, cz, dim, playerPos))
                return;
        }
    }

    private bool TryBuildCell(int cx, int cz, int dim, Vector3 playerPos)
    {
        var planOpt = TemplatePlanner.PlanCell(
            _world.BaseSeed, cx, cz, dim, TileSetDb.Sets, TemplateDb.Get);
        if (!planOpt.HasValue)
        {
            _built.Add((cx, cz, dim));
            return false;
        }
        var plan = planOpt.Value;

        float dxW = playerPos.X - plan.OriginXZ.X;
        float dzW = playerPos.Z - plan.OriginXZ.Y;
        // The plan origin must be within one cell size of the player in XZ, or the cell is retried
        // later.
        if (new Vector2(dxW, dzW).Length() > CellSize) return false;

        _world.EnsureDataAround(new Vector3(plan.OriginXZ.X, 0, plan.OriginXZ.Y), 1);

        int originY = _world.GroundSurfaceY(plan.OriginXZ.X, plan.OriginXZ.Y) + plan.Set.YOffset;
        // A ground-based origin at height 2 or lower is not marked, so it is retried later.
        if (originY <= 2)
        {
            return false;
        }

        // Each axis is tile count times tile size, e.g. 3 tiles of 7 blocks give 21 blocks.
        var footprint = new Vector3I(
            plan.GridTiles.X * plan.TileSize.X,
            plan.GridTiles.Y * plan.TileSize.Y,
            plan.GridTiles.Z * plan.TileSize.Z);
        var origin = new Vector3I(plan.OriginXZ.X, originY, plan.OriginXZ.Y);

        if (plan.Set.YOffset >= 0 && AlreadyStamped(origin, footprint))
        {
            _built.Add((cx, cz, dim));
            return false;
        }

        var placements = WfcSolver.Solve(plan.Modules, plan.GridTiles, plan.Seed, plan.Options);
        if (placements.Count == 0)
        {
            _built.Add((cx, cz, dim));
            return false;
        }

        var byKey = new Dictionary<string, StructureTemplate>();
        foreach (var m in plan.Modules)
            if (!byKey.ContainsKey(m.Key)) byKey[m.Key] = m;

        StructureStamper.StampAssembly(_net, _world, byKey, placements, origin, plan.TileSize,
            plan.Set.Carve);
        _built.Add((cx, cz, dim));
        return true;
    }

    private bool AlreadyStamped(Vector3I origin, Vector3I footprint)
    {
        for (int dz = 0; dz < footprint.Z; dz++)
        for (int dx = 0; dx < footprint.X; dx++)
        {
            // Columns whose ground rises above the origin height are skipped; in the other
            // columns, any solid block at the origin height counts as an earlier stamp.
            if (_world.GroundSurfaceY(origin.X + dx, origin.Z + dz) > origin.Y) continue;
            var b = _world.GetBlock(origin.X + dx, origin.Y, origin.Z + dz);
            if (Blocks.IsSolid(b)) return true;
        }
        return false;
    }
}
