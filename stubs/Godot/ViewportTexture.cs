// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Nothing is rendered here: the texture of a viewport is a blank image of the viewport's size.
namespace Godot;

public partial class ViewportTexture : Texture2D
{
    private readonly Viewport? _viewport;

    public ViewportTexture() { }

    internal ViewportTexture(Viewport viewport) { _viewport = viewport; }

    internal override int WidthCore() => _viewport?.ViewportSize.X ?? 0;

    internal override int HeightCore() => _viewport?.ViewportSize.Y ?? 0;

    internal override Image? ImageCore()
    {
        int w = WidthCore(), h = HeightCore();
        return w > 0 && h > 0 ? Image.CreateEmpty(w, h, false, Image.Format.Rgba8) : null;
    }
}
