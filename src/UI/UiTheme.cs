using Godot;
using System;
using System.Collections.Generic;
using QubeQraft.Core;

namespace QubeQraft.UI
{
    /// In-game visual theme (replaces default gray). Loosely inspired by Clash of Clans'
    /// warm wood/bronze/gold/parchment palette. Built in code, using texture art from
    /// `res://assets/ui` where present and flat styles otherwise.
    public static class UiTheme
    {
        public static readonly Color WoodDark     = new(0.16f, 0.115f, 0.08f, 1f);
        public static readonly Color WoodPanel    = new(0.22f, 0.16f, 0.11f, 0.97f);
        public static readonly Color WoodButton   = new(0.28f, 0.2f, 0.13f, 1f);
        public static readonly Color WoodHover    = new(0.36f, 0.26f, 0.16f, 1f);
        public static readonly Color Bronze       = new(0.52f, 0.35f, 0.19f, 1f);
        public static readonly Color Gold         = new(0.82f, 0.65f, 0.32f, 1f);
        public static readonly Color Parchment    = new(0.93f, 0.86f, 0.7f, 1f);
        public static readonly Color ParchmentDim = new(0.74f, 0.67f, 0.55f, 1f);
        public static readonly Color BarGreen     = new(0.34f, 0.66f, 0.26f, 1f);

        /// <summary>
        /// This value is reused as the pixel size of the generated checkbox icon, so changing it
        /// resizes the icon.
        /// </summary>
        private const int PanelMargin = 24;    // also the generated checkbox icon size
        private const int FrameCornerPct = 30; // % of texture kept as corner in proportional mode
        private const int FrameTargetPx = 160; // resize frames to this before slicing
        private const int ButtonMargin = 12;  // full-border controls (buttons, inputs)
        private const int BarMargin = 6;      // health/XP needle-cap width
        private const int FieldMargin = 10;   // text-entry boxes are a little thinner than buttons.

        private static Theme _cached;

        public static Theme Get()
        {
            // The theme is built lazily and rebuilt only after SetFrame clears the cache.
            return _cached ??= Build();
        }

        /// Applies the frame resolved from settings and the current class key.
        public static void ApplyFrameFromSettings()
        {
            SetFrame(ResolveFrame(CurrentClassKey));
        }

        /// Picks the square-texture frame for a class key ("" before any local player exists) --
        /// the user's explicit variant wins; otherwise the matching class frame, or the neutral
        /// `panel.png` for unattributed UI.
        public static string ResolveFrame(string classKey)
        {
            var chosen = QubeQraft.Core.Settings.UiFrame;
            // "auto" or blank defers to the class frame. Any other value is used as the frame stem
            // as given.
            if (!string.IsNullOrWhiteSpace(chosen) && chosen != "auto")
                return chosen;

            var key = (classKey ?? "").ToLowerInvariant();
            // Unknown keys, "" and null all map to the neutral panel.
            return ClassFrames.Contains(key) ? $"frame_{key}" : "panel";
        }

        public static string ActiveFrame { get; private set; } = "panel";

        private static readonly HashSet<string> ClassFrames =
            new() { "archer", "barbarian", "builder", "druid", "knight", "mage" };

        /// Class identity key ("knight"/"mage"/...) driving the class-specific UI frame.
        /// "" = no local player yet.
        public static string CurrentClassKey = "";

        public static event Action FrameChanged;

        public static void SetFrame(string stem)
        {
            stem = string.IsNullOrWhiteSpace(stem) ? "panel" : stem;
            // An unchanged stem returns early, so there is no rebuild and no event.
            if (stem == ActiveFrame) return;
            ActiveFrame = stem;
            // Dropping the cached theme makes the next Get() rebuild with the new frame's art.
            // Listeners of FrameChanged are expected to fetch it again.
            _cached = null;
            FrameChanged?.Invoke();
        }

