// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// No scene files are read here, so a PackedScene instantiates nothing.
using System;

namespace Godot;

public partial class PackedScene : Resource
{
    public enum GenEditState : long
    {
        Disabled = 0,
        Instance = 1,
        Main = 2,
        MainInherited = 3,
    }

    public PackedScene() { }

    public Node Instantiate(GenEditState editState = GenEditState.Disabled)
    {
        GD.PushError("Condition \"!can_instantiate()\" is true. Returning: nullptr");
        return null!;
    }

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);

}
