/*
 * Builds a full-screen modal that lists every MusicDb track, lets the user tick the playback
 * contexts each track belongs to, and turns the result into JSON. _Ready fills _contexts and
 * _assign first, then builds the widgets, so each row's checkboxes read and write that track's set
 * in _assign directly. The copy and export buttons both go through BuildTracksJson, which reads
 * _assign when clicked, so it includes every edit made so far. Closing by button or by the cancel
 * action only raises Closed; removing the screen is left to whoever subscribes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using QubeQraft.Audio;
using QubeQraft.World;

namespace QubeQraft.UI;

/// <summary>
/// In-game music editor. Each MusicDatabase entry gets a row with a ▶ preview button and
/// checkboxes for the contexts the track may play in. The menu/overworld/explore/combat
/// contexts are fixed. Every data-driven dimension key automatically gets an explore
/// context and a combat context, so new dimensions just appear.
///
/// The result can be copied as JSON to the clipboard or exported to a JSON file.
/// </summary>
public sealed partial class MusicEditorScreen : Control
{
    private Label? _status;
    /// <summary>
    /// Ordered context keys with their checkbox labels; this order is the checkbox order in every
    /// track row.
    /// </summary>
    private readonly List<(string key, string label)> _contexts = new();
    /// <summary>
    /// Track key to its set of context keys. Both the dictionary and each set ignore case, so
    /// "Combat" and "combat" count as one entry.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _assign = new(StringComparer.OrdinalIgnoreCase);
    public event Action? Closed;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();
        // Both setup calls must run before the rows are built, because TrackRow reads _assign[key]
        // with the indexer, which throws for a track key that has no set.
        BuildContextList();
        InitAssignments();

        // The dimmer stops mouse events, so clicks do not reach whatever is drawn underneath the
        // editor.
        var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.85f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var card = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -560, OffsetTop = -340, OffsetRight = 560, OffsetBottom = 340
        };
        UiTheme.ClampToViewport(card);
        card.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        AddChild(card);
        UiTheme.ClampModal(card, 1120, 680);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 18);
        margin.AddThemeConstantOverride("margin_right", 18);
        margin.AddThemeConstantOverride("margin_top", 16);
        margin.AddThemeConstantOverride("margin_bottom", 16);
        card.AddChild(margin);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 8);
        margin.AddChild(root);

        var title = new Label { Text = "Edytor muzyki — przypisz utwory do wymiarów", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 22);
        title.AddThemeColorOverride("font_color", UiTheme.Gold);
        root.AddChild(title);
        var hint = new Label
        {
            Text = "▶ posłuchaj. Zaznacz, gdzie utwór może grać. " +
                   "„Kopiuj JSON do schowka” = od razu do wklejenia; „Eksportuj JSON” zapisuje plik.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        hint.AddThemeFontSizeOverride("font_size", 13);
        hint.Modulate = new Color(1f, 1f, 1f, 0.75f);
        root.AddChild(hint);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        root.AddChild(scroll);
        var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(list);

        // Each row's closures hold a reference to that track's set, so toggling a box updates
        // _assign without any separate save step.
        foreach (var t in MusicDb.All)
            list.AddChild(TrackRow(t));

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 10);
        _status = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _status.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
        _status.AddThemeFontSizeOverride("font_size", 13);
        buttons.AddChild(_status);
        var copy = new Button { Text = "⧉ Kopiuj JSON do schowka" };
        copy.Pressed += CopyJsonToClipboard;
        buttons.AddChild(copy);
        var export = new Button { Text = "⤓ Eksportuj JSON" };
        export.Pressed += ExportJson;
        buttons.AddChild(export);
        var close = new Button { Text = "Zamknij" };
        close.Pressed += () => Closed?.Invoke();
        buttons.AddChild(close);
        root.AddChild(buttons);

        Report($"{MusicDb.All.Count} utworów · {_contexts.Count} kontekstów");
    }

    /// <summary>
    /// Fixed contexts come first, then two per dimension. For a dimension with key "nether" and a
    /// blank DisplayName, this adds ("nether", "nether") and ("nether_combat", "nether+walka").
    /// Dimensions with an empty key are skipped.
    /// </summary>
    private void BuildContextList()
    {
        _contexts.Add(("menu", "Menu"));
        _contexts.Add(("overworld", "Overworld"));
        _contexts.Add(("explore", "Eksploracja"));
        _contexts.Add(("combat", "Walka"));
        foreach (var d in DimensionDb.All())
        {
            if (string.IsNullOrEmpty(d.Key)) continue;
            var label = string.IsNullOrWhiteSpace(d.DisplayName) ? d.Key : d.DisplayName;
            _contexts.Add((d.Key, label));
            _contexts.Add((d.Key + "_combat", label + "+walka"));
        }
    }

    /// <summary>
    /// Null and empty context strings are dropped. Contexts that match no checkbox stay in the set
    /// and are still exported, though no row shows them. If two tracks share a key, the later one's
    /// set replaces the earlier.
    /// </summary>
    private void InitAssignments()
    {
        foreach (var t in MusicDb.All)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (t.Contexts != null)
                foreach (var c in t.Contexts) if (!string.IsNullOrEmpty(c)) set.Add(c);
            _assign[t.Key] = set;
        }
    }

    private Control TrackRow(MusicTrack t)
    {
        string key = t.Key;
        var set = _assign[key];
        var col = new VBoxContainer();
        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 8);
        var preview = new Button { Text = "▶", CustomMinimumSize = new Vector2(42, 34) };
        // Playback is skipped when MusicManager.Instance is null, but the status line is still
        // updated.
        preview.Pressed += () => { MusicManager.Instance?.PlayManual(key); Report("Gram: " + t.DisplayName); };
        head.AddChild(preview);
        var name = new Label { Text = t.DisplayName, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        name.AddThemeColorOverride("font_color", UiTheme.Parchment);
        head.AddChild(name);
        col.AddChild(head);

        var flow = new HFlowContainer();
        flow.AddThemeConstantOverride("h_separation", 10);
        foreach (var (cx, label) in _contexts)
        {
            string capturedCx = cx;
            // Each box starts checked when the track's set already holds this context.
            var cb = new CheckBox { Text = label, ButtonPressed = set.Contains(capturedCx) };
            cb.AddThemeFontSizeOverride("font_size", 13);
            cb.Toggled += on => { if (on) set.Add(capturedCx); else set.Remove(capturedCx); };
            flow.AddChild(cb);
        }
        col.AddChild(flow);
        col.AddChild(new HSeparator());
        return col;
    }

    /// <summary>
    /// Produces an indented JSON array with one object per track: key, name (left out when blank),
    /// file, volumeDb and contexts. Context order follows HashSet enumeration, not checkbox order.
    /// A track with no set gets an empty list. count is the number of tracks written.
    /// </summary>
    private string BuildTracksJson(out int count)
    {
        var list = new List<Dictionary<string, object>>();
        foreach (var t in MusicDb.All)
        {
            List<string> ctx = _assign.TryGetValue(t.Key, out var set) ? set.ToList() : new List<string>();
            var dict = new Dictionary<string, object> { ["key"] = t.Key };
            if (!string.IsNullOrWhiteSpace(t.Name)) dict["name"] = t.Name;
            dict["file"] = t.File;
            dict["volumeDb"] = t.VolumeDb;
            dict["contexts"] = ctx;
            list.Add(dict);
        }
        count = list.Count;
        return JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true });
    }

    private void CopyJsonToClipboard()
    {
        string json = BuildTracksJson(out int n);
        DisplayServer.ClipboardSet(json);
        Report($"Skopiowano {n} utworów do schowka — wklej JSON gdziekolwiek (Ctrl+V).");
    }

    private void ExportJson()
    {
        // The JSON is captured when the button is pressed, so edits made while the dialog is open
        // are not in the saved file.
        string json = BuildTracksJson(out int n);
        var dlg = new FileDialog { FileMode = FileDialog.FileModeEnum.SaveFile, Access = FileDialog.AccessEnum.Filesystem, Title = "Eksportuj przypisania muzyki" };
        dlg.CurrentFile = "tracks.json";
        dlg.Theme = UiTheme.Get();
        dlg.Filters = new[] { "*.json ; Muzyka (JSON)" };
        dlg.FileSelected += path =>
        {
            // Write errors are shown in the status line instead of being thrown. The dialog is
            // freed after both success and failure.
            try { File.WriteAllText(path, json); Report($"Zapisano {n} utworów → {path}"); }
            catch (Exception e) { Report("Błąd zapisu: " + e.Message); }
            dlg.QueueFree();
        };
        // Cancelling frees the dialog too, so each export leaves no dialog node behind.
        dlg.Canceled += dlg.QueueFree;
        AddChild(dlg);
        dlg.PopupCentered(new Vector2I(780, 520));
    }

    /// <summary>
    /// Updates the on-screen status when it exists and always echoes to the Godot log. Before
    /// _Ready builds the label, only the log receives the message.
    /// </summary>
    private void Report(string m)
    {
        if (_status != null) _status.Text = m;
        GD.Print("[MusicEditor] " + m);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // AcceptEvent marks the cancel press as handled, so other nodes do not also react to it.
        if (e.IsActionPressed("ui_cancel"))
        {
            Closed?.Invoke();
            AcceptEvent();
        }
    }
}
