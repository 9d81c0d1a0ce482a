// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Content margins and minimum size; a subclass tells its own margins (border widths, texture
// margins) through GetStyleMargin. Drawing is a no-op here.
namespace Godot;

public partial class StyleBox : Resource
{
    public StyleBox() { }

    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;

    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;

    internal virtual float GetStyleMargin(Side side) => 0f;

    public void SetContentMarginAll(float offset)
    {
        ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;
    }

    public float GetContentMargin(Side margin) => margin switch
    {
        Side.Left => ContentMarginLeft,
        Side.Top => ContentMarginTop,
        Side.Right => ContentMarginRight,
        _ => ContentMarginBottom,
    };

    public float GetMargin(Side margin)
    {
        float m = GetContentMargin(margin);
        return m < 0 ? GetStyleMargin(margin) : m;
    }

    public Vector2 GetMinimumSize()
    {
        var min = new Vector2(GetMargin(Side.Left) + GetMargin(Side.Right), GetMargin(Side.Top) + GetMargin(Side.Bottom));
        var custom = _GetMinimumSize();
        return new Vector2(System.Math.Max(min.X, custom.X), System.Math.Max(min.Y, custom.Y));
    }

}
