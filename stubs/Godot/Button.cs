// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Text and icon are plain values; the minimum size is the text measured with the theme font
// (plus the icon unless it expands) inside the "normal" style box.
using System;

namespace Godot;

public partial class Button : BaseButton
{
    private string _text = "";
    private Texture2D? _icon;
    private bool _expandIcon;

    public Button() { }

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

    public Texture2D Icon
    {
        get => _icon!;
        set { _icon = value; UpdateMinimumSize(); }
    }

    public bool ExpandIcon
    {
        get => _expandIcon;
        set { _expandIcon = value; UpdateMinimumSize(); }
    }

    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public HorizontalAlignment IconAlignment { get; set; }

    internal override Vector2 MinimumSizeCore()
    {
        var font = GetThemeFont("font");
        var size = _text.Length == 0 ? Vector2.Zero : font.GetMultilineStringSize(_text, fontSize: GetThemeFontSize("font_size"));
        if (_icon != null && !_expandIcon)
        {
            float gap = _text.Length == 0 ? 0 : GetThemeConstant("h_separation");
            size = new Vector2(size.X + gap + _icon.GetWidth(), Math.Max(size.Y, _icon.GetHeight()));
        }
        var box = GetThemeStylebox("normal").GetMinimumSize();
        return size + box;
    }
}

public partial class CheckBox : Button
{
    public CheckBox()
    {
        ToggleMode = true;
    }
}

public partial class CheckButton : Button
{
    public CheckButton()
    {
        ToggleMode = true;
    }
}
