using Godot;

namespace QubeQraft.Core;

/// <summary>
/// Scales an imported model uniformly to a wanted size and centres its bounding box on the node's
/// origin (so the model's middle, not its feet, sits at the origin). The box is the union of every
/// visual instance below the node, in the node's own space.
/// </summary>
public static class ModelFit
{
    /// <summary>Scale so the box is <paramref name="height"/> tall.</summary>
    public static void ToHeight(Node3D model, float height)
    {
        if (model == null || !TryBounds(model, out var box) || box.Size.Y <= 1e-5f) return;
        Apply(model, box, height / box.Size.Y);
    }

    /// <summary>Scale so the longest side of the box is <paramref name="maxDim"/>.</summary>
    public static void ToMaxDim(Node3D model, float maxDim)
    {
        if (model == null || !TryBounds(model, out var box)) return;
        float longest = Mathf.Max(box.Size.X, Mathf.Max(box.Size.Y, box.Size.Z));
        if (longest <= 1e-5f) return;
        Apply(model, box, maxDim / longest);
    }

    private static void Apply(Node3D model, Aabb box, float scale)
    {
        model.Scale = Vector3.One * scale;
        // The offset goes through the node's own rotation and the new scale, so the centre of the
        // box lands exactly on the parent-space origin.
        model.Position = -(model.Basis * box.GetCenter());
    }

    private static bool TryBounds(Node3D model, out Aabb box)
    {
        box = default;
        bool any = false;
        Collect(model, Transform3D.Identity, ref box, ref any);
        return any;
    }

    private static void Collect(Node node, Transform3D toRoot, ref Aabb box, ref bool any)
    {
        if (node is VisualInstance3D vi)
        {
            var local = toRoot * vi.GetAabb();
            box = any ? box.Merge(local) : local;
            any = true;
        }
        foreach (var child in node.GetChildren())
        {
            // Children carry their own transform relative to this node; the model root's own
            // transform is left out, it is what Apply sets.
            var t = child is Node3D c3 ? toRoot * c3.Transform : toRoot;
            Collect(child, t, ref box, ref any);
        }
    }
}
