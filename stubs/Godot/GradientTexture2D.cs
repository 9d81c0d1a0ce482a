// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain holder of the gradient settings; it is not rendered.
namespace Godot;

public class GradientTexture2D : Texture2D
{
    public enum FillEnum
    {
        Linear = 0,
        Radial = 1,
        Square = 2
    }

    public GradientTexture2D() { }

    public Gradient? Gradient { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public FillEnum Fill { get; set; } = FillEnum.Linear;
    public Vector2 FillFrom { get; set; } = new(0f, 0f);
    public Vector2 FillTo { get; set; } = new(1f, 0f);

    internal override int WidthCore() => Width;

    internal override int HeightCore() => Height;
}