        /// Keeps a centered panel's offsets within the viewport (minus `margin`) once it is
        /// ready and whenever the viewport is resized; a panel that already fits is unchanged.
        public static void ClampToViewport(Control panel, int margin = 10)
        {
            if (panel == null) return;
            // Half sizes are read once from the offsets, which assumes centered anchors. For
            // example, an OffsetLeft of -300 gives halfW 300. Because the original size is kept,
            // the panel grows back when the viewport widens.
            var halfW = -panel.OffsetLeft;
            var halfH = -panel.OffsetTop;
            void Clamp()
            {
                var size = panel.GetViewportRect().Size;
                // For a 500px-wide viewport with a margin of 10 and halfW of 300, this gives
                // min(300, 240), which is 240.
                var hw = Mathf.Min(halfW, size.X / 2f - margin);
                var hh = Mathf.Min(halfH, size.Y / 2f - margin);
                panel.OffsetLeft = -hw;
                panel.OffsetRight = hw;
                panel.OffsetTop = -hh;
                panel.OffsetBottom = hh;
            }
            // Clamping waits for Ready because the viewport rect is only meaningful once the panel
            // is in the tree.
            panel.Ready += () =>
            {
                Clamp();
                panel.GetViewport().SizeChanged += Clamp;
                panel.TreeExiting += () => panel.GetViewport().SizeChanged -= Clamp;
            };
        }

        /// Dark outline so HUD text reads over busy/sky-colored backdrops too.
        public static void OutlineLabel(Label l, int size = 4)
        {
            if (l == null) return;
            l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
            l.AddThemeConstantOverride("outline_size", size);
        }

        /// Panel: decorative bordered art of the active frame when present, else a flat
        /// bordered style -> always themed, never default-gray.
        public static StyleBox Panel(Color? bg = null, Color? border = null, int borderWidth = 2, int radius = 5)
        {
            // The frame file follows ActiveFrame, so themes built after SetFrame pick up the new
            // art.
            var file = $"{ActiveFrame}.png";
            return TexturedOr(file, FrameCornerPct,
                FlatPanel(bg ?? WoodPanel, border ?? Bronze, borderWidth, radius, FieldMargin, 8), proportional: true);
        }

        /// Centered modal of `desiredW`x`desiredH`, capped to the viewport minus `margin` on
        /// each side; re-pinned whenever the viewport is resized.
        public static void ClampModal(Control panel, float desiredW, float desiredH, float margin = 28f)
        {
            if (panel == null) return;
            void Pin()
            {
                var vp = panel.GetViewportRect();
                var size = vp.Size;
                // For example, a desired width of 800 in a 700px viewport with a margin of 28
                // gives 644.
                var w = Mathf.Min(desiredW, size.X - margin * 2f);
                var h = Mathf.Min(desiredH, size.Y - margin * 2f);
                // Anchors are forced to the center so the symmetric offsets below keep the modal
                // centered.
                panel.AnchorLeft = panel.AnchorRight = 0.5f;
                panel.AnchorTop = panel.AnchorBottom = 0.5f;
                panel.OffsetLeft = -w * 0.5f;
                panel.OffsetRight = w * 0.5f;
                panel.OffsetTop = -h * 0.5f;
                panel.OffsetBottom = h * 0.5f;
            }
            Pin();
            panel.GetViewport().SizeChanged += Pin;
            panel.TreeExiting += () => panel.GetViewport().SizeChanged -= Pin;
        }

