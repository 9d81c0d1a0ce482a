// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A Range shown with a suffix; typing into it is not simulated (set Value instead).

namespace Godot;

public partial class SpinBox : Range
{
    public SpinBox() { }

    public string Suffix { get; set; } = "";
}
