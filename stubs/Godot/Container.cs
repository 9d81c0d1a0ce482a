// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Containers do not arrange their children here (no layout pass); they only report the minimum
// size their children need, read from the children's combined minimum sizes and the theme's
// separation/margin constants and panel style box.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Container : Control
{
    public Container()
    {
        MouseFilter = MouseFilterEnum.Pass;
    }

    // The children a container lays out: visible controls that are not top-level.
    internal IEnumerable<Control> LayoutChildren() =>
        ChildrenInternal.OfType<Control>().Where(c => c.Visible && !c.TopLevel);

    internal Vector2 LargestChild()
    {
        var size = Vector2.Zero;
        foreach (var c in LayoutChildren())
        {
            var m = c.GetCombinedMinimumSize();
            size = new Vector2(Math.Max(size.X, m.X), Math.Max(size.Y, m.Y));
        }
        return size;
    }
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

    public BoxContainer() { }

    public AlignmentMode Alignment { get; set; }

    internal virtual bool IsVertical => false;

    internal override Vector2 MinimumSizeCore()
    {
        float along = 0, across = 0;
        int n = 0;
        foreach (var c in LayoutChildren())
        {
            var m = c.GetCombinedMinimumSize();
            along += IsVertical ? m.Y : m.X;
            across = Math.Max(across, IsVertical ? m.X : m.Y);
            n++;
        }
        if (n > 1) along += (n - 1) * GetThemeConstant("separation");
        return IsVertical ? new Vector2(across, along) : new Vector2(along, across);
    }
}

public partial class HBoxContainer : BoxContainer
{
    public HBoxContainer() { }
}

public partial class VBoxContainer : BoxContainer
{
    public VBoxContainer() { }

    internal override bool IsVertical => true;
}

public partial class GridContainer : Container
{
    private int _columns = 1;

    public GridContainer() { }

    public int Columns
    {
        get => _columns;
        set { _columns = Math.Max(1, value); UpdateMinimumSize(); }
    }

    // Each column is as wide as its widest cell, each row as tall as its tallest.
    internal override Vector2 MinimumSizeCore()
    {
        var widths = new Dictionary<int, float>();
        var heights = new Dictionary<int, float>();
        int i = 0;
        foreach (var c in LayoutChildren())
        {
            var m = c.GetCombinedMinimumSize();
            int col = i % _columns, row = i / _columns;
            widths[col] = Math.Max(widths.GetValueOrDefault(col), m.X);
            heights[row] = Math.Max(heights.GetValueOrDefault(row), m.Y);
            i++;
        }
        float w = widths.Values.Sum() + Math.Max(0, widths.Count - 1) * GetThemeConstant("h_separation");
        float h = heights.Values.Sum() + Math.Max(0, heights.Count - 1) * GetThemeConstant("v_separation");
        return new Vector2(w, h);
    }
}

public partial class FlowContainer : Container
{
    public FlowContainer() { }

    // Items wrap to the width they are given, so only the largest one is needed.
    internal override Vector2 MinimumSizeCore() => LargestChild();
}

public partial class HFlowContainer : FlowContainer
{
    public HFlowContainer() { }
}

public partial class CenterContainer : Container
{
    public CenterContainer() { }

    internal override Vector2 MinimumSizeCore() => LargestChild();
}

public partial class MarginContainer : Container
{
    public MarginContainer() { }

    internal override Vector2 MinimumSizeCore() => LargestChild() + new Vector2(
        GetThemeConstant("margin_left") + GetThemeConstant("margin_right"),
        GetThemeConstant("margin_top") + GetThemeConstant("margin_bottom"));
}

public partial class PanelContainer : Container
{
    public PanelContainer()
    {
        MouseFilter = MouseFilterEnum.Stop;
    }

    internal override Vector2 MinimumSizeCore() => LargestChild() + GetThemeStylebox("panel").GetMinimumSize();
}
