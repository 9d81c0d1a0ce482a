// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A shader is only its source text here (partial: the rendering part of the stand-in adds to it).
namespace Godot;

public partial class Shader : Resource
{
    public Shader() { }

    public string Code { get; set; } = "";
}
