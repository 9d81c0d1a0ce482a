/*
 * Shows a translucent glowing box over an inclusive range of block cells. _Ready builds the child
 * mesh once and hides the node, then SetBox resizes and moves it from two corner cells or hides
 * it.
 */
using Godot;

namespace QubeQraft.Tools;

/// <summary>
/// Draws a translucent box around a set of selected blocks.
/// </summary>
public sealed partial class SelectionBoxView : Node3D
{
    private MeshInstance3D _box = null!;

    public override void _Ready()
    {
        StandardMaterial3D material = new()
        {
            AlbedoColor = new Color(0.35f, 0.85f, 1f, 0.14f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            EmissionEnabled = true,
            Emission = new Color(0.4f, 0.9f, 1f),
            EmissionEnergyMultiplier = 0.35f,
        };
        _box = new MeshInstance3D
        {
            Mesh = new BoxMesh(),
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_box);
        Visible = false;
    }

    public void SetBox(Vector3I? aOpt, Vector3I? bOpt)
    {
        // Either corner missing, or a call before _Ready has built the mesh, just hides the box.
        if (_box is null || aOpt is not Vector3I a || bOpt is not Vector3I b) { Visible = false; return; }
        Vector3I lo = new(Mathf.Min(a.X, b.X), Mathf.Min(a.Y, b.Y), Mathf.Min(a.Z, b.Z));
        Vector3I hi = new(Mathf.Max(a.X, b.X), Mathf.Max(a.Y, b.Y), Mathf.Max(a.Z, b.Z));
        // Corners are inclusive, so a=(2,0,5) and b=(0,0,5) give size (3,1,1).
        Vector3 size = new(hi.X - lo.X + 1f, hi.Y - lo.Y + 1f, hi.Z - lo.Z + 1f);
        ((BoxMesh)_box.Mesh!).Size = size + new Vector3(0.02f, 0.02f, 0.02f);
        // BoxMesh is centred on its origin, so the node moves to the range's centre. With lo.X=0
        // and size.X=3, X becomes 1.5, and the box spans 0 to 3.
        Position = new Vector3(lo.X + size.X * 0.5f, lo.Y + size.Y * 0.5f, lo.Z + size.Z * 0.5f);
        Visible = true;
    }
}
