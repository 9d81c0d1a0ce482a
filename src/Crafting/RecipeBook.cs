using System.Collections.Generic;
using QubeQraft.Items;

namespace QubeQraft.Crafting;

/// <summary>
/// Wszystkie przepisy i dopasowanie siatki 3×3 ekwipunku. Wzór kształtny pasuje w dowolnym
/// miejscu siatki (porównywany jest prostokąt zajętych pól), więc także ułożony od lewego górnego
/// rogu, jak robi to księga przepisów.
/// </summary>
public static class RecipeBook
{
    private const int GridSize = 3;
    static readonly List<Recipe> _all = new();

    public static IEnumerable<Recipe> All => _all;

    public static void Register(Recipe r)
    {
        if (r == null || r.Result.IsEmpty) return;
        // A recipe with the same Key replaces the earlier one. Recipes without a Key are always
        // appended, and ones with an empty Result are never stored.
        if (!string.IsNullOrEmpty(r.Key)) _all.RemoveAll(o => o.Key == r.Key);
        _all.Add(r);
    }

    public static void Clear() => _all.Clear();

    /// <summary>Składniki zsumowane po przedmiocie, w kolejności pierwszego wystąpienia.</summary>
    public static IEnumerable<KeyValuePair<ItemId, int>> RequiredCounts(Recipe r)
    {
        var order = new List<ItemId>();
        var counts = new Dictionary<ItemId, int>();
        // Shaped recipes count their pattern cells, so a 2×2 pattern of one item requires 4 of it.
        IEnumerable<ItemId> items = r.Shaped ? r.Pattern : r.Ingredients;
        if (items != null)
            foreach (var id in items)
            {
                if (id == ItemId.Air) continue;
                if (!counts.ContainsKey(id)) { counts[id] = 0; order.Add(id); }
                counts[id]++;
            }
        var list = new List<KeyValuePair<ItemId, int>>();
        foreach (var id in order) list.Add(new KeyValuePair<ItemId, int>(id, counts[id]));
        return list;
    }

    /// <summary>Przepis pasujący do siatki (9 pól wierszami, Air = puste); null = brak.</summary>
    public static Recipe Match(ItemId[] grid9)
    {
        if (grid9 == null || grid9.Length < GridSize * GridSize) return null;
        // This finds the bounding box of occupied cells. Example: items at (1,1) and (2,2) give
        // origin (1,1) with w=2 and h=2.
        int minX = GridSize, minY = GridSize, maxX = -1, maxY = -1;
        for (int y = 0; y < GridSize; y++)
            for (int x = 0; x < GridSize; x++)
                if (grid9[y * GridSize + x] != ItemId.Air)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
        // An all-Air grid matches nothing.
        if (maxX < 0) return null;
        int w = maxX - minX + 1, h = maxY - minY + 1;

        // Shaped recipes are tried before shapeless ones, each in registration order, and the
        // first match wins. Patterns are not mirrored.
        foreach (var r in _all)
            if (r.Shaped && r.Width == w && r.Height == h && ShapeMatches(r, grid9, minX, minY))
                return r;
        foreach (var r in _all)
            if (!r.Shaped && ShapelessMatches(r, grid9))
                return r;
        return null;
    }

    private static bool ShapeMatches(Recipe r, ItemId[] grid, int ox, int oy)
    {
        if (r.Pattern == null || r.Pattern.Length < r.Width * r.Height) return false;
        for (int y = 0; y < r.Height; y++)
            for (int x = 0; x < r.Width; x++)
                if (grid[(oy + y) * GridSize + ox + x] != r.Pattern[y * r.Width + x]) return false;
        return true;
    }

    private static bool ShapelessMatches(Recipe r, ItemId[] grid)
    {
        if (r.Ingredients == null || r.Ingredients.Count == 0) return false;
        // Each occupied cell uses up one equal ingredient. A surplus item fails at once, and an
        // ingredient left over fails at the end.
        var need = new List<ItemId>(r.Ingredients);
        for (int i = 0; i < GridSize * GridSize; i++)
        {
            if (grid[i] == ItemId.Air) continue;
            if (!need.Remove(grid[i])) return false;
        }
        return need.Count == 0;
    }
}
