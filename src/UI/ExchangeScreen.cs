/*
 * Shows a full-screen modal where the player trades gold for marks at fixed rates, with the whole
 * layout built in code in _Ready. The constructor stores the header name, the greeting text, the
 * character's wallet and an optional callback. Each offer button calls Buy, which adds marks and
 * fires the callback only when the gold was actually spent, then refreshes the balance label.
 * Closing only raises Closed, so whoever listens must hide or free the screen.
 */
using System;
using Godot;
using QubeQraft.Character;
using QubeQraft.Core;

namespace QubeQraft.UI;

/// <summary>Proste kantor złoto↔Marki — kupno paczki Marek za złoto.</summary>
public partial class ExchangeScreen : Control
{
    private readonly string _name;
    private readonly string[] _lines;
    private readonly CharacterStats? _character;
    private readonly Action? _onWalletChanged;
    private Label? _balance;

    /// <summary>
    /// Each pair is gold paid and marks received. Every offer works out to 10 gold per mark, so
    /// larger packs carry no discount.
    /// </summary>
    private static readonly (int gold, int marks)[] Offers = { (10, 1), (50, 5), (250, 25) };

    public event Action? Closed;

    public ExchangeScreen(string npcName, string[] lines, CharacterStats? character, Action? onWalletChanged)
    {
        // A null or empty name falls back to a default header.
        _name = string.IsNullOrEmpty(npcName) ? "Kantor" : npcName;
        // Only _lines[0] is ever shown. The fallback guarantees that index exists, so the
        // constructor never leaves an empty array.
        _lines = lines != null && lines.Length > 0 ? lines : new[] { "Marki za złoto — przepustka do wymiarów." };
        _character = character;
        _onWalletChanged = onWalletChanged;
    }

    public override void _Ready()
    {
        // Stop on both the root and the dim backdrop keeps clicks from reaching the game behind
        // the modal.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();

        var dim = new ColorRect { Color = new Color(0.03f, 0.03f, 0.05f, 0.6f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var panel = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -240f, OffsetTop = -190f, OffsetRight = 240f, OffsetBottom = 190f,
        };
        UiTheme.ClampToViewport(panel, 10);
        panel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        AddChild(panel);
        UiTheme.ClampModal(panel, 480f, 380f, 28f);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 26);
        margin.AddThemeConstantOverride("margin_right", 26);
        margin.AddThemeConstantOverride("margin_top", 20);
        margin.AddThemeConstantOverride("margin_bottom", 20);
        panel.AddChild(margin);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 10);
        margin.AddChild(col);

        var head = new Label { Text = _name, HorizontalAlignment = HorizontalAlignment.Center };
        head.AddThemeFontSizeOverride("font_size", 24);
        head.AddThemeColorOverride("font_color", UiTheme.Gold);
        col.AddChild(head);
        col.AddChild(new HSeparator());
        var line = new Label { Text = _lines[0], AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center, CustomMinimumSize = new Vector2(420, 0) };
        line.AddThemeColorOverride("font_color", UiTheme.Parchment);
        col.AddChild(line);

        _balance = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        col.AddChild(_balance);
        // This must run after _balance is assigned, because UpdateBalance silently does nothing
        // while the label is null.
        UpdateBalance();

        foreach (var o in Offers)
        {
            // These locals are captured by the handler so each button buys its own offer; for
            // example, the middle button calls Buy(50, 5).
            int g = o.gold, m = o.marks;
            // The placeholders are replaced by hand in the translated template, so a translation
            // may reorder {0} and {1}.
            var b = new Button { Text = Loc.T("Kup {0} ✦   ({1} złota)").Replace("{0}", m.ToString()).Replace("{1}", g.ToString()), CustomMinimumSize = new Vector2(0, 42) };
            b.Pressed += () => Buy(g, m);
            col.AddChild(b);
        }
        col.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        var close = new Button { Text = "Zamknij", CustomMinimumSize = new Vector2(0, 40) };
        close.Pressed += Close;
        col.AddChild(close);
        UiNav.FocusFirst(this);
    }

    private void Buy(int gold, int marks)
    {
        // With no character attached, the offer buttons do nothing and the balance label stays
        // blank.
        if (_character == null) return;
        // If TrySpend fails, no marks are added and no callback fires, but the label is still
        // refreshed below.
        if (_character.TrySpend("gold", gold))
        {
            _character.AddCurrency("marks", marks);
            _onWalletChanged?.Invoke();
        }
        UpdateBalance();
    }

    private void UpdateBalance()
    {
        if (_character != null && _balance != null)
            _balance.Text = Loc.T("Złoto: {0}     Marki: {1} ✦").Replace("{0}", _character.Balance("gold").ToString()).Replace("{1}", _character.Balance("marks").ToString());
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e.IsActionPressed("ui_cancel"))
        {
            Close();
            AcceptEvent();
            return;
        }
        // Accept is consumed only when UiNav reports that it handled the event; otherwise it keeps
        // propagating.
        if (e.IsActionPressed("ui_accept") && UiNav.TryAccept(GetViewport(), e))
            AcceptEvent();
    }

    /// <summary>
    /// This only notifies listeners and does not remove the node itself.
    /// </summary>
    private void Close() => Closed?.Invoke();
}
