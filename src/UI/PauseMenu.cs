/*
 * Builds a full-screen pause overlay in code: a dimmed backdrop, a vertically scrolling centred
 * panel, and a column of buttons. Each button only raises one of the public events, and whoever
 * subscribes performs the action. The builder section and the multiplayer button appear only under
 * the matching GameConfig settings. After the menu is built, and again whenever the viewport is
 * resized, the layout is measured and switched to compact spacing if it would not fit between the
 * comfort margins.
 */
using Godot;
using System;
using QubeQraft.Core;

namespace QubeQraft.UI;

/// <summary>
/// Menu pauzy: przyciski zmniejszają się, gdy okno jest za niskie.
/// </summary>
public partial class PauseMenu : Control
{
    /// <summary>
    /// Each event is raised with ?., so pressing a button whose event has no subscriber does
    /// nothing.
    /// </summary>
    public event Action? Resume, OpenControls, OpenSettings, OpenCharacter, OpenSkills, OpenQuestLog, OpenWardrobe, OpenMusic, OpenBuilderPanel, OpenBlockPalette, ToggleMode, OpenToMultiplayer, QuitToMenu, QuitToDesktop;

    private PanelContainer _panel = null!;
    private VBoxContainer _vbox = null!;
    private Label _title = null!;
    private Control _titleGap = null!;

    // Vertical comfort-margin kept clear above and below the pause panel so the black
    // backdrop is visible on both ends - at the top the title no longer sits flush
    // against the window edge, and the last button never touches the bottom edge.
    private const float ComfortMargin = 28f;

    public override void _Ready()
    {
        Theme = UiTheme.Get();
        // Always keeps the menu receiving input while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        SetAnchorsPreset(LayoutPreset.FullRect);
        Size = GetViewportRect().Size;
        // Stop keeps clicks from reaching controls underneath the overlay.
        MouseFilter = MouseFilterEnum.Stop;

        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.6f) };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        // FollowFocus scrolls the focused button into view when the column is taller than the
        // window.
        var scroll = new ScrollContainer { FollowFocus = true };
        scroll.SetAnchorsPreset(LayoutPreset.FullRect);
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        AddChild(scroll);

        var center = new CenterContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        scroll.AddChild(center);

        _panel = new PanelContainer();
        center.AddChild(_panel);

        _vbox = new VBoxContainer { CustomMinimumSize = new Vector2(320, 0) };
        _panel.AddChild(_vbox);

        _title = new Label { Text = "Pauza", HorizontalAlignment = HorizontalAlignment.Center };
        _vbox.AddChild(_title);
        _titleGap = new Control();
        _vbox.AddChild(_titleGap);

        Add(_vbox, "Wznów", () => Resume?.Invoke());
        // Builder panel is only needed while authoring structures; keep the
        // production menu clean by gating the whole section with GameConfig.BuilderMode.
        if (GameConfig.BuilderMode) AddBuilderSection(_vbox);
        Add(_vbox, "Postać", () => OpenCharacter?.Invoke());
        Add(_vbox, "Umiejętności", () => OpenSkills?.Invoke());
        Add(_vbox, "Zadania", () => OpenQuestLog?.Invoke());
        Add(_vbox, "Wygląd / Szafa", () => OpenWardrobe?.Invoke());
        Add(_vbox, "Muzyka", () => OpenMusic?.Invoke());
        Add(_vbox, "Tryb: Przetrwanie / Kreatywny", () => ToggleMode?.Invoke());
        Add(_vbox, "Sterowanie", () => OpenControls?.Invoke());
        Add(_vbox, "Ustawienia", () => OpenSettings?.Invoke());
        if (GameConfig.Kind == SessionKind.SinglePlayer)
            Add(_vbox, "Otwórz dla innych graczy", () => OpenToMultiplayer?.Invoke());
        Add(_vbox, "Zapisz i wróć do menu", () => QuitToMenu?.Invoke());
        Add(_vbox, "Wyjście", () => QuitToDesktop?.Invoke());

        FitToViewportHeight();
        // This handler is removed again in _ExitTree, so the viewport does not keep calling into a
        // menu that has left the tree.
        GetViewport().SizeChanged += FitToViewportHeight;
        UiNav.FocusFirst(this);
    }

    public override void _ExitTree() => GetViewport().SizeChanged -= FitToViewportHeight;

    public override void _Input(InputEvent @event)
    {
        // AcceptEvent marks the cancel press as handled, so later input handlers do not also react
        // to it.
        if (Visible && @event.IsActionPressed("ui_cancel")) { Resume?.Invoke(); AcceptEvent(); }
    }

    private void FitToViewportHeight()
    {
        var height = GetViewportRect().Size.Y;
        // The panel stylebox's padding is not part of _vbox's minimum size, so it is measured
        // separately and added in the check.
        var frame = _panel.GetThemeStylebox("panel").GetMinimumSize().Y;
        // The panel has to fit the window, so drop to the compact metrics when it would
        // overflow - it scrolls either way, but now it shows more at once.
        ApplyMetrics(compact: false);
        // Full-size metrics are applied before measuring, so a window that grows again returns to
        // normal size. For example, a 600 px window leaves 600 - 56 = 544 px, and a column that
        // needs more than that goes compact.
        if (_vbox.GetCombinedMinimumSize().Y + frame > height - ComfortMargin * 2f)
            ApplyMetrics(compact: true);
    }

    private void ApplyMetrics(bool compact)
    {
        _vbox.AddThemeConstantOverride("separation", compact ? 2 : 6);
        _title.AddThemeFontSizeOverride("font_size", compact ? 22 : 26);
        _titleGap.CustomMinimumSize = new Vector2(0, compact ? 2 : 4);
        foreach (Node child in _vbox.GetChildren())
        {
            // Only buttons are resized. Labels and separators, including those in the builder
            // section, keep their own sizes.
            if (child is not Button button) continue;
            button.CustomMinimumSize = new Vector2(0, compact ? 33 : 40);
            // In normal mode the override is removed, so buttons fall back to the theme's font
            // size.
            if (compact) button.AddThemeFontSizeOverride("font_size", 15);
            else button.RemoveThemeFontSizeOverride("font_size");
        }
    }

    /// <summary>
    /// The section's buttons are direct children of the same vbox, so ApplyMetrics resizes them
    /// along with the others.
    /// </summary>
    private void AddBuilderSection(Container vbox)
    {
        vbox.AddChild(new HSeparator());
        var inputLabel = new Label { Text = "Kreator struktur", HorizontalAlignment = HorizontalAlignment.Center };
        inputLabel.AddThemeColorOverride("font_color", UiTheme.Gold);
        inputLabel.AddThemeFontSizeOverride("font_size", 16);
        vbox.AddChild(inputLabel);
        var hint = new Label
        {
            Text = "Z = róg A · X = róg B · F10 = panel · B = paleta bloków",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        hint.AddThemeFontSizeOverride("font_size", 12);
        hint.Modulate = new Color(1, 1, 1, 0.75f);
        vbox.AddChild(hint);
        Add(vbox, "🔧 Panel kreatora — zaznacz → zapisz, import/eksport", () => OpenBuilderPanel?.Invoke());
        Add(vbox, "🧱 Paleta bloków", () => OpenBlockPalette?.Invoke());
        vbox.AddChild(new HSeparator());
    }

    private static void Add(Container parent, string text, Action onPressed)
    {
        // A height of 40 matches the normal height in ApplyMetrics, which sets it again at the
        // first fit.
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(0, 40) };
        button.Pressed += onPressed;
        parent.AddChild(button);
    }
}
