// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
namespace Godot;

public class Texture2DArray : ImageTextureLayered
{
    public Texture2DArray() { }
}
