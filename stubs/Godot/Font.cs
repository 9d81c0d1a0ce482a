// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// No glyphs are rasterised here: text is measured with plain per-character metrics.
using System;
using System.Linq;

namespace Godot;

public partial class Font : Resource
{
    internal Font() { }

    /// <summary>
    /// These are fixed ratios here (size 16 gives height 22 and ascent 18), not the font's own
    /// metrics as in Godot.
    /// </summary>
    public float GetHeight(int fontSize = 16) => MathF.Round(fontSize * 1.4f);

    public float GetAscent(int fontSize = 16) => MathF.Round(fontSize * 1.1f);

    public float GetDescent(int fontSize = 16) => GetHeight(fontSize) - GetAscent(fontSize);

    private static float LineWidth(string line, int fontSize) => MathF.Round(line.Length * fontSize * 0.55f);

    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        float w = LineWidth(text ?? "", fontSize);
        if (alignment == HorizontalAlignment.Fill && width > 0) w = width;
        return new Vector2(w, GetHeight(fontSize));
    }

    /// <summary>
    /// Lines break only at '\n' here, while Godot also wraps to width at word bounds.
    /// </summary>
    public Vector2 GetMultilineStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, int maxLines = -1,
        TextServer.LineBreakFlag brkFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        var lines = (text ?? "").Split('\n');
        if (maxLines > 0) lines = lines.Take(maxLines).ToArray();
        float w = lines.Length == 0 ? 0 : lines.Max(l => LineWidth(l, fontSize));
        return new Vector2(w, lines.Length * GetHeight(fontSize));
    }

}
