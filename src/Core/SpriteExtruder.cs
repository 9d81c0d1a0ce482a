using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.Core;

/// <summary>
/// Turns a flat item icon into a thin voxel slab: every opaque pixel becomes a small block with
/// the pixel's colour, side walls only where the neighbour is transparent. Used for items held in
/// hand when no 3D model exists. Meshes are cached by key and detail.
/// </summary>
public static class SpriteExtruder
{
    private static readonly Dictionary<string, Mesh?> _cache = new();
    private static StandardMaterial3D? _mat;

    /// <param name="px">Pixels along the longer side of the icon after resampling (detail).</param>
    /// <param name="depth">Slab thickness, relative to the icon's longer side of 1.</param>
    /// <returns>The mesh, or null when the icon has no readable or no opaque pixels.</returns>
    public static Mesh? FromTexture(Texture2D? icon, string? cacheKey, int px, float depth)
    {
        if (icon == null) return null;
        px = Mathf.Max(1, px);
        string key = (cacheKey ?? icon.ResourcePath) + "@" + px;
        if (_cache.TryGetValue(key, out var cached)) return cached;
        Mesh? mesh = null;
        try
        {
            var img = icon.GetImage();
            if (img != null && !img.IsEmpty())
            {
                img = (Image)img.Duplicate();
                if (img.IsCompressed()) img.Decompress();
                int w = img.GetWidth(), h = img.GetHeight();
                // The longer side gets px pixels; nearest sampling keeps the pixel-art edges.
                int tw = w >= h ? px : Mathf.Max(1, px * w / h);
                int th = h >= w ? px : Mathf.Max(1, px * h / w);
                if (tw != w || th != h) img.Resize(tw, th, Image.Interpolation.Nearest);
                mesh = Build(img, depth);
            }
        }
        catch (Exception e)
        {
            GD.PushWarning($"SpriteExtruder: '{key}' failed ({e.Message})");
        }
        // Failures are cached as null too, so a broken icon is not decoded again every time.
        _cache[key] = mesh;
        return mesh;
    }

    private static Mesh? Build(Image img, float depth)
    {
        int w = img.GetWidth(), h = img.GetHeight();
        var solid = new bool[w, h];
        bool any = false;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                any |= solid[x, y] = img.GetPixel(x, y).A >= 0.5f;
        if (!any) return null;

        float s = 1f / Mathf.Max(w, h);
        float x0 = -w * s * 0.5f, y0 = h * s * 0.5f, zf = depth * 0.5f, zb = -depth * 0.5f;
        bool Solid(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && solid[x, y];

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        st.SetMaterial(_mat ??= new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            Roughness = 0.9f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        });
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (!solid[x, y]) continue;
                var c = img.GetPixel(x, y);
                c.A = 1f;
                // Image rows run downwards, the mesh's Y upwards.
                float l = x0 + x * s, r = l + s, t = y0 - y * s, b = t - s;
                Quad(st, c, Vector3.Back, new(l, b, zf), new(r, b, zf), new(r, t, zf), new(l, t, zf));
                Quad(st, c, Vector3.Forward, new(r, b, zb), new(l, b, zb), new(l, t, zb), new(r, t, zb));
                if (!Solid(x - 1, y)) Quad(st, c, Vector3.Left, new(l, b, zb), new(l, b, zf), new(l, t, zf), new(l, t, zb));
                if (!Solid(x + 1, y)) Quad(st, c, Vector3.Right, new(r, b, zf), new(r, b, zb), new(r, t, zb), new(r, t, zf));
                if (!Solid(x, y - 1)) Quad(st, c, Vector3.Up, new(l, t, zf), new(r, t, zf), new(r, t, zb), new(l, t, zb));
                if (!Solid(x, y + 1)) Quad(st, c, Vector3.Down, new(l, b, zb), new(r, b, zb), new(r, b, zf), new(l, b, zf));
            }
        return st.Commit();
    }

    private static void Quad(SurfaceTool st, Color c, Vector3 n, Vector3 a, Vector3 b, Vector3 cc, Vector3 d)
    {
        foreach (var v in new[] { a, b, cc, a, cc, d })
        {
            st.SetColor(c);
            st.SetNormal(n);
            st.AddVertex(v);
        }
    }
}
