namespace QubeQraft.Dungeons;

using System;
using System.Collections.Generic;
using Godot;
using QubeQraft.Mobs;
using QubeQraft.Net;
using QubeQraft.World;

/// <summary>
/// Automatyczne lochy świata. Świat jest podzielony na kraty <see cref="CellSize"/>; co trzecia krata
/// (deterministycznie z seeda, kraty i wymiaru) dostaje loch wybrany wg SpawnWeight spośród definicji
/// dopuszczonych w wymiarze. Gdy gracz podejdzie, loch jest budowany przez <see cref="DungeonGenerator"/>
/// (najwyżej jeden na tick); już zbudowany rozpoznaje <see cref="DungeonGenerator.AlreadyBuilt"/>.
/// </summary>
public sealed class DungeonPlacer
{
    private const float TickInterval = 2.5f;
    /// <summary>Rozmiar kraty (XZ, bloki).</summary>
    private const int CellSize = 192;
    /// <summary>Odstęp narożnika lochu od brzegu kraty; z drugiej strony zostaje jeszcze miejsce na ciąg pokoi.</summary>
    private const int Margin = 24;
    private const int ChainRoom = 64;
    private const uint Occupancy = 3u;
    private const uint Salt = 48611u;
    /// <summary>Loch powstaje, gdy gracz jest bliżej niż tyle bloków od wejścia.</summary>
    private const float BuildRadius = 96f;
    private const int ScanRadiusCells = 1;
    /// <summary>Zasięg /dungeon locate w kratach (8 × 192 ≈ 1500 bloków).</summary>
    private const int PredictRadiusCells = 8;

    private readonly NetSync _net;
    private readonly World _world;
    private readonly MobManager _mobs;
    /// <summary>Kraty już zbudowane albo bez lochu, per (kx, kz, wymiar).</summary>
    private readonly HashSet<(int, int, int)> _done = new();
    private float _accum;

    public DungeonPlacer(NetSync net, World world, MobManager mobs)
    {
        _net = net;
        _world = world;
        _mobs = mobs;
    }

    public void Tick(Vector3 playerPos, float dt)
    {
        if (_net == null || _world == null || DungeonDb.Dungeons.Count == 0) return;
        _accum += dt;
        if (_accum < TickInterval) return;
        _accum = 0f;

        int dim = _world.Dimension;
        int pcx = Mathf.FloorToInt(playerPos.X / CellSize);
        int pcz = Mathf.FloorToInt(playerPos.Z / CellSize);
        for (int dz = -ScanRadiusCells; dz <= ScanRadiusCells; dz++)
            for (int dx = -ScanRadiusCells; dx <= ScanRadiusCells; dx++)
            {
                int cx = pcx + dx, cz = pcz + dz;
                if (_done.Contains((cx, cz, dim))) continue;
                if (!TrySite(cx, cz, dim, out var def, out int ox, out int oz))
                {
                    _done.Add((cx, cz, dim));
                    continue;
                }
                var centre = EntranceCentre(def, ox, oz);
                // Sites out of reach stay open and are tried again when the player comes closer.
                if (new Vector2(playerPos.X - centre.X, playerPos.Z - centre.Y).Length() > BuildRadius) continue;
                _done.Add((cx, cz, dim));
                if (BuildAt(def, ox, oz)) return;
            }
    }

    /// <summary>Najbliższy loch automatyczny (zbudowany lub nie) w bieżącym wymiarze; pos = środek wejścia na gruncie.</summary>
    public bool TryPredictNearest(Vector3 from, out DungeonDefinition def, out Vector3 pos)
    {
        def = null;
        pos = Vector3.Zero;
        if (_world == null || DungeonDb.Dungeons.Count == 0) return false;
        int dim = _world.Dimension;
        int pcx = Mathf.FloorToInt(from.X / CellSize);
        int pcz = Mathf.FloorToInt(from.Z / CellSize);
        float best = float.MaxValue;
        for (int dz = -PredictRadiusCells; dz <= PredictRadiusCells; dz++)
            for (int dx = -PredictRadiusCells; dx <= PredictRadiusCells; dx++)
            {
                if (!TrySite(pcx + dx, pcz + dz, dim, out var d, out int ox, out int oz)) continue;
                var c = EntranceCentre(d, ox, oz);
                float dist = new Vector2(from.X - c.X, from.Z - c.Y).Length();
                if (dist >= best) continue;
                best = dist;
                def = d;
                pos = new Vector3(c.X, _world.GroundSurfaceY(c.X, c.Y), c.Y);
            }
        return def != null;
    }

    private bool BuildAt(DungeonDefinition def, int ox, int oz)
    {
        _world.EnsureDataAround(new Vector3(ox, 0, oz), 1);
        int floorY = DungeonGenerator.FloorYFor(_world, def, ox, oz, out int surfaceY);
        if (DungeonGenerator.AlreadyBuilt(_world, def, ox, floorY, oz)) return false;
        int placed;
        _world.BeginBulkEdit();
        try
        {
            placed = DungeonGenerator.Build(_net, _world, _mobs, def, ox, floorY, oz, surfaceY, out _, out _);
        }
        finally
        {
            _world.EndBulkEdit();
        }
        GD.Print($"[dungeon] '{def.Key}' @ {ox},{floorY},{oz} (wymiar {_world.Dimension}): {placed} bl.");
        return placed > 0;
    }

    /// <summary>Narożnik lochu w kracie (kx, kz) albo false, gdy krata jest pusta.</summary>
    private bool TrySite(int cx, int cz, int dim, out DungeonDefinition def, out int ox, out int oz)
    {
        def = null;
        ox = oz = 0;
        uint h = StructurePlacer.CellHash(_world.BaseSeed, Salt, cx, cz, dim);
        if (h % Occupancy != 0u) return false;
        def = Pick(dim, h);
        if (def == null || DungeonDb.GetSegment(def.EntranceSegment) == null) return false;
        int span = CellSize - 2 * Margin - ChainRoom;
        ox = cx * CellSize + Margin + (int)((h >> 4) % (uint)span);
        oz = cz * CellSize + Margin + (int)((h >> 14) % (uint)span);
        // The spawn area around (0, 0) stays clear.
        if (new Vector2(ox, oz).Length() < 96f) return false;
        // A surface dungeon or an entrance shaft under the sea would flood.
        if ((def.Placement == "surface" || def.SurfaceEntrance)
            && DungeonGenerator.GroundMedian(_world, def, ox, oz) <= _world.SeaLevel) return false;
        return true;
    }

    private static Vector2I EntranceCentre(DungeonDefinition def, int ox, int oz)
    {
        var e = DungeonDb.GetSegment(def.EntranceSegment);
        return new Vector2I(ox + Math.Max(3, e?.Width ?? 7) / 2, oz + Math.Max(3, e?.Length ?? 7) / 2);
    }

    /// <summary>Definicja wg wag SpawnWeight spośród dopuszczonych w wymiarze (kolejność kluczy stała).</summary>
    private static DungeonDefinition Pick(int dim, uint h)
    {
        var list = new List<DungeonDefinition>();
        foreach (var d in DungeonDb.Dungeons)
            if (d.EligibleIn(dim)) list.Add(d);
        if (list.Count == 0) return null;
        list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        double total = 0;
        foreach (var d in list) total += Math.Max(0.0001f, d.SpawnWeight);
        double r = ((h >> 20) % 4096u) / 4096d * total;
        foreach (var d in list)
        {
            r -= Math.Max(0.0001f, d.SpawnWeight);
            if (r <= 0d) return d;
        }
        return list[list.Count - 1];
    }
}
