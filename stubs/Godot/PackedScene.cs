// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// No scene files are read here, so a PackedScene can only instantiate what was packed into it.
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

    private Type? _rootType;

    public PackedScene() { }

    public Error Pack(Node path)
    {
        _rootType = path.GetType();
        return Error.Ok;
    }

    public bool CanInstantiate() => _rootType != null;

    public Node Instantiate(GenEditState editState = GenEditState.Disabled)
    {
        if (_rootType == null)
        {
            GD.PushError("Condition \"!can_instantiate()\" is true. Returning: nullptr");
            return null!;
        }
        return (Node)Activator.CreateInstance(_rootType)!;
    }

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);

    public T InstantiateOrNull<T>(GenEditState editState = GenEditState.Disabled) where T : class => (Instantiate(editState) as T)!;
}
