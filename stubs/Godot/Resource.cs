// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
namespace Godot;

public partial class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";

    public event System.Action? Changed;

    // A shallow copy of the holder (sub-resources stay shared unless asked).
    public Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy.ResetObjectState();
        return copy;
    }
}
