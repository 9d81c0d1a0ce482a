// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Scrolling is not simulated; along an axis that can scroll the container needs no room, along a
// disabled one it needs its largest child's.

namespace Godot;

public partial class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3, Reserve = 4 }

    private ScrollMode _horizontal = ScrollMode.Auto;
    private ScrollMode _vertical = ScrollMode.Auto;

    public ScrollContainer() { }

    public bool FollowFocus { get; set; }

    public ScrollMode HorizontalScrollMode
    {
        get => _horizontal;
        set { _horizontal = value; UpdateMinimumSize(); }
    }

    public ScrollMode VerticalScrollMode
    {
        get => _vertical;
        set { _vertical = value; UpdateMinimumSize(); }
    }

    internal override Vector2 MinimumSizeCore()
    {
        var child = LargestChild();
        return new Vector2(_horizontal == ScrollMode.Disabled ? child.X : 0, _vertical == ScrollMode.Disabled ? child.Y : 0)
            + GetThemeStylebox("panel").GetMinimumSize();
    }
}
