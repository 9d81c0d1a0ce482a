/*
 * Copies every block of an inclusive world box, read through the getBlock callback, into a dense
 * array in StructureVolume.Index order. It rejects boxes that are too large or that hold only air.
 * It then packs the array with StructureVolume.Encode into a new template whose GroundY is 0.
 */
using System;
using Godot;

namespace QubeQraft.Structures;

/// <summary>Zrzut prostopadłościanu świata (min..max włącznie) do <see cref="StructureTemplate"/>.</summary>
public static class StructureCapture
{
    /// <summary>Limit komórek zrzutu (jak przy imporcie Tibii).</summary>
    private const long MaxCells = 24_000_000L;

    /// <exception cref="ArgumentException">Brak klucza, odwrócone rogi, za duży albo pusty obszar.</exception>
    public static StructureTemplate Capture(Func<int, int, int, ushort> getBlock, Vector3I min, Vector3I max,
        string key, string displayName, string author, bool isModule, string tileSet = null)
    {
        if (getBlock == null) throw new ArgumentException("brak źródła bloków", nameof(getBlock));
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("pusty klucz szablonu", nameof(key));
        if (max.X < min.X || max.Y < min.Y || max.Z < min.Z)
            throw new ArgumentException("róg max leży przed rogiem min", nameof(max));
        // Corners are inclusive, so min.X 2 and max.X 5 give a width of 4.
        var size = new Vector3I(max.X - min.X + 1, max.Y - min.Y + 1, max.Z - min.Z + 1);
        // The product is taken as long so that huge boxes are caught by the limit instead of
        // wrapping; for example, 300×64×300 is 5,760,000 cells and passes.
        long cells = (long)size.X * size.Y * size.Z;
        if (cells > MaxCells)
            throw new ArgumentException($"obszar za duży ({cells:N0} komórek, limit {MaxCells:N0})");

        var dense = new ushort[cells];
        bool any = false;
        // The loop order matches Index, with X innermost, so the writes walk the dense array in
        // order.
        for (int y = 0; y < size.Y; y++)
            for (int z = 0; z < size.Z; z++)
                for (int x = 0; x < size.X; x++)
                {
                    ushort id = getBlock(min.X + x, min.Y + y, min.Z + z);
                    dense[StructureVolume.Index(x, y, z, size)] = id;
                    if (id != 0) any = true;
                }
        if (!any) throw new ArgumentException("zaznaczenie jest puste (samo powietrze)");

        StructureVolume.Encode(dense, out var palette, out var rle);
        return new StructureTemplate
        {
            Key = key,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? key : displayName,
            Author = author,
            TileSet = string.IsNullOrWhiteSpace(tileSet) ? null : tileSet,
            IsModule = isModule,
            Size = size,
            Palette = palette,
            VolumeRle = rle,
            GroundY = 0,
        };
    }
}
