// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Meshes keep their surfaces' vertices (and indices) so their bounding box and a triangle
// collision shape can be computed; nothing is drawn. Primitive meshes are only their sizes.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class Mesh : Resource
{
    public enum PrimitiveType : long
    {
        Points = 0,
        Lines = 1,
        LineStrip = 2,
        Triangles = 3,
        TriangleStrip = 4,
    }

    public enum ArrayType : long
    {
        Vertex = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        TexUV = 4,
        TexUV2 = 5,
        Custom0 = 6,
        Custom1 = 7,
        Custom2 = 8,
        Custom3 = 9,
        Bones = 10,
        Weights = 11,
        Index = 12,
        Max = 13,
    }

    [Flags]
    public enum ArrayFormat : long
    {
        FormatVertex = 1,
        FormatNormal = 2,
        FormatTangent = 4,
        FormatColor = 8,
        FormatTexUV = 16,
        FormatTexUV2 = 32,
        FormatCustom0 = 64,
        FormatCustom1 = 128,
        FormatCustom2 = 256,
        FormatCustom3 = 512,
        FormatBones = 1024,
        FormatWeights = 2048,
        FormatIndex = 4096,
        FormatBlendShapeMask = 7,
        FormatCustomBase = 13,
        FormatCustomBits = 3,
        FormatCustom0Shift = 13,
        FormatCustom1Shift = 16,
        FormatCustom2Shift = 19,
        FormatCustom3Shift = 22,
        FormatCustomMask = 7,
        CompressFlagsBase = 25,
        FlagUse2DVertices = 33554432,
        FlagUseDynamicUpdate = 67108864,
        FlagUse8BoneWeights = 134217728,
        FlagUsesEmptyVertexArray = 268435456,
        FlagCompressAttributes = 536870912,
    }

    internal sealed class Surface
    {
        public PrimitiveType Primitive;
        public Vector3[] Vertices = System.Array.Empty<Vector3>();
        public int[]? Indices;
        public Material? Material;
    }

    private protected readonly List<Surface> Surfaces = new();

    public Mesh() { }

    public int GetSurfaceCount() => SurfaceCountCore();

    /// <summary>
    /// An index out of range gives null here with no error, while Godot reports an error and then
    /// also returns null.
    /// </summary>
    public Material SurfaceGetMaterial(int surfIdx) => SurfaceMaterialCore(surfIdx)!;

    public Aabb GetAabb() => AabbCore();

    // One triangle (three points) per face of the triangle surfaces.
    public ConcavePolygonShape3D CreateTrimeshShape()
    {
        var faces = new List<Vector3>();
        // Primitive meshes keep no vertices in this stub, so their shape has no faces, while Godot
        // builds it from the geometry it generates for the box, sphere or other shape.
        foreach (var s in Surfaces)
        {
            int count = s.Indices?.Length ?? s.Vertices.Length;
            Vector3 V(int i) => s.Vertices[s.Indices != null ? s.Indices[i] : i];
            if (s.Primitive == PrimitiveType.Triangles)
            {
                for (int i = 0; i + 2 < count; i += 3)
                {
                    faces.Add(V(i));
                    faces.Add(V(i + 1));
                    faces.Add(V(i + 2));
                }
            }
            else if (s.Primitive == PrimitiveType.TriangleStrip)
            {
                for (int i = 0; i + 2 < count; i++)
                {
                    bool odd = (i & 1) != 0;
                    faces.Add(V(i));
                    faces.Add(V(odd ? i + 2 : i + 1));
                    faces.Add(V(odd ? i + 1 : i + 2));
                }
            }
        }
        return new ConcavePolygonShape3D { Data = faces.ToArray() };
    }

    internal virtual int SurfaceCountCore() => Surfaces.Count;

    internal virtual Material? SurfaceMaterialCore(int surface) =>
        surface >= 0 && surface < Surfaces.Count ? Surfaces[surface].Material : null;

    internal virtual Aabb AabbCore()
    {
        bool any = false;
        Vector3 min = default, max = default;
        foreach (var s in Surfaces)
        {
            foreach (var v in s.Vertices)
            {
                if (!any)
                {
                    min = max = v;
                    any = true;
                    continue;
                }
                min = new Vector3(MathF.Min(min.X, v.X), MathF.Min(min.Y, v.Y), MathF.Min(min.Z, v.Z));
                max = new Vector3(MathF.Max(max.X, v.X), MathF.Max(max.Y, v.Y), MathF.Max(max.Z, v.Z));
            }
        }
        return new Aabb(min, max - min);
    }

    internal void AddSurfaceCore(PrimitiveType primitive, Vector3[] vertices, int[]? indices, Material? material) =>
        Surfaces.Add(new Surface { Primitive = primitive, Vertices = vertices, Indices = indices, Material = material });
}

public partial class ArrayMesh : Mesh
{
    public ArrayMesh() { }

    // Keeps the vertex and index arrays; the other arrays only matter for drawing.
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays, Collections.Array<Collections.Array>? blendShapes = null,
        Collections.Dictionary? lods = null, ArrayFormat flags = 0)
    {
        Variant vertices = arrays[(int)ArrayType.Vertex];
        // Godot refuses an arrays list whose count is not ArrayType.Max. Here a shorter list is
        // accepted and gives no index array, and a nil vertex entry gives an empty surface.
        Variant indices = arrays.Count > (int)ArrayType.Index ? arrays[(int)ArrayType.Index] : default;
        AddSurfaceCore(primitive,
            vertices.VariantType == Variant.Type.Nil ? System.Array.Empty<Vector3>() : vertices.AsVector3Array(),
            indices.VariantType == Variant.Type.Nil ? null : indices.AsInt32Array(),
            null);
    }
}

