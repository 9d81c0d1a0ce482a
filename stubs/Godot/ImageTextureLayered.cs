// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Plain holder: records the layer count and size; the pixels are not kept (nothing reads them).
using Godot.Collections;

namespace Godot;

public class ImageTextureLayered : TextureLayered
{
    private int _layers;
    private int _width;
    private int _height;

    internal ImageTextureLayered() { }

    public Error CreateFromImages(Array<Image> images)
    {
        if (images == null || images.Count == 0) return Error.InvalidParameter;
        _layers = images.Count;
        _width = images[0].GetWidth();
        _height = images[0].GetHeight();
        return Error.Ok;
    }
}
