using System.Collections.Generic;
using Godot;
using QubeQraft.Core;

namespace QubeQraft.World;

/// <summary>Greedy meshing: merges coplanar faces with the same block and the same baked AO into large quads.
/// BuildGeometry produces plain arrays; ToMesh turns them into a Godot mesh and collision shape.</summary>
public static class GreedyMesher
{
    /// <summary>
    /// Indexed by AO level 0..3 from ComputeAo, from darkest to open.
    /// </summary>
    private static readonly float[] AoLut = { 0.56f, 0.72f, 0.86f, 1f };

    private const ushort WaterId = 10;
    private const ushort PortalId = 12;
    private const ushort LavaId = 265;
    private const ushort FoliageId = 267;

    /// <summary>World to Chunk Mesh: Source of Block IDs per Position.</summary>
    public interface IChunkView
    {
        ushort Get(int x, int y, int z);          // chunk-local coordinates
        byte FluidDrop(int x, int y, int z) => 0; // fluid level drop (0 = full height)
    }

    private struct FaceDesc
    {
        public ushort Block;
        public sbyte Dir; // 0 = none, ±1
        public byte A0, A1, A2, A3;
        public readonly bool Empty => Dir == 0;
        /// <summary>
        /// Faces merge only when block, direction and all four corner AO values match, so the baked
        /// shading stays the same across a merged quad.
        /// </summary>
        public readonly bool Same(FaceDesc o) => Dir == o.Dir && Block == o.Block
            && A0 == o.A0 && A1 == o.A1 && A2 == o.A2 && A3 == o.A3;
    }

    public sealed class MeshData
    {
        public Vector3[] Verts;
        public Vector3[] Norms;
        public Vector2[] Uvs;
        public Vector2[] Uv2s; // x = atlas layer of the block tile
        public Color[] Colors; // Vertex color = ambient occlusion
        public int[] Indices;
        public bool Empty => Indices == null || Indices.Length == 0;
    }

    private sealed class Buf
    {
        public readonly List<Vector3> Verts = new();
        public readonly List<Vector3> Norms = new();
        public readonly List<Vector2> Uvs = new();
        public readonly List<Vector2> Uv2s = new();
        public readonly List<Color> Colors = new();
        public readonly List<int> Indices = new();

        /// <summary>
        /// An empty buffer yields MeshData with null arrays, which Empty reports as true.
        /// </summary>
        public MeshData ToData() => Verts.Count == 0 ? new MeshData() : new MeshData
        {
            Verts = Verts.ToArray(),
            Norms = Norms.ToArray(),
            Uvs = Uvs.ToArray(),
            Uv2s = Uv2s.ToArray(),
            Colors = Colors.ToArray(),
            Indices = Indices.ToArray(),
        };
    }

    /// <summary>Geometry Build Result: Solid/Fluid/Plant Data.</summary>
    public struct Geometry
    {
        public MeshData Solid, Fluid, Lava, Portal, Plant;
        public Vector3[] SolidFaces;   // Solid vertices as triangle list for the collision shape
    }

