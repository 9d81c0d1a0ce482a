using System;

namespace QubeQraft.World;

/// <summary>
/// Kolumna 16×64×16 bloków z metadanymi opadania płynów. Bez silnika: generator i mesher
/// czytają ją także na wątkach roboczych. Zapisy i odczyty poza zakresem są ignorowane
/// (odczyt daje powietrze).
/// </summary>
public sealed class Chunk
{
    public const int SizeBlocks = 16;
    public const int HeightBlocks = 64;

    public ChunkCoord Coord { get; }
    public int OriginX => Coord.X * SizeBlocks;
    public int OriginZ => Coord.Z * SizeBlocks;

    /// <summary>Bloki w układzie <see cref="Index"/>.</summary>
    public ushort[] Raw { get; } = new ushort[SizeBlocks * HeightBlocks * SizeBlocks];
    /// <summary>Opadanie płynu na komórkę (0 = pełna wysokość), ten sam układ co Raw.</summary>
    public byte[] RawFluidDrop { get; } = new byte[SizeBlocks * HeightBlocks * SizeBlocks];

    /// <summary>Zmieniony od ostatniej siatki.</summary>
    public bool Dirty { get; set; } = true;

    public Chunk(ChunkCoord coord) => Coord = coord;

    public static int Index(int x, int y, int z) => (y * SizeBlocks + z) * SizeBlocks + x;

    private static bool InRange(int x, int y, int z) =>
        (uint)x < SizeBlocks && (uint)y < HeightBlocks && (uint)z < SizeBlocks;

    public ushort GetBlock(int x, int y, int z) => InRange(x, y, z) ? Raw[Index(x, y, z)] : (ushort)0;

    /// <summary>Nowy blok zeruje opadanie płynu w komórce.</summary>
    public void SetBlock(int x, int y, int z, ushort id)
    {
        if (!InRange(x, y, z)) return;
        int i = Index(x, y, z);
        Raw[i] = id;
        RawFluidDrop[i] = 0;
        Dirty = true;
    }

    public void SetFluidDrop(int x, int y, int z, byte drop)
    {
        if (!InRange(x, y, z)) return;
        RawFluidDrop[Index(x, y, z)] = drop;
        Dirty = true;
    }

    /// <summary>Wszystko na powietrze (przed ponowną generacją w miejscu).</summary>
    internal void ClearAll()
    {
        Array.Clear(Raw);
        Array.Clear(RawFluidDrop);
        Dirty = true;
    }
}
