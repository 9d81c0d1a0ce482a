// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Base of the material holders (partial: the rendering part of the stand-in adds to it).
namespace Godot;

public partial class Material : Resource
{
}
