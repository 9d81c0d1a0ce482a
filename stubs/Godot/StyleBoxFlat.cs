// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Flat and textured style boxes: plain values; their border widths / texture margins count as
// content margins when none is set, as the minimum size of a panel needs.
namespace Godot;

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new Color(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new Color(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }

    public void SetBorderWidthAll(int width) =>
        BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;

    public void SetCornerRadiusAll(int radius) =>
        CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius;

    internal override float GetStyleMargin(Side side) => side switch
    {
        Side.Left => BorderWidthLeft,
        Side.Top => BorderWidthTop,
        Side.Right => BorderWidthRight,
        _ => BorderWidthBottom,
    };
}

public partial class StyleBoxTexture : StyleBox
{
    public enum AxisStretchMode : long { Stretch = 0, Tile = 1, TileFit = 2 }

    public Texture2D? Texture { get; set; }
    public float TextureMarginLeft { get; set; }
    public float TextureMarginTop { get; set; }
    public float TextureMarginRight { get; set; }
    public float TextureMarginBottom { get; set; }
    public AxisStretchMode AxisStretchHorizontal { get; set; }
    public AxisStretchMode AxisStretchVertical { get; set; }

    internal override float GetStyleMargin(Side side) => side switch
    {
        Side.Left => TextureMarginLeft,
        Side.Top => TextureMarginTop,
        Side.Right => TextureMarginRight,
        _ => TextureMarginBottom,
    };
}
