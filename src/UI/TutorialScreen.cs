/*
 * Shows a dimmed modal with six tutorial pages and Back, Next and Skip buttons, and raises Closed
 * when the player skips, cancels or goes past the last page. _Ready builds the widgets first, then
 * the pages, then shows page 0, because ShowPage writes into those widgets and indexes the page
 * array. _page is the only navigation state, and every move goes through ShowPage, which clamps it
 * and refreshes the title, body, counter and buttons. Nothing here hides or frees the screen when
 * Closed fires.
 */
using System;
using Godot;
using QubeQraft.Character;
using QubeQraft.Player;

namespace QubeQraft.UI;

/// <summary>
/// First-run tutorial: a few pages about moving, the two hands, the inventory and the character
/// screens, with the player's own key bindings. Closed fires on "Pomiń" or after the last page;
/// the caller marks the tutorial as done.
/// </summary>
public partial class TutorialScreen : Control
{
    private readonly string _classKey;
    private (string Title, string Body)[] _pages = Array.Empty<(string, string)>();
    private int _page;
    private Label _title = null!, _body = null!, _counter = null!;
    private Button _back = null!, _next = null!;

    public event Action? Closed;

    public TutorialScreen(string? classKey = null)
    {
        // A null class key becomes an empty string, which BuildPages passes to the class lookup;
        // if no display name comes back, the intro has no class paragraph.
        _classKey = classKey ?? "";
    }

    public override void _Ready()
    {
        // Always keeps the screen processing and taking input while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();

        // The dim layer also stops mouse input, so clicks around the panel never reach the game
        // behind it.
        var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.7f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        AddChild(panel);
        UiTheme.ClampModal(panel, 640f, 420f);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 10);
        panel.AddChild(col);

        _title = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _title.AddThemeFontSizeOverride("font_size", 24);
        _title.AddThemeColorOverride("font_color", UiTheme.Gold);
        col.AddChild(_title);

        _body = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsVertical = SizeFlags.ExpandFill };
        _body.AddThemeFontSizeOverride("font_size", 18);
        col.AddChild(_body);

        _counter = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _counter.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
        col.AddChild(_counter);

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 8);
        col.AddChild(buttons);
        var skip = new Button { Text = "Pomiń", CustomMinimumSize = new Vector2(110, 40) };
        skip.Pressed += () => Closed?.Invoke();
        buttons.AddChild(skip);
        buttons.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        _back = new Button { Text = "Wstecz", CustomMinimumSize = new Vector2(110, 40) };
        _back.Pressed += () => ShowPage(_page - 1);
        buttons.AddChild(_back);
        _next = new Button { Text = "Dalej", CustomMinimumSize = new Vector2(140, 40) };
        _next.Pressed += () =>
        {
            // The last page closes instead of advancing. With six pages, pressing on page index 5
            // fires Closed.
            if (_page >= _pages.Length - 1) Closed?.Invoke();
            else ShowPage(_page + 1);
        };
        buttons.AddChild(_next);

        // This runs after the labels and buttons exist, because ShowPage writes to them.
        _pages = BuildPages();
        ShowPage(0);
        UiNav.Focus(_next);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // The event is consumed only when TryAccept reports that it handled it; otherwise the
        // cancel check still runs.
        if (e.IsActionPressed("ui_accept") && UiNav.TryAccept(GetViewport(), e))
        { AcceptEvent(); return; }
        if (e.IsActionPressed("ui_cancel")) { Closed?.Invoke(); AcceptEvent(); }
    }

    private void ShowPage(int page)
    {
        // The clamp keeps Back on page 0 from going below zero.
        _page = Mathf.Clamp(page, 0, _pages.Length - 1);
        _title.Text = _pages[_page].Title;
        _body.Text = _pages[_page].Body;
        // The counter is 1-based, e.g. page index 2 of 6 shows "3 / 6".
        _counter.Text = $"{_page + 1} / {_pages.Length}";
        _back.Disabled = _page == 0;
        _next.Text = _page == _pages.Length - 1 ? "Zaczynamy!" : "Dalej";
    }

    private (string, string)[] BuildPages()
    {
        // Key names are read once, when the pages are built in _Ready, so later rebinding does not
        // change text already built.
        static string K(string action) => InputSetup.KeyName(action);
        string cls = ClassDb.Get(_classKey)?.DisplayName;
        string intro = "Świat z klocków do zwiedzania, budowania i walki. Ten krótki samouczek pokaże podstawy — "
                     + "możesz go pominąć i wrócić do sterowania pod F1.";
        if (!string.IsNullOrEmpty(cls))
            intro += $"\n\nTwoja klasa: {cls}. Za każdy awans dostajesz punkty umiejętności do wydania w drzewku klasy.";
        return new[]
        {
            ("Witaj w Qubelands!", intro),
            ("Ruch i kamera",
                $"WASD — ruch, mysz — rozglądanie się.\n{K("sprint")} — bieg, {K("crouch")} — skradanie (w wodzie: w dół), "
                + $"{K("jump")} — skok (w trybie kreatywnym 2× = lot).\n{K("camera_view")} — widok z 1. lub 3. osoby."),
            ("Dwie ręce",
                "LPM używa lewej ręki, PPM prawej. W ręce: broń lub narzędzie = atak i kopanie, blok = stawianie, czar = rzucanie.\n"
                + $"1-9 albo kółko myszy wybiera slot, {K("swap_hand")} zmienia aktywną rękę."),
            ("Ekwipunek i wytwarzanie",
                $"{K("inventory")} otwiera ekwipunek: plecak, założone przedmioty i siatkę wytwarzania 3×3. "
                + "Przycisk „Receptury” podpowiada, co zrobisz z tym, co masz. Przeciągaj przedmioty myszą, Shift+klik przenosi od razu.\n"
                + $"{K("drop_item")} wyrzuca przedmiot z ręki, {K("quick_heal")} pije miksturę leczenia."),
            ("Postać, umiejętności, zadania",
                $"{K("character")} — panel postaci, {K("skills")} — drzewko umiejętności, {K("quest_log")} — dziennik zadań, "
                + $"{K("wardrobe")} — garderoba.\n{K("interact")} — rozmowa i handel z NPC; zleceniodawców poznasz po znaku „!”."),
            ("Gotowe",
                "F1 pokazuje pełną listę sterowania, Esc otwiera menu pauzy (tam też ustawienia i zapis). Powodzenia!"),
        };
    }
}
