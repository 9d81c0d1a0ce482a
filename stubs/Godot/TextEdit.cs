// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Multi-line text held as a plain string.

namespace Godot;

public partial class TextEdit : Control
{
    public TextEdit()
    {
        FocusMode = FocusModeEnum.All;
    }

    public string Text { get; set; } = "";
}