    public static Geometry BuildGeometry(IChunkView view)
    {
        var solid = new Buf();
        var fluid = new Buf();
        var lava = new Buf();
        var portal = new Buf();
        var plant = new Buf();
        int[] dims = { 16, 64, 16 };

        // ---- greedy pass over the planes of each axis ----
        for (int d = 0; d < 3; d++)
        {
            int u = (d + 1) % 3, v = (d + 2) % 3;
            var pos = new int[3];
            var mask = new FaceDesc[dims[u] * dims[v]];
            pos[d] = -1;

            // The sweep starts at -1 so the plane between each boundary cell and the neighbouring
            // chunk is also tested; Get is therefore called with coordinates from -1 up to dims[d]
            // along d.
            while (pos[d] < dims[d])
            {
                int n = 0;
                for (pos[v] = 0; pos[v] < dims[v]; pos[v]++)
                {
                    for (pos[u] = 0; pos[u] < dims[u]; pos[u]++)
                    {
                        ushort ba = view.Get(pos[0], pos[1], pos[2]);
                        int bx = pos[0], by = pos[1], bz = pos[2];
                        // bb is the neighbour one step along d; ComputeFace decides which of the
                        // pair owns the face and which way it points.
                        switch (d) { case 0: bx++; break; case 1: by++; break; default: bz++; break; }
                        ushort bb = view.Get(bx, by, bz);

                        FaceDesc fd = ComputeFace(ba, bb);
                        // Open doors get no cube faces.
                        if (Blocks.IsOpenDoor(fd.Block)) fd = default;
                        // AO runs after the door check so hidden door faces cost no neighbour
                        // lookups; empty faces keep A0..A3 at zero, which Same compares as equal.
                        if (!fd.Empty) ComputeAo(ref fd, view, pos[0], pos[1], pos[2], d, u, v);
                        mask[n++] = fd;
                    }
                }
                // pos[d] is advanced before emitting, so the quads sit on the plane between cell
                // pos[d]-1 and cell pos[d], which is the shared boundary of the pair just
                // compared.
                pos[d]++;

                // --- Greed the mask ---
                n = 0;
                for (int j = 0; j < dims[v]; j++)
                {
                    for (int i = 0; i < dims[u];)
                    {
                        FaceDesc fc = mask[n];
                        if (fc.Empty) { i++; n++; continue; }

                        // extend width
                        int w = 1;
                        while (i + w < dims[u] && mask[n + w].Same(fc)) w++;
                        // extend height
                        int h = 1;
                        bool canGrowH = false;
                        // canGrowH means "stop growing": it is set once any cell of the next row
                        // differs, so h counts only complete rows that match fc across the full
                        // width w.
                        while (j + h < dims[v] && !canGrowH)
                        {
                            for (int k = 0; k < w; k++)
                            {
                                // Row h of the mask is reached by stepping h * dims[u], because
                                // the mask is filled with u varying fastest.
                                if (!mask[n + k + h * dims[u]].Same(fc)) { canGrowH = true; break; }
                            }
                            if (!canGrowH) h++;
                        }

                        // Vertex: d-constant level; Rows in U, columns in V direction
                        var p = new int[3]; p[d] = pos[d]; p[u] = i; p[v] = j;
                        var du = new int[3]; du[u] = w;
                        var dv = new int[3]; dv[v] = h;
                        // Water and lava faces are merged here only so they get consumed; they are
                        // not emitted, because EmitFluidCell builds their sloped surfaces in the
                        // per-cell pass below.
                        if (fc.Block == PortalId)
                        {
                            // Faces pointing forward belong to the portal cell behind the plane.
                            int ox = p[0], oy = p[1], oz = p[2];
                            // For a positive face the block is on the lower side of the plane, so
                            // the offset selects that cell for the tint lookup.
                            if (fc.Dir > 0) { if (d == 0) ox--; else if (d == 1) oy--; else oz--; }
                            EmitQuad(portal, p, du, dv, d, w, h, fc, PortalTint(view, ox, oy, oz));
                        }
                        else if (fc.Block != WaterId && fc.Block != LavaId) EmitQuad(solid, p, du, dv, d, w, h, fc);

                        // Consume mask
                        for (int jj = 0; jj < h; jj++)
                            for (int ii = 0; ii < w; ii++)
                                mask[n + ii + jj * dims[u]] = default;
                        // Skipping w cells is valid because the w cells of this row were just
                        // merged and cleared.
                        i += w;
                        n += w;
                    }
                }
            }
        }

        bool detail = Settings.VoxelDetail;

        for (int y = 0; y < 64; y++)
        for (int z = 0; z < 16; z++)
        for (int x = 0; x < 16; x++)
        {
            ushort id = view.Get(x, y, z);
            if (id == 0) continue;
            if (id == WaterId) EmitFluidCell(fluid, view, x, y, z, id);
            else if (id == LavaId) EmitFluidCell(lava, view, x, y, z, id);
            else if (Blocks.IsPlant(id))
            {
                // Dense foliage voxels only with voxel detail.
                if (id == FoliageId && !detail) continue;
                EmitCross(plant, x, y, z, id);
            }
        }
        // Triangle list of the solid surface for the collision shape.
        var sd = solid.ToData();
        // The collision list repeats vertices per index so the shape gets three consecutive points
        // per triangle; it stays null when there is no solid geometry.
        Vector3[] faces = null;
        if (!sd.Empty)
        {
            faces = new Vector3[sd.Indices.Length];
            for (int i = 0; i < sd.Indices.Length; i++) faces[i] = sd.Verts[sd.Indices[i]];
        }
        return new Geometry { Solid = sd, Fluid = fluid.ToData(), Lava = lava.ToData(), Portal = portal.ToData(), Plant = plant.ToData(), SolidFaces = faces };
    }

