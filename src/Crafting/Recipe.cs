using System.Collections.Generic;
using QubeQraft.Items;

namespace QubeQraft.Crafting;

/// <summary>
/// Przepis (data/recipes/*.json). Kształtny: wzór Width×Height wierszami, Air = puste pole.
/// Bezkształtny: lista składników w dowolnym układzie.
/// </summary>
public sealed class Recipe
{
    public string Key;
    public bool Shaped;
    public int Width, Height;
    public ItemId[] Pattern;
    public List<ItemId> Ingredients;
    public ItemStack Result;
}
