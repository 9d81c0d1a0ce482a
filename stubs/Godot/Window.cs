// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// The root window (and dialogs derived from Window) with plain size, title, theme and visibility.
using System;

namespace Godot;

public partial class Window : Viewport
{
    public enum ModeEnum : long
    {
        Windowed = 0,
        Minimized = 1,
        Maximized = 2,
        Fullscreen = 3,
        ExclusiveFullscreen = 4,
    }

    public event Action? CloseRequested;
    public event Action? GoBackRequested;
    public event Action? VisibilityChanged;

    private bool _visible = true;

    public Window() { }

    public ModeEnum Mode { get; set; }
    public string Title { get; set; } = "";
    public Vector2I Position { get; set; }
    public Vector2I MinSize { get; set; }
    public Vector2I MaxSize { get; set; }
    public bool Transient { get; set; }
    public bool Exclusive { get; set; }
    public bool Unresizable { get; set; }
    public bool Borderless { get; set; }
    public Vector2I ContentScaleSize { get; set; }
    public float ContentScaleFactor { get; set; } = 1f;
    public Theme Theme { get; set; } = null!;

    public Vector2I Size
    {
        get => ViewportSize;
        set => SetViewportSize(value);
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            VisibilityChanged?.Invoke();
        }
    }

    public void SetSize(Vector2I size) => Size = size;
    public Vector2I GetSize() => Size;
    public void SetPosition(Vector2I position) => Position = position;
    public Vector2I GetPosition() => Position;

    public void Show() => Visible = true;

    public void Hide() => Visible = false;

    public bool IsVisible() => _visible;

    public void Popup(Rect2I? rect = null)
    {
        if (rect is { } r)
        {
            Position = r.Position;
            if (r.Size.X > 0 && r.Size.Y > 0) Size = r.Size;
        }
        Visible = true;
    }

    public void PopupCentered(Vector2I? minsize = null)
    {
        var size = Size;
        if (minsize is { } m) size = new Vector2I(Math.Max(size.X, m.X), Math.Max(size.Y, m.Y));
        Size = size;
        var parent = ParentInternal?.GetViewport();
        if (parent != null)
        {
            var area = parent.GetVisibleRect().Size;
            Position = new Vector2I((int)(area.X - size.X) / 2, (int)(area.Y - size.Y) / 2);
        }
        Visible = true;
    }

    internal void EmitCloseRequested() => CloseRequested?.Invoke();
    internal void EmitGoBackRequested() => GoBackRequested?.Invoke();
}
