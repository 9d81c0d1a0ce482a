// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A theme is a table of named items per control type; ThemeDB holds the fallbacks.
using System.Collections.Generic;

namespace Godot;

public partial class Theme : Resource
{
    private readonly Dictionary<(string, string), Color> _colors = new();
    private readonly Dictionary<(string, string), int> _constants = new();
    private readonly Dictionary<(string, string), int> _fontSizes = new();
    private readonly Dictionary<(string, string), Font> _fonts = new();
    private readonly Dictionary<(string, string), StyleBox> _styleboxes = new();
    private readonly Dictionary<(string, string), Texture2D> _icons = new();

    public Theme() { }

    public Font DefaultFont { get; set; } = null!;
    public int DefaultFontSize { get; set; } = -1;

    public void SetColor(StringName name, StringName themeType, Color color) => _colors[(name, themeType)] = color;

    public int GetConstant(StringName name, StringName themeType) => _constants.TryGetValue((name, themeType), out var v) ? v : 0;
    public bool HasConstant(StringName name, StringName themeType) => _constants.ContainsKey((name, themeType));

    /// <summary>
    /// Without an entry this gives DefaultFontSize even when unset (-1), where Godot falls back to
    /// ThemeDB's font size.
    /// </summary>
    public int GetFontSize(StringName name, StringName themeType) => _fontSizes.TryGetValue((name, themeType), out var v) ? v : DefaultFontSize;
    public bool HasFontSize(StringName name, StringName themeType) => _fontSizes.ContainsKey((name, themeType));

    public Font GetFont(StringName name, StringName themeType) => _fonts.TryGetValue((name, themeType), out var v) ? v : DefaultFont;
    public bool HasFont(StringName name, StringName themeType) => _fonts.ContainsKey((name, themeType));

    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _styleboxes[(name, themeType)] = texture;
    /// <summary>
    /// A missing stylebox gives null here, where Godot's Theme returns ThemeDB's fallback stylebox.
    /// </summary>
    public StyleBox GetStylebox(StringName name, StringName themeType) => _styleboxes.TryGetValue((name, themeType), out var v) ? v : null!;
    public bool HasStylebox(StringName name, StringName themeType) => _styleboxes.ContainsKey((name, themeType));

    public void SetIcon(StringName name, StringName themeType, Texture2D texture) => _icons[(name, themeType)] = texture;

    public bool HasDefaultFont() => DefaultFont != null;
    public bool HasDefaultFontSize() => DefaultFontSize > 0;
}

public static partial class ThemeDB
{
    public static Font FallbackFont { get; set; } = new Font();
    public static int FallbackFontSize { get; set; } = 16;
    public static StyleBox FallbackStylebox { get; set; } = new StyleBox();

}