        private static Theme Build()
        {
            var t = new Theme { DefaultFontSize = 18 };
            AddButton(t, "normal", "button.png", WoodButton, Bronze);
            AddButton(t, "hover", "button_hover.png", WoodHover, Gold);
            AddButton(t, "pressed", "button_pressed.png", WoodDark, Gold);
            AddButton(t, "disabled", "button_disabled.png", new Color(0.2f, 0.17f, 0.14f, 1f), new Color(0.35f, 0.3f, 0.25f, 1f));
            // The focus style has a transparent fill, so only the gold border draws over the other
            // states.
            AddButton(t, "focus", "button_focus.png", new Color(0, 0, 0, 0f), Gold);
            t.SetColor("font_color", "Button", Parchment);
            t.SetColor("font_hover_color", "Button", new Color(1f, 0.93f, 0.72f, 1f));
            t.SetColor("font_pressed_color", "Button", Gold);
            t.SetColor("font_focus_color", "Button", Parchment);
            t.SetColor("font_disabled_color", "Button", ParchmentDim);

            // CheckBox: no flat panel at rest/disabled (kept transparent); per-state tint +
            // generated check-mark icons so on/off/hover/focus are each distinguishable.
            var clear = new Color(0, 0, 0, 0f);
            var hoverFill = new Color(1f, 0.93f, 0.72f, 0.07f);
            // The resting states are fully transparent, so only the generated icon and the text
            // show.
            t.SetStylebox("normal", "CheckBox", FlatPanel(clear, clear, 0, 4, 2, 3));
            t.SetStylebox("pressed", "CheckBox", FlatPanel(clear, clear, 0, 4, 2, 3));
            t.SetStylebox("disabled", "CheckBox", FlatPanel(clear, clear, 0, 4, 2, 3));
            t.SetStylebox("hover", "CheckBox", FlatPanel(hoverFill, clear, 0, 4, 2, 3));
            t.SetStylebox("hover_pressed", "CheckBox", FlatPanel(hoverFill, clear, 0, 4, 2, 3));
            t.SetStylebox("focus", "CheckBox", FlatPanel(clear, Gold, 2, 4, 2, 3));
            t.SetIcon("checked", "CheckBox", CheckIcon(true, false));
            t.SetIcon("unchecked", "CheckBox", CheckIcon(false, false));
            t.SetIcon("checked_disabled", "CheckBox", CheckIcon(true, true));
            t.SetIcon("unchecked_disabled", "CheckBox", CheckIcon(false, true));
            t.SetColor("font_pressed_color", "CheckBox", Parchment);
            t.SetColor("font_hover_pressed_color", "CheckBox", new Color(1f, 0.93f, 0.72f, 1f));

            // Ornate bordered panel (framed look) for popups/panels; Panel and PanelContainer each get one.
            t.SetStylebox("panel", "PanelContainer", Panel());
            t.SetStylebox("panel", "Panel", Panel());
            t.SetColor("font_color", "Label", Parchment);

            var field = TexturedOr("field.png", FieldMargin,
                FlatPanel(WoodDark, Bronze, 2, 4, 8, 4));
            t.SetStylebox("normal", "LineEdit", field);
            t.SetColor("font_color", "LineEdit", Parchment);
            t.SetColor("caret_color", "LineEdit", Gold);

            // Slim progress bar (needle); textured only when `bar_bg/fill.png` exist.
            var barBg = FlatPanel(WoodDark, Bronze, 1, 3, 0, 0);
            var barFill = FlatPanel(BarGreen, BarGreen, 0, 3, 0, 0);
            t.SetStylebox("background", "ProgressBar", TexturedOr("bar_bg.png", BarMargin, barBg));
            t.SetStylebox("fill", "ProgressBar", TexturedOr("bar_fill.png", BarMargin, barFill));
            return t;
        }

        private static void AddButton(Theme theme, string state, string file, Color bg, Color border)
        {
            var fallback = FlatPanel(bg, border, 2, 4, ButtonMargin, 6);
            theme.SetStylebox(state, "Button", TexturedOr(file, ButtonMargin, fallback));
        }

        private static StyleBoxFlat FlatPanel(Color bg, Color border, int borderWidth, int radius, int marginX, int marginY)
        {
            var box = new StyleBoxFlat { BgColor = bg, BorderColor = border };
            box.ContentMarginLeft = box.ContentMarginRight = marginX;
            box.ContentMarginTop = box.ContentMarginBottom = marginY;
            box.SetBorderWidthAll(borderWidth);
            box.SetCornerRadiusAll(radius);
            return box;
        }