    /// <summary>Plant as crossed vertical quads with atlas layer Block·3: two diagonal quads for dense foliage,
    /// otherwise three randomly rotated quads of varied height, darker at the base.</summary>
    private static void EmitCross(Buf t, int x, int y, int z, ushort block)
    {
        // The cross uses layer Block·3, the side-layer slot of the three-layer scheme.
        float layer = (float)block * 3f;
        // Each plant block has its own height range.
        float height = block switch
        {
            268 => 0.24f + Hash01(x, y, z) * 0.08f,
            271 => 0.2f + Hash01(x, y, z) * 0.1f,
            270 => 0.32f + Hash01(x, y, z) * 0.12f,
            272 => 0.65f + Hash01(x, y, z) * 0.2f,
            273 => 0.3f + Hash01(x, y, z) * 0.14f,
            266 => 0.15f + Hash01(x, y, z) * 0.07f,
            FoliageId => 0.8f + Hash01(x, y, z) * 0.2f, // dense foliage voxel
            _ => 0.2f + Hash01(x, y, z) * 0.09f,
        };
        bool lush = block == FoliageId;
        // Foliage voxel: two diagonal quads over the whole cell, brighter shading.
        float baseShade = lush ? 0.9f : 0.72f;
        float tipShade = lush ? 1f : 0.95f;
        if (lush)
        {
            EmitCrossQuad(t, new Vector3(x, y, z), new Vector3(x + 1, y, z + 1), height, layer, baseShade, tipShade);
            EmitCrossQuad(t, new Vector3(x + 1, y, z), new Vector3(x, y, z + 1), height, layer, baseShade, tipShade);
            return;
        }
        // Three irregularly rotated blades with random height.
        float phase = Hash01(x, z, y + 101) * Mathf.Pi;
        float reach = 0.42f + Hash01(x + 57, y, z) * 0.2f;
        float cx = x + 0.5f + (Hash01(x, y + 7, z) - 0.5f) * 0.3f; // centre slightly jittered
        float cz = z + 0.5f + (Hash01(x, y + 13, z) - 0.5f) * 0.3f;
        for (int k = 0; k < 3; k++)
        {
            float a = phase + k * (Mathf.Pi / 3f) + (Hash01(x + k, y, z + k * 31) - 0.5f) * 0.5f;
            float rx = Mathf.Cos(a) * reach, rz = Mathf.Sin(a) * reach;
            // Each blade gets 85% to 115% of the plant height.
            float h = height * (0.85f + Hash01(x + k * 17, y, z) * 0.3f);
            EmitCrossQuad(t, new Vector3(cx - rx, y, cz - rz), new Vector3(cx + rx, y, cz + rz), h, layer, baseShade, tipShade);
        }
    }
    /// <summary>Single vertical rectangle (0..height); the base is darker than the top.</summary>
    private static void EmitCrossQuad(Buf t, Vector3 b0, Vector3 b1, float height, float layer,
        float baseShade = 0.72f, float tipShade = 1f)
    {
        var up = new Vector3(0, height, 0);
        var p0 = b0;
        var p1 = b1;
        var p2 = b1 + up;
        var p3 = b0 + up;
        int start = t.Verts.Count;
        t.Verts.Add(p0);
        t.Verts.Add(p1);
        t.Verts.Add(p2);
        t.Verts.Add(p3);
        for (int i = 0; i < 4; i++)
        {
            t.Norms.Add(Vector3.Up);
            t.Uv2s.Add(new Vector2(layer, 0));
        }
        // Bottom (v0/v1) baseShade, top (v2/v3) tipShade; interpolated across the quad.
        var baseCol = new Color(baseShade, baseShade, baseShade, 1f);
        var tipCol = new Color(tipShade, tipShade, tipShade, 1f);
        t.Colors.Add(baseCol);
        t.Colors.Add(baseCol);
        t.Colors.Add(tipCol);
        t.Colors.Add(tipCol);
        t.Uvs.Add(new Vector2(0, 1));
        t.Uvs.Add(new Vector2(1, 1));
        t.Uvs.Add(new Vector2(1, 0));
        t.Uvs.Add(new Vector2(0, 0));
        t.Indices.Add(start);
        t.Indices.Add(start + 1);
        t.Indices.Add(start + 2);
        t.Indices.Add(start);
        t.Indices.Add(start + 2);
        t.Indices.Add(start + 3);
    }

