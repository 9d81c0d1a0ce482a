// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Text and its layout settings are plain values; the minimum size is the text measured with the
// theme font inside the "normal" style box (no width when it wraps, clips or trims).

namespace Godot;

public partial class Label : Control
{
    private string _text = "";
    private TextServer.AutowrapMode _autowrapMode;
    private bool _clipText;
    private TextServer.OverrunBehavior _overrun;

    public Label()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public string Text
    {
        get => _text;
        set
        {
            value ??= "";
            if (_text == value) return;
            _text = value;
            UpdateMinimumSize();
        }
    }

    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }

    public TextServer.AutowrapMode AutowrapMode
    {
        get => _autowrapMode;
        set { _autowrapMode = value; UpdateMinimumSize(); }
    }

    public bool ClipText
    {
        get => _clipText;
        set { _clipText = value; UpdateMinimumSize(); }
    }

    public TextServer.OverrunBehavior TextOverrunBehavior
    {
        get => _overrun;
        set { _overrun = value; UpdateMinimumSize(); }
    }

    internal override Vector2 MinimumSizeCore()
    {
        var font = GetThemeFont("font");
        int fontSize = GetThemeFontSize("font_size");
        var size = font.GetMultilineStringSize(_text, fontSize: fontSize);
        if (_autowrapMode != TextServer.AutowrapMode.Off || _clipText || _overrun != TextServer.OverrunBehavior.NoTrimming)
            size = new Vector2(0, _autowrapMode != TextServer.AutowrapMode.Off ? size.Y : font.GetHeight(fontSize));
        return size + GetThemeStylebox("normal").GetMinimumSize();
    }
}
