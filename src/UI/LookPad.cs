/*
 * Forwards the relative motion of each screen drag to the assigned player's look input, and
 * consumes touch presses and drags so other controls don't receive them.
 */
using Godot;
using QubeQraft.Player;

namespace QubeQraft.UI;

public partial class LookPad : Control
{
    public Player.Player Player;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventScreenTouch { Pressed: true }:
                AcceptEvent();
                break;
            case InputEventScreenDrag d:
                Player?.AddLook(d.Relative);
                AcceptEvent();
                break;
        }
    }
}
