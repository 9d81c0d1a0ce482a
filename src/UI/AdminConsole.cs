/*
 * An in-game admin overlay that starts hidden and, when opened, shows either a password prompt or
 * the command console. Setup subscribes to three network events: auth results switch between the
 * two views, and the player list refills the target dropdown. Every button holds a closure that
 * reads the current field values when pressed and builds a command string. Send trims that string,
 * echoes it into the output log and passes it to SendAdminCommand; server replies are appended to
 * the same log. A granted password is stored in a user config file and sent automatically on the
 * next Open.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using QubeQraft.Dungeons;
using QubeQraft.Items;
using QubeQraft.Mobs;

namespace QubeQraft.UI;

/// <summary>Full host GUI: hasło (zapamiętywane) → pełna konsola z hotbarami od każdej komendy admina.
/// Pola cel/ilość/loch/mob/przedmiot czytane są „w momencie kliknięcia", więc guziki odnoszą się do aktualnych wartości.</summary>
public partial class AdminConsole : Control
{
    /// <summary>
    /// Null until Setup runs; every network action checks _player?.Net and does nothing when it is
    /// absent.
    /// </summary>
    private Player.Player? _player;
    private VBoxContainer _authBox = null!;
    private VBoxContainer _consoleBox = null!;
    private LineEdit _pass = null!;
    private LineEdit _cmd = null!;
    private LineEdit _giveQty = null!;
    /// <summary>
    /// Input fields that the button closures read at press time, not when the buttons are built.
    /// </summary>
    private LineEdit _tpx = null!, _tpy = null!, _tpz = null!, _curAmt = null!, _mobCnt = null!, _expAmt = null!, _bcast = null!, _seed = null!;
    private RichTextLabel _output = null!;
    private Label _status = null!;
    private OptionButton _target = null!;
    /// <summary>
    /// Runs parallel to the _target dropdown: entry i of the dropdown targets peer _targetPeers[i],
    /// and -1 marks the self entry. Only RebuildTargets fills both lists, and it fills them
    /// together.
    /// </summary>
    private readonly List<int> _targetPeers = new();
    /// <summary>
    /// Stored through ConfigFile under section "admin", key "pass".
    /// </summary>
    private const string AdminPassPath = "user://admin_pass.cfg";

    public bool IsOpen => Visible;

    /// <summary>
    /// Each subscription here has a matching removal in _ExitTree on the same _player.Net.
    /// </summary>
    public void Setup(Player.Player player)
    {
        _player = player;
        if (_player?.Net != null)
        {
            _player.Net.AdminAuthResult += OnAuthResult;
            _player.Net.AdminReplyReceived += AppendOutput;
            _player.Net.AdminPlayerListChanged += RebuildTargets;
        }
    }

    /// <summary>
    /// Removes the same three handlers, so network events stop reaching this node once it leaves
    /// the tree.
    /// </summary>
    public override void _ExitTree()
    {
        if (_player?.Net != null)
        {
            _player.Net.AdminAuthResult -= OnAuthResult;
            _player.Net.AdminReplyReceived -= AppendOutput;
            _player.Net.AdminPlayerListChanged -= RebuildTargets;
        }
    }

    public override void _Ready()
    {
        Theme = UiTheme.Get();
        // Hidden until Open is called.
        Visible = false;
        // Stop keeps mouse input from passing through to the game underneath the overlay.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, resizeMode: LayoutPresetMode.Minsize);

        // A semi-transparent backdrop that also blocks the mouse across the full rect.
        var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.6f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, resizeMode: LayoutPresetMode.Minsize);
        AddChild(dim);

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiTheme.Panel());
        // Reapplies the theme and panel style whenever UiTheme.FrameChanged fires. The handler is
        // removed on TreeExiting because the event outlives this node.
        Action refreshFrame = () => { Theme = UiTheme.Get(); panel.AddThemeStyleboxOverride("panel", UiTheme.Panel()); };
        UiTheme.FrameChanged += refreshFrame;
        TreeExiting += () => UiTheme.FrameChanged -= refreshFrame;
        AddChild(panel);
        UiTheme.ClampModal(panel, 740, 760);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 6);
        panel.AddChild(root);

        var titleRow = new HBoxContainer();
        var title = new Label { Text = "Panel admina", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        title.AddThemeFontSizeOverride("font_size", 22);
        titleRow.AddChild(title);
        var close = new Button { Text = "✕", CustomMinimumSize = new Vector2(40, 34) };
        // Closing goes through the player's toggle rather than hiding this control directly.
        close.Pressed += () => _player?.ToggleCheatConsole();
        titleRow.AddChild(close);
        root.AddChild(titleRow);

        // --- 1) Auth gate ---
        _authBox = new VBoxContainer();
        // The auth section is visible by default; ShowAuthPrompt, Open and EnterConsole switch
        // between it and _consoleBox.
        _authBox.AddThemeConstantOverride("separation", 6);
        _authBox.AddChild(new Label { Text = "Hasło admina serwera:" });
        var authRow = new HBoxContainer();
        authRow.AddThemeConstantOverride("separation", 6);
        _pass = new LineEdit { Secret = true, PlaceholderText = "wpisz hasło…", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        authRow.AddChild(_pass);
        var authBtn = new Button { Text = "Zaloguj" };
        authRow.AddChild(authBtn);
        _authBox.AddChild(authRow);
        _status = new Label { Modulate = new Color(1, 0.7f, 0.7f) };
        _authBox.AddChild(_status);
        root.AddChild(_authBox);
        // The button and the Enter key in the password field both go through SubmitAuth.
        authBtn.Pressed += SubmitAuth;
        _pass.TextSubmitted += _ => SubmitAuth();

        // --- 2) Konsola admina ---
        _consoleBox = new VBoxContainer { Visible = false, SizeFlagsVertical = SizeFlags.ExpandFill };
        // Stays hidden until EnterConsole shows it.
        _consoleBox.AddThemeConstantOverride("separation", 6);

        var topRow = new HBoxContainer();
        topRow.AddThemeConstantOverride("separation", 6);
        topRow.AddChild(new Label { Text = "Cel:", VerticalAlignment = VerticalAlignment.Center });
        _target = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        topRow.AddChild(_target);
        var refreshBtn = new Button { Text = "↻" };
        // Rebuilds the dropdown on demand from the network's current player list.
        refreshBtn.Pressed += RebuildTargets;
        topRow.AddChild(refreshBtn);
        _consoleBox.AddChild(topRow);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var cols = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        cols.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(cols);
        _consoleBox.AddChild(scroll);
        BuildSections(cols);

        var outScroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 60), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // BBCode is off, so server replies appear literally. FitContent lets the label grow while
        // outScroll handles scrolling.
        _output = new RichTextLabel { BbcodeEnabled = false, ScrollActive = false, FitContent = true, SizeFlagsHorizontal = SizeFlags.ExpandFill, Text = "Gotowe. /help lub użyj przycisków." };
        outScroll.AddChild(_output);
        _consoleBox.AddChild(outScroll);

        var inputRow = new HBoxContainer();
        inputRow.AddThemeConstantOverride("separation", 6);
        inputRow.AddChild(new Label { Text = "/", VerticalAlignment = VerticalAlignment.Center });
        _cmd = new LineEdit { PlaceholderText = "komenda ręcznie…", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        inputRow.AddChild(_cmd);
        var sendBtn = new Button { Text = "Wyślij" };
        inputRow.AddChild(sendBtn);
        _consoleBox.AddChild(inputRow);
        // After sending, the field is cleared and refocused so the next command can be typed
        // straight away.
        sendBtn.Pressed += () => { Send(_cmd.Text); _cmd.Text = ""; _cmd.GrabFocus(); };
        _cmd.TextSubmitted += _ => { Send(_cmd.Text); _cmd.Text = ""; _cmd.GrabFocus(); };

        root.AddChild(_consoleBox);
    }

    /// <summary>Hotbary per kategoria — coś w rodzaju litego szablonu: każda komenda własny wiersz z guzikami, które składają komendę z pól (cel z listy, ilość, loch, mob, przedmiot).</summary>
    private void BuildSections(VBoxContainer root)
    {
        var playerRow = Row(root);
        // T() runs on each press, so the button always uses the target selected at that moment.
        CmdBtn(playerRow, "God", () => "god " + T());
        CmdBtn(playerRow, "Niewidzialność", () => "invis " + T());
        CmdBtn(playerRow, "Noclip", () => "noclip " + T());
        CmdBtn(playerRow, "Lot", () => "fly " + T());
        var hpRow = Row(root);
        CmdBtn(hpRow, "Ulecz", () => "heal " + T());
        CmdBtn(hpRow, "Level up", () => "levelup " + T());
        CmdBtn(hpRow, "Kreatywny", () => "gamemode creative " + T());
        CmdBtn(hpRow, "Przetrwanie", () => "gamemode survival " + T());
        CmdBtn(hpRow, "Zabij", () => "kill " + T());

        var giveRow = Row(root);
        giveRow.AddChild(new Label { Text = "Daj:", VerticalAlignment = VerticalAlignment.Center });
        // AddSearchable returns a getter for the item id currently selected in the filtered list.
        var getItem = AddSearchable(giveRow, ItemChoices());
        var qtyRow = Row(root);
        qtyRow.AddChild(new Label { Text = "ilość", VerticalAlignment = VerticalAlignment.Center });
        _giveQty = new LineEdit { Text = "1", CustomMinimumSize = new Vector2(50, 0) };
        qtyRow.AddChild(_giveQty);
        // Returns null when the filter matches no item, so Send ignores the press. The quantity
        // falls back to 1: typing "abc" gives "give me <id> 1".
        CmdBtn(qtyRow, "Daj", () => { var id = getItem(); return id == null ? null : $"give {T()} {id} {Num(_giveQty, 1)}"; });
        CmdBtn(qtyRow, "Zestaw testowy", () => "kit " + T());

        // --- Waluta ---
        var curRow = Row(root);
        curRow.AddChild(new Label { Text = "Waluta:", VerticalAlignment = VerticalAlignment.Center });
        _curAmt = new LineEdit { Text = "1000", CustomMinimumSize = new Vector2(70, 0) };
        curRow.AddChild(_curAmt);
        // An unparsable amount becomes 0.
        CmdBtn(curRow, "Gold", () => "currency " + T() + " gold " + Num(_curAmt, 0));
        CmdBtn(curRow, "Gems", () => "currency " + T() + " gems " + Num(_curAmt, 0));
        CmdBtn(curRow, "Marks", () => "currency " + T() + " marks " + Num(_curAmt, 0));
        var expRow = Row(root);
        expRow.AddChild(new Label { Text = "EXP:", VerticalAlignment = VerticalAlignment.Center });
        _expAmt = new LineEdit { Text = "1000", CustomMinimumSize = new Vector2(80, 0) };
        expRow.AddChild(_expAmt);
        CmdBtn(expRow, "Dodaj EXP", () => "exp " + T() + " " + Num(_expAmt, 0));

        // --- TP ---
        var tpRow = Row(root);
        tpRow.AddChild(new Label { Text = "TP:", VerticalAlignment = VerticalAlignment.Center });
        _tpx = new LineEdit { PlaceholderText = "x", CustomMinimumSize = new Vector2(55, 0) };
        _tpy = new LineEdit { PlaceholderText = "y", CustomMinimumSize = new Vector2(55, 0) };
        _tpz = new LineEdit { PlaceholderText = "z", CustomMinimumSize = new Vector2(55, 0) };
        tpRow.AddChild(_tpx); tpRow.AddChild(_tpy); tpRow.AddChild(_tpz);
        // Blank coordinates become 0: an empty x, y "64" and an empty z give "tp me 0 64 0".
        CmdBtn(tpRow, "Teleportuj", () => $"tp {T()} {Num(_tpx, 0)} {Num(_tpy, 0)} {Num(_tpz, 0)}");
        // Returns null when the target is self, so nothing is sent.
        CmdBtn(tpRow, "Do mnie", () => T() == "me" ? null : "tphere " + T());

        // --- Moby/lochy ---
        var mobRow = Row(root);
        mobRow.AddChild(new Label { Text = "Mob:", VerticalAlignment = VerticalAlignment.Center });
        var getMob = AddSearchable(mobRow, MobChoices());
        var mobQty = Row(root);
        mobQty.AddChild(new Label { Text = "ilość", VerticalAlignment = VerticalAlignment.Center });
        _mobCnt = new LineEdit { Text = "1", CustomMinimumSize = new Vector2(50, 0) };
        mobQty.AddChild(_mobCnt);
        // spawnmob carries no target token; the count falls back to 1.
        CmdBtn(mobQty, "Spawn", () => { var k = getMob(); return k == null ? null : "spawnmob " + k + " " + Num(_mobCnt, 1); });
        var dunRow = Row(root);
        dunRow.AddChild(new Label { Text = "Loch:", VerticalAlignment = VerticalAlignment.Center });
        var getDun = AddSearchable(dunRow, DungeonChoices());
        var dunRow2 = Row(root);
        // With no dungeon selected, for example when the search matches nothing, the bare
        // "dungeon" is sent.
        CmdBtn(dunRow2, "Zbuduj (host)", () => { var k = getDun(); return k == null ? "dungeon" : "dungeon build " + k; });
        CmdBtn(dunRow2, "Rozbierz", () => "dungeon demolish");
        CmdBtn(dunRow2, "Znajdź", () => "dungeon locate");
        CmdBtn(dunRow2, "Skrzynia lootu", () => "chest");

        // --- Host: zarządzanie serwerem ---
        var hostRow = Row(root);
        CmdBtn(hostRow, "Wyrzuć", () => "kick " + T());
        CmdBtn(hostRow, "Zbanuj", () => "ban " + T());
        CmdBtn(hostRow, "Lista banów", () => "banlist");
        CmdBtn(hostRow, "Gracze", () => "list");
        var bcastRow = Row(root);
        _bcast = new LineEdit { PlaceholderText = "ogłoszenie…", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        bcastRow.AddChild(_bcast);
        // With an empty field this builds "broadcast ", which Send trims to "broadcast".
        CmdBtn(bcastRow, "Ogłoś", () => "broadcast " + _bcast.Text);
        CmdBtn(bcastRow, "Zapisz", () => "save");
        var worldRow = Row(root);
        worldRow.AddChild(new Label { Text = "Nowy świat seed:", VerticalAlignment = VerticalAlignment.Center });
        _seed = new LineEdit { PlaceholderText = "(losowy)", CustomMinimumSize = new Vector2(90, 0) };
        worldRow.AddChild(_seed);
        // Trim drops the trailing space when the seed is blank, so only "newworld" is sent.
        CmdBtn(worldRow, "Nowy świat", () => ("newworld " + _seed.Text).Trim());
        CmdBtn(worldRow, "Wyłącz serwer", () => "stop");

        // --- Czas ---
        var timeRow = Row(root);
        timeRow.AddChild(new Label { Text = "Pora dnia:", VerticalAlignment = VerticalAlignment.Center });
        CmdBtn(timeRow, "🌅 Świt", () => "time dawn");
        CmdBtn(timeRow, "☀ Południe", () => "time noon");
        CmdBtn(timeRow, "🌆 Zmierzch", () => "time dusk");
        CmdBtn(timeRow, "🌙 Noc", () => "time night");
    }

    private static HBoxContainer Row(VBoxContainer parent)
    {
        var r = new HBoxContainer();
        r.AddThemeConstantOverride("separation", 4);
        parent.AddChild(r);
        return r;
    }

    /// <summary>
    /// A builder that returns null or whitespace results in no command, because Send discards it.
    /// </summary>
    private void CmdBtn(HBoxContainer row, string label, Func<string?> build)
    {
        var b = new Button { Text = label };
        b.Pressed += () => Send(build());
        row.AddChild(b);
    }

    /// <summary>
    /// Parses the field as a long and writes it back out, so " 007" becomes "7". Text that is
    /// empty, non-numeric or out of range for long yields the fallback.
    /// </summary>
    private static string Num(LineEdit e, long fallback)
        => long.TryParse(e.Text, out var v) ? v.ToString() : fallback.ToString();

    /// <summary>LineEdit filtrujący OptionButton-a z listy (id jako identyfikator komendy). Zwraca funkcję odczytującą wybrany id.</summary>
    private static Func<string?> AddSearchable(HBoxContainer row, IEnumerable<(string Label, string Id)> source)
    {
        // all keeps the full source list. filtered always holds exactly the entries shown in opt,
        // in the same order.
        var all = new List<(string Label, string Id)>(source);
        var filtered = new List<(string Label, string Id)>(all);
        var search = new LineEdit { PlaceholderText = "🔎 szukaj…", CustomMinimumSize = new Vector2(140, 0) };
        row.AddChild(search);
        var opt = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(180, 0) };
        row.AddChild(opt);

        // Case-insensitive substring match on the label. filtered and opt are rebuilt together, so
        // opt index i maps to filtered[i]. The first match is selected; when nothing matches, opt
        // is left with no selection.
        void Refresh(string q)
        {
            q = (q ?? "").Trim().ToLowerInvariant();
            filtered.Clear();
            opt.Clear();
            foreach (var c in all)
            {
                if (q.Length == 0 || c.Label.ToLowerInvariant().Contains(q))
                {
                    filtered.Add(c);
                    opt.AddItem(c.Label, -1);
                }
            }
            if (opt.ItemCount > 0) opt.Selected = 0;
        }

        Refresh("");
        search.TextChanged += Refresh;
        // Yields null when opt has no valid selection, which the callers treat as "nothing to
        // send".
        return () => opt.Selected >= 0 && opt.Selected < filtered.Count ? filtered[opt.Selected].Id : null;
    }

    private static IEnumerable<(string, string)> ItemChoices()
    {
        var list = new List<(string, string)>();
        foreach (var t in ItemsDb.All())
        {
            // The label shows the name (or the id text) together with the id cast to ushort. The
            // command id is t.Id.ToString().
            list.Add(($"{t.Name ?? t.Id.ToString()}  (#{(ushort)t.Id})", t.Id.ToString()));
        }
        // Ordinal sort by label, so uppercase letters come before lowercase ones.
        list.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
        return list;
    }

    private static IEnumerable<(string, string)> MobChoices()
    {
        var list = new List<(string, string)>();
        // Mobs, and dungeons below, keep the order of their source collections.
        foreach (var m in MonsterDb.Ordered)
        {
            list.Add(($"{m.DisplayName ?? m.Key}  ({m.Behavior})", m.Key));
        }
        return list;
    }

    private static IEnumerable<(string, string)> DungeonChoices()
    {
        var list = new List<(string, string)>();
        foreach (var d in DungeonDb.Dungeons)
        {
            list.Add(($"{d.DisplayName}  ({d.Placement})", d.Key));
        }
        return list;
    }

    /// <summary>Cel jako token: "me" (self) lub "#id" (gracz).</summary>
    private string T()
    {
        // Self, an out-of-range index or no selection all give "me". With _targetPeers [-1, 7, 12]
        // and Selected 2, the result is "#12".
        var idx = _target?.Selected ?? -1;
        if (idx < 0 || idx >= _targetPeers.Count || _targetPeers[idx] < 0) return "me";
        return "#" + _targetPeers[idx];
    }

    /// <summary>
    /// If the network needs no admin auth, the console opens directly. Otherwise a stored password
    /// is sent with both sections hidden until OnAuthResult switches the view, and with no stored
    /// password the prompt is shown.
    /// </summary>
    public void Open()
    {
        Visible = true;
        if (_player?.Net != null && !_player.Net.NeedsAdminAuth)
        {
            EnterConsole();
            return;
        }
        var stored = LoadAdminPass();
        if (!string.IsNullOrEmpty(stored) && _player?.Net != null)
        {
            _authBox.Visible = false;
            _consoleBox.Visible = false;
            _status.Text = "Autoryzuję…";
            _player.Net.SendAdminAuth(stored);
        }
        else
        {
            ShowAuthPrompt("");
        }
    }

    private void ShowAuthPrompt(string status)
    {
        _authBox.Visible = true;
        _consoleBox.Visible = false;
        _status.Text = status;
        _pass.Text = "";
        // Deferred so the focus request runs after the visibility change has been applied.
        _pass.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void SubmitAuth()
    {
        // An empty password is never sent.
        if (_player?.Net == null || string.IsNullOrEmpty(_pass.Text)) return;
        _status.Text = "Sprawdzam…";
        _player.Net.SendAdminAuth(_pass.Text);
    }

    /// <summary>
    /// On success the typed password is saved only if non-empty, so an automatic login with an
    /// empty field keeps the stored value. On failure the stored password is overwritten with "",
    /// so the next Open shows the prompt.
    /// </summary>
    private void OnAuthResult(bool granted)
    {
        if (granted)
        {
            if (!string.IsNullOrEmpty(_pass.Text)) SaveAdminPass(_pass.Text);
            EnterConsole();
        }
        else
        {
            SaveAdminPass("");
            ShowAuthPrompt("Złe hasło.");
        }
    }

    private static string LoadAdminPass()
    {
        var cfg = new ConfigFile();
        // A missing or unreadable file gives "", which Open treats as having no stored password.
        return cfg.Load(AdminPassPath) != Error.Ok ? "" : cfg.GetValue("admin", "pass", "").AsString();
    }

    private static void SaveAdminPass(string pass)
    {
        var cfg = new ConfigFile();
        cfg.SetValue("admin", "pass", pass ?? "");
        cfg.Save(AdminPassPath);
    }

    private void EnterConsole()
    {
        _authBox.Visible = false;
        _consoleBox.Visible = true;
        // Fills the target list each time the console is entered, so it reflects the current
        // players.
        RebuildTargets();
        _cmd.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void RebuildTargets()
    {
        if (_target == null || _player?.Net == null) return;
        // Remembers the previously selected peer id. If that peer is still present it stays
        // selected after the rebuild; otherwise the selection falls back to self at index 0.
        var prev = _target.Selected >= 0 && _target.Selected < _targetPeers.Count ? _targetPeers[_target.Selected] : -1;
        _target.Clear();
        _targetPeers.Clear();
        _target.AddItem("Ja (self)");
        _targetPeers.Add(-1);
        foreach (var kv in _player.Net.AdminKnownPlayers)
        {
            // The local player is skipped because the self entry already covers it.
            if (kv.Key == _player.Net.LocalId) continue;
            _targetPeers.Add(kv.Key);
            // Players with an empty name are listed as "?".
            _target.AddItem($"{(string.IsNullOrEmpty(kv.Value) ? "?" : kv.Value)}  #{kv.Key}");
        }
        var idx = _targetPeers.IndexOf(prev);
        _target.Selected = idx >= 0 ? idx : 0;
    }

    private void Send(string? line)
    {
        // Null or blank lines are dropped here; this is how buttons returning null send nothing.
        if (_player?.Net == null || string.IsNullOrWhiteSpace(line)) return;
        line = line.Trim();
        // The command is echoed with a "> " prefix before it goes out, so the server's reply
        // appears beneath it.
        AppendOutput("> " + line);
        _player.Net.SendAdminCommand(line);
    }

    private void AppendOutput(string text)
    {
        // Ignores empty text and calls made before _Ready has created the label.
        if (_output == null || string.IsNullOrEmpty(text)) return;
        _output.Text += "\n" + text;
    }
}
