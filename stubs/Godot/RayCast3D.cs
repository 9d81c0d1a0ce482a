// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Casts from the node's global position to TargetPosition (in the node's space) against the
// shapes of its tree's physics space: nearest hit wins; shapes the ray starts inside are not
// hit, triangle faces are hit from both sides. Updated at each physics frame while Enabled and
// on ForceRaycastUpdate.
using System.Collections.Generic;

namespace Godot;

public partial class RayCast3D : Node3D
{
    private readonly HashSet<CollisionObject3D> _exceptions = new();
    private SceneTree? _tree;
    private bool _colliding;
    private CollisionObject3D? _collider;
    private Vector3 _point;

    public RayCast3D() { }

    public bool Enabled { get; set; } = true;
    public Vector3 TargetPosition { get; set; } = new(0f, -1f, 0f);
    public uint CollisionMask { get; set; } = 1;

    public void AddException(CollisionObject3D node)
    {
        if (node != null) _exceptions.Add(node);
    }

    public void ForceRaycastUpdate()
    {
        _colliding = false;
        _collider = null;
        if (TreeInternal == null) return;
        Transform3D global = GlobalTransform;
        Vector3 from = global.Origin, to = global * TargetPosition;
        // Like the engine, the ray ignores the collision object it is a direct child of.
        var parent = ParentInternal as CollisionObject3D;
        if (!PhysicsSpace3D.Of(TreeInternal).IntersectRay(from, to, CollisionMask,
                body => body == parent || _exceptions.Contains(body), out var hit)) return;
        _colliding = true;
        _collider = hit.Collider;
        _point = hit.Point;
    }

    public bool IsColliding() => _colliding;

    public GodotObject GetCollider() => (_colliding && _collider != null && !_collider.IsFreed ? _collider : null)!;

    public Vector3 GetCollisionPoint() => _colliding ? _point : Vector3.Zero;

    internal override void EnteredTree()
    {
        base.EnteredTree();
        _tree = TreeInternal;
        if (_tree != null) _tree.PhysicsFrame += OnPhysicsFrame;
    }

    internal override void ExitingTree()
    {
        if (_tree != null) _tree.PhysicsFrame -= OnPhysicsFrame;
        _tree = null;
        _colliding = false;
        _collider = null;
        base.ExitingTree();
    }

    private void OnPhysicsFrame()
    {
        if (Enabled && CanProcess()) ForceRaycastUpdate();
    }
}