        /// Generated checkbox icon: a 24px rounded square with an anti-aliased 2px border
        /// (gold when ticked, parchment otherwise) around a filled interior, plus a `WoodDark`
        /// check stroke when ticked; `dim` uses parchment-dim and a fainter fill for disabled.
        private static Texture2D CheckIcon(bool ticked, bool dim)
        {
            var border = dim ? ParchmentDim : (ticked ? Gold : Parchment);
            // Disabled icons drop to 0.45 alpha in both states. An unticked enabled box stays
            // slightly see-through at 0.9.
            var fill = ticked ? new Color(Gold, dim ? 0.45f : 1f) : new Color(WoodDark, dim ? 0.45f : 0.9f);
            var a = new Vector2(6.5f, 12.5f); // check: short arm down-left of the bend
            var b = new Vector2(10.5f, 16.5f); // bend (bottom)
            var c = new Vector2(17.5f, 7.5f);  // long arm up-right
            var img = Image.CreateEmpty(PanelMargin, PanelMargin, false, Image.Format.Rgba8);
            const float r = 5.5f, w = 2f;
            for (int y = 0; y < PanelMargin; y++)
            {
                for (int x = 0; x < PanelMargin; x++)
                {
                    // Sampling at the pixel center keeps the shape symmetric across the 24px grid.
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    // This is a rounded-box distance. The box has a half extent of 5.5 plus a
                    // corner radius of 5, so the shape spans 1.5 to 22.5 around the icon's center
                    // at 12.
                    var q = (p - new Vector2(12f, 12f)).Abs() - new Vector2(r, r);
                    float dist = new Vector2(Mathf.Max(q.X, 0f), Mathf.Max(q.Y, 0f)).Length()
                                 + Mathf.Min(Mathf.Max(q.X, q.Y), 0f) - 5f; // <0 inside, >0 outside
                    float cov = Mathf.Clamp(0.5f - dist, 0f, 1f); // 1px-wide edge AA band
                    if (cov <= 0f) continue;
                    // A dist of -2.5 or less gives pure fill, and a dist of -0.5 or more gives
                    // pure border, so the ring is about 2px wide (w).
                    Color c0 = fill.Lerp(border, Mathf.Clamp(dist + w + 0.5f, 0f, 1f)); // ring else fill
                    if (ticked)
                    {
                        float d = Mathf.Min(SegmentDist(p, a, b), SegmentDist(p, b, c));
                        // Pixels within 0.9px of the stroke get full WoodDark, which fades to none
                        // at 1.9px, so the stroke is about 2px wide with a soft edge.
                        c0 = c0.Lerp(WoodDark, Mathf.Clamp(1.9f - d, 0f, 1f)); // stroke, AA'd
                    }
                    // Edge coverage multiplies alpha only, so the outer edge fades without
                    // darkening the color.
                    img.SetPixel(x, y, new Color(c0.R, c0.G, c0.B, c0.A * cov));
                }
            }
            return ImageTexture.CreateFromImage(img);
        }

        private static float SegmentDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var abv = b - a;
            // The projection is clamped to the segment. The check points a, b and c are distinct,
            // so the squared length is never zero here.
            float t = Mathf.Clamp((p - a).Dot(abv) / abv.LengthSquared(), 0f, 1f);
            return (p - (a + abv * t)).Length();
        }

