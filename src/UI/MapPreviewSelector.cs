/*
 * Shows a rendered map preview image in a full-screen Godot control and turns a dragged rectangle
 * into a region of world tiles. One of two Load overloads fills the texture and the map-geometry
 * fields. After that, input handling and _Draw share pan/zoom and selection state kept in
 * image-texel space, converting with ScreenToTexel and TexelToScreen. The view is fitted lazily,
 * on the first input or draw, not at load time. Confirming raises AreaChosen with the tile rect
 * and then Closed; the cancel button and the ui_cancel action raise only Closed.
 */
using Godot;
using System;
using System.IO;
using FileAccess = Godot.FileAccess;
using QFile = System.IO.File;

namespace QubeQraft.UI;

/// <summary>
/// Tibia-Edit-style map preview with rectangle selection. Shows the rendered floor-0 PNG with
/// zoom/pan (wheel zoom, middle/right drag to pan — pointer-anchored so it always hits what you
/// see) and a left-drag rectangle that becomes the import region (origin + size in game tiles).
/// </summary>
public sealed partial class MapPreviewSelector : Control
{
    // Map geometry (from PreviewMeta).
    int _minX, _minY, _maxX, _maxY, _minZ, _maxZ, _scale, _imgW, _imgH;
    long _tiles;

    Texture2D? _tex;
    /// <summary>
    /// Screen position of texel (0,0); together with _zoom (screen pixels per texel) it gives
    /// screen = texel * _zoom + _pan.
    /// </summary>
    Vector2 _pan;
    float _zoom = 1f;
    /// <summary>
    /// Set only by FitToView; once true, resizes keep the current centre instead of refitting.
    /// </summary>
    bool _fitted;
    /// <summary>
    /// Recorded in _Draw so the resize notification can find the centre of the previous view.
    /// </summary>
    Vector2 _lastViewSize;

    bool _panning;
    bool _selecting;
    bool _hasSel;
    Vector2 _selA, _selB; // texel coords (image space)
    Label? _readout;
    Button? _useBtn;

    /// <summary>
    /// Arguments are world tile coordinates from SelectionWorld, not texels.
    /// </summary>
    public event Action<int, int, int, int>? AreaChosen; // (minX, minY, width, height)
    public event Action? Closed;

    const float BarH = 64f;
    const float MinZoom = 0.05f;  // whole map visible on huge previews
    const float MaxZoom = 40f;
    const long HeavyTiles = 48_400; // default import ceiling per floor (220×220)

    /// <summary>Load the preview PNG + meta json (absolute OS paths); rebuild UI.</summary>
    public bool Load(string pngOsPath, string metaOsPath)
    {
        // Both files must exist before anything is loaded; failure leaves earlier state untouched
        // and returns false.
        if (!QFile.Exists(pngOsPath) || !QFile.Exists(metaOsPath)) { GD.PrintErr($"[MapPreview] missing preview files: {pngOsPath} / {metaOsPath}"); return false; }
        var img = Image.LoadFromFile(pngOsPath);
        if (img == null) { GD.PrintErr("[MapPreview] failed to load PNG"); return false; }
        _tex = ImageTexture.CreateFromImage(img);

        var json = new Json();
        // Anything other than a top-level JSON object is rejected.
        if (json.Parse(QFile.ReadAllText(metaOsPath)) != Error.Ok || json.Data.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr("[MapPreview] bad meta json");
            return false;
        }
        var d = json.Data.AsGodotDictionary();
        _minX = Meta(d, "min_x"); _minY = Meta(d, "min_y"); _maxX = Meta(d, "max_x"); _maxY = Meta(d, "max_y");
        _minZ = Meta(d, "min_z"); _maxZ = Meta(d, "max_z"); _scale = Math.Max(1, Meta(d, "scale"));
        _imgW = Meta(d, "img_w"); _imgH = Meta(d, "img_h");
        // Godot's JSON parser yields numbers as doubles, so the value is unboxed as double before
        // narrowing to long.
        _tiles = d.TryGetValue("tiles", out var t) ? (long)(double)t : 0;
        // Success depends only on positive image dimensions; a missing img_w or img_h reads as 0
        // through Meta and fails here.
        return _imgW > 0 && _imgH > 0;
    }

