// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A plain panel (its "panel" style box is drawn by the engine, so nothing happens here).

namespace Godot;

public partial class Panel : Control
{
    public Panel() { }
}
