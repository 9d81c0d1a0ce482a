// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A collision object is listed in its tree's physics space while inside the tree; its shapes
// are its direct CollisionShape3D children.
namespace Godot;

public partial class CollisionObject3D : Node3D
{
    private PhysicsSpace3D? _space;

    internal CollisionObject3D() { }

    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;

    internal PhysicsSpace3D? Space => _space;

    internal override void EnteredTree()
    {
        base.EnteredTree();
        if (TreeInternal == null) return;
        _space = PhysicsSpace3D.Of(TreeInternal);
        _space.Add(this);
    }

    internal override void ExitingTree()
    {
        _space?.Remove(this);
        _space = null;
        base.ExitingTree();
    }
}

public partial class PhysicsBody3D : CollisionObject3D
{
    internal PhysicsBody3D() { }
}

public partial class StaticBody3D : PhysicsBody3D
{
    public StaticBody3D() { }
}

public partial class CollisionShape3D : Node3D
{
    public CollisionShape3D() { }

    public Shape3D? Shape { get; set; }
    public bool Disabled { get; set; }
}
