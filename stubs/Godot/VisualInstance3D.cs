// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Visual nodes hold their settings; nothing is drawn. A mesh instance reports its mesh's
// bounding box and resolves the material each surface would be drawn with.
using System.Collections.Generic;

namespace Godot;

public partial class VisualInstance3D : Node3D
{
    public VisualInstance3D() { }

    public uint Layers { get; set; } = 1;

    public Aabb GetAabb() => AabbCore();

    internal virtual Aabb AabbCore() => new();
}

public partial class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long
    {
        Off = 0,
        On = 1,
        DoubleSided = 2,
        ShadowsOnly = 3,
    }

    public GeometryInstance3D() { }

    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Material? MaterialOverride { get; set; }
    public Material? MaterialOverlay { get; set; }
}

public partial class MeshInstance3D : GeometryInstance3D
{
    private readonly Dictionary<int, Material?> _surfaceOverrides = new();

    public MeshInstance3D() { }

    public Mesh? Mesh { get; set; }

    public void SetSurfaceOverrideMaterial(int surface, Material material) => _surfaceOverrides[surface] = material;

    public Material GetSurfaceOverrideMaterial(int surface) => _surfaceOverrides.GetValueOrDefault(surface)!;

    // The override of the whole instance, else of the surface, else the mesh's own.
    public Material GetActiveMaterial(int surface) =>
        MaterialOverride ?? _surfaceOverrides.GetValueOrDefault(surface) ?? Mesh?.SurfaceGetMaterial(surface)!;

    internal override Aabb AabbCore() => Mesh?.GetAabb() ?? new Aabb();
}

public partial class Label3D : GeometryInstance3D
{
    public Label3D() { }

    public string Text { get; set; } = "";
    public int FontSize { get; set; } = 32;
    public int OutlineSize { get; set; } = 12;
    public float PixelSize { get; set; } = 0.005f;
    public float Width { get; set; } = 500f;
    public Color Modulate { get; set; } = new(1f, 1f, 1f, 1f);
    public bool NoDepthTest { get; set; }
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}
