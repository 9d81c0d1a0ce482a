// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Every child control is a tab; only the current one is visible (applied when the container
// enters the tree and when CurrentTab changes).
using System.Linq;

namespace Godot;

public partial class TabContainer : Container
{
    private int _current;

    public TabContainer()
    {
        MouseFilter = MouseFilterEnum.Stop;
    }

    private Control[] Tabs() => GetChildren().OfType<Control>().Where(c => !c.TopLevel).ToArray();

    public int GetTabCount() => Tabs().Length;

    public int CurrentTab
    {
        get => _current;
        set
        {
            var tabs = Tabs();
            if (value < 0 || value >= tabs.Length)
            {
                GD.PushError($"Index p_tab = {value} is out of bounds (tabs = {tabs.Length}).");
                return;
            }
            _current = value;
            ShowCurrent();
        }
    }

    private void ShowCurrent()
    {
        var tabs = Tabs();
        for (int i = 0; i < tabs.Length; i++) tabs[i].Visible = i == _current;
    }

    internal override void EnteredTree()
    {
        base.EnteredTree();
        ShowCurrent();
    }

    // Room for the tallest tab plus a row of tab titles.
    internal override Vector2 MinimumSizeCore()
    {
        var size = Vector2.Zero;
        foreach (var c in Tabs())
        {
            var m = c.GetCombinedMinimumSize();
            size = new Vector2(System.Math.Max(size.X, m.X), System.Math.Max(size.Y, m.Y));
        }
        var font = GetThemeFont("font");
        return size + new Vector2(0, font.GetHeight(GetThemeFontSize("font_size")))
            + GetThemeStylebox("panel").GetMinimumSize();
    }
}
