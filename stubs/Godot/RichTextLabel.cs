// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Text is kept as written; what the label shows is Text plus whatever AppendText added since
// (GetParsedText returns it without BBCode tags). Nothing is rendered.
using System.Text.RegularExpressions;

namespace Godot;

public partial class RichTextLabel : Control
{
    private string _text = "";
    private string _shown = "";
    private bool _fitContent;

    public RichTextLabel() { }

    public bool BbcodeEnabled { get; set; }
    public bool ScrollActive { get; set; } = true;
    public bool ScrollFollowing { get; set; }
    public bool SelectionEnabled { get; set; }

    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            _shown = _text;
            UpdateMinimumSize();
        }
    }

    public bool FitContent
    {
        get => _fitContent;
        set { _fitContent = value; UpdateMinimumSize(); }
    }

    public void AppendText(string bbcode)
    {
        _shown += bbcode;
        UpdateMinimumSize();
    }

    public string GetParsedText() => BbcodeEnabled ? Regex.Replace(_shown, @"\[/?[a-z_]+(=[^\]]*)?( [^\]]*)?\]", "") : _shown;

    // With FitContent the label is as tall as its lines; otherwise it scrolls and needs no room.
    internal override Vector2 MinimumSizeCore()
    {
        if (!_fitContent) return Vector2.Zero;
        var font = GetThemeFont("normal_font");
        int fontSize = GetThemeFontSize("normal_font_size");
        int lines = GetParsedText().Split('\n').Length;
        return new Vector2(0, lines * font.GetHeight(fontSize)) + GetThemeStylebox("normal").GetMinimumSize();
    }
}
