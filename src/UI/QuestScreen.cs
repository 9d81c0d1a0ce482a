/*
 * A modal quest window built entirely in code. When a giver key is supplied it works as an NPC's
 * giver window, and when the key is null it is the player's journal. _Ready builds a dimmed
 * backdrop and a panel holding a title, a scrollable list and a close button, then calls Rebuild.
 * Rebuild frees the list's rows and redraws them from the quest log. Each row button changes the
 * shared QuestLog by accepting, turning in or abandoning a quest, then calls Rebuild so the list
 * matches the log again. Closing is only signalled through the Closed event.
 */
using System;
using System.Collections.Generic;
using Godot;
using QubeQraft.Core;
using QubeQraft.Quests;
using QubeQraft.Character;
using QubeQraft.Player;

namespace QubeQraft.UI;

public partial class QuestScreen : Control
{
    private readonly QuestLog _log;
    private readonly CharacterStats _character;
    private readonly string _giverKey;       // null = journal view
    /// <summary>
    /// A negative _boardId skips generated board quests. Otherwise it is passed, together with
    /// _worldSeed, to QuestGenerator.Board.
    /// </summary>
    private readonly int _boardId;
    private readonly int _worldSeed;
    /// <summary>
    /// Receives the reward after a successful turn-in. It may be null, because it is invoked with
    /// ?. and never called directly.
    /// </summary>
    private readonly Action<QuestReward> _grant;

    /// <summary>
    /// The list inside the scroll container. Rebuild clears and refills only this node, so the
    /// title and close button persist across rebuilds.
    /// </summary>
    private VBoxContainer _root;

    /// <summary>
    /// Raised by the close button, by ui_cancel, or by the quest_log key. This class does not free
    /// or hide itself when it is raised.
    /// </summary>
    public event Action Closed;

    public QuestScreen(QuestLog log, CharacterStats character, string giverKey,
                       int boardId, int worldSeed, Action<QuestReward> grant)
    {
        _log = log; _character = character; _giverKey = giverKey;
        _boardId = boardId; _worldSeed = worldSeed; _grant = grant;
    }