    /// <summary>Deterministic hash of a cell position to 0..1.</summary>
    private static float Hash01(int x, int y, int z)
    {
        // Integer products wrap on overflow, which is intended for mixing; the result stays
        // deterministic for each cell, so plants look the same on every rebuild.
        int h = x * 374761393 + y * 668265263 + z * 1274126177;
        h = (h ^ (h >> 13)) * 1274126177;
        // Only the low 16 bits are kept, giving values from 0 to 1 inclusive in steps of 1/65535.
        return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
    }

    /// <summary>One ArrayMesh with a surface per material (solid, portal, fluid, lava, plant) plus the collision shape.</summary>
    public static Result ToMesh(Geometry geo)
    {
        var am = new ArrayMesh();
        // -1 marks a surface that was not added; surface indices follow the order of the
        // additions.
        var r = new Result { SolidSurface = -1, FluidSurface = -1, LavaSurface = -1, PortalSurface = -1, PlantSurface = -1 };
        if (geo.Solid != null && !geo.Solid.Empty)
        {
            AddSurface(am, geo.Solid);
            r.SolidSurface = am.GetSurfaceCount() - 1;
            // Collision shape from the prepared triangle list, otherwise from the mesh itself
            r.Shape = geo.SolidFaces == null
                ? am.CreateTrimeshShape()
                : new ConcavePolygonShape3D { Data = geo.SolidFaces };
        }
        if (geo.Portal != null && !geo.Portal.Empty) { AddSurface(am, geo.Portal); r.PortalSurface = am.GetSurfaceCount() - 1; }
        if (geo.Fluid != null && !geo.Fluid.Empty) { AddSurface(am, geo.Fluid); r.FluidSurface = am.GetSurfaceCount() - 1; }
        if (geo.Lava != null && !geo.Lava.Empty) { AddSurface(am, geo.Lava); r.LavaSurface = am.GetSurfaceCount() - 1; }
        if (geo.Plant != null && !geo.Plant.Empty) { AddSurface(am, geo.Plant); r.PlantSurface = am.GetSurfaceCount() - 1; }
        // A mesh with no surfaces is returned as null.
        r.Mesh = am.GetSurfaceCount() > 0 ? am : null;
        return r;
    }

    public struct Result
    {
        public ArrayMesh Mesh;
        public ConcavePolygonShape3D Shape;
        public int SolidSurface, FluidSurface, LavaSurface, PortalSurface, PlantSurface;
    }

    private static void AddSurface(ArrayMesh mesh, MeshData data)
    {
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = data.Verts;
        arrays[(int)Mesh.ArrayType.Normal] = data.Norms;
        arrays[(int)Mesh.ArrayType.TexUV] = data.Uvs;
        arrays[(int)Mesh.ArrayType.TexUV2] = data.Uv2s;
        arrays[(int)Mesh.ArrayType.Color] = data.Colors;
        arrays[(int)Mesh.ArrayType.Index] = data.Indices;
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
    }

