namespace QubeQraft.Items;

/// <summary>Rodzaj narzędzia, którym blok kopie się najszybciej.</summary>
public enum ToolClass
{
    None,
    Pickaxe,
    Axe,
    Shovel,
}
