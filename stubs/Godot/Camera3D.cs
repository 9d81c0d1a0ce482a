// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A perspective camera (vertical field of view, the viewport's aspect) that projects world
// points to viewport pixels. Each viewport knows its current camera: the one made Current, else
// the first that entered it.
using System;

namespace Godot;

public partial class Camera3D : Node3D
{
    private bool _wantCurrent;

    public Camera3D() { }

    public float Fov { get; set; } = 75f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;

    public bool Current
    {
        get
        {
            if (!IsInsideTree()) return _wantCurrent;
            return GetViewport()?.CurrentCamera3D == this;
        }
        set
        {
            _wantCurrent = value;
            if (!IsInsideTree() || GetViewport() is not Viewport vp) return;
            if (value) vp.CurrentCamera3D = this;
            else if (vp.CurrentCamera3D == this) vp.CurrentCamera3D = null;
        }
    }

    internal override void EnteredTree()
    {
        base.EnteredTree();
        if (GetViewport() is Viewport vp && (_wantCurrent || vp.CurrentCamera3D == null)) vp.CurrentCamera3D = this;
    }

    internal override void ExitingTree()
    {
        if (GetViewport() is Viewport vp && vp.CurrentCamera3D == this)
        {
            vp.CurrentCamera3D = null;
            _wantCurrent = true;
        }
        base.ExitingTree();
    }

    // True when the point is not in front of the near plane.
    public bool IsPositionBehind(Vector3 worldPoint)
    {
        Transform3D t = GlobalTransform;
        Vector3 forward = (-t.Basis.Z).Normalized();
        return forward.Dot(worldPoint - t.Origin) < Near;
    }

    // Pixel position in the viewport (origin top-left, y down).
    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        Vector2 size = IsInsideTree() && GetViewport() is Viewport vp ? vp.GetVisibleRect().Size : new Vector2(1152f, 648f);
        if (size.X <= 0f || size.Y <= 0f) return Vector2.Zero;
        Vector3 local = GlobalTransform.AffineInverse() * worldPoint;
        float f = 1f / MathF.Tan(Mathf.DegToRad(Fov) * 0.5f);
        float aspect = size.X / size.Y;
        float depth = -local.Z;
        if (depth == 0f) depth = 1e-6f;
        float x = local.X * f / aspect / depth;
        float y = local.Y * f / depth;
        return new Vector2((x + 1f) * 0.5f * size.X, (1f - y) * 0.5f * size.Y);
    }
}

public partial class Viewport
{
    internal Camera3D? CurrentCamera3D { get; set; }

    public Camera3D GetCamera3D() => CurrentCamera3D!;
}
