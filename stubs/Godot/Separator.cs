// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A thin line between items; it needs the theme's "separation" across its direction.

namespace Godot;

public partial class Separator : Control
{
    internal Separator()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }
}

public partial class HSeparator : Separator
{
    public HSeparator() { }

    internal override Vector2 MinimumSizeCore() => new(0, GetThemeConstant("separation"));
}