// Surfaces are recorded from SurfaceBegin to SurfaceEnd.
public partial class ImmediateMesh : Mesh
{
    private List<Vector3>? _vertices;
    private PrimitiveType _primitive;
    private Material? _material;

    public ImmediateMesh() { }

    public void SurfaceBegin(PrimitiveType primitive, Material? material = null)
    {
        // A second SurfaceBegin here drops the surface being recorded with no error, while Godot
        // refuses it because a surface is already being created.
        _vertices = new List<Vector3>();
        _primitive = primitive;
        _material = material;
    }

    /// <summary>
    /// A vertex added outside SurfaceBegin and SurfaceEnd is ignored here with no error, while
    /// Godot reports one.
    /// </summary>
    public void SurfaceAddVertex(Vector3 vertex) => _vertices?.Add(vertex);

    public void SurfaceEnd()
    {
        // SurfaceEnd with no surface begun returns silently here, and a surface with no vertices
        // is still added. Godot reports an error in both cases and adds no surface.
        if (_vertices == null) return;
        AddSurfaceCore(_primitive, _vertices.ToArray(), null, _material);
        _vertices = null;
    }
}

public partial class SurfaceTool : RefCounted
{
    private readonly List<Vector3> _vertices = new();
    private Mesh.PrimitiveType _primitive;
    private Material? _material;

    public SurfaceTool() { }

    public void Begin(Mesh.PrimitiveType primitive)
    {
        _vertices.Clear();
        _primitive = primitive;
        _material = null;
    }

    // Colour and normal apply to the next vertices; only positions are kept here.
    public void SetColor(Color color) { }

    public void SetNormal(Vector3 normal) { }

    public void SetMaterial(Material material) => _material = material;

    /// <summary>
    /// A vertex added before Begin is kept here, while Godot's SurfaceTool refuses it with an
    /// error.
    /// </summary>
    public void AddVertex(Vector3 vertex) => _vertices.Add(vertex);

    public ArrayMesh Commit(ArrayMesh? existing = null, ulong flags = 0)
    {
        var mesh = existing ?? new ArrayMesh();
        mesh.AddSurfaceCore(_primitive, _vertices.ToArray(), null, _material);
        return mesh;
    }
}

// The primitive meshes are one surface, sized by their settings.
public partial class PrimitiveMesh : Mesh
{
    public PrimitiveMesh() { }

    public Material? Material { get; set; }

    internal override int SurfaceCountCore() => 1;

    internal override Material? SurfaceMaterialCore(int surface) => surface == 0 ? Material : null;

    internal override Aabb AabbCore() => Box(HalfExtents());

    internal virtual Vector3 HalfExtents() => Vector3.Zero;

    private static Aabb Box(Vector3 half) => new(-half, half * 2f);
}

public partial class BoxMesh : PrimitiveMesh
{
    public BoxMesh() { }

    public Vector3 Size { get; set; } = new(1f, 1f, 1f);

    internal override Vector3 HalfExtents() => Size * 0.5f;
}

public partial class SphereMesh : PrimitiveMesh
{
    public SphereMesh() { }

    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;

    internal override Vector3 HalfExtents() => new(Radius, Height * 0.5f, Radius);
}

public partial class CapsuleMesh : PrimitiveMesh
{
    public CapsuleMesh() { }

    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;

    internal override Vector3 HalfExtents() => new(Radius, Height * 0.5f, Radius);
}

public partial class CylinderMesh : PrimitiveMesh
{
    public CylinderMesh() { }

    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;

    internal override Vector3 HalfExtents()
    {
        float r = MathF.Max(TopRadius, BottomRadius);
        return new Vector3(r, Height * 0.5f, r);
    }
}

public partial class PlaneMesh : PrimitiveMesh
{
    public enum OrientationEnum : long
    {
        X = 0,
        Y = 1,
        Z = 2,
    }

    public PlaneMesh() { }

    public Vector2 Size { get; set; } = new(2f, 2f);
    public OrientationEnum Orientation { get; set; } = OrientationEnum.Y;

    internal override Vector3 HalfExtents() => Orientation switch
    {
        OrientationEnum.X => new Vector3(0f, Size.Y * 0.5f, Size.X * 0.5f),
        OrientationEnum.Z => new Vector3(Size.X * 0.5f, Size.Y * 0.5f, 0f),
        _ => new Vector3(Size.X * 0.5f, 0f, Size.Y * 0.5f),
    };
}

public partial class QuadMesh : PlaneMesh
{
    public QuadMesh()
    {
        Size = new Vector2(1f, 1f);
        Orientation = OrientationEnum.Z;
    }
}

public partial class TorusMesh : PrimitiveMesh
{
    public TorusMesh() { }

    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1f;
    public int Rings { get; set; } = 64;
    public int RingSegments { get; set; } = 32;

    internal override Vector3 HalfExtents()
    {
        float thickness = MathF.Abs(OuterRadius - InnerRadius) * 0.5f;
        return new Vector3(OuterRadius, thickness, OuterRadius);
    }
}
