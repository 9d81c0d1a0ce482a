/*
 * A typed cheat console turns one text command into one call on the player set by Setup and prints
 * the reply. _Ready builds the strip with an output pane and an input row; Submit echoes the
 * trimmed line and prints what Execute returns. Execute splits the line on spaces, matches the
 * first word case-insensitively against Polish and English aliases, and checks and parses the
 * arguments. It answers with a usage line when they don't fit. Helpers parse on/off words,
 * invariant-culture numbers, item tokens and times of day; List prints catalogue rows, at most 60.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using QubeQraft.Core;
using QubeQraft.Dungeons;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.Spells;
using QubeQraft.World;

namespace QubeQraft.UI;

/// <summary>
/// Client-side typed cheat console (key ~, only with cheats enabled: editor or --cheats). Every
/// command calls one of the player's own Cheat*/Dev* methods; nothing goes over the network.
/// Not the admin console, which sends slash commands to the server.
/// </summary>
public partial class CheatConsole : Control
{
    private Player.Player? _player;
    /// <summary>
    /// Assigned in _Ready; Submit and Print assume _Ready has run.
    /// </summary>
    private RichTextLabel _output = null!;
    private LineEdit _input = null!;
    // The player's god/fly flags cannot be read back, so toggles without on/off flip these.
    private bool _god, _fly;

    public bool IsOpen => Visible;

    public void Setup(Player.Player player)
    {
        _player = player;
    }