    private static FaceDesc ComputeFace(ushort a, ushort b)
    {
        // The face belongs to a when a is visible against b, otherwise to b with the direction
        // reversed; plants and props never get cube faces.
        if (a != 0 && !Blocks.IsPlant(a) && !Blocks.IsProp(a) && Blocks.FaceVisible(a, b))
            return new FaceDesc { Block = a, Dir = 1 };
        if (b != 0 && !Blocks.IsPlant(b) && !Blocks.IsProp(b) && Blocks.FaceVisible(b, a))
            return new FaceDesc { Block = b, Dir = -1 };
        return default;
    }

    /// <summary>Portal tint taken from the frame block below the portal column.</summary>
    private static Color PortalTint(IChunkView view, int x, int y, int z)
    {
        int fy = y;
        while (fy > 0 && view.Get(x, fy - 1, z) == PortalId) fy--;
        // The tint comes from the first block below the run of portal cells.
        return DimensionDb.PortalTintForFrame(view.Get(x, fy - 1, z));
    }

    /// <summary>Exactly one quad: start point p, edges du/dv; the winding follows the face direction.
    /// Per corner AO as vertex color.
    /// portalTint: color multiplied into the AO for portals, null otherwise (white).</summary>
    private static void EmitQuad(Buf t, int[] p, int[] du, int[] dv, int d, int w, int h, FaceDesc desc,
        Color? portalTint = null)
    {
        var v0 = new Vector3(p[0], p[1], p[2]);
        var eu = new Vector3(du[0], du[1], du[2]);
        var ev = new Vector3(dv[0], dv[1], dv[2]);
        var v0u = v0 + eu;
        var v0uv = v0u + ev;
        var v0v = v0 + ev;
        var n = Vector3.Zero; n[d] = desc.Dir;
        // Layer offset per block: +0 sides, +1 top, +2 bottom, so each block takes three
        // consecutive atlas layers. Example: block 5 top gives layer 16.
        int side = d == 1 ? (desc.Dir > 0 ? 1 : 2) : 0; // Top / Bottom / Sides
        float layer = desc.Block * 3 + side;
        float a0 = AoLut[desc.A0], a1 = AoLut[desc.A1], a2 = AoLut[desc.A2], a3 = AoLut[desc.A3];

        int start = t.Verts.Count;
        t.Verts.Add(v0);
        t.Verts.Add(v0u);
        t.Verts.Add(v0uv);
        t.Verts.Add(v0v);
        for (int i = 0; i < 4; i++) { t.Norms.Add(n); t.Uv2s.Add(new Vector2(layer, 0)); }
        // AO multiplied by the portal tint, white otherwise.
        Color tint = portalTint ?? Colors.White;
        t.Colors.Add(new Color(a0 * tint.R, a0 * tint.G, a0 * tint.B, 1f));
        t.Colors.Add(new Color(a1 * tint.R, a1 * tint.G, a1 * tint.B, 1f));
        t.Colors.Add(new Color(a2 * tint.R, a2 * tint.G, a2 * tint.B, 1f));
        t.Colors.Add(new Color(a3 * tint.R, a3 * tint.G, a3 * tint.B, 1f));
        t.Uvs.Add(new Vector2(0, 0));
        // UVs run 0..w and 0..h so the tile repeats once per cell instead of stretching over the
        // merged quad.
        t.Uvs.Add(new Vector2(w, 0));
        t.Uvs.Add(new Vector2(w, h));
        t.Uvs.Add(new Vector2(0, h));

        // Quad diagonal chosen by the corner AO (avoids anisotropy), geometry identical.
        if (desc.A0 + desc.A2 <= desc.A1 + desc.A3)
        {
            AddTri(t, desc.Dir, start, start + 1, start + 2);
            AddTri(t, desc.Dir, start, start + 2, start + 3);
        }
        else
        {
            AddTri(t, desc.Dir, start + 1, start + 2, start + 3);
            AddTri(t, desc.Dir, start + 1, start + 3, start);
        }
    }

