// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Shows a texture (nothing is drawn here); unless its expand mode ignores the texture size, it
// needs the texture's size.

namespace Godot;

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long
    {
        KeepSize = 0,
        IgnoreSize = 1,
        FitWidth = 2,
        FitWidthProportional = 3,
        FitHeight = 4,
        FitHeightProportional = 5,
    }

    public enum StretchModeEnum : long
    {
        Scale = 0,
        Tile = 1,
        Keep = 2,
        KeepCentered = 3,
        KeepAspect = 4,
        KeepAspectCentered = 5,
        KeepAspectCovered = 6,
    }

    private Texture2D? _texture;
    private ExpandModeEnum _expandMode;

    public TextureRect()
    {
        MouseFilter = MouseFilterEnum.Pass;
    }

    public Texture2D Texture
    {
        get => _texture!;
        set { _texture = value; UpdateMinimumSize(); QueueRedraw(); }
    }

    public ExpandModeEnum ExpandMode
    {
        get => _expandMode;
        set { _expandMode = value; UpdateMinimumSize(); }
    }

    public StretchModeEnum StretchMode { get; set; }

    internal override Vector2 MinimumSizeCore() =>
        _texture == null || _expandMode != ExpandModeEnum.KeepSize ? Vector2.Zero : new Vector2(_texture.GetWidth(), _texture.GetHeight());
}