        private static StyleBox TexturedOr(string file, int margin, StyleBoxFlat fallback, bool proportional = false)
        {
            var tex = LoadTex(file);
            if (tex == null) return fallback;
            // `proportional` frames are downscaled, their interior flattened and edges blended
            // once per file; the margin (a percentage here) then scales with the frame's size.
            if (proportional)
            {
                // Only proportional frames are cached, keyed by file name, so switching back to a
                // class frame skips the resize and pixel passes.
                if (_frameTexCache.TryGetValue(file, out var cachedTex))
                {
                    tex = cachedTex;
                }
                else
                {
                    // Downscaling comes first so the margin used for flattening and blending is
                    // measured on the final size that the style box slices.
                    tex = Downscale(tex, FrameTargetPx);
                    int pctMargin = PctMargin(tex, margin);
                    // Flattening runs before the seam blend, so the blend mixes the flat fill with
                    // border pixels at the inner edges rather than with the original center art.
                    tex = FlattenCenter(tex, pctMargin);
                    tex = MakeTileSeamless(tex, pctMargin);
                    _frameTexCache[file] = tex;
                }
                // The percentage is converted here against the processed texture, so a cache hit
                // and a fresh build give the same pixel margin.
                margin = PctMargin(tex, margin);
            }
            var tex9 = new StyleBoxTexture { Texture = tex };
            if (proportional)
            {
                tex9.AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.TileFit;
                tex9.AxisStretchVertical = StyleBoxTexture.AxisStretchMode.TileFit;
            }
            tex9.TextureMarginLeft = tex9.TextureMarginRight = tex9.TextureMarginTop = tex9.TextureMarginBottom = margin;
            if (proportional)
            {
                // Take whichever content margin is bigger: the caller's intent (fallback) or
                // one tied to the frame's own border depth.
                float contentPad = margin * 0.92f;
                tex9.ContentMarginLeft = Math.Max(fallback.ContentMarginLeft, contentPad);
                tex9.ContentMarginRight = Math.Max(fallback.ContentMarginRight, contentPad);
                tex9.ContentMarginTop = Math.Max(fallback.ContentMarginTop, contentPad);
                tex9.ContentMarginBottom = Math.Max(fallback.ContentMarginBottom, contentPad);
            }
            else
            {
                tex9.ContentMarginLeft = fallback.ContentMarginLeft;
                tex9.ContentMarginRight = fallback.ContentMarginRight;
                tex9.ContentMarginTop = fallback.ContentMarginTop;
                tex9.ContentMarginBottom = fallback.ContentMarginBottom;
            }
            return tex9;
        }

        // Cache key = source file (stable per class frame).
        private static readonly Dictionary<string, Texture2D> _frameTexCache = new();

        private static int PctMargin(Texture2D tex, int pct)
        {
            int shorter = Math.Min(tex.GetWidth(), tex.GetHeight());
            // The percentage becomes pixels of the shorter side, kept at least 4 and below half
            // the side so the two opposite margins never meet. For example, a 160px side at 30%
            // gives 48, within the bounds 4 to 79.
            return Math.Clamp((int)(shorter * pct / 100.0), 4, shorter / 2 - 1);
        }

        /// Overwrites every pixel inside `margin` with the center's own averaged tint so
        /// StyleBoxTexture's center patch reads as one flat fill.
        private static Texture2D FlattenCenter(Texture2D tex, int margin)
        {
            var img = tex.GetImage();
            if (img == null) return tex;
            if (img.IsCompressed() && img.Decompress() != Error.Ok) return tex;
            var w = img.GetWidth();
            var h = img.GetHeight();
            // This is skipped when the margins would leave no interior to fill.
            if (w <= margin * 2 || h <= margin * 2) return tex;

            float r = 0f, g = 0f, b = 0f, a = 0f;
            int mid = w / 2;
            int midY = h / 2;
            int n = 0;
            // This averages an 8x8 block around the center. Widths above 2 * margin (margin at
            // least 4) are at least 9, so the block stays inside the image.
            for (int y = midY - 4; y < midY + 4; y++)
                for (int x = mid - 4; x < mid + 4; x++)
                {
                    var p = img.GetPixel(x, y);
                    r += p.R; g += p.G; b += p.B; a += p.A;
                    n++;
                }
            var sample = new Color(r / n, g / n, b / n, a / n);
            img.FillRect(new Rect2I(margin, margin, w - margin * 2, h - margin * 2), sample);
            return ImageTexture.CreateFromImage(img);
        }