    private static void AddTri(Buf t, sbyte dir, int i0, int i1, int i2)
    {
        // Negative faces reverse the winding so the front face always looks along the normal.
        if (dir > 0)
        {
            t.Indices.Add(i0); t.Indices.Add(i1); t.Indices.Add(i2);
        }
        else
        {
            t.Indices.Add(i0); t.Indices.Add(i2); t.Indices.Add(i1);
        }
    }

    /// <summary>Fluid surface height within a cell: full under the same fluid or another block,
    /// under air lowered by the cell's fluid drop.</summary>
    private static float FluidTopH(IChunkView view, int x, int y, int z, ushort id)
    {
        ushort above = view.Get(x, y + 1, z);
        if (above == id) return 1f; // fluid column continues upward
        // FluidDrop 0 gives full height 1.0, and 255 gives 0.0; for example a drop of 51 gives a
        // top at 0.8.
        if (above == 0) return 1f - view.FluidDrop(x, y, z) / 255f;
        return 1f; // covered by another block: fill completely
    }

    /// <summary>Surface height at a top corner: average over the adjoining cells of the same fluid.</summary>
    private static float FluidCornerH(IChunkView view, int x, int y, int z, int dx, int dz, ushort id)
    {
        float sum = 0f;
        int n = 0;
        for (int c = 0; c < 4; c++)
        {
            // The c bits choose the cell itself, the x neighbour, the z neighbour and the
            // diagonal, which are the four cells that share this corner.
            int cx = x + ((c & 1) != 0 ? dx : 0), cz = z + ((c & 2) != 0 ? dz : 0);
            if (view.Get(cx, y, cz) == id) { sum += y + FluidTopH(view, cx, y, cz, id); n++; }
        }
        // n is at least 1 whenever the cell itself holds this fluid; the fallback covers the case
        // where it does not.
        return n > 0 ? sum / n : y + FluidTopH(view, x, y, z, id);
    }

    private static void EmitFluidCell(Buf buf, IChunkView view, int x, int y, int z, ushort id)
    {
        ushort above = view.Get(x, y + 1, z);
        float x0 = x, x1 = x + 1, z0 = z, z1 = z + 1, yb = y;
        // Corner heights shared with neighbouring cells give a smooth surface.
        float hnn = FluidCornerH(view, x, y, z, -1, -1, id);
        float hpn = FluidCornerH(view, x, y, z, +1, -1, id);
        float hpp = FluidCornerH(view, x, y, z, +1, +1, id);
        float hnp = FluidCornerH(view, x, y, z, -1, +1, id);

        // Top surface unless the same fluid is above or the face is hidden.
        if (above != id && Blocks.FaceVisible(id, above))
            EmitFluidFace(buf, new Vector3(x0, hnn, z0), new Vector3(x1, hpn, z0), new Vector3(x1, hpp, z1), new Vector3(x0, hnp, z1),
                Vector3.Up, id, 1, 1.0f);

        // Bottom
        if (Blocks.FaceVisible(id, view.Get(x, y - 1, z)))
            EmitFluidFace(buf, new Vector3(x0, yb, z0), new Vector3(x1, yb, z0), new Vector3(x1, yb, z1), new Vector3(x0, yb, z1),
                Vector3.Down, id, 2, 0.5f);

        // Side surfaces against visible neighbours.
        FluidSide(buf, view, id, x + 1, y, z, yb, hpn, hpp, x1, z0, x1, z1, Vector3.Right, 0.85f);   // Right
        FluidSide(buf, view, id, x - 1, y, z, yb, hnn, hnp, x0, z0, x0, z1, Vector3.Left, 0.70f);   // left
        FluidSide(buf, view, id, x, y, z + 1, yb, hnp, hpp, x0, z1, x1, z1, Vector3.Back, 0.80f);   // back
        FluidSide(buf, view, id, x, y, z - 1, yb, hnn, hpn, x0, z0, x1, z0, Vector3.Forward, 0.65f); // Forward
    }

