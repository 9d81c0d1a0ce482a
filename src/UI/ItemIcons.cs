/*
 * Supplies icons and tint colors for items and spells, building each texture once and memoizing it
 * under a slug key. Placeable blocks without a prop model get a picture drawn from their voxel
 * face textures: an isometric cube, or the flat side texture for plants. Other icons come from a
 * PNG in the icons folder, with its border backdrop flood-filled to transparency, and
 * non-placeable items with no file get a generated diamond. ContentColor and ContentColorSpell
 * reduce those same icons to one saturation-weighted color.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;

namespace QubeQraft.UI;

public static class ItemIcons
{
    /// <summary>
    /// Texture per key. A stored null means the lookup already settled on no icon, so TryGetValue
    /// short-circuits that case too.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> _cache = new();
    /// <summary>
    /// Also stores fallbacks, so the fallback passed on the first call is what every later call for
    /// that key receives.
    /// </summary>
    private static readonly Dictionary<string, Color> _colorCache = new();

    /// <summary>
    /// Keeps fallback when the item's icon has no image or no saturated pixels.
    /// </summary>
    public static Color ContentColor(QubeQraft.Items.ItemType? type, Color fallback)
    {
        if (type == null) return fallback;
        string k = Slug(type);
        if (_colorCache.TryGetValue(k, out Color cm)) return cm;
        Color c = fallback;
        var icon = For(type);
        if (icon != null && icon.GetImage() is Image img && Dominant(img, out Color d)) c = d;
        _colorCache[k] = c;
        return c;
    }

    public static Color ContentColorSpell(string? key, Color fallback)
    {
        if (string.IsNullOrEmpty(key)) return fallback;
        string k = "spell:" + key;
        if (_colorCache.TryGetValue(k, out Color cm)) return cm;
        Color c = fallback;
        var icon = ForSpell(key);
        if (icon != null && icon.GetImage() is Image img && Dominant(img, out Color d)) c = d;
        _colorCache[k] = c;
        return c;
    }

    /// <summary>
    /// Averages opaque, saturated pixels on a sparse grid, weighting each by its saturation so
    /// vivid pixels outweigh greys and outlines. Returns false for images under 2 px or with no
    /// qualifying pixel.
    /// </summary>
    private static bool Dominant(Image img, out Color color)
    {
        color = default;
        if (img.IsCompressed()) img.Decompress();
        if (img.GetFormat() != Image.Format.Rgba8) img.Convert(Image.Format.Rgba8);
        int w = img.GetWidth(), h = img.GetHeight();
        if (w < 2 || h < 2) return false;
        // Aims for about 28 samples per short side: a 64x64 icon gives step 2, and anything under
        // 56 px samples every pixel.
        int step = Math.Max(1, Math.Min(w, h) / 28);
        double rs = 0, gs = 0, bs = 0, ws = 0;
        for (int y = 0; y < h; y += step)
        {
            for (int x = 0; x < w; x += step)
            {
                Color p = img.GetPixel(x, y);
                if (p.A < 0.5f) continue;
                float mx = Mathf.Max(p.R, Mathf.Max(p.G, p.B));
                float mn = Mathf.Min(p.R, Mathf.Min(p.G, p.B));
                float sat = mx - mn;
                // Max minus min channel serves as saturation. Below 0.12 the pixel counts as grey.
                if (sat < 0.12f) continue;
                double wt = sat;
                rs += p.R * wt; gs += p.G * wt; bs += p.B * wt; ws += wt;
            }
        }
        if (ws < 0.0001) return false;
        color = new Color((float)(rs / ws), (float)(gs / ws), (float)(bs / ws), 1f);
        float peak = Mathf.Max(color.R, Mathf.Max(color.G, color.B));
        if (peak > 0.01f)
        {
            // Gain lifts the strongest channel toward 1, capped at 1.6: an average of (0.5, 0.25,
            // 0.1) gets gain 1.6 and becomes (0.8, 0.4, 0.16).
            float g = Mathf.Min(1f / peak, 1.6f);
            color = new Color(Mathf.Clamp(color.R * g, 0f, 1f), Mathf.Clamp(color.G * g, 0f, 1f), Mathf.Clamp(color.B * g, 0f, 1f), 1f);
        }
        return true;
    }

    public static Texture2D? For(QubeQraft.Items.ItemType? type)
    {
        if (type == null || string.IsNullOrEmpty(type.Name)) return null;
        string key = Slug(type);
        if (_cache.TryGetValue(key, out var cached)) return cached;

        // If drawing from voxel textures yields nothing, the PNG lookup below is tried instead.
        if (type.IsPlaceable)
        {
            var bt = QubeQraft.World.Blocks.Get(type.PlaceableBlock);
            if (string.IsNullOrEmpty(bt.PropModel))
            {
                Texture2D? rendered = bt.IsPlant ? PlantIcon(type.PlaceableBlock) : CubeIcon(type.PlaceableBlock);
                if (rendered != null)
                {
                    _cache[key] = rendered;
                    return rendered;
                }
            }
        }

        Texture2D? icon = null;
        bool present = false;
        try { icon = LoadIcon("res://assets/icons/" + key + ".png", ref present); }
        catch (Exception e) { present = true; GD.PushWarning($"ItemIcons: '{key}' failed ({e.Message})."); }

        // The gem is generated only when no icon file exists, and never for placeable items.
        if (icon == null && !present && !type.IsPlaceable)
            icon = GemIcon(type.Color);

        // A file that exists but failed to load is not cached, so each later call retries it and
        // warns again. A missing file caches its null or gem result.
        if (icon != null || !present) _cache[key] = icon;
        return icon;
    }

    private static Texture2D GemIcon(Color c)
    {
        // Colors whose channels sum under 0.15 are replaced by grey.
        if (c.R + c.G + c.B < 0.15f) c = new Color(0.62f, 0.66f, 0.74f);
        var img = Image.CreateEmpty(64, 64, false, Image.Format.Rgba8);
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Diamond of radius 25 px centred at (32, 32). Pixels with |ux| + |uy| above 1
                // stay empty.
                float ux = (x - 32f) / 25f, uy = (y - 32f) / 25f;
                float d = Mathf.Abs(ux) + Mathf.Abs(uy);
                if (d > 1f) continue;
                // Shade falls from top-left to bottom-right: ux + uy of -1 gives 1.73, clamped to
                // 1.4, and +1 gives 0.63. Past d 0.84 the rim is lightened.
                float shade = Mathf.Clamp(1.18f - 0.55f * (ux + uy), 0.5f, 1.4f);
                Color col = new(Mathf.Min(c.R * shade, 1f), Mathf.Min(c.G * shade, 1f), Mathf.Min(c.B * shade, 1f), 1f);
                if (d > 0.84f) col = col.Lightened(0.4f);
                img.SetPixel(x, y, col);
            }
        }
        img.GenerateMipmaps(false);
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>
    /// Returns the face texture as RGBA8, or null when the block has none. CubeIcon passes 1 for
    /// the top and 0 for the side.
    /// </summary>
    private static Image? FaceSample(QubeQraft.World.BlockId id, int faceKind)
    {
        var tex = QubeQraft.World.VoxelTextures.FaceTex(id, faceKind);
        if (tex?.GetImage() is not Image img) return null;
        if (img.IsCompressed()) img.Decompress();
        if (img.GetFormat() != Image.Format.Rgba8) img.Convert(Image.Format.Rgba8);
        return img;
    }

    /// <summary>
    /// Draws into 96x96 a top rhombus with its upper vertex at (48, 4), then left and right side
    /// faces 44 px tall, darkened to 0.78 and 0.58. The top is tested first, so it wins wherever it
    /// overlaps a side.
    /// </summary>
    private static Texture2D? CubeIcon(QubeQraft.World.BlockId id)
    {
        var top = FaceSample(id, 1);
        var side = FaceSample(id, 0);
        if (top == null || side == null) return null;

        int tw = top.GetWidth(), th = top.GetHeight(), sw = side.GetWidth(), sh = side.GetHeight();
        if (tw < 2 || th < 2 || sw < 2 || sh < 2) return null;

        var img = Image.CreateEmpty(96, 96, false, Image.Format.Rgba8);
        for (int py = 0; py < 96; py++)
        {
            for (int px = 0; px < 96; px++)
            {
                float vy = (py - 4f) / 22f;
                float ux = (px - 48f) / 44f;

                // Maps screen pixels onto top-texture axes: (48, 4) gives tu = tv = 0, and (92,
                // 26) gives tu = 1, tv = 0.
                float tu = (vy + ux) / 2f;
                float tv = (vy - ux) / 2f;
                if (tu >= 0f && tu < 1f && tv >= 0f && tv < 1f)
                {
                    Color c = top.GetPixel((int)(tu * (tw - 1)), (int)(tv * (th - 1)));
                    img.SetPixel(px, py, new Color(c.R * 1.02f, c.G * 1.02f, c.B * 1.02f, c.A));
                    continue;
                }
                float us = (px - 4f) / 44f;
                if (us >= 0f && us < 1f)
                {
                    // The left face's upper edge runs from y 26 at x 4 down to y 48 at the centre
                    // column.
                    float vl = (py - 26f - 22f * us) / 44f;
                    if (vl >= 0f && vl < 1f)
                    {
                        Color c = side.GetPixel((int)(us * (sw - 1)), (int)(vl * (sh - 1)));
                        img.SetPixel(px, py, new Color(c.R * 0.78f, c.G * 0.78f, c.B * 0.78f, c.A));
                        continue;
                    }
                }
                float ur = (px - 48f) / 44f;
                if (ur >= 0f && ur < 1f)
                {
                    // The right face mirrors it, rising from y 48 at the centre to y 26 at x 92.
                    float vr = (py - 48f + 22f * ur) / 44f;
                    if (vr >= 0f && vr < 1f)
                    {
                        Color c = side.GetPixel((int)(ur * (sw - 1)), (int)(vr * (sh - 1)));
                        img.SetPixel(px, py, new Color(c.R * 0.58f, c.G * 0.58f, c.B * 0.58f, c.A));
                    }
                }
            }
        }
        img.GenerateMipmaps(false);
        return ImageTexture.CreateFromImage(img);
    }

    private static Texture2D? PlantIcon(QubeQraft.World.BlockId id)
    {
        var tex = FaceSample(id, 0);
        if (tex == null) return null;
        tex.GenerateMipmaps(false);
        return ImageTexture.CreateFromImage(tex);
    }

    /// <summary>
    /// Uses the same load and cache rules as the file branch of For, under a "spells/" key.
    /// </summary>
    public static Texture2D? ForSpell(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        string ck = "spells/" + key;
        if (_cache.TryGetValue(ck, out var cached)) return cached;

        Texture2D? icon = null;
        bool present = false;
        try { icon = LoadIcon("res://assets/icons/spells/" + key + ".png", ref present); }
        catch (Exception e) { present = true; GD.PushWarning($"ItemIcons: spell '{key}' failed ({e.Message})."); }
        if (icon != null || !present) _cache[ck] = icon;
        return icon;
    }

    /// <summary>
    /// Loads an icon and knocks its flat backdrop out to transparency so only the
    /// artwork remains.
    /// </summary>
    private static Texture2D? LoadIcon(string path, ref bool present)
    {
        Image? img = null;

        // Imported image first.
        if (ResourceLoader.Exists(path))
        {
            // present records that a file exists even if decoding fails. For and ForSpell use it
            // to decide whether to cache a null.
            present = true;
            img = ResourceLoader.Load<Texture2D>(path)?.GetImage();
        }
        // Raw-file fallback for anything the editor hasn't imported.
        if (img == null && FileAccess.FileExists(path))
        {
            present = true;
            string global = ProjectSettings.GlobalizePath(path);
            img = Image.LoadFromFile(global);
        }
        if (img == null) return null;
        if (img.IsCompressed()) img.Decompress();
        if (img.GetFormat() != Image.Format.Rgba8) img.Convert(Image.Format.Rgba8);

        StripBackground(img);

        img.GenerateMipmaps(false);
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>
    /// Takes up to six distinct opaque colors from every second border pixel as the backdrop
    /// palette. It then flood-fills 4-connected matching pixels inward from the whole border,
    /// clearing them. Matching pixels enclosed by artwork are never reached.
    /// </summary>
    private static void StripBackground(Image img)
    {
        int w = img.GetWidth(), h = img.GetHeight();
        if (w < 4 || h < 4) return;

        var palette = new List<Color>();
        void Sample(int x, int y)
        {
            Color c = img.GetPixel(x, y);
            if (c.A < 0.5f) return;
            foreach (var p in palette) if (Near(p, c)) return;
            if (palette.Count < 6) palette.Add(c);
        }
        bool IsBg(Color c)
        {
            if (c.A < 0.5f) return false;
            foreach (var p in palette) if (Near(p, c)) return true;
            return false;
        }

        for (int x = 0; x < w; x += 2) { Sample(x, 0); Sample(x, h - 1); }
        for (int y = 0; y < h; y += 2) { Sample(0, y); Sample(w - 1, y); }
        if (palette.Count == 0) return;

        var visited = new bool[w * h];
        var stack = new Stack<int>();
        void Seed(int x, int y)
        {
            int idx = y * w + x;
            if (visited[idx]) return;
            if (!IsBg(img.GetPixel(x, y))) return;
            // Pixels are marked when pushed, not when popped, so none enters the stack twice.
            visited[idx] = true;
            stack.Push(idx);
        }
        for (int x = 0; x < w; x++) { Seed(x, 0); Seed(x, h - 1); }
        for (int y = 0; y < h; y++) { Seed(0, y); Seed(w - 1, y); }

        var clear = new Color(0f, 0f, 0f, 0f);
        while (stack.Count > 0)
        {
            int idx = stack.Pop();
            int x = idx % w, y = idx / w;
            img.SetPixel(x, y, clear);
            if (x > 0) Seed(x - 1, y);
            if (x < w - 1) Seed(x + 1, y);
            if (y > 0) Seed(x, y - 1);
            if (y < h - 1) Seed(x, y + 1);
        }
    }

    /// <summary>
    /// Alpha is ignored. Every RGB channel must differ by less than 0.14.
    /// </summary>
    private static bool Near(Color a, Color b) =>
        Mathf.Abs(a.R - b.R) < 0.14f && Mathf.Abs(a.G - b.G) < 0.14f && Mathf.Abs(a.B - b.B) < 0.14f;

    /// <summary>
    /// Key for icon file names and both caches. An Id whose text starts with a letter is converted
    /// from camel case, and one starting with a digit falls back to the display name.
    /// </summary>
    public static string Slug(QubeQraft.Items.ItemType? type)
    {
        if (type == null) return "";
        string id = type.Id.ToString();
        if (id.Length > 0 && !char.IsDigit(id[0])) return CamelToSnake(id);
        return Slug(type.Name ?? "");
    }

    /// <summary>
    /// Adds an underscore before each capital after the first: "IronIngot" becomes "iron_ingot".
    /// </summary>
    private static string CamelToSnake(string s)
    {
        var sb = new StringBuilder(s.Length + 4);
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (char.IsUpper(ch) && i > 0) sb.Append('_');
            sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Lowercases the text and joins alphanumeric runs with single underscores, dropping leading
    /// and trailing separators: " Iron  Ingot!" becomes "iron_ingot".
    /// </summary>
    public static string Slug(string name)
    {
        var sb = new StringBuilder(name.Length);
        bool sepPending = false;
        foreach (char raw in name.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(raw)) { if (sepPending && sb.Length > 0) sb.Append('_'); sepPending = false; sb.Append(raw); }
            else sepPending = true;
        }
        return sb.ToString();
    }
}
