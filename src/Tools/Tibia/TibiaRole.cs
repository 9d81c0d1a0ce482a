namespace QubeQraft.Tools.Tibia;

/// <summary>Rola kafla mapy Tibii przy przenoszeniu do wolumenu (patrz <see cref="TibiaItemMap"/>).</summary>
public enum TibiaRole
{
    None,
    Unknown,
    Floor,
    Wall,
    Door,
    Stairs,
    Ladder,
    Hole,
    Deck,
    Tree,
    Furniture,
}
