/*
 * Builds a full-screen modal for the character's class skill tree and lets the player unlock nodes
 * from it. _Ready lays out the fixed frame once: dim backdrop, header labels, a scrolling row of
 * columns and a close button. Rebuild clears that row and fills it again from SkillTreeDb, one
 * column per tier. Each card's button routes to Unlock, which writes into the shared
 * CharacterStats, notifies the owner through the constructor callback and calls Rebuild again so
 * every card shows the new state. Closing only raises Closed, so the subscriber decides what
 * happens to the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QubeQraft.Audio;
using QubeQraft.Character;
using QubeQraft.Player;
using QubeQraft.Spells;

namespace QubeQraft.UI;

/// <summary>
/// Skill tree of the character's class: one column per tier, one card per node. A node can be
/// unlocked when all its prerequisites are unlocked and the character has enough skill points;
/// unlocking spends the points, adds the node's bonuses and teaches its spell.
/// </summary>
public partial class SkillTreeScreen : Control
{
    /// <summary>
    /// Unlock writes spent points and new node keys straight into this object, and every state
    /// check reads it again.
    /// </summary>
    private readonly CharacterStats _character;
    /// <summary>
    /// May be null; it is invoked only after a successful unlock, once Recompute has run.
    /// </summary>
    private readonly Action _onChanged;
    private HBoxContainer _columns;
    private Label _points;
    private Label _title;

    /// <summary>
    /// Nothing in this class frees or hides the screen, so the subscriber must remove it.
    /// </summary>
    public event Action Closed;

    public SkillTreeScreen(CharacterStats character, Action onChanged)
    {
        _character = character;
        _onChanged = onChanged;
    }

    public override void _Ready()
    {
        // Keeps input and processing running while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        // Stop keeps clicks on the overlay from reaching the game controls underneath.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();

        var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.85f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        AddChild(panel);
        UiTheme.ClampModal(panel, 1040f, 640f);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        panel.AddChild(col);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);
        col.AddChild(header);
        _title = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _title.AddThemeFontSizeOverride("font_size", 22);
        header.AddChild(_title);
        _points = new Label { HorizontalAlignment = HorizontalAlignment.Right };
        _points.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.3f));
        header.AddChild(_points);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        col.AddChild(scroll);
        _columns = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        _columns.AddThemeConstantOverride("separation", 14);
        scroll.AddChild(_columns);

        var close = new Button { Text = "Zamknij" };
        close.Pressed += () => Closed?.Invoke();
        col.AddChild(close);

        // Rebuild writes to _title, _points and _columns, so it must run after they exist;
        // focusing comes after it so there are buttons to focus.
        Rebuild();
        UiNav.FocusFirst(this);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // An accept press goes to UiNav first; if UiNav takes it, the event is consumed and never
        // reaches the close check below.
        if (e.IsActionPressed("ui_accept") && UiNav.TryAccept(GetViewport(), e))
        { AcceptEvent(); return; }
        // The skills key that opened the screen also closes it.
        if (e.IsActionPressed("ui_cancel")
            || (e is InputEventKey k && k.Pressed && !k.Echo && InputSetup.Matches(k, "skills")))
        { Closed?.Invoke(); AcceptEvent(); }
    }

    private bool Unlocked(SkillNode n) => _character.UnlockedNodes.Contains(n.Key);

    /// <summary>
    /// A node with no prerequisites passes, because All over an empty sequence is true.
    /// </summary>
    private bool PrereqsMet(SkillNode n) => n.AllPrerequisites().All(p => _character.UnlockedNodes.Contains(p));

    /// <summary>
    /// With a cost of 2 and 1 point this is false; a cost of 0 passes even with 0 points.
    /// </summary>
    private bool CanUnlock(SkillNode n) => !Unlocked(n) && PrereqsMet(n) && _character.SkillPoints >= n.PointCost;

    private void Rebuild()
    {
        // RemoveChild detaches old columns immediately, so they are not laid out beside the new
        // ones until QueueFree runs at frame end.
        foreach (Node c in _columns.GetChildren()) { _columns.RemoveChild(c); c.QueueFree(); }
        if (_character == null)
        {
            _title.Text = "Drzewko umiejętności";
            return;
        }
        _title.Text = $"Drzewko umiejętności — {_character.ClassName}";
        _points.Text = $"Punkty umiejętności: {_character.SkillPoints}";

        // Materialised once so the count check and the grouping do not enumerate the query twice.
        var nodes = SkillTreeDb.ForClass(_character.ClassKey).ToList();
        if (nodes.Count == 0)
        {
            var none = new Label { Text = "Ta klasa nie ma drzewka umiejętności.", SizeFlagsHorizontal = SizeFlags.ExpandFill };
            none.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
            _columns.AddChild(none);
            return;
        }
        foreach (var tier in nodes.GroupBy(n => n.Tier).OrderBy(g => g.Key))
        {
            var column = new VBoxContainer { CustomMinimumSize = new Vector2(240, 0) };
            column.AddThemeConstantOverride("separation", 8);
            var head = new Label { Text = $"Krąg {Roman(tier.Key)}", HorizontalAlignment = HorizontalAlignment.Center };
            head.AddThemeFontSizeOverride("font_size", 18);
            head.AddThemeColorOverride("font_color", new Color(0.8f, 0.85f, 0.95f));
            column.AddChild(head);
            foreach (var n in tier) column.AddChild(Card(n));
            _columns.AddChild(column);
        }
    }

    private Control Card(SkillNode n)
    {
        bool unlocked = Unlocked(n);
        bool prereqs = PrereqsMet(n);
        var card = new PanelContainer { CustomMinimumSize = new Vector2(240, 0) };
        // Unlocked cards get a gold border, unlockable ones bronze and blocked ones grey.
        card.AddThemeStyleboxOverride("panel", UiTheme.Panel(
            unlocked ? new Color(0.26f, 0.2f, 0.09f, 0.97f) : UiTheme.WoodDark,
            unlocked ? UiTheme.Gold : prereqs ? UiTheme.Bronze : new Color(0.35f, 0.3f, 0.25f, 1f), 2, 6));
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 3);
        card.AddChild(v);

        // Falls back to the key when the node has no display name.
        var name = new Label { Text = n.Name ?? n.Key, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        name.AddThemeFontSizeOverride("font_size", 17);
        name.AddThemeColorOverride("font_color", unlocked ? UiTheme.Gold : prereqs ? UiTheme.Parchment : UiTheme.ParchmentDim);
        v.AddChild(name);

        if (!string.IsNullOrEmpty(n.Description))
            v.AddChild(Small(n.Description, new Color(0.78f, 0.74f, 0.66f)));
        string bonuses = Bonuses(n);
        if (bonuses.Length > 0) v.AddChild(Small(bonuses, new Color(0.55f, 0.9f, 0.5f)));
        // Uses the spell's name from SpellDb, or the raw key when the lookup finds nothing.
        if (!string.IsNullOrEmpty(n.UnlockSpell))
            v.AddChild(Small("Uczy czaru: " + (SpellDb.Get(n.UnlockSpell)?.Name ?? n.UnlockSpell), new Color(0.75f, 0.65f, 1f)));
        var pre = n.AllPrerequisites().ToList();
        if (pre.Count > 0)
        {
            // Unknown prerequisite keys are shown as the keys themselves.
            string names = string.Join(", ", pre.Select(p => SkillTreeDb.Get(p)?.Name ?? p));
            // Turns red while any prerequisite is still locked.
            v.AddChild(Small("Wymaga: " + names, prereqs ? UiTheme.ParchmentDim : new Color(1f, 0.55f, 0.45f)));
        }

        var btn = new Button { CustomMinimumSize = new Vector2(0, 32) };
        if (unlocked)
        {
            btn.Text = "✔ Odblokowane";
            btn.Disabled = true;
        }
        else
        {
            btn.Text = n.PointCost > 0 ? $"Odblokuj ({n.PointCost} pkt)" : "Odblokuj (za darmo)";
            // The tooltip names only one reason, and missing prerequisites are reported before
            // missing points.
            btn.Disabled = !CanUnlock(n);
            if (!prereqs) btn.TooltipText = "Najpierw odblokuj wymagane umiejętności.";
            else if (_character.SkillPoints < n.PointCost) btn.TooltipText = "Za mało punktów umiejętności.";
            // The handler captures this node, so each button unlocks its own card's node.
            var node = n;
            btn.Pressed += () => Unlock(node);
        }
        v.AddChild(btn);
        return card;
    }

    private void Unlock(SkillNode n)
    {
        // Checked again at click time: the points may have been spent by another card meanwhile.
        if (!CanUnlock(n))
        {
            SoundManager.Instance?.Play(SoundManager.Sfx.UiError);
            return;
        }
        // Both writes must come before Recompute, or the new node's bonuses would be left out.
        _character.SkillPoints -= n.PointCost;
        _character.UnlockedNodes.Add(n.Key);
        // Node bonuses are part of the stat recompute; the player then refreshes HUD and spells.
        _character.Recompute();
        _onChanged?.Invoke();
        SoundManager.Instance?.Play(SoundManager.Sfx.UiSuccess);
        // Rebuild frees every card, including the focused button, so focus is set again
        // afterwards.
        Rebuild();
        UiNav.FocusFirst(this);
    }

    /// <summary>
    /// For example, Bonuses {strength: 3, critChance: 0.05} gives "&lt;name&gt; +3 · &lt;name&gt;
    /// +5%". A value of 2.5 reads +2.5, negatives get a minus sign, and zero uses the first format
    /// section, so it shows +0.
    /// </summary>
    private static string Bonuses(SkillNode n)
    {
        if (n.Bonuses == null || n.Bonuses.Count == 0) return "";
        return string.Join(" · ", n.Bonuses.Select(kv =>
        {
            // critChance is a fraction; 0.05 reads as +5%.
            string val = kv.Key.Equals("critChance", StringComparison.OrdinalIgnoreCase)
                ? $"{kv.Value * 100f:+0.#;-0.#}%"
                : $"{kv.Value:+0.#;-0.#}";
            // The visible label comes from StatusBar.StatName, not the raw key.
            return $"{StatusBar.StatName(kv.Key)} {val}";
        }));
    }

    private static Label Small(string text, Color color)
    {
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        l.AddThemeFontSizeOverride("font_size", 13);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    /// <summary>
    /// Tiers 1 to 8 become numerals; any other value, such as 9 or 0, is printed as plain digits.
    /// </summary>
    private static string Roman(int n) => n switch
    {
        1 => "I", 2 => "II", 3 => "III", 4 => "IV", 5 => "V", 6 => "VI", 7 => "VII", 8 => "VIII",
        _ => n.ToString(),
    };
}