    public override void _Ready()
    {
        Theme = UiTheme.Get();
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        // A strip over the top of the screen, the world stays visible below it.
        AnchorLeft = 0f; AnchorRight = 1f; AnchorTop = 0f; AnchorBottom = 0.42f;
        OffsetLeft = 10; OffsetRight = -10; OffsetTop = 10; OffsetBottom = 0;

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiTheme.Panel(new Color(0.08f, 0.06f, 0.05f, 0.94f), UiTheme.Bronze, 2, 6));
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(panel);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 6);
        panel.AddChild(col);

        var titleRow = new HBoxContainer();
        var title = new Label { Text = "Konsola cheatów", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        title.AddThemeFontSizeOverride("font_size", 18);
        title.AddThemeColorOverride("font_color", UiTheme.Gold);
        titleRow.AddChild(title);
        var close = new Button { Text = "✕", CustomMinimumSize = new Vector2(36, 30), FocusMode = FocusModeEnum.None };
        // The button closes through the player's ToggleCheatConsole, not through this control's
        // Toggle.
        close.Pressed += () => _player?.ToggleCheatConsole();
        titleRow.AddChild(close);
        col.AddChild(titleRow);

        _output = new RichTextLabel
        {
            BbcodeEnabled = false,
            ScrollFollowing = true,
            SelectionEnabled = true,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Text = "Wpisz „pomoc”, aby zobaczyć komendy. Esc / ~ zamyka.",
        };
        _output.AddThemeFontSizeOverride("normal_font_size", 14);
        col.AddChild(_output);

        var inputRow = new HBoxContainer();
        inputRow.AddThemeConstantOverride("separation", 6);
        inputRow.AddChild(new Label { Text = ">", VerticalAlignment = VerticalAlignment.Center });
        _input = new LineEdit { PlaceholderText = "komenda…", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        inputRow.AddChild(_input);
        var run = new Button { Text = "Wykonaj" };
        inputRow.AddChild(run);
        col.AddChild(inputRow);
        // The field is cleared and focused again so the next command can be typed at once.
        run.Pressed += Submit;
        _input.TextSubmitted += _ => Submit();
    }

    public void Toggle()
    {
        // The console only ever opens while cheats are on; closing always works.
        if (!Visible && !DevFlags.CheatsEnabled) return;
        Visible = !Visible;
        if (Visible)
        {
            // Leftover text from the last session is dropped on each open.
            _input.Text = "";
            _input.CallDeferred(Control.MethodName.GrabFocus);
        }
        else GetViewport()?.GuiReleaseFocus();
    }

    private void Submit()
    {
        string line = _input.Text;
        _input.Text = "";
        _input.GrabFocus();
        // Blank lines are neither echoed nor run.
        if (string.IsNullOrWhiteSpace(line)) return;
        Print("> " + line.Trim());
        Print(Execute(line.Trim()));
    }

    private void Print(string text)
    {
        // A null or empty reply from Execute prints nothing.
        if (string.IsNullOrEmpty(text)) return;
        _output.Text += "\n" + text;
    }

    /// <summary>Runs one command line and returns the text for the output pane.</summary>
    private string Execute(string line)
    {
        // Checked on every command, not only when the console opens.
        if (!DevFlags.CheatsEnabled) return "Cheaty są wyłączone (uruchom z --cheats).";
        var p = _player;
        if (p == null) return "Brak gracza.";
        // Empty entries are dropped, so "daj   stone  5" gives exactly three tokens.
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return null;
        // A missing argument is null; OnOff treats null as a toggle, and the dungeon and mob
        // switches treat it as their own case.
        string arg1 = a.Length > 1 ? a[1] : null;
        // Only the command word is lowercased; arguments keep their case for the player calls.
        switch (a[0].ToLowerInvariant())
        {
            case "pomoc" or "help" or "?":
                return Help;

            case "god" or "bog" or "bóg":
                // Typing "god" twice goes off→on→off from the local flag; "god wł" always turns it
                // on.
                _god = OnOff(arg1, _god);
                p.SetGod(_god);
                return "God: " + (_god ? "wł." : "wył.");
            case "lot" or "fly":
                _fly = OnOff(arg1, _fly);
                p.SetFly(_fly);
                return "Lot: " + (_fly ? "wł." : "wył.");
            case "noclip":
            {
                // Noclip state can be read back, so it toggles from the player's own NoclipOn.
                bool on = OnOff(arg1, p.NoclipOn);
                p.SetNoclip(on);
                return "Noclip: " + (on ? "wł." : "wył.");
            }
            case "ulecz" or "heal":
                p.CheatFullHeal();
                return "Uleczono (życie, mana, kondycja).";
            case "exp" or "pd":
                // Zero, negative or non-numeric amounts give the usage line.
                if (!long.TryParse(arg1, out long xp) || xp <= 0) return "Użycie: exp <ilość>";
                p.CheatAddExp(xp);
                return $"+{xp} PD.";
            case "poziom" or "levelup" or "lvl":
            {
                // No argument or a non-number gives one level; numbers are clamped, so "poziom
                // 500" runs 100 level-ups and "poziom -3" runs one.
                int n = int.TryParse(arg1, out int ln) ? Math.Clamp(ln, 1, 100) : 1;
                for (int i = 0; i < n; i++) p.CheatLevelUp();
                return $"Awans ×{n}.";
            }
            case "punkty" or "points":
                if (!int.TryParse(arg1, out int pts) || pts <= 0) return "Użycie: punkty <ilość>";
                p.CheatGrantSkillPoints(pts);
                return $"+{pts} punktów umiejętności.";
            case "drzewko" or "tree":
                p.CheatUnlockWholeTree();
                return "Odblokowano drzewko klasy.";
            case "daj" or "give":
            {
                if (arg1 == null) return "Użycie: daj <przedmiot|id> [ile]";
                if (!TryItem(arg1, out ItemId id)) return "Nieznany przedmiot: " + arg1;
                // A non-numeric or missing count gives 1, and "daj stone 0" also gives 1.
                int cnt = a.Length > 2 && int.TryParse(a[2], out int c) ? Math.Max(1, c) : 1;
                p.CheatGive(id, cnt);
                // Falls back to the enum name when the catalogue has no entry for the id.
                return $"Dano {cnt}× {ItemsDb.Get(id)?.Name ?? id.ToString()}.";
            }
            case "zestaw" or "kit":
                p.CheatGiveTestGear();
                return "Dano zestaw testowy.";
            case "tp":
            {
                // Three invariant-culture floats: "tp 1.5 64 -3" works, "tp 1,5 64 -3" gives
                // usage.
                if (a.Length == 4 && Num(a[1], out float x) && Num(a[2], out float y) && Num(a[3], out float z))
                {
                    p.CheatTeleport(x, y, z);
                    return $"Teleport → {x:0.#} {y:0.#} {z:0.#}.";
                }
                // Two numbers: x z, landing on the surface there.
                if (a.Length == 3 && int.TryParse(a[1], out int sx) && int.TryParse(a[2], out int sz))
                {
                    p.CheatTeleportSurface(sx, sz);
                    return $"Teleport na powierzchnię → {sx} {sz}.";
                }
                // Also reached by non-integer pairs such as "tp 10.5 20", since the surface form
                // takes integers only.
                return "Użycie: tp <x> <y> <z>  albo  tp <x> <z>";
            }
            case "czas" or "time":
            {
                // arg1 is checked for null first because TryTimeOfDay lowercases its token.
                if (arg1 == null || !TryTimeOfDay(arg1, out float t)) return "Użycie: czas <świt|południe|zmierzch|noc|0..1>";
                // Named times also pass the lowercased word, so "czas Noc" sends 0 and "noc",
                // while "czas 0.5" sends null.
                p.CheatSetTimeOfDay(t, Num(arg1, out _) ? null : arg1.ToLowerInvariant());
                return $"Pora dnia: {t:0.00}.";
            }
            case "kreatywny" or "creative" or "tryb":
                p.CheatToggleCreative();
                // Mode is read after the toggle, so the reply names the new mode.
                return "Tryb: " + (p.Mode == GameMode.Creative ? "kreatywny." : "przetrwanie.");
            case "loch" or "dungeon":
                // No argument builds a dungeon with no key; any unrecognised word is taken as a
                // dungeon key and checked in DungeonDb first.
                switch (arg1?.ToLowerInvariant())
                {
                    case "znajdz" or "znajdź" or "locate":
                        p.CheatLocateDungeon();
                        return "Szukam najbliższego lochu…";
                    case "rozbierz" or "demolish":
                        p.CheatDemolishDungeon();
                        return "Rozbiórka lochu.";
                    case null:
                        p.CheatBuildDungeon();
                        return "Buduję loch.";
                    default:
                        if (DungeonDb.GetDungeon(arg1) == null) return "Nieznany loch: " + arg1 + " (lista lochy)";
                        p.CheatBuildDungeon(arg1);
                        return "Buduję loch: " + arg1;
                }
            case "mob":
                switch (arg1?.ToLowerInvariant())
                {
                    case null: return "Użycie: mob <klucz> [ile] | mob losowy | mob wszystkie";
                    case "losowy" or "random":
                        p.CheatSpawnRandomMob();
                        return "Losowy mob.";
                    case "wszystkie" or "all":
                        p.CheatSpawnAllMobs();
                        return "Wszystkie moby.";
                    default:
                    {
                        if (MonsterDb.Get(arg1) == null) return "Nieznany mob: " + arg1 + " (lista moby)";
                        // The reply shows the count clamped to 1..20, while CheatSpawnMob gets the
                        // parsed count as typed.
                        int n = a.Length > 2 && int.TryParse(a[2], out int mc) ? mc : 1;
                        p.CheatSpawnMob(arg1, n);
                        return $"Mob: {arg1} ×{Math.Clamp(n, 1, 20)}.";
                    }
                }
            case "skrzynia" or "chest":
                p.CheatSpawnChest();
                return "Skrzynia z łupem.";
            case "pelna" or "pełna" or "full":
                p.CheatUnlockFull();
                return "Pełna wersja odblokowana (tylko test, bez zakupu).";

            case "wymiar" or "dim":
            {
                if (arg1 == null) return "Użycie: wymiar <numer|klucz> (0 = świat główny; lista wymiary)";
                int dim;
                // A number is used as the index as typed; other text must match a DimensionDb key,
                // ignoring case.
                if (!int.TryParse(arg1, out dim))
                {
                    var def = DimensionDb.All().FirstOrDefault(d => string.Equals(d.Key, arg1, StringComparison.OrdinalIgnoreCase));
                    if (def == null) return "Nieznany wymiar: " + arg1;
                    dim = def.Index;
                }
                // A client asks the server to move it; a local session switches itself.
                if (GameConfig.Kind == SessionKind.Client) p.DevClientTravel(dim);
                else p.DevGotoDimension(dim);
                return "Wymiar → " + dim;
            }
            case "reka" or "ręka" or "hand":
                if (arg1 == null) return "Użycie: ręka <nazwa przedmiotu>";
                // Rest rejoins tokens with single spaces, so multi-word names work: "ręka żelazny
                // miecz" passes "żelazny miecz".
                p.DevGiveHand(Rest(a, 1));
                return "Do ręki: " + Rest(a, 1);
            case "rece" or "ręce" or "hands":
                if (a.Length < 3) return "Użycie: ręce <czar lewa> <przedmiot prawa>";
                // The first argument is the spell for the left hand, and all later tokens form the
                // item name.
                p.DevSetHands(a[1], Rest(a, 2));
                return "Ręce ustawione.";
            case "oproznij" or "opróżnij" or "clearhands":
                p.DevClearHands();
                return "Obie ręce puste.";
            case "magkit" or "magekit":
                p.DevMageKit();
                return "Zestaw maga w prawym pasku.";
            case "czar" or "cast":
                // Cast, fx and bind each check the key in SpellDb first, then pass it with its
                // original case.
                if (SpellDb.Get(arg1) == null) return "Nieznany czar: " + arg1 + " (lista czary)";
                p.DevCastSpell(arg1);
                return "Rzucono: " + arg1;
            case "fx":
                if (SpellDb.Get(arg1) == null) return "Nieznany czar: " + arg1 + " (lista czary)";
                p.DevCastFx(arg1);
                return "Efekt: " + arg1;
            case "przypnij" or "bind":
                if (SpellDb.Get(arg1) == null) return "Nieznany czar: " + arg1 + " (lista czary)";
                p.DevBindSpell(arg1);
                return "Czar w wybranym slocie: " + arg1;
            case "3os" or "thirdperson":
                p.DevThirdPerson();
                return "Widok trzecioosobowy.";
            case "zamach" or "swing":
                p.DevSwing();
                return "Zamach.";

            case "lista" or "list":
                // Only the third token is used as the filter, so a filter is one word.
                return List(arg1, a.Length > 2 ? a[2] : null);

            default:
                return "Nieznana komenda: " + a[0] + " (pomoc)";
        }
    }

    private const string Help =
        "Komendy:\n" +
        "god|lot|noclip [wł|wył] · ulecz · exp <ile> · poziom [ile] · punkty <ile> · drzewko\n" +
        "daj <przedmiot|id> [ile] · zestaw · ręka <nazwa> · ręce <czar> <przedmiot> · opróżnij · magkit\n" +
        "tp <x> <y> <z> | tp <x> <z> · czas <świt|południe|zmierzch|noc|0..1> · kreatywny · wymiar <nr|klucz>\n" +
        "loch [klucz|znajdź|rozbierz] · mob <klucz> [ile] | mob losowy | mob wszystkie · skrzynia\n" +
        "czar <klucz> · fx <klucz> · przypnij <klucz> · 3os · zamach · pełna\n" +
        "lista <przedmioty|moby|lochy|czary|wymiary> [filtr]";

    private static string List(string what, string filter)
    {
        // A missing or unknown category gives null rows and so the usage line.
        IEnumerable<string> rows = (what ?? "").ToLowerInvariant() switch
        {
            "przedmioty" or "items" => ItemsDb.All().Where(t => t != null).Select(t => $"{t.Id} (#{(ushort)t.Id}) {t.Name}"),
            "moby" or "mobs" => MonsterDb.Ordered.Select(m => $"{m.Key} — {m.DisplayName}"),
            "lochy" or "dungeons" => DungeonDb.Dungeons.Select(d => $"{d.Key} — {d.DisplayName}"),
            "czary" or "spells" => SpellDb.All.Select(s => $"{s.Key} — {s.Name}"),
            "wymiary" or "dims" => DimensionDb.All().Select(d => $"{d.Index} {d.Key} — {d.DisplayName}"),
            _ => null,
        };
        if (rows == null) return "Użycie: lista <przedmioty|moby|lochy|czary|wymiary> [filtr]";
        if (!string.IsNullOrEmpty(filter))
            rows = rows.Where(r => r.Contains(filter, StringComparison.OrdinalIgnoreCase));
        var all = rows.ToList();
        // Long lists are cut so the pane stays readable; a filter narrows them down.
        const int max = 60;
        string text = string.Join("\n", all.Take(max));
        if (all.Count > max) text += $"\n… i {all.Count - max} więcej (dodaj filtr)";
        // An empty result shows "(pusto)" instead of the joined text.
        return all.Count == 0 ? "(pusto)" : text;
    }

    /// <summary>
    /// A recognised word sets the state; anything else, including null, flips it: "god tak" turns
    /// it on, "god xyz" toggles.
    /// </summary>
    private static bool OnOff(string arg, bool current) => (arg ?? "").ToLowerInvariant() switch
    {
        "on" or "wł" or "wl" or "1" or "tak" => true,
        "off" or "wył" or "wyl" or "0" or "nie" => false,
        _ => !current,
    };

    /// <summary>
    /// With NumberStyles.Float and the invariant culture, "1.5", "-2" and "1e3" parse, whatever the
    /// system locale.
    /// </summary>
    private static bool Num(string s, out float v) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    private static string Rest(string[] a, int from) => string.Join(' ', a.Skip(from));

    /// <summary>Defined ItemId by number or name, else the first catalogue item whose name contains the text.</summary>
    private static bool TryItem(string token, out ItemId id)
    {
        // A numeric token never falls through to the name search: an undefined number such as
        // "9999" just returns false.
        if (ushort.TryParse(token, out ushort raw))
        {
            id = (ItemId)raw;
            return Enum.IsDefined(id);
        }
        // Enum names match case-insensitively; undefined results are rejected.
        if (Enum.TryParse(token, true, out id) && Enum.IsDefined(id)) return true;
        // The fallback takes the first catalogue entry, in ItemsDb order, whose slug equals the
        // text or whose name contains it, so a short fragment can pick an unexpected item.
        var q = token.ToLowerInvariant();
        foreach (var t in ItemsDb.All())
        {
            if (t == null) continue;
            if (ItemIcons.Slug(t) == q || (t.Name?.ToLowerInvariant().Contains(q) ?? false))
            {
                id = t.Id;
                return true;
            }
        }
        return false;
    }

    private static bool TryTimeOfDay(string token, out float t)
    {
        switch (token.ToLowerInvariant())
        {
            case "świt" or "swit" or "dawn": t = 0.25f; return true;
            case "południe" or "poludnie" or "dzień" or "dzien" or "noon" or "day": t = 0.5f; return true;
            case "zmierzch" or "dusk": t = 0.75f; return true;
            // Night maps to 0, the same point that the numeric form treats as midnight.
            case "noc" or "północ" or "polnoc" or "night": t = 0f; return true;
        }
        if (!Num(token, out t)) return false;
        // Numbers wrap into 0..1 (0 = midnight, 0.5 = noon).
        t = Mathf.PosMod(t, 1f);
        return true;
    }
}
