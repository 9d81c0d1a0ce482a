using System.Collections.Generic;
using Godot;
using QubeQraft.Character;
using QubeQraft.Spells;

namespace QubeQraft.UI;

/// <summary>
/// Strip of active timed effects (buffs and debuffs) under the HUD bars: one chip per effect
/// with its stat, amount and time left. Show hands over the character's live list; the strip
/// follows it every frame, so effects that run out disappear by themselves.
/// </summary>
public partial class StatusBar : Control
{
    private HBoxContainer _row;
    private List<CharacterStats.TimedBuff> _buffs;
    private readonly List<Label> _timeLabels = new();
    // The buffs the chips were built for; a refreshed buff is a new object in the list.
    private readonly List<CharacterStats.TimedBuff> _shown = new();

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _row.AddThemeConstantOverride("separation", 4);
        AddChild(_row);
        if (_buffs != null) Rebuild();
    }

    public void Show(List<CharacterStats.TimedBuff> buffs)
    {
        _buffs = buffs;
        if (_row != null) Rebuild();
    }

    public override void _Process(double delta)
    {
        if (_row == null) return;
        // The list is the character's own: effects are added and expire without a new Show.
        if (Changed()) { Rebuild(); return; }
        for (int i = 0; i < _timeLabels.Count; i++)
            _timeLabels[i].Text = TimeText(_shown[i].Remaining);
    }

    private bool Changed()
    {
        int count = _buffs?.Count ?? 0;
        if (count != _shown.Count) return true;
        for (int i = 0; i < count; i++)
            if (!ReferenceEquals(_buffs[i], _shown[i])) return true;
        return false;
    }

    private void Rebuild()
    {
        foreach (Node c in _row.GetChildren()) { _row.RemoveChild(c); c.QueueFree(); }
        _timeLabels.Clear();
        _shown.Clear();
        if (_buffs == null) return;
        foreach (var b in _buffs)
        {
            _shown.Add(b);
            bool good = b.Amount >= 0f;
            var box = new StyleBoxFlat
            {
                BgColor = good ? new Color(0.1f, 0.24f, 0.1f, 0.78f) : new Color(0.3f, 0.07f, 0.06f, 0.78f),
                BorderColor = good ? new Color(0.45f, 0.85f, 0.4f, 0.9f) : new Color(0.95f, 0.35f, 0.3f, 0.9f),
            };
            box.SetBorderWidthAll(1);
            box.SetCornerRadiusAll(4);
            box.ContentMarginLeft = box.ContentMarginRight = 5;
            box.ContentMarginTop = box.ContentMarginBottom = 1;
            var chip = new PanelContainer { MouseFilter = MouseFilterEnum.Pass };
            chip.AddThemeStyleboxOverride("panel", box);
            var spell = string.IsNullOrEmpty(b.SpellKey) ? null : SpellDb.Get(b.SpellKey);
            chip.TooltipText = spell?.Name ?? b.SpellKey ?? "";
            var line = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            line.AddThemeConstantOverride("separation", 4);
            chip.AddChild(line);
            var name = new Label { Text = $"{StatName(b.Stat)} {(good ? "+" : "")}{b.Amount:0.#}", MouseFilter = MouseFilterEnum.Ignore };
            name.AddThemeFontSizeOverride("font_size", 13);
            UiTheme.OutlineLabel(name, 3);
            line.AddChild(name);
            var time = new Label { Text = TimeText(b.Remaining), MouseFilter = MouseFilterEnum.Ignore };
            time.AddThemeFontSizeOverride("font_size", 12);
            time.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
            UiTheme.OutlineLabel(time, 3);
            line.AddChild(time);
            _timeLabels.Add(time);
            _row.AddChild(chip);
        }
    }

    private static string TimeText(float seconds)
    {
        // Effects that last for hours (realm blessings) show no countdown.
        if (seconds > 3600f) return "∞";
        if (seconds >= 60f) return $"{Mathf.FloorToInt(seconds / 60f)}:{Mathf.FloorToInt(seconds % 60f):00}";
        return $"{Mathf.CeilToInt(Mathf.Max(0f, seconds))} s";
    }

    /// <summary>Polish short name of a stat key; unknown keys are shown as they are.</summary>
    internal static string StatName(string stat) => (stat ?? "").ToLowerInvariant() switch
    {
        "attack" => "Atak",
        "magicpower" => "Moc magii",
        "armor" => "Pancerz",
        "magicresist" => "Odporn. mag.",
        "healingpower" => "Leczenie",
        "critchance" => "Kryt.",
        "movementspeed" => "Szybkość",
        "maxhealth" => "Życie",
        "maxmana" => "Mana",
        "maxstamina" => "Kondycja",
        "healthregen" => "Regen. życia",
        "manaregen" => "Regen. many",
        "staminaregen" => "Regen. kond.",
        _ => stat ?? "?",
    };
}