        /// Blends the opposite inner edges (left/right, then top/bottom) toward each other over
        /// a short span so tiled strips meet without visible seams.
        private static Texture2D MakeTileSeamless(Texture2D tex, int margin)
        {
            var img = tex.GetImage();
            if (img == null) return tex;
            if (img.IsCompressed() && img.Decompress() != Error.Ok) return tex;
            var w = img.GetWidth();
            var h = img.GetHeight();
            int innerW = w - margin * 2;
            int innerH = h - margin * 2;
            // This is skipped when the interior is narrower than 12px, too small to blend.
            if (innerW < 12 || innerH < 12) return tex;

            // For example, a 160px frame with a 48px margin has a 64px interior, which gives a
            // span of 8. The span is always kept between 3 and 10.
            int span = Mathf.Clamp(Math.Min(innerW, innerH) / 8, 3, 10);
            for (int d = 0; d < span; d++)
            {
                // At d = 0 both sides take the midpoint (t = 0.5), so the opposite edges match
                // exactly. The mix fades toward the original deeper in.
                float t = 0.5f * (1f - (float)d / span);
                int lx = margin + d;
                int rx = w - margin - 1 - d;
                // Each blended column covers the full height, including the border rows.
                for (int y = 0; y < h; y++)
                {
                    var left = img.GetPixel(lx, y);
                    var right = img.GetPixel(rx, y);
                    img.SetPixel(lx, y, left.Lerp(right, t));
                    img.SetPixel(rx, y, right.Lerp(left, t));
                }
            }
            for (int d = 0; d < span; d++)
            {
                float t = 0.5f * (1f - (float)d / span);
                int ty = margin + d;
                int by = h - margin - 1 - d;
                for (int x = 0; x < w; x++)
                {
                    var top = img.GetPixel(x, ty);
                    var bottom = img.GetPixel(x, by);
                    img.SetPixel(x, ty, top.Lerp(bottom, t));
                    img.SetPixel(x, by, bottom.Lerp(top, t));
                }
            }

            return ImageTexture.CreateFromImage(img);
        }

        /// Lanczos shrink so the shorter side equals `targetShorter`, only when the source is
        /// larger than the target.
        private static Texture2D Downscale(Texture2D tex, int targetShorter)
        {
            var w = tex.GetWidth();
            var h = tex.GetHeight();
            int shorter = Math.Min(w, h);
            if (shorter <= targetShorter) return tex;
            var img = tex.GetImage();
            if (img == null) return tex;
            if (img.IsCompressed() && img.Decompress() != Error.Ok) return tex;
            // Both sides scale by the same factor. For example, 320x480 with a target of 160 gives
            // 160x240.
            int nw = Math.Max(1, w * targetShorter / shorter);
            int nh = Math.Max(1, h * targetShorter / shorter);
            img.Resize(nw, nh, Image.Interpolation.Lanczos);
            return ImageTexture.CreateFromImage(img);
        }

        private static Texture2D LoadTex(string file)
        {
            string path = $"res://assets/ui/{file}";
            // An imported resource is preferred. If it is absent, the raw file is decoded directly
            // from disk.
            if (ResourceLoader.Exists(path, "")) return GD.Load<Texture2D>(path);
            // Art that isn't imported yet: fall back to loading the raw file from disk.
            if (FileAccess.FileExists(path))
            {
                var img = new Image();
                if (img.Load(ProjectSettings.GlobalizePath(path)) == Error.Ok)
                    return ImageTexture.CreateFromImage(img);
            }
            // A null result sends every caller to its flat fallback style.
            return null;
        }
    }
}
