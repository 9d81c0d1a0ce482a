// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Layout is kept as anchors + offsets against the parent's rectangle (a parent Control, else the
// viewport); Position and Size are read from them and never fall below the combined minimum size.
// Theme overrides live in dictionaries; lookups fall back to the themes up the tree, then ThemeDB.
// Focus belongs to the viewport; _GuiInput/GuiInput get the events the viewport routes here.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class Control : CanvasItem
{
    public new class MethodName : CanvasItem.MethodName
    {
        public static readonly StringName GrabFocus = "GrabFocus";
        public static readonly StringName ReleaseFocus = "ReleaseFocus";
    }

    public const long NotificationResized = 40;
    public const long NotificationMouseEnter = 41;
    public const long NotificationMouseExit = 42;
    public const long NotificationFocusEnter = 43;
    public const long NotificationFocusExit = 44;
    public const long NotificationThemeChanged = 45;

    public enum FocusModeEnum : long { None = 0, Click = 1, All = 2 }

    public enum LayoutPreset : long
    {
        TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5,
        CenterRight = 6, CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11,
        BottomWide = 12, VcenterWide = 13, HcenterWide = 14, FullRect = 15,
    }

    public enum LayoutPresetMode : long { Minsize = 0, KeepWidth = 1, KeepHeight = 2, KeepSize = 3 }

    [Flags]
    public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }

    public enum GrowDirection : long { Begin = 0, End = 1, Both = 2 }

    public delegate void GuiInputEventHandler(InputEvent @event);

    public event Action? Resized;
    public event GuiInputEventHandler? GuiInput;
    public event Action? MouseEntered;
    public event Action? MouseExited;
    public event Action? FocusEntered;
    public event Action? FocusExited;
    public event Action? SizeFlagsChanged;
    public event Action? MinimumSizeChanged;
    public event Action? ThemeChanged;

    // anchors and offsets: left, top, right, bottom
    private readonly float[] _anchor = new float[4];
    private readonly float[] _offset = new float[4];
    private Vector2 _customMinimumSize;
    private Vector2 _lastSize;
    private SizeFlags _sizeFlagsH = SizeFlags.Fill;
    private SizeFlags _sizeFlagsV = SizeFlags.Fill;

    private readonly Dictionary<string, Color> _colorOverrides = new();
    private readonly Dictionary<string, int> _constantOverrides = new();
    private readonly Dictionary<string, int> _fontSizeOverrides = new();
    private readonly Dictionary<string, Font> _fontOverrides = new();
    private readonly Dictionary<string, StyleBox> _styleboxOverrides = new();
    private readonly Dictionary<string, Texture2D> _iconOverrides = new();

    public Control() { }

    // ---- plain properties ----

    public bool ClipContents { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    /// <summary>
    /// Rotation and Scale are only stored in this stub and change neither Position nor
    /// GetGlobalPosition, while in Godot they rotate and scale the control's transform and so move
    /// its global rectangle.
    /// </summary>
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public float SizeFlagsStretchRatio { get; set; } = 1f;
    public string TooltipText { get; set; } = "";
    public NodePath FocusNeighborLeft { get; set; } = new();
    public NodePath FocusNeighborTop { get; set; } = new();
    public NodePath FocusNeighborRight { get; set; } = new();
    public NodePath FocusNeighborBottom { get; set; } = new();
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public StringName ThemeTypeVariation { get; set; } = new();

    private Theme? _theme;
    public Theme Theme
    {
        get => _theme!;
        set
        {
            _theme = value;
            InvalidateLayout();
            // Only this control gets NotificationThemeChanged and ThemeChanged here; in Godot
            // setting a theme also sends the theme change down to every descendant Control, which
            // this stub does not do.
            _Notification((int)NotificationThemeChanged);
            ThemeChanged?.Invoke();
        }
    }

    public SizeFlags SizeFlagsHorizontal
    {
        get => _sizeFlagsH;
        set { if (_sizeFlagsH != value) { _sizeFlagsH = value; SizeFlagsChanged?.Invoke(); } }
    }

    public SizeFlags SizeFlagsVertical
    {
        get => _sizeFlagsV;
        set { if (_sizeFlagsV != value) { _sizeFlagsV = value; SizeFlagsChanged?.Invoke(); } }
    }

    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set
        {
            if (_customMinimumSize == value) return;
            _customMinimumSize = value;
            UpdateMinimumSize();
        }
    }

    // ---- anchors and offsets ----

    public float AnchorLeft { get => _anchor[0]; set => SetAnchorValue(0, value); }
    public float AnchorTop { get => _anchor[1]; set => SetAnchorValue(1, value); }
    public float AnchorRight { get => _anchor[2]; set => SetAnchorValue(2, value); }
    public float AnchorBottom { get => _anchor[3]; set => SetAnchorValue(3, value); }
    public float OffsetLeft { get => _offset[0]; set => SetOffsetValue(0, value); }
    public float OffsetTop { get => _offset[1]; set => SetOffsetValue(1, value); }
    public float OffsetRight { get => _offset[2]; set => SetOffsetValue(2, value); }
    public float OffsetBottom { get => _offset[3]; set => SetOffsetValue(3, value); }

    private void SetAnchorValue(int side, float value)
    {
        _anchor[side] = value;
        CheckResized();
    }

    private void SetOffsetValue(int side, float value)
    {
        _offset[side] = value;
        CheckResized();
    }

    /// <summary>
    /// pushOppositeAnchor is ignored in this stub, so an anchor can end up past the opposite one,
    /// whereas Godot, given true, overrides the opposite anchor when the two would overlap.
    /// </summary>
    public void SetAnchor(Side side, float anchor, bool keepOffset = false, bool pushOppositeAnchor = true)
    {
        int i = (int)side;
        if (!keepOffset)
        {
            // keep the edge where it is
            float range = (i % 2 == 0) ? GetParentAreaSize().X : GetParentAreaSize().Y;
            float edge = _anchor[i] * range + _offset[i];
            _offset[i] = edge - anchor * range;
        }
        _anchor[i] = anchor;
        CheckResized();
    }

    // The rectangle the anchors refer to.
    public Vector2 GetParentAreaSize()
    {
        if (ParentInternal is Control parent && !TopLevel) return parent.Size;
        var vp = IsInsideTree() ? GetViewport() : null;
        return vp?.GetVisibleRect().Size ?? Vector2.Zero;
    }

    private (float x, float y, float w, float h) RawRect()
    {
        var area = GetParentAreaSize();
        float l = _anchor[0] * area.X + _offset[0];
        float t = _anchor[1] * area.Y + _offset[1];
        float r = _anchor[2] * area.X + _offset[2];
        float b = _anchor[3] * area.Y + _offset[3];
        return (l, t, r - l, b - t);
    }

    private Rect2 ComputedRect()
    {
        var (x, y, w, h) = RawRect();
        var min = GetCombinedMinimumSize();
        if (w < min.X)
        {
            x -= GrowHorizontal switch { GrowDirection.Begin => min.X - w, GrowDirection.Both => (min.X - w) / 2, _ => 0 };
            w = min.X;
        }
        if (h < min.Y)
        {
            y -= GrowVertical switch { GrowDirection.Begin => min.Y - h, GrowDirection.Both => (min.Y - h) / 2, _ => 0 };
            h = min.Y;
        }
        return new Rect2(new Vector2(x, y), new Vector2(w, h));
    }

    // Places the control at the rectangle (parent coordinates) by rewriting the offsets.
    private void SetRectFromParent(Vector2 position, Vector2 size)
    {
        var area = GetParentAreaSize();
        _offset[0] = position.X - _anchor[0] * area.X;
        _offset[1] = position.Y - _anchor[1] * area.Y;
        _offset[2] = position.X + size.X - _anchor[2] * area.X;
        _offset[3] = position.Y + size.Y - _anchor[3] * area.Y;
        CheckResized();
    }

    public Vector2 Position
    {
        get => ComputedRect().Position;
        set => SetPosition(value);
    }

    public Vector2 Size
    {
        get => ComputedRect().Size;
        set => SetSize(value);
    }

    public Vector2 GlobalPosition
    {
        get => GetGlobalPosition();
        set => SetGlobalPosition(value);
    }

    /// <summary>
    /// keepOffsets is ignored in this stub, which always rewrites the offsets and keeps the
    /// anchors; in Godot, true updates the anchors instead of the offsets.
    /// </summary>
    public void SetPosition(Vector2 position, bool keepOffsets = false)
    {
        var (_, _, w, h) = RawRect();
        SetRectFromParent(position, new Vector2(w, h));
    }

    /// <summary>
    /// keepOffsets is ignored here as in SetPosition: the offsets are always rewritten, while
    /// Godot, given true, updates the anchors instead.
    /// </summary>
    public void SetSize(Vector2 size, bool keepOffsets = false)
    {
        var (x, y, _, _) = RawRect();
        var min = GetCombinedMinimumSize();
        SetRectFromParent(new Vector2(x, y), new Vector2(Math.Max(size.X, min.X), Math.Max(size.Y, min.Y)));
    }

    /// <summary>
    /// Adds up Position over Control parents only, stopping at a top-level control or a parent that
    /// is not a Control; Godot takes the origin of the global transform, which also includes Scale,
    /// Rotation and the transforms of other canvas-item ancestors.
    /// </summary>
    public Vector2 GetGlobalPosition()
    {
        var pos = Position;
        if (!TopLevel && ParentInternal is Control parent) pos += parent.GetGlobalPosition();
        return pos;
    }

    public void SetGlobalPosition(Vector2 position, bool keepOffsets = false)
    {
        var parentPos = !TopLevel && ParentInternal is Control parent ? parent.GetGlobalPosition() : Vector2.Zero;
        SetPosition(position - parentPos, keepOffsets);
    }

    internal override Vector2 GlobalOrigin => GetGlobalPosition();

    // ---- presets ----

    private static (float l, float t, float r, float b) PresetAnchors(LayoutPreset p)
    {
        float l = p switch
        {
            LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide => 0.5f,
            LayoutPreset.TopRight or LayoutPreset.BottomRight or LayoutPreset.CenterRight or LayoutPreset.RightWide => 1f,
            _ => 0f,
        };
        float r = p switch
        {
            LayoutPreset.TopLeft or LayoutPreset.BottomLeft or LayoutPreset.CenterLeft or LayoutPreset.LeftWide => 0f,
            LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide => 0.5f,
            _ => 1f,
        };
        float t = p switch
        {
            LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide => 0.5f,
            LayoutPreset.BottomLeft or LayoutPreset.BottomRight or LayoutPreset.CenterBottom or LayoutPreset.BottomWide => 1f,
            _ => 0f,
        };
        float b = p switch
        {
            LayoutPreset.TopLeft or LayoutPreset.TopRight or LayoutPreset.CenterTop or LayoutPreset.TopWide => 0f,
            LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide => 0.5f,
            _ => 1f,
        };
        return (l, t, r, b);
    }

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        var (l, t, r, b) = PresetAnchors(preset);
        SetAnchor(Side.Left, l, !keepOffsets);
        SetAnchor(Side.Top, t, !keepOffsets);
        SetAnchor(Side.Right, r, !keepOffsets);
        SetAnchor(Side.Bottom, b, !keepOffsets);
    }

    public void SetOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        var area = GetParentAreaSize();
        var current = Size;
        var min = GetCombinedMinimumSize();
        float w = resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepHeight ? min.X : current.X;
        float h = resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepWidth ? min.Y : current.Y;
        var (al, at, ar, ab) = PresetAnchors(preset);

        // Where the preset puts the rectangle along one axis: at the start, centred, at the end, or across.
        static (float pos, float len) Place(float aBegin, float aEnd, float range, float len, int margin)
        {
            if (aBegin == 0f && aEnd == 1f) return (margin, range - 2 * margin);
            if (aBegin == 0.5f) return ((range - len) / 2, len);
            if (aBegin == 1f) return (range - len - margin, len);
            return (margin, len);
        }

        var (x, rw) = Place(al, ar, area.X, w, margin);
        var (y, rh) = Place(at, ab, area.Y, h, margin);
        _offset[0] = x - al * area.X;
        _offset[1] = y - at * area.Y;
        _offset[2] = x + rw - ar * area.X;
        _offset[3] = y + rh - ab * area.Y;
        CheckResized();
    }

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        SetAnchorsPreset(preset);
        SetOffsetsPreset(preset, resizeMode, margin);
    }

    // ---- minimum size ----

    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;

    // The control's own minimum (widgets of the stand-in override this).
    internal virtual Vector2 MinimumSizeCore() => _GetMinimumSize();

    public Vector2 GetMinimumSize() => MinimumSizeCore();

    // Minimum sizes are kept until something that may change them happens: UpdateMinimumSize on
    // the control or below it, or any change of the tree, a theme or a visibility (which start a
    // new layout generation); a new frame starts one too.
    private static long _layoutGeneration;
    private long _minSizeGeneration = -1;
    private Vector2 _minSizeCache;

    internal static void InvalidateLayout() => _layoutGeneration++;

    public Vector2 GetCombinedMinimumSize()
    {
        if (_minSizeGeneration != _layoutGeneration)
        {
            var m = GetMinimumSize();
            _minSizeCache = new Vector2(Math.Max(m.X, _customMinimumSize.X), Math.Max(m.Y, _customMinimumSize.Y));
            _minSizeGeneration = _layoutGeneration;
        }
        return _minSizeCache;
    }

    public void UpdateMinimumSize()
    {
        for (Node? n = this; n is Control c; n = n.ParentInternal) c._minSizeGeneration = -1;
        MinimumSizeChanged?.Invoke();
        CheckResized();
        if (ParentInternal is Control parent) parent.UpdateMinimumSize();
    }

    // Raises Resized when the size seen from outside has changed.
    internal void CheckResized()
    {
        var size = Size;
        if (size == _lastSize) return;
        _lastSize = size;
        _Notification((int)NotificationResized);
        Resized?.Invoke();
        EmitItemRectChanged();
        QueueRedraw();
    }

    // ---- focus ----

    public bool HasFocus() => IsInsideTree() && GetViewport()?.GuiGetFocusOwner() == this;

    public void GrabFocus()
    {
        if (!IsInsideTree()) return;
        if (FocusMode == FocusModeEnum.None)
        {
            GD.PushWarning("This control can't grab focus. Use set_focus_mode() and set_focus_behavior_recursive() to allow a control to get focus.");
            return;
        }
        GetViewport()?.SetFocusOwner(this);
    }

    public void ReleaseFocus()
    {
        if (HasFocus()) GetViewport().GuiReleaseFocus();
    }

    internal void OnFocusGained()
    {
        _Notification((int)NotificationFocusEnter);
        FocusEntered?.Invoke();
        QueueRedraw();
    }

    internal void OnFocusLost()
    {
        _Notification((int)NotificationFocusExit);
        FocusExited?.Invoke();
        QueueRedraw();
    }

    internal void OnMouseEntered()
    {
        _Notification((int)NotificationMouseEnter);
        MouseEntered?.Invoke();
    }

    internal void OnMouseExited()
    {
        _Notification((int)NotificationMouseExit);
        MouseExited?.Invoke();
    }

    internal override void ExitingTree()
    {
        if (TreeInternal != null) GetViewport()?.ForgetControl(this);
    }

    // Only controls that listen for size changes are polled each frame (see SceneTree).
    internal bool WatchesResize => Resized != null || Overrides(nameof(_Notification));

    // ---- GUI input ----

    public virtual void _GuiInput(InputEvent @event) { }

    public virtual bool _HasPoint(Vector2 point)
    {
        var size = Size;
        return point.X >= 0 && point.Y >= 0 && point.X < size.X && point.Y < size.Y;
    }

    internal void CallGuiInput(InputEvent e)
    {
        GuiInput?.Invoke(e);
        var vp = GetViewport();
        if (vp != null && vp.IsInputHandled()) return;
        _GuiInput(e);
    }

    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

    // ---- drag and drop (the viewport starts a drag when the pressed pointer moves away) ----

    public virtual Variant _GetDragData(Vector2 atPosition) => default;

    public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;

    public virtual void _DropData(Vector2 atPosition, Variant data) { }

    public void SetDragPreview(Control control) => GetViewport()?.SetDragPreview(control);

    // ---- theme ----

    public void AddThemeColorOverride(StringName name, Color color) { _colorOverrides[name] = color; QueueRedraw(); }
    public void AddThemeConstantOverride(StringName name, int constant) { _constantOverrides[name] = constant; UpdateMinimumSize(); }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { _fontSizeOverrides[name] = fontSize; UpdateMinimumSize(); }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { _styleboxOverrides[name] = stylebox; UpdateMinimumSize(); }

    public void RemoveThemeColorOverride(StringName name) { _colorOverrides.Remove(name); QueueRedraw(); }
    public void RemoveThemeFontSizeOverride(StringName name) { _fontSizeOverrides.Remove(name); UpdateMinimumSize(); }

    // Theme type names tried for this control: the variation, then the engine classes up to Control.
    private IEnumerable<string> ThemeTypes(StringName? themeType)
    {
        if (themeType != null && !themeType.IsEmpty)
        {
            yield return themeType;
            yield break;
        }
        if (ThemeTypeVariation != null && !ThemeTypeVariation.IsEmpty) yield return ThemeTypeVariation;
        for (var t = GetType(); t != null && t != typeof(CanvasItem); t = t.BaseType)
            if (t.Assembly == typeof(Control).Assembly) yield return t.Name;
    }

    /// <summary>
    /// Only themes set on Controls and Windows up the tree are searched here, and the getters then
    /// fall back to 0 or a ThemeDB fallback; Godot first looks in the project theme and the
    /// engine's default theme, so items that Godot's default theme supplies, such as container
    /// separations, come out as 0 or fallbacks in this stub.
    /// </summary>
    private IEnumerable<Theme> ThemesUpTree()
    {
        for (Node? n = this; n != null; n = n.ParentInternal)
        {
            if (n is Control { _theme: { } ct }) yield return ct;
            else if (n is Window { Theme: { } wt }) yield return wt;
        }
    }

    private bool FindInThemes<T>(StringName name, StringName? themeType, Func<Theme, string, bool> has, Func<Theme, string, T> get, out T value)
    {
        foreach (var theme in ThemesUpTree())
            foreach (var type in ThemeTypes(themeType))
                if (has(theme, type))
                {
                    value = get(theme, type);
                    return true;
                }
        value = default!;
        return false;
    }

    public int GetThemeConstant(StringName name, StringName? themeType = null)
    {
        if ((themeType == null || themeType.IsEmpty) && _constantOverrides.TryGetValue(name, out var c)) return c;
        return FindInThemes(name, themeType, (t, ty) => t.HasConstant(name, ty), (t, ty) => t.GetConstant(name, ty), out int v) ? v : 0;
    }

    public int GetThemeFontSize(StringName name, StringName? themeType = null)
    {
        if ((themeType == null || themeType.IsEmpty) && _fontSizeOverrides.TryGetValue(name, out var c)) return c;
        if (FindInThemes(name, themeType, (t, ty) => t.HasFontSize(name, ty), (t, ty) => t.GetFontSize(name, ty), out int v)) return v;
        foreach (var theme in ThemesUpTree())
            if (theme.HasDefaultFontSize()) return theme.DefaultFontSize;
        return ThemeDB.FallbackFontSize;
    }

    public Font GetThemeFont(StringName name, StringName? themeType = null)
    {
        if ((themeType == null || themeType.IsEmpty) && _fontOverrides.TryGetValue(name, out var c)) return c;
        if (FindInThemes(name, themeType, (t, ty) => t.HasFont(name, ty), (t, ty) => t.GetFont(name, ty), out Font v)) return v;
        return GetThemeDefaultFont();
    }

    public StyleBox GetThemeStylebox(StringName name, StringName? themeType = null)
    {
        if ((themeType == null || themeType.IsEmpty) && _styleboxOverrides.TryGetValue(name, out var c)) return c;
        return FindInThemes(name, themeType, (t, ty) => t.HasStylebox(name, ty), (t, ty) => t.GetStylebox(name, ty), out StyleBox v)
            ? v : ThemeDB.FallbackStylebox;
    }

    public Font GetThemeDefaultFont()
    {
        foreach (var theme in ThemesUpTree())
            if (theme.HasDefaultFont()) return theme.DefaultFont;
        return ThemeDB.FallbackFont;
    }

}
