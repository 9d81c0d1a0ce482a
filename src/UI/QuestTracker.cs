/*
 * Draws a non-interactive list of a quest log's active quests in the top-right corner: one label
 * per quest, then one per objective with its progress. Bind attaches a log and hooks Refresh to
 * its Changed event, so each change rebuilds the whole list from scratch; _ExitTree unhooks it
 * again. _Ready must run first, since it creates the container that Refresh fills.
 */
using Godot;
using QubeQraft.Quests;

namespace QubeQraft.UI;

/// <summary>Small thing that is always visible in the corner: the active quests and their
/// progress.</summary>
public partial class QuestTracker : Control
{
    private QuestLog? _log;
    private VBoxContainer _list = null!;

    public override void _Ready()
    {
        // Ignore here and on every label keeps the overlay from taking clicks meant for the game
        // beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        AnchorLeft = 1; AnchorRight = 1; AnchorTop = 0; AnchorBottom = 0;
        // Both horizontal anchors sit on the right edge, so offsets of -340 and -12 give a box 328
        // pixels wide that ends 12 pixels from the parent's right side.
        OffsetLeft = -340;
        OffsetTop = 12;
        OffsetRight = -12;
        _list = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _list.AddThemeConstantOverride("separation", 2);
        AddChild(_list);
    }

    /// <summary>Shows the quests from this log; updates on any change.</summary>
    public void Bind(QuestLog log)
    {
        // Unhooking the previous log first means a rebind never leaves an old log redrawing this
        // tracker, and binding the same log twice still subscribes only once.
        if (_log != null)
        {
            _log.Changed -= Refresh;
        }

        _log = log;
        if (_log != null)
        {
            _log.Changed += Refresh;
        }

        Refresh();
    }

    public override void _ExitTree()
    {
        if (_log != null)
        {
            _log.Changed -= Refresh;
        }
    }

    /// <summary>
    /// _list is null until _Ready runs, so a call before then draws nothing.
    /// </summary>
    private void Refresh()
    {
        if (_list == null)
        {
            return;
        }

        foreach (Node child in _list.GetChildren())
        {
            child.QueueFree();
        }

        if (_log == null || _log.Active.Count == 0)
        {
            return;
        }

        AddHeading("Zadania  [J]");
        foreach (ActiveQuest q in _log.Active)
        {
            bool done = q.IsComplete;
            AddLine(q.Def.DisplayName ?? q.Def.Key,
                done ? new Color(1f, 0.85f, 0.30f, 1f) : new Color(0.9f, 0.95f, 1f, 1f), 14);
            for (int i = 0; i < q.Def.ObjectiveCount; i++)
            {
                QuestObjective o = q.Def.Objectives[i];
                // Progress[i] and ObjectiveDone(i) share the index of Objectives[i]; 3 of 10 done
                // gives a line ending in 3/10.
                string line = $"  • {Describe(o)}  {q.Progress[i]}/{o.Count}";
                AddLine(line,
                    q.ObjectiveDone(i) ? new Color(0.5f, 0.9f, 0.5f, 1f) : new Color(0.8f, 0.8f, 0.85f, 1f),
                    12);
            }
        }
    }

    /// <summary>
    /// The first true flag picks the wording, and an objective with none of the four flags is
    /// described as a kill.
    /// </summary>
    private static string Describe(QuestObjective o) =>
        o.IsReach ? "Dotrzyj do oznaczonego miejsca"
        : o.IsCollect ? "Zbierz: " + ItemName(o.Target)
        : o.IsTalk ? "Porozmawiaj: " + NpcName(o.Target)
        : o.IsBoss ? "Pokonaj: " + MobName(o.Target)
        : "Zabij: " + MobName(o.Target);

    private static string MobName(string key) =>
        QubeQraft.Mobs.MonsterDb.Get(key)?.DisplayName ?? key;

    private static string NpcName(string key) =>
        QubeQraft.World.NpcDb.Get(key)?.DisplayName ?? key;

    /// <summary>
    /// Collect targets hold a numeric item id as text; a non-number is shown as is, and an id with
    /// no item entry falls back to a generic label with that number.
    /// </summary>
    private static string ItemName(string target)
    {
        if (!int.TryParse(target, out int raw))
        {
            return target;
        }

        return QubeQraft.Items.ItemsDb.Get((QubeQraft.Items.ItemId)(ushort)raw)?.Name ?? "przedmiot #" + target;
    }

    private void AddHeading(string text) =>
        AddLine(text, new Color(1f, 0.95f, 0.7f, 1f), 15);

    private void AddLine(string text, Color color, int size)
    {
        Label l = new()
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Right,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        UiTheme.OutlineLabel(l, 4);
        _list.AddChild(l);
    }
}
