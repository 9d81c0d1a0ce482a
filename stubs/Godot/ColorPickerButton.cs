// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// The picked colour is a plain value; no picker opens here, so ColorChanged is raised only
// through EmitSignal(SignalName.ColorChanged, color).

namespace Godot;

public partial class ColorPickerButton : Button
{

    public delegate void ColorChangedEventHandler(Color color);

    public event ColorChangedEventHandler? ColorChanged;

    public ColorPickerButton() { }

    public Color Color { get; set; } = new Color(0, 0, 0, 1);
    public bool EditAlpha { get; set; } = true;
}
