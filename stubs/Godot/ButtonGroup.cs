// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Radio behaviour: pressing one toggle button of the group unpresses the others.
using System.Collections.Generic;

namespace Godot;

public partial class ButtonGroup : Resource
{
    internal readonly List<BaseButton> Buttons = new();

    public ButtonGroup() { }

    internal void Unpress(BaseButton pressed)
    {
        foreach (var b in Buttons.ToArray())
            if (b != pressed) b.ButtonPressed = false;
    }
}