    static int Meta(Godot.Collections.Dictionary d, string k) => d.TryGetValue(k, out var v) ? (int)Math.Round((double)v) : 0;

    /// <summary>Load straight from a rendered Image + PreviewMeta (no PNG round-trip).</summary>
    public bool Load(Image image, QubeQraft.Tools.Tibia.PreviewMeta meta)
    {
        // Geometry is copied from meta without validation, apart from scale being raised to at
        // least 1.
        if (image == null) return false;
        _tex = ImageTexture.CreateFromImage(image);
        _minX = meta.MinX; _minY = meta.MinY; _maxX = meta.MaxX; _maxY = meta.MaxY;
        _minZ = meta.MinZ; _maxZ = meta.MaxZ; _scale = Math.Max(1, meta.Scale);
        _imgW = meta.ImgW; _imgH = meta.ImgH; _tiles = meta.Tiles;
        return _imgW > 0 && _imgH > 0;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        TextureFilter = TextureFilterEnum.Nearest; // keep crisp pixels when zoomed
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();

        FocusMode = FocusModeEnum.All;
        GrabFocus();

        var title = new Label
        {
            Text = "Zaznacz obszar mapy — LPM przeciągnij = zaznacz · środkowy/PPM = przesuń · kółko = zoom",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        title.AddThemeFontSizeOverride("font_size", 14);
        title.AddThemeColorOverride("font_color", UiTheme.Gold);
        title.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop);
        title.OffsetTop = 8; title.OffsetBottom = 30;
        title.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(title);

        // Bottom action bar
        var bar = new PanelContainer();
        var barStyle = new StyleBoxFlat { BgColor = UiTheme.WoodPanel, BorderColor = UiTheme.Gold, BorderWidthTop = 2 };
        barStyle.ContentMarginLeft = 12; barStyle.ContentMarginRight = 12; barStyle.ContentMarginTop = 8; barStyle.ContentMarginBottom = 8;
        bar.AddThemeStyleboxOverride("panel", barStyle);
        bar.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
        // The bar is exactly BarH tall, matching the height that ViewSize subtracts, so the map
        // area ends where the bar begins.
        bar.OffsetTop = -BarH;
        AddChild(bar);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        var margin = new MarginContainer();
        foreach (string m in new[] { "margin_left", "margin_right" })
            margin.AddThemeConstantOverride(m, 14);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        margin.AddChild(row);
        bar.AddChild(margin);

        _readout = new Label { Text = "Przeciągnij prostokąt na mapie…", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _readout.AddThemeFontSizeOverride("font_size", 13);
        _readout.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(_readout);

        var clear = new Button { Text = "Wyczyść" };
        // Only the flag is cleared; the old corner points stay in place until the next drag
        // overwrites them.
        clear.Pressed += () => { _hasSel = false; UpdateReadout(); QueueRedraw(); };
        row.AddChild(clear);

        _useBtn = new Button { Text = "Użyj zaznaczenia", Disabled = true };
        _useBtn.Pressed += ConfirmSelection;
        row.AddChild(_useBtn);

        var cancel = new Button { Text = "Anuluj (Esc)" };
        cancel.Pressed += () => Closed?.Invoke();
        row.AddChild(cancel);

        UpdateReadout();
    }

    /// <summary>
    /// Height is kept at least 1 so FitToView's division by it cannot produce infinity or a
    /// negative zoom.
    /// </summary>
    Vector2 ViewSize() => new(Size.X, Math.Max(1f, Size.Y - BarH));

    void FitToView()
    {
        var vs = ViewSize();
        if (_imgW <= 0 || _imgH <= 0 || vs.X <= 1f) return;
        // Fits the whole image with an 8% margin and centres it. Example: view 1000×600, image
        // 500×500 gives min(2, 1.2)·0.92 = 1.104 and pan ((1000−552)/2, (600−552)/2) = (224, 24).
        float z = Math.Min(vs.X / _imgW, vs.Y / _imgH) * 0.92f;
        _zoom = Mathf.Clamp(z, MinZoom, MaxZoom);
        _pan = new Vector2((vs.X - _imgW * _zoom) * 0.5f, (vs.Y - _imgH * _zoom) * 0.5f);
        _fitted = true;
    }

    Vector2 ScreenToTexel(Vector2 s) => (s - _pan) / _zoom;
    Vector2 TexelToScreen(Vector2 t) => t * _zoom + _pan;

    public override void _GuiInput(InputEvent e)
    {
        // Size is first known here or in _Draw, so the fit happens at whichever comes first.
        if (!_fitted) FitToView();
        if (e is InputEventMouseButton mb)
        {
            // Wheel zoom anchored at the cursor.
            if (mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown && mb.Pressed)
            {
                // Each wheel notch scales by 1.15 or its inverse, so one step up followed by one
                // step down returns to the same zoom unless clamping intervened.
                float factor = mb.ButtonIndex == MouseButton.WheelUp ? 1.15f : (1f / 1.15f);
                ZoomAt(GetLocalMousePosition(), factor);
                AcceptEvent();
                return;
            }
            if (mb.ButtonIndex == MouseButton.Left)
            {
                if (mb.Pressed)
                {
                    _selecting = true;
                    // Both corners start at the press point; motion then moves only _selB.
                    _selA = _selB = ScreenToTexel(GetLocalMousePosition());
                }
                else if (_selecting)
                {
                    _selecting = false;
                    _selB = ScreenToTexel(GetLocalMousePosition());
                    // A selection counts only if its on-screen diagonal exceeds 4 px (squared
                    // length 16), so a plain click clears the previous selection.
                    _hasSel = (SelectionTexRect().Size * _zoom).LengthSquared() > 16f;
                    UpdateReadout();
                }
                QueueRedraw();
                AcceptEvent();
                return;
            }
            if (mb.ButtonIndex is MouseButton.Middle or MouseButton.Right)
            {
                // Panning lasts while the middle or right button is held and stops on its release.
                _panning = mb.Pressed;
                AcceptEvent();
                return;
            }
        }
        else if (e is InputEventMouseMotion mm)
        {
            // Relative is in screen pixels and _pan is in screen pixels, so no zoom conversion is
            // needed.
            if (_panning) { _pan += mm.Relative; QueueRedraw(); return; }
            if (_selecting) { _selB = ScreenToTexel(GetLocalMousePosition()); UpdateReadout(); QueueRedraw(); }
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Uses unhandled input so Esc closes the view even when another control holds focus.
        if (e.IsActionPressed("ui_cancel"))
        {
            Closed?.Invoke();
            AcceptEvent();
        }
    }

    void ZoomAt(Vector2 anchor, float factor)
    {
        float old = _zoom;
        _zoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
        // k is measured after clamping, so at the zoom limits the pan shift matches the real
        // change.
        float k = _zoom / old;
        // Example: zoom 2→2.3, anchor (100,100), pan (0,0) gives pan −15; the texel under the
        // cursor stays 50 before and after.
        _pan = anchor - (anchor - _pan) * k; // keep texel under cursor fixed
        QueueRedraw();
    }

    /// <summary>Selection rect in image-texel space (clamped to map bounds).</summary>
    Rect2 SelectionTexRect()
    {
        // Sorting the corners makes the drag direction irrelevant.
        var a = new Vector2(Math.Min(_selA.X, _selB.X), Math.Min(_selA.Y, _selB.Y));
        var b = new Vector2(Math.Max(_selA.X, _selB.X), Math.Max(_selA.Y, _selB.Y));
        // Clamping to the image means a drag outside the map stops at its edge.
        a = a.Clamp(Vector2.Zero, new Vector2(_imgW, _imgH));
        b = b.Clamp(Vector2.Zero, new Vector2(_imgW, _imgH));
        return new Rect2(a, b - a);
    }

    /// <summary>Selection → world tile rect (origin x/y, width/height in game tiles).</summary>
    (int x, int y, int width, int height) SelectionWorld()
    {
        var r = SelectionTexRect();
        // Example: texel 3.7 at scale 4 with _minX 1000 gives origin 1000 + 3·4 = 1012.
        int x = _minX + (int)Math.Floor(r.Position.X) * _scale;
        int y = _minY + (int)Math.Floor(r.Position.Y) * _scale;
        // Size covers every texel the rect touches and is never under one texel of tiles; texels
        // 0.5 to 2.6 at scale 4 give 12 tiles.
        int w = Math.Max(_scale, ((int)Math.Ceiling(r.End.X) - (int)Math.Floor(r.Position.X)) * _scale);
        int h = Math.Max(_scale, ((int)Math.Ceiling(r.End.Y) - (int)Math.Floor(r.Position.Y)) * _scale);
        // Clamp to the map.
        w = Math.Min(w, _maxX - x + 1);
        h = Math.Min(h, _maxY - y + 1);
        // The final Max keeps the size at least 1 even if the origin lands past _maxX or _maxY.
        return (x, y, Math.Max(1, w), Math.Max(1, h));
    }

    void UpdateReadout()
    {
        if (_readout == null) return;
        // With no selection, the readout shows map extents and the confirm button stays disabled.
        if (!_hasSel && !_selecting)
        {
            _readout.Text = $"Mapa {_imgW}×{_imgH}px · 1px≈{_scale} kafli · zakres x {_minX}..{_maxX}, " +
                             $"y {_minY}..{_maxY}, piętra {_minZ}..{_maxZ} · przeciągnij prostokąt…";
            _readout.RemoveThemeColorOverride("font_color");
            if (_useBtn != null) _useBtn.Disabled = true;
            return;
        }
        var (x, y, w, h) = SelectionWorld();
        // The product is widened to long so a very large width times height cannot overflow int.
        long tiles = (long)w * h;
        string warn = tiles > HeavyTiles ? "  ⚠ duży obszar — import może być ciężki" : "";
        _readout.Text = $"Obszar: x={x}, y={y}, szer={w}, dł={h}  (~{tiles:N0} kafli/piętro){warn}";
        _readout.AddThemeColorOverride("font_color", tiles > HeavyTiles ? new Color(1f, 0.7f, 0.3f) : UiTheme.Gold);
        // SelectionWorld never returns sizes under 1, so once a selection exists this always
        // enables the button.
        if (_useBtn != null) _useBtn.Disabled = w <= 0 || h <= 0;
    }

    void ConfirmSelection()
    {
        // Pressing the button after a drag too small to count does nothing.
        if (!_hasSel) return;
        var (x, y, w, h) = SelectionWorld();
        AreaChosen?.Invoke(x, y, w, h);
        // AreaChosen fires before Closed, so listeners receive the area before any close handling.
        Closed?.Invoke();
    }

    public override void _Draw()
    {
        if (!_fitted) FitToView();
        var vs = ViewSize();
        // Saved each frame for the resize handler, which runs before the next draw.
        _lastViewSize = vs;

        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.04f, 0.04f, 0.06f, 1f));

        // Before a successful Load, only the background is drawn.
        if (_tex == null) return;
        var imgRect = new Rect2(_pan, new Vector2(_imgW, _imgH) * _zoom);
        DrawTextureRect(_tex, imgRect, tile: false);
        DrawRect(imgRect, new Color(1f, 1f, 1f, 0.15f), filled: false, width: 1f);

        // The rectangle is also drawn during a drag, before it has been accepted as a selection.
        if (_hasSel || _selecting)
        {
            var tr = SelectionTexRect();
            var sr = new Rect2(TexelToScreen(tr.Position), tr.Size * _zoom);
            DrawRect(sr, new Color(1f, 0.85f, 0.2f, 0.18f));
            DrawRect(sr, new Color(1f, 0.85f, 0.2f, 0.95f), filled: false, width: 2f);
        }
    }

    public override void _Notification(int what)
    {
        if (what != (int)NotificationResized) return;
        if (_fitted && _lastViewSize.X > 1f && _zoom > 0f)
        {
            // Keep the same map centre when the window/control is resized.
            var centerTexel = ScreenToTexel(_lastViewSize * 0.5f);
            // Re-solves pan so the texel that was at the old centre lands at the new centre,
            // keeping the same zoom.
            _pan = ViewSize() * 0.5f - centerTexel * _zoom;
        }
        QueueRedraw();
    }
}
