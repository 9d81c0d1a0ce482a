using System;
using System.Collections.Generic;
using Godot;
using QubeQraft.Mobs;
using QubeQraft.Net;
using QubeQraft.Persistence;
using QubeQraft.Structures;

namespace QubeQraft.World;

/// <summary>
/// Stawia gotowe struktury (szablony z res://data/templates, które nie są modułami WFC) wokół graczy.
/// Świat jest podzielony na kraty <see cref="CellSize"/>; co czwarta krata (deterministycznie z seeda,
/// kraty i wymiaru) dostaje jeden szablon. Gdy gracz podejdzie, struktura jest stawiana przez
/// <see cref="StructureStamper"/> razem ze spawnerami i strefami PZ szablonu (najwyżej jedna na tick).
/// </summary>
public sealed class StructurePlacer
{
    private const float TickInterval = 2.5f;
    private const int CellSize = 256;
    private const int Margin = 32;
    private const uint Occupancy = 4u;
    private const uint Salt = 70913u;
    private const float BuildRadius = 112f;
    private const int ScanRadiusCells = 1;

    private readonly NetSync _net;
    private readonly World _world;
    private readonly MobManager _mobs;
    /// <summary>Kraty już obsłużone (postawione, zastane albo puste), per (kx, kz, wymiar).</summary>
    private readonly HashSet<(int, int, int)> _done = new();
    private float _accum;

    public StructurePlacer(NetSync net, World world, MobManager mobs)
    {
        _net = net;
        _world = world;
        _mobs = mobs;
    }

