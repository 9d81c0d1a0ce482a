/*
 * Builds a modal music catalog overlay: a dimmed full-screen backdrop, a centred panel and one row
 * per track in MusicDb.All, each with a now-playing marker, a manual play button and a favourite
 * toggle. Favourite toggles write straight into Settings.MusicFavorites and save at once. The
 * now-playing markers sit in a shared list that RefreshNow rewrites whenever MusicManager reports
 * a change, through a handler subscribed in _Ready and removed in _ExitTree. Closing only raises
 * Closed, from the button or the cancel action; the screen does not remove itself.
 */
using System;
using System.Collections.Generic;
using Godot;
using QubeQraft.Audio;
using QubeQraft.Core;

namespace QubeQraft.UI;

/// <summary>
/// Katalog utworów: każdy gra RAZ (motyw powraca z ciszą, przy zmianie
/// krainy/ataku), ★ = ulubione (losowane częściej), ▶ odtwarza ręcznie.
/// </summary>
public partial class MusicScreen : Control
{
    public event Action? Closed;
    /// <summary>
    /// Held so _ExitTree unsubscribes only when _Ready actually subscribed, which happens only if a
    /// MusicManager instance existed at that moment.
    /// </summary>
    private Action? _nowHandler;
    /// <summary>
    /// One entry per track row, pairing its marker label with the track key; filled by TrackRow and
    /// read by RefreshNow.
    /// </summary>
    private readonly List<(Label lbl, string key)> _nowLabels = new();

    public override void _Ready()
    {
        // Stop keeps clicks from passing through the overlay to whatever is behind it.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();

        var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.85f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var panel = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -420, OffsetTop = -300, OffsetRight = 420, OffsetBottom = 300,
        };
        UiTheme.ClampToViewport(panel);
        panel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        AddChild(panel);
        UiTheme.ClampModal(panel, 840f, 600f);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        panel.AddChild(col);

        var title = new Label { Text = "Muzyka", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        title.AddThemeFontSizeOverride("font_size", 22);
        col.AddChild(title);

        var hint = new Label
        {
            Text = "▶ gra utwór raz (motyw wraca po zmianie krainy/walce). ★ = ulubione, losowane częściej.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        hint.AddThemeFontSizeOverride("font_size", 13);
        hint.Modulate = new Color(1f, 1f, 1f, 0.75f);
        col.AddChild(hint);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        col.AddChild(scroll);
        var rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        rows.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(rows);
        // Rows are built once here; later changes to MusicDb.All are not reflected while the
        // screen is open.
        foreach (var t in MusicDb.All) rows.AddChild(TrackRow(t));

        col.AddChild(new HSeparator());
        var close = new Button { Text = "Zamknij" };
        close.Pressed += () => Closed?.Invoke();
        col.AddChild(close);

        // Markers are set now so the current track shows before any change event arrives; without
        // a MusicManager they stay as set here.
        RefreshNow();
        if (MusicManager.Instance != null)
        {
            _nowHandler = RefreshNow;
            MusicManager.Instance.NowPlayingChanged += _nowHandler;
        }
        UiNav.FocusFirst(this);
    }

    private HBoxContainer TrackRow(MusicTrack t)
    {
        // Copied to a local so the play and star lambdas capture this track's key.
        var key = t.Key;
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);

        var now = new Label { Text = " ", CustomMinimumSize = new Vector2(20, 0) };
        _nowLabels.Add((now, key));
        row.AddChild(now);

        var name = new Label { Text = t.DisplayName, SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true };
        row.AddChild(name);

        // Null Contexts leave an empty label; contexts such as day and night show as "day/night".
        var ctx = new Label { Text = t.Contexts != null ? string.Join("/", t.Contexts) : "" };
        ctx.Modulate = new Color(1f, 1f, 1f, 0.7f);
        ctx.AddThemeFontSizeOverride("font_size", 13);
        row.AddChild(ctx);

        var play = new Button { Text = "▶", CustomMinimumSize = new Vector2(44, 40) };
        play.Pressed += () => MusicManager.Instance?.PlayManual(key);
        row.AddChild(play);

        bool fav = Settings.MusicFavorites.Contains(key);
        var star = new Button
        {
            ToggleMode = true,
            ButtonPressed = fav,
            Text = fav ? "★" : "☆",
            CustomMinimumSize = new Vector2(44, 40),
        };
        // Each toggle edits the shared favourites set and saves settings immediately, so the
        // choice is kept even if the screen is closed right after.
        star.Toggled += on =>
        {
            if (on) Settings.MusicFavorites.Add(key);
            else Settings.MusicFavorites.Remove(key);
            star.Text = on ? "★" : "☆";
            Settings.Save();
        };
        row.AddChild(star);
        return row;
    }

    private void RefreshNow()
    {
        string? now = MusicManager.Instance?.NowPlayingKey;
        foreach (var (lbl, key) in _nowLabels)
            lbl.Text = string.Equals(now, key, StringComparison.OrdinalIgnoreCase) ? "♪" : " ";
    }

    public override void _ExitTree()
    {
        if (_nowHandler != null && MusicManager.Instance != null)
            MusicManager.Instance.NowPlayingChanged -= _nowHandler;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // When UiNav handles accept, the event is consumed and processing stops; otherwise the
        // cancel check still runs.
        if (e.IsActionPressed("ui_accept", false, false) && UiNav.TryAccept(GetViewport(), e)) { AcceptEvent(); return; }
        if (e.IsActionPressed("ui_cancel", false, false))
        {
            Closed?.Invoke();
            AcceptEvent();
        }
    }
}
