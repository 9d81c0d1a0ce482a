// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Text layout enums (values of GodotSharp 4.4.1); TextServer is partial so the text widgets can add to it.
namespace Godot;

public enum HorizontalAlignment : long
{
    Left = 0,
    Center = 1,
    Right = 2,
    Fill = 3,
}

public enum VerticalAlignment : long
{
    Top = 0,
    Center = 1,
    Bottom = 2,
    Fill = 3,
}

public partial class TextServer : RefCounted
{
    [System.Flags]
    public enum JustificationFlag : long
    {
        None = 0,
        Kashida = 1,
        WordBound = 2,
        TrimEdgeSpaces = 4,
        AfterLastTab = 8,
        ConstrainEllipsis = 16,
        SkipLastLine = 32,
        SkipLastLineWithVisibleChars = 64,
        DoNotSkipSingleLine = 128,
    }

    public enum Direction : long
    {
        Auto = 0,
        Ltr = 1,
        Rtl = 2,
        Inherited = 3,
    }

    public enum Orientation : long
    {
        Horizontal = 0,
        Vertical = 1,
    }

    [System.Flags]
    public enum LineBreakFlag : long
    {
        None = 0,
        Mandatory = 1,
        WordBound = 2,
        GraphemeBound = 4,
        Adaptive = 8,
        TrimEdgeSpaces = 16,
        TrimIndent = 32,
    }

    public enum AutowrapMode : long
    {
        Off = 0,
        Arbitrary = 1,
        Word = 2,
        WordSmart = 3,
    }

    public enum OverrunBehavior : long
    {
        NoTrimming = 0,
        TrimChar = 1,
        TrimWord = 2,
        TrimEllipsis = 3,
        TrimWordEllipsis = 4,
    }
}
