// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
namespace Godot;

public partial class SubViewport : Viewport
{
    public enum ClearMode : long
    {
        Always = 0,
        Never = 1,
        Once = 2,
    }

    public enum UpdateMode : long
    {
        Disabled = 0,
        Once = 1,
        WhenVisible = 2,
        WhenParentVisible = 3,
        Always = 4,
    }

    public SubViewport()
    {
        SetViewportSize(new Vector2I(512, 512));
    }

    public Vector2I Size
    {
        get => ViewportSize;
        set => SetViewportSize(value);
    }

    public ClearMode RenderTargetClearMode { get; set; } = ClearMode.Always;
    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;

}
