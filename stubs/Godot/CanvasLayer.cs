// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
using System;

namespace Godot;

public partial class CanvasLayer : Node
{
    public event Action? VisibilityChanged;

    private bool _visible = true;

    public CanvasLayer() { }

    public int Layer { get; set; } = 1;
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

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

}
