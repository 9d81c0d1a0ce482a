// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Visibility and modulation are plain values; QueueRedraw makes the tree call _Draw at the end
// of the frame (while visible in the tree); the Draw* calls themselves paint nothing.
using System;

namespace Godot;

public partial class CanvasItem : Node
{
    public const long NotificationDraw = 30;
    public const long NotificationVisibilityChanged = 31;

    public enum TextureFilterEnum : long
    {
        ParentNode = 0,
        Nearest = 1,
        Linear = 2,
        NearestWithMipmaps = 3,
        LinearWithMipmaps = 4,
        NearestWithMipmapsAnisotropic = 5,
        LinearWithMipmapsAnisotropic = 6,
        Max = 7,
    }

    public event Action? Draw;
    public event Action? VisibilityChanged;
    public event Action? Hidden;
    public event Action? ItemRectChanged;

    private bool _visible = true;

    public CanvasItem() { }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Control.InvalidateLayout();
            _Notification((int)NotificationVisibilityChanged);
            VisibilityChanged?.Invoke();
            if (!value)
            {
                Hidden?.Invoke();
                var vp = IsInsideTree() ? GetViewport() : null;
                var focus = vp?.GuiGetFocusOwner();
                if (focus != null && (focus == this || IsAncestorOf(focus))) focus.ReleaseFocus();
            }
            else QueueRedraw();
        }
    }

    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
    public Color SelfModulate { get; set; } = new Color(1, 1, 1, 1);
    public bool ShowBehindParent { get; set; }
    public bool TopLevel { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }
    public Material Material { get; set; } = null!;

    internal bool TopLevelInternal => TopLevel;

    public void Hide() => Visible = false;

    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node? n = this; n != null; n = n.ParentInternal)
        {
            switch (n)
            {
                case CanvasItem ci when !ci.Visible:
                    return false;
                case CanvasLayer cl:
                    return cl.Visible;
                case Window w:
                    return w.Visible;
                case Viewport:
                    return true;
            }
        }
        return true;
    }

    public void QueueRedraw()
    {
        if (IsInsideTree()) TreeInternal!.QueueRedraw(this);
    }

    public virtual void _Draw() { }

    internal override void EnteredTree() => QueueRedraw();

    internal void RunDraw()
    {
        if (!IsInsideTree() || !IsVisibleInTree()) return;
        _Notification((int)NotificationDraw);
        _Draw();
        Draw?.Invoke();
    }

    internal void EmitItemRectChanged() => ItemRectChanged?.Invoke();

    // ---- positions ----

    internal virtual Vector2 GlobalOrigin => Vector2.Zero;

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? default;

    /// <summary>
    /// Returns the stored input position unchanged. Godot instead runs the viewport mouse position
    /// through the inverse canvas transform, so a moved or zoomed canvas gives different values
    /// there.
    /// </summary>
    public Vector2 GetGlobalMousePosition() => Input.MousePosition;

    /// <summary>
    /// Only the origin is subtracted, so the item's rotation and scale are ignored. Godot applies
    /// the whole inverse global transform.
    /// </summary>
    public Vector2 GetLocalMousePosition() => Input.MousePosition - GlobalOrigin;

    // ---- drawing (nothing is painted) ----

    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }

    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }

}
