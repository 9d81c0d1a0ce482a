using Godot;
using QubeQraft.Core;

namespace QubeQraft.World;

/// <summary>Model postaci NPC (scena "npcs/&lt;nazwa&gt;" wg stylu modeli), dopasowany do wzrostu 1,8 m.</summary>
public static class NpcModel
{
    /// <summary>null, gdy modelu nie ma — wtedy wywołujący rysuje kapsułę.</summary>
    public static Node3D TryLoad(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        string path = ModelStyle.Resolve("npcs/" + name);
        if (string.IsNullOrEmpty(path) || !ResourceLoader.Exists(path)) return null;
        var node = ResourceLoader.Load<PackedScene>(path)?.Instantiate<Node3D>();
        if (node == null) return null;
        ModelFit.ToHeight(node, 1.8f);
        return node;
    }
}