    /// <summary>Fluid side: v0/v1 at the bottom yb, v2/v3 at the surface heights yt0/yt1.
    /// Skipped next to the same fluid or where the face is hidden.</summary>
    private static void FluidSide(Buf buf, IChunkView view, ushort id, int nx, int ny, int nz,
        float yb, float yt0, float yt1, float ax, float az, float bxp, float bzp,
        Vector3 normal, float shade)
    {
        ushort n = view.Get(nx, ny, nz);
        if (n == id) return; // Internal to the pool → no surface
        if (!Blocks.FaceVisible(id, n)) return;
        var v0 = new Vector3(ax, yb, az);
        var v1 = new Vector3(bxp, yb, bzp);
        var v2 = new Vector3(bxp, yt1, bzp);
        var v3 = new Vector3(ax, yt0, az);
        EmitFluidFace(buf, v0, v1, v2, v3, normal, id, 0, shade);
    }

    private static void EmitFluidFace(Buf t, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, Vector3 normal, ushort block, int kind, float shade)
    {
        float layer = block * 3 + kind;
        int start = t.Verts.Count;
        t.Verts.Add(v0); t.Verts.Add(v1); t.Verts.Add(v2); t.Verts.Add(v3);
        var c = new Color(shade, shade, shade, 1f);
        for (int i = 0; i < 4; i++) { t.Norms.Add(normal); t.Uv2s.Add(new Vector2(layer, 0)); t.Colors.Add(c); }
        t.Uvs.Add(new Vector2(0, 0)); t.Uvs.Add(new Vector2(1, 0)); t.Uvs.Add(new Vector2(1, 1)); t.Uvs.Add(new Vector2(0, 1));
        t.Indices.Add(start); t.Indices.Add(start + 1); t.Indices.Add(start + 2);
        t.Indices.Add(start); t.Indices.Add(start + 2); t.Indices.Add(start + 3);
    }

    /// <summary>Per corner ambient occlusion from the two side neighbours and the diagonal
    /// in the cell layer in front of the face (0 = darkest, 3 = open).</summary>
    private static void ComputeAo(ref FaceDesc fd, IChunkView view, int x0, int x1, int x2, int d, int u, int v)
    {
        int ax = x0, ay = x1, az = x2;
        // The AO sample layer is the cell the face points into: the other cell of the pair for a
        // positive face, the cell itself for a negative one.
        int sign = fd.Dir == 1 ? 1 : 0;
        switch (d) { case 0: ax += sign; break; case 1: ay += sign; break; default: az += sign; break; }

        int eux = u == 0 ? 1 : 0, euy = u == 1 ? 1 : 0, euz = u == 2 ? 1 : 0;
        int evx = v == 0 ? 1 : 0, evy = v == 1 ? 1 : 0, evz = v == 2 ? 1 : 0;

        int Corner(int su, int sv)
        {
            bool su0 = OccludesAt(view, ax + su * eux, ay + su * euy, az + su * euz);
            bool sv0 = OccludesAt(view, ax + sv * evx, ay + sv * evy, az + sv * evz);
            // When both side neighbours occlude, the corner is fully dark whatever the diagonal
            // holds, which also keeps the value at 0 or above.
            if (su0 && sv0) return 0;
            bool diag = OccludesAt(view, ax + su * eux + sv * evx, ay + su * euy + sv * evy, az + su * euz + sv * evz);
            return 3 - (su0 ? 1 : 0) - (sv0 ? 1 : 0) - (diag ? 1 : 0);
        }

        fd.A0 = (byte)Corner(-1, -1);
        fd.A1 = (byte)Corner(+1, -1);
        fd.A2 = (byte)Corner(+1, +1);
        fd.A3 = (byte)Corner(-1, +1);
    }

    private static bool OccludesAt(IChunkView view, int x, int y, int z)
    {
        // Cells beyond both the x and the z edge of the chunk count as open.
        bool oobX = x < 0 || x >= 16;
        bool oobZ = z < 0 || z >= 16;
        // Only cells beyond both the x and the z edge count as open; cells past one edge are still
        // read through the view.
        if (oobX && oobZ) return false;
        ushort id = view.Get(x, y, z);
        return id != 0
            && !Blocks.IsTransparent(id);
    }
}
