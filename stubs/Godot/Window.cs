// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// The root window (and dialogs derived from Window) with plain size, title, theme and visibility.
using System;

namespace Godot;

public partial class Window : Viewport
{

    public event Action? CloseRequested;
    public event Action? GoBackRequested;
    public event Action? VisibilityChanged;

    private bool _visible = true;

    public Window() { }

    public string Title { get; set; } = "";
    public Vector2I Position { get; set; }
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

    public void Hide() => Visible = false;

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

}
