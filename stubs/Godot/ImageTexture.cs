// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Keeps its own copy of the image it was given.
namespace Godot;

public class ImageTexture : Texture2D
{
    private Image? _image;

    public ImageTexture() { }

    public static ImageTexture CreateFromImage(Image image)
    {
        if (image == null) return null!;
        return new ImageTexture { _image = image.Copy() };
    }

    public void Update(Image image) => _image = image.Copy();

    internal override int WidthCore() => _image?.GetWidth() ?? 0;

    internal override int HeightCore() => _image?.GetHeight() ?? 0;

    internal override Image? ImageCore() => _image?.Copy();
}
