// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A rectangle of one colour; the colour is a plain value.

namespace Godot;

public partial class ColorRect : Control
{
    private Color _color = new(1, 1, 1, 1);

    public ColorRect() { }

    public Color Color
    {
        get => _color;
        set { _color = value; QueueRedraw(); }
    }
}