    public override void _Ready()
    {
        // Stop keeps clicks from reaching whatever lies beneath the modal.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();
        var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.85f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        // Modal sized to the viewport.
        var panel = new PanelContainer
        {
            AnchorLeft = .5f, AnchorTop = .5f, AnchorRight = .5f, AnchorBottom = .5f,
            OffsetLeft = -420, OffsetTop = -300, OffsetRight = 420, OffsetBottom = 300,
        };
        UiTheme.ClampToViewport(panel, 10);
        panel.AddThemeStyleboxOverride("panel",
            UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, borderWidth: 3, radius: 8));
        AddChild(panel);
        UiTheme.ClampModal(panel, 840f, 600f, 28f); // modal stays inside the window
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 8);
        panel.AddChild(v);

        // The title depends on the same null check on _giverKey that Rebuild uses to choose the
        // view.
        var title = new Label
        {
            Text = _giverKey != null ? "Zadania" : "Dziennik zadań",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        title.AddThemeFontSizeOverride("font_size", 22);
        v.AddChild(title);

        // Scrollable rows so the reward buttons + "Zamknij" stay on-screen
        // even with several quests listed.
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill,
                                           SizeFlagsHorizontal = SizeFlags.ExpandFill };
        v.AddChild(scroll);
        _root = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill,
                                    SizeFlagsVertical = SizeFlags.ExpandFill };
        _root.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_root);

        var close = new Button { Text = "Zamknij" };
        close.Pressed += () => Closed?.Invoke();
        v.AddChild(close);

        // Rows are built before focusing, so their buttons already exist when UiNav looks for the
        // first focusable control.
        Rebuild();
        UiNav.FocusFirst(this);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // If UiNav handles the accept press, the event is consumed and the close check below is
        // skipped.
        if (e.IsActionPressed("ui_accept") && UiNav.TryAccept(GetViewport(), e))
        { AcceptEvent(); return; }
        // Cancel, or a fresh press of the quest_log key, closes the window. The echo check keeps a
        // held key from firing repeatedly.
        if (e.IsActionPressed("ui_cancel")
            || (e is InputEventKey k && k.Pressed && !k.Echo && InputSetup.Matches(k, "quest_log")))
        { Closed?.Invoke(); AcceptEvent(); }
    }

    private void Rebuild()
    {
        // QueueFree defers deletion to the end of the frame, so the old rows stay children briefly
        // while the new ones are appended.
        foreach (var c in _root.GetChildren())
            ((Node)c).QueueFree();

        if (_giverKey != null) BuildGiverView();
        else BuildJournalView();
    }

    private void BuildGiverView()
    {
        // Completed quests from this giver, and procedural ones, are listed first under a turn-in
        // heading.
        var ready = new List<ActiveQuest>();
        foreach (var q in _log.Active)
            if (q.IsComplete && BelongsHere(q.Def)) ready.Add(q);

        if (ready.Count > 0)
        {
            Heading("Gotowe do oddania");
            foreach (var q in ready)
            {
                // The key string is copied so the button's lambda captures only this quest's key,
                // not the quest object.
                var key = q.Def.Key;
                Row(q.Def.DisplayName ?? q.Def.Key, "Oddaj",
                    () => DoTurnIn(key), RewardText(q.Def.Reward));
            }
        }

        Heading("Dostępne");
        // A null character is treated as level 1 for acceptance checks and board generation.
        int level = _character?.Level ?? 1;
        // Only acceptable quests set this flag; turn-in rows do not. The "nothing available" note
        // can therefore appear below turn-in rows.
        bool any = false;
        foreach (var q in QuestDb.ForGiver(_giverKey))
        {
            if (!_log.CanAccept(q, level)) continue;
            any = true;
            var def = q;
            Row(def.DisplayName ?? def.Key, "Przyjmij", () => DoAccept(def),
                RewardText(def.Reward), def.Description);
        }

        if (_boardId >= 0)
        {
            // Board quests come from the seed, the board id, a fixed 0 and the level. They are
            // filtered by CanAccept just like the static quests.
            foreach (var q in QuestGenerator.Board(_worldSeed, _boardId, 0, level))
            {
                if (!_log.CanAccept(q, level)) continue;
                any = true;
                var def = q;
                Row(def.DisplayName ?? def.Key, "Przyjmij", () => DoAccept(def),
                    RewardText(def.Reward), def.Description);
            }
        }

        if (!any) Note("Nic teraz niedostępne.");
    }

    private void BuildJournalView()
    {
        // With an empty log the journal shows only the centered hint and no heading.
        if (_log.Active.Count == 0)
        {
            Note("Brak aktywnych zadań. Znajdź zleceniodawcę (szukaj znaku !).", true);
            return;
        }
        Heading("Aktywne");
        foreach (var q in _log.Active)
        {
            var key = q.Def.Key;
            string prog = ProgressText(q);
            // The row text has two lines, the name and its progress. Abandoning removes the quest
            // from the log and redraws the list.
            Row($"{q.Def.DisplayName ?? q.Def.Key}\n{prog}", "Porzuć",
                () => { _log.Abandon(key); Rebuild(); }, RewardText(q.Def.Reward));
        }
    }

    /// <summary>Quest belongs in this NPC's window if it names them as giver
    /// or is procedural (available via any board).</summary>
    private bool BelongsHere(QuestDefinition def)
        => def.Procedural || string.Equals(def.GiverNpc, _giverKey,
               StringComparison.OrdinalIgnoreCase);

    private void DoAccept(QuestDefinition q)
    {
        _log.Accept(q);
        Rebuild();
    }

    private void DoTurnIn(string key)
    {
        // TurnIn returns null when nothing is granted. Only a non-null reward pays out and adds 10
        // reputation with this giver.
        var reward = _log.TurnIn(key);
        if (reward != null)
        {
            _grant?.Invoke(reward);
            _character?.AddNpcRep(_giverKey, 10);
        }
        // ChainFollowUp runs even when TurnIn returned null.
        _log.ChainFollowUp(key);
        Rebuild();
    }

    private static string ProgressText(ActiveQuest q)
    {
        var parts = new List<string>();
        // Progress[i] is paired with Objectives[i], so both must hold at least ObjectiveCount
        // entries. For example, progress 3 and 0 against counts 5 and 1 gives "3/5, 0/1".
        for (int i = 0; i < q.Def.ObjectiveCount; i++)
            parts.Add($"{q.Progress[i]}/{q.Def.Objectives[i].Count}");
        return string.Join(", ", parts);
    }

    private static string RewardText(QuestReward r)
    {
        // An empty string makes Row skip the reward label entirely.
        if (r == null) return "";
        var parts = new List<string>();
        // Each translated template has {0} replaced by hand. Exp 50, Gold 0 and two items give "50
        // PD · przedmioty: 2" when the templates are untranslated.
        if (r.Exp > 0) parts.Add(Loc.T("{0} PD").Replace("{0}", r.Exp.ToString()));
        if (r.Gold > 0) parts.Add(Loc.T("{0} złota").Replace("{0}", r.Gold.ToString()));
        if (r.Items != null && r.Items.Count > 0) parts.Add(Loc.T("przedmioty: {0}").Replace("{0}", r.Items.Count.ToString()));
        return string.Join(" · ", parts);
    }

    private void Heading(string text)
    {
        var l = new Label { Text = text };
        l.AddThemeFontSizeOverride("font_size", 20);
        l.AddThemeColorOverride("font_color", new Color(0.8f, 0.85f, 0.95f));
        _root.AddChild(l);
    }

    private void Note(string text, bool centered = false)
    {
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        l.AddThemeColorOverride("font_color", new Color(0.75f, 0.75f, 0.8f));
        // Center the empty-state in the available area.
        if (centered)
        {
            // Expanding vertically lets the label fill the scroll area, so the centering applies
            // to the whole list space.
            l.SizeFlagsVertical = SizeFlags.ExpandFill;
            l.HorizontalAlignment = HorizontalAlignment.Center;
            l.VerticalAlignment = VerticalAlignment.Center;
        }
        _root.AddChild(l);
    }

    private void Row(string text, string action, Action onClick, string reward,
                     string desc = null)
    {
        // Layout is a vertical box holding a horizontal row: an expanding name label, an optional
        // gold reward label and the action button. An optional wrapped description sits below the
        // row.
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var l = new Label { Text = text, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddChild(l);
        if (!string.IsNullOrEmpty(reward))
        {
            var rl = new Label { Text = reward, HorizontalAlignment = HorizontalAlignment.Right };
            rl.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.3f));
            row.AddChild(rl);
        }
        // The minimum width keeps the action buttons the same width across rows with different
        // labels.
        var b = new Button { Text = action, CustomMinimumSize = new Vector2(84, 0) };
        b.Pressed += () => onClick();
        row.AddChild(b);
        box.AddChild(row);
        if (!string.IsNullOrEmpty(desc))
        {
            var d = new Label { Text = desc, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            d.AddThemeFontSizeOverride("font_size", 14);
            d.AddThemeColorOverride("font_color", new Color(0.7f, 0.7f, 0.75f));
            box.AddChild(d);
        }
        _root.AddChild(box);
    }
}
