using System.Collections.Generic;
using Godot;

namespace QubeQraft.World;

/// <summary>
/// Strefa ochronna (bez walki i obrażeń) w jednym wymiarze. Granice włącznie; Exact = prostokąt,
/// inaczej ośmiokąt ze ściętymi rogami. Zapisywana w WorldMeta.Zones (właściwości).
/// </summary>
public sealed class SafeZone
{
    public string Name { get; set; }
    public int Dimension { get; set; }
    public int MinX { get; set; }
    public int MaxX { get; set; }
    public int MinY { get; set; }
    public int MaxY { get; set; }
    public int MinZ { get; set; }
    public int MaxZ { get; set; }
    public bool Exact { get; set; }

    /// <summary>Czy komórka bloku leży w strefie (bez sprawdzania wymiaru).</summary>
    internal bool ContainsCell(int x, int y, int z)
    {
        if (x < MinX || x > MaxX || y < MinY || y > MaxY || z < MinZ || z > MaxZ) return false;
        if (Exact) return true;
        // Octagon: each corner is cut off along a 45° line about 0.29 of the shorter side in.
        int cut = Mathf.RoundToInt(Mathf.Min(MaxX - MinX + 1, MaxZ - MinZ + 1) * 0.29f);
        int ex = System.Math.Min(x - MinX, MaxX - x);
        int ez = System.Math.Min(z - MinZ, MaxZ - z);
        return ex + ez >= cut;
    }
}

/// <summary>Strefy ochronne bieżącego świata (z WorldMeta i z postawionych szablonów).</summary>
public static class SafeZoneDb
{
    private static readonly List<SafeZone> _world = new List<SafeZone>();

    /// <summary>Wszystkie strefy, w kolejności rejestracji.</summary>
    public static IEnumerable<SafeZone> All => _world;
    public static IReadOnlyList<SafeZone> WorldZones => _world;

    public static bool Contains(int dim, float x, float y, float z)
    {
        int bx = Mathf.FloorToInt(x), by = Mathf.FloorToInt(y), bz = Mathf.FloorToInt(z);
        foreach (var zone in _world)
            if (zone.Dimension == dim && zone.ContainsCell(bx, by, bz)) return true;
        return false;
    }

    public static void RegisterWorldZone(SafeZone zone)
    {
        if (zone != null && !_world.Contains(zone)) _world.Add(zone);
    }

    public static bool RemoveWorldZone(SafeZone zone) => _world.Remove(zone);

    public static void ClearWorldZones() => _world.Clear();
}
