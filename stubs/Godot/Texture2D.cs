// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Subclasses tell their size and pixels through the internal hooks.
namespace Godot;

public class Texture2D : Texture
{
    public Texture2D() { }

    public int GetWidth() => WidthCore();

    public int GetHeight() => HeightCore();

    // A copy of the pixels, or null when the texture has none.
    public Image GetImage() => ImageCore()!;

    internal virtual int WidthCore() => 0;

    internal virtual int HeightCore() => 0;

    internal virtual Image? ImageCore() => null;
}
