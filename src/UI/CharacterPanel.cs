using Godot;
using System.Collections.Generic;
using System.Linq;
using QubeQraft.Character;
using QubeQraft.Core;

namespace QubeQraft.UI;

/// <summary>
/// Okno postaci — przełączane przez Toggle. Pokazuje wartości z CharacterStats, a pod nimi
/// odporności i profesje.
/// </summary>
public partial class CharacterPanel : PanelContainer
{
    Label _title;
    ProgressBar _expBar;
    GridContainer _grid;
    Label _pd, _skillPts, _health, _mana, _stamina, _attack, _magicPower, _armor,
          _magicResist, _healing, _crit, _speed, _hpRegen, _mpRegen, _stRegen, _difficulty;
    Label _resists;
    /// <summary>Wiersze gridu ze swoimi kluczami tłumaczeń. Etykieta statu mieszka po lewej; prawa
    /// kolumna ma wyrównanie do prawej krawędzi.</summary>
    readonly List<(string Key, Label Lbl)> _statNames = new();
    /// <summary>Stan profesji; gdy null, sekcja profesji zostaje pusta.</summary>
    public Professions.ProfessionState? Professions;
    Label _professions;

    public override void _Ready()
    {
        Theme = UiTheme.Get();
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", UiTheme.Panel());
        UiTheme.ClampModal(this, 560, 640, 28);
        // Gdy gracz przełączy ramkę UI, panel przebudowuje swój StyleBox od nowa.
        System.Action refreshFrame = () =>
        {
            Theme = UiTheme.Get();
            AddThemeStyleboxOverride("panel", UiTheme.Panel());
        };
        UiTheme.FrameChanged += refreshFrame;
        // The handler is removed when the node leaves the tree so the static event does not keep
        // calling into a freed panel.
        TreeExiting += () => UiTheme.FrameChanged -= refreshFrame;
        var col = new VBoxContainer(); col.AddThemeConstantOverride("separation", 8);
        AddChild(col);
        _title = new Label { Text = "Postać", HorizontalAlignment = HorizontalAlignment.Center };
        _title.AddThemeFontSizeOverride("font_size", 22);
        col.AddChild(_title);
        // Pasek postępu PD przeciwko progowi levelu.
        _expBar = new ProgressBar { MinValue = 0, MaxValue = 1, Step = 0.001, ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, 14) };
        col.AddChild(_expBar);
        // Statystyki przewijają się wewnątrz okna, więc długa lista nie rozpycha panelu.
        var statScroll = new MarginContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        statScroll.AddThemeConstantOverride("margin_bottom", 6);
        col.AddChild(statScroll);
        var contentScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        statScroll.AddChild(contentScroll);
        var content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", 10);
        contentScroll.AddChild(content);
        _grid = new GridContainer { Columns = 4 };
        _grid.AddThemeConstantOverride("h_separation", 12);
        _grid.AddThemeConstantOverride("v_separation", 4);
        content.AddChild(_grid);
        _pd = AddStat("PD:");
        _skillPts = AddStat("Punkty umiej.:");
        AddSectionBreak();
        _health = AddStat("Życie:");
        _mana = AddStat("Mana:");
        _stamina = AddStat("Kondycja:");
        AddHalfRowFiller();
        AddSectionBreak();
        // Sekcja obrażeń, obrony i tempa. Lewa kolumna trzyma nazwę statystyki, prawa wyrównuje
        // wartość do prawej krawędzi komórki.
        _attack = AddStat("Atak:");
        _magicPower = AddStat("Moc magii:");
        _armor = AddStat("Pancerz:");
        _magicResist = AddStat("Odporn. mag.:");
        _healing = AddStat("Leczenie:");
        _crit = AddStat("Szansa kryt.:");
        _speed = AddStat("Szybkość ruchu:");
        _hpRegen = AddStat("Regen. życia:");
        _mpRegen = AddStat("Regen. many:");
        _stRegen = AddStat("Regen. kond.:");
        AddSectionBreak();
        _difficulty = AddStat("Trudność:");
        AddHalfRowFiller();
        // Odporności różne od 100% — sekcja ukryta, gdy brak.
        _resists = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, Visible = false };
        content.AddChild(_resists);
        // Profesje z postępem — sekcja ukryta, gdy pusta.
        _professions = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, Visible = false };
        content.AddChild(_professions);
    }

    /// <summary>Dodaje wiersz: nazwa statu po lewej (tłumaczona przy każdym Refresh), wartość po
    /// prawej. Zwraca etykietę wartości.</summary>
    Label AddStat(string key)
    {
        var nameLbl = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _grid.AddChild(nameLbl);
        _statNames.Add((key, nameLbl));
        var l = new Label { HorizontalAlignment = HorizontalAlignment.Right };
        _grid.AddChild(l);
        return l;
    }

    /// <summary>Wypełnia wolne miejsce w prawej połowie rzędu grida.</summary>
    void AddHalfRowFiller()
    {
        // Two cells fill the unused right half of a four-column row, so the next stat starts at
        // the left again.
        for (int i = 0; i < 2; i++)
            _grid.AddChild(new Control { MouseFilter = MouseFilterEnum.Ignore });
    }

    void AddSectionBreak()
    {
        // Four cells make one full empty row, which keeps the name/value pairs aligned after the
        // break.
        for (int i = 0; i < 4; i++)
            _grid.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4), MouseFilter = MouseFilterEnum.Ignore });
    }

    /// <summary>Pokazuje lub ukrywa okno z dźwiękiem; przy otwarciu odświeża wartości.</summary>
    public void Toggle(CharacterStats c)
    {
        // The sound follows the new visibility, and values are refreshed only when opening.
        Visible = !Visible;
        Audio.SoundManager.Instance?.Play(Visible
            ? Audio.SoundManager.Sfx.UiOpen
            : Audio.SoundManager.Sfx.UiClose);
        if (Visible) Refresh(c);
    }

    public void Refresh(CharacterStats c)
    {
        // Refresh can be called before _Ready has built the labels; the _title check returns early
        // in that case instead of writing to null labels.
        if (c == null || _title is null) return;
        string usym = c.Untrusted ? "  " + Loc.T("[!] niezaufana") : "";
        _title.Text = $"{c.ClassName} — {Loc.T("poz.")} {c.Level}{usym}";
        var lvl = Difficulty.Current;
        long need = c.ExpToNext;
        // A zero or negative threshold means no further level, so the bar shows full instead of
        // dividing by zero. Example: Exp 250 with ExpToNext 1000 fills the bar to 0.25 of its 0..1
        // range.
        _expBar.Value = need > 0 ? (double)c.Exp / need : 1;
        // Stat names are translated on every refresh rather than once in _Ready, so a language
        // switch shows up the next time the panel is refreshed.
        foreach (var (key, lbl) in _statNames) lbl.Text = Loc.T(key);
        _pd.Text = $"{c.Exp} / {(need > 0 ? need.ToString() : Loc.T("MAKS"))}";
        _skillPts.Text = c.SkillPoints.ToString();
        _health.Text = $"{c.Health} / {c.MaxHealth}";
        _mana.Text = $"{c.Mana} / {c.MaxMana}";
        _stamina.Text = $"{Mathf.RoundToInt(c.Stamina)} / {Mathf.RoundToInt(c.MaxStamina)}";
        // Regeneracja z mnożnikiem bieżącego poziomu trudności.
        _attack.Text = $"{c.Attack:0.#}";
        _magicPower.Text = $"{c.MagicPower:0.#}";
        _armor.Text = $"{c.Armor:0.#}";
        _magicResist.Text = $"{c.MagicResist:0.#}";
        _healing.Text = $"{c.HealingPower:0.#}";
        // CritChance is a fraction; 0.125 is shown as "12.5%".
        _crit.Text = $"{c.CritChance * 100f:0.#}%";
        _speed.Text = $"{c.MovementSpeed:0.#}";
        // Regeneration is shown already multiplied by the current difficulty; base 2 with a
        // multiplier of 0.5 shows "1/s".
        _hpRegen.Text = $"{c.HealthRegen * lvl.HealthRegenMul:0.#}/s";
        _mpRegen.Text = $"{c.ManaRegen * lvl.ManaRegenMul:0.#}/s";
        _stRegen.Text = $"{c.StaminaRegen * lvl.StaminaRegenMul:0.#}/s";
        _difficulty.Text = lvl.DisplayName;
        _resists.Text = ResistLines(c);
        _resists.Visible = _resists.Text.Length > 0;
        _professions.Text = ProfessionLines();
        _professions.Visible = _professions.Text.Length > 0;
    }

    /// <summary>Profesje z postępem (poziom powyżej 1 lub niezerowe PD), po jednej w wierszu.</summary>
    string ProfessionLines()
    {
        if (Professions == null) return "";
        var sb = new System.Text.StringBuilder();
        bool hdr = false;
        foreach (var d in Professions.Definitions)
        {
            int lvl = Professions.Level(d.Key);
            long exp = Professions.Exp(d.Key);
            // A profession stays hidden only while it is at level 1 or below with no experience;
            // any experience or a higher level lists it.
            if (lvl <= 1 && exp == 0) continue;
            // The header is written only before the first listed entry, so an empty result stays
            // empty and the section is hidden.
            if (!hdr) { sb.Append(Loc.T("Profesje:")); hdr = true; }
            sb.Append($"\n  {d.DisplayName ?? d.Key}: {Loc.T("poz.")} {lvl}");
        }
        return sb.ToString();
    }

    /// <summary>Odporności różne od 1, w procentach. Pusty tekst, gdy brak.</summary>
    string ResistLines(CharacterStats c)
    {
        // Null and empty both yield an empty string, which Refresh uses to hide the section.
        if (c.Resistances == null || c.Resistances.Count == 0) return "";
        var sb = new System.Text.StringBuilder();
        bool headerWritten = false;
        foreach (var kv in c.Resistances)
        {
            // A resistance of 1 is neutral and is skipped; the approximate comparison keeps float
            // noise such as 0.9999 from listing a neutral element.
            if (Mathf.IsEqualApprox(kv.Value, 1f)) continue;
            if (!headerWritten) { sb.Append(Loc.T("Odporności:")); headerWritten = true; }
            string elName = Loc.T(ElementName(kv.Key));
            // Szablon tłumaczony, procent formatowany przez .NET.
            sb.Append("\n  " + Loc.T("{0}: {1}% obr.").Replace("{0}", elName).Replace("{1}", (kv.Value * 100f).ToString("0")));
        }
        return sb.ToString();
    }

    /// <summary>Polska nazwa żywiołu; nieznany klucz wraca z wielką pierwszą literą.</summary>
    static string ElementName(string key) => key switch
    {
        "fire" => "Ogień",
        "frost" => "Mróz",
        "ice" => "Lód",
        "lightning" => "Błyskawica",
        "earth" => "Ziemia",
        "holy" => "Świętość",
        "poison" => "Trucizna",
        "arcane" => "Arkana",
        "shadow" => "Cień",
        _ => char.ToUpper(key[0]) + key[1..]
    };
}
