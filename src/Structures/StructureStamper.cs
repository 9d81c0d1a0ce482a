using System.Collections.Generic;
using Godot;
using QubeQraft.Net;

namespace QubeQraft.Structures;

/// <summary>
/// Stawia szablony w świecie przez <see cref="NetSync.ForceEditInDim"/> (wymiar bieżący), więc
/// zmiany idą do klientów i do zapisu jak każda edycja serwera.
/// </summary>
public static class StructureStamper
{
    /// <summary>
    /// Stawia szablon tak, że komórka (x, y, z) ląduje w origin + (x, y, z) (przy yaw 0).
    /// Powietrze szablonu wycina teren tylko przy <paramref name="carve"/> albo w wierszach
    /// y &lt; <paramref name="carveBelowY"/> (podziemne piętra importu); wyżej teren zostaje.
    /// </summary>
    /// <param name="yaw">Ćwierćobroty wokół Y (0..3), jak <see cref="StructureVolume.RotateY"/>.</param>
    /// <returns>Liczba postawionych (niepustych) bloków.</returns>
    public static int Stamp(NetSync net, World.World world, StructureTemplate t, Vector3I origin, int yaw,
        bool carve, int carveBelowY)
    {
        if (net == null || world == null || t == null) return 0;
        var dense = StructureVolume.Decode(t.Palette, t.VolumeRle, t.Size);
        world.BeginBulkEdit();
        try { return StampDense(net, world.Dimension, dense, t.Size, origin, yaw, carve, carveBelowY); }
        finally { world.EndBulkEdit(); }
    }

    /// <summary>
    /// Stawia złożenie WFC: moduł każdego umieszczenia w origin + TileCoord × tileSize, obrócony
    /// o jego Yaw. Klucze bez szablonu w <paramref name="byKey"/> są pomijane.
    /// </summary>
    /// <returns>Liczba postawionych (niepustych) bloków.</returns>
    public static int StampAssembly(NetSync net, World.World world, Dictionary<string, StructureTemplate> byKey,
        List<WfcPlacement> placements, Vector3I origin, Vector3I tileSize, bool carve = false)
    {
        if (net == null || world == null || byKey == null || placements == null) return 0;
        int dim = world.Dimension;
        // Each module is decoded once, however many tiles use it.
        var decoded = new Dictionary<string, ushort[]>();
        int placed = 0;
        world.BeginBulkEdit();
        try
        {
            foreach (var p in placements)
            {
                if (p.TemplateKey == null || !byKey.TryGetValue(p.TemplateKey, out var t) || t == null) continue;
                if (!decoded.TryGetValue(p.TemplateKey, out var dense))
                    decoded[p.TemplateKey] = dense = StructureVolume.Decode(t.Palette, t.VolumeRle, t.Size);
                var at = new Vector3I(origin.X + p.TileCoord.X * tileSize.X,
                    origin.Y + p.TileCoord.Y * tileSize.Y,
                    origin.Z + p.TileCoord.Z * tileSize.Z);
                placed += StampDense(net, dim, dense, t.Size, at, p.Yaw, carve, 0);
            }
        }
        finally { world.EndBulkEdit(); }
        return placed;
    }

    private static int StampDense(NetSync net, int dim, ushort[] dense, Vector3I size, Vector3I origin, int yaw,
        bool carve, int carveBelowY)
    {
        int q = ((yaw % 4) + 4) % 4;
        int placed = 0;
        for (int y = 0; y < size.Y; y++)
        {
            int wy = origin.Y + y;
            // The world is 0..63 high; cells outside it are dropped.
            if (wy < 0 || wy >= World.Chunk.HeightBlocks) continue;
            bool carveRow = carve || y < carveBelowY;
            for (int z = 0; z < size.Z; z++)
                for (int x = 0; x < size.X; x++)
                {
                    ushort id = dense[StructureVolume.Index(x, y, z, size)];
                    if (id == 0 && !carveRow) continue;
                    var c = StructureVolume.RotateCell(x, z, size, q);
                    net.ForceEditInDim(dim, origin.X + c.X, wy, origin.Z + c.Y, id);
                    if (id != 0) placed++;
                }
        }
        return placed;
    }
}