    public void Tick(Vector3 playerPos, float dt)
    {
        if (_net == null || _world == null || TemplateDb.Count == 0) return;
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
                if (!TrySite(cx, cz, dim, out var t, out int ox, out int oz))
                {
                    _done.Add((cx, cz, dim));
                    continue;
                }
                float mx = ox + t.Size.X * 0.5f, mz = oz + t.Size.Z * 0.5f;
                // Sites out of reach stay open and are tried again when the player comes closer.
                if (new Vector2(playerPos.X - mx, playerPos.Z - mz).Length() > BuildRadius) continue;
                _done.Add((cx, cz, dim));
                if (Place(t, ox, oz, CellHash(_world.BaseSeed, Salt, cx, cz, dim))) return;
            }
    }

    private bool Place(StructureTemplate t, int ox, int oz, uint h)
    {
        var dense = StructureVolume.Decode(t.Palette, t.VolumeRle, t.Size);
        int gy = _world.GroundSurfaceY(ox + t.Size.X / 2, oz + t.Size.Z / 2);
        // Like the builder's import: the GroundY row sits on the terrain; a template that would sink
        // below y 1 stands on the surface instead and carves nothing.
        int oy = gy - t.GroundY;
        bool onSurface = oy < 1;
        if (onSurface) oy = gy;
        var origin = new Vector3I(ox, oy, oz);
        // Chunk data under the whole footprint: the probe and the mob-group spots read it.
        for (int x = ox; x < ox + t.Size.X + 16; x += 16)
            for (int z = oz; z < oz + t.Size.Z + 16; z += 16)
                _world.EnsureDataAround(new Vector3(Mathf.Min(x, ox + t.Size.X - 1), oy, Mathf.Min(z, oz + t.Size.Z - 1)), 0);

        // The highest block of the template is the probe: finding it in place means the structure
        // was stamped in an earlier session.
        for (int i = dense.Length - 1; i >= 0; i--)
        {
            if (dense[i] == 0) continue;
            int x = i % t.Size.X, z = (i / t.Size.X) % t.Size.Z, y = i / (t.Size.X * t.Size.Z);
            if (_world.GetBlock(ox + x, oy + y, oz + z) == dense[i]) return false;
            break;
        }

        int placed = StructureStamper.Stamp(_net, _world, t, origin, 0, false, onSurface ? 0 : t.GroundY);
        int spawners = AddSpawners(t, origin, new Random((int)h));
        int zones = AddZones(t, origin);
        GD.Print($"[structure] '{t.Key}' @ {ox},{oy},{oz} (wymiar {_world.Dimension}): {placed} bl., {spawners} spawnerów, {zones} stref.");
        return placed > 0;
    }

    /// <summary>Spawnery szablonu (punkty i grupy) jak przy ręcznym imporcie w trybie budowniczego.</summary>
    private int AddSpawners(StructureTemplate t, Vector3I origin, Random rng)
    {
        if (_mobs == null) return 0;
        int dim = _world.Dimension;
        int added = 0;
        if (t.Spawns != null)
            foreach (var sp in t.Spawns)
            {
                if (sp?.Keys == null || sp.Keys.Length == 0) continue;
                _mobs.AddSpawner(dim, new Vector3(origin.X + sp.X + 0.5f, origin.Y + sp.Y, origin.Z + sp.Z + 0.5f), sp.Keys, Mathf.Max(10f, sp.Interval));
                added++;
            }
        if (t.MobGroups != null)
            foreach (var g in t.MobGroups)
            {
                if (g?.Keys == null || g.Keys.Length == 0) continue;
                int lo = Mathf.Clamp(g.MinY, 0, t.Size.Y - 1);
                int hi = Mathf.Clamp(Mathf.Min(g.MaxY, t.Size.Y - 1), lo, t.Size.Y - 1);
                int k = 0;
                for (int tries = 0; tries < g.Count * 24 && k < g.Count; tries++)
                {
                    int x = origin.X + rng.Next(t.Size.X);
                    int z = origin.Z + rng.Next(t.Size.Z);
                    for (int y = origin.Y + hi; y >= origin.Y + lo; y--)
                    {
                        if (Blocks.IsSolid(_world.GetBlock(x, y - 1, z)) && _world.GetBlock(x, y, z) == 0 && _world.GetBlock(x, y + 1, z) == 0)
                        {
                            _mobs.AddSpawner(dim, new Vector3(x + 0.5f, y, z + 0.5f), g.Keys, Mathf.Max(10f, g.Interval));
                            k++;
                            added++;
                            break;
                        }
                    }
                }
            }
        return added;
    }

    private int AddZones(StructureTemplate t, Vector3I origin)
    {
        if (t.Zones == null || t.Zones.Length == 0) return 0;
        var meta = WorldMetaStore.Current;
        foreach (var z in t.Zones)
        {
            var sz = new SafeZone
            {
                Name = !string.IsNullOrEmpty(z.Name) ? z.Name : t.Key + " PZ",
                Dimension = _world.Dimension,
                MinX = origin.X + z.MinX, MaxX = origin.X + z.MaxX,
                MinY = origin.Y + z.MinY, MaxY = origin.Y + z.MaxY,
                MinZ = origin.Z + z.MinZ, MaxZ = origin.Z + z.MaxZ,
                Exact = true,
            };
            if (meta != null) (meta.Zones ??= new List<SafeZone>()).Add(sz);
            SafeZoneDb.RegisterWorldZone(sz);
        }
        return t.Zones.Length;
    }

    /// <summary>Szablon i narożnik XZ w kracie (kx, kz) albo false, gdy krata jest pusta.</summary>
    private bool TrySite(int cx, int cz, int dim, out StructureTemplate t, out int ox, out int oz)
    {
        t = null;
        ox = oz = 0;
        uint h = CellHash(_world.BaseSeed, Salt, cx, cz, dim);
        if (h % Occupancy != 0u) return false;
        int room = CellSize - 2 * Margin;
        // Fixed key order keeps the choice the same in every session.
        var list = new List<StructureTemplate>();
        foreach (var s in TemplateDb.All)
            if (!s.IsModule && s.Size.X > 0 && s.Size.Y > 0 && s.Size.Z > 0 && s.Size.X <= room && s.Size.Z <= room)
                list.Add(s);
        if (list.Count == 0) return false;
        list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        t = list[(int)((h >> 20) % (uint)list.Count)];
        ox = cx * CellSize + Margin + (int)((h >> 4) % (uint)(room - t.Size.X + 1));
        oz = cz * CellSize + Margin + (int)((h >> 12) % (uint)(room - t.Size.Z + 1));
        // The spawn area around (0, 0) stays clear, and nothing is stood in the sea.
        if (new Vector2(ox + t.Size.X * 0.5f, oz + t.Size.Z * 0.5f).Length() < 96f) return false;
        if (_world.GroundSurfaceY(ox + t.Size.X / 2, oz + t.Size.Z / 2) <= _world.SeaLevel) return false;
        return true;
    }

    /// <summary>Hash mieszający seed mapy, sól, kratę i wymiar (wspólny z DungeonPlacer).</summary>
    internal static uint CellHash(long baseSeed, uint salt, int cx, int cz, int dim)
    {
        unchecked
        {
            uint a = (uint)baseSeed ^ salt;
            a = (a ^ (uint)cx * 0x9E3779B1u) * 0x85EBCA6Bu;
            a = (a ^ (uint)cz * 0xC2B2AE35u) * 0x27D4EB2Fu;
            a = (a ^ (uint)dim * 0x165667B1u) * 0x85EBCA6Bu;
            a ^= a >> 15;
            a *= 0x2C1B3C6Du;
            a ^= a >> 13;
            return a;
        }
    }
}
