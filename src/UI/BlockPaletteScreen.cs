/*
 * A full-screen modal palette lets the player pick one catalogue item from a searchable grid,
 * hands it to the callback given at construction, then closes. _Ready builds the node tree once.
 * Open clears the search, rebuilds the grid and focuses the search field, and every keystroke
 * rebuilds the grid again. Entries filters ItemsDb by AllItems and the query. A left click on a
 * slot runs the callback, plays a click and calls Close, which raises Closed. Rebuild does nothing
 * until _Ready has created the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using QubeQraft.Audio;
using QubeQraft.Items;

namespace QubeQraft.UI;

/// <summary>
/// Palette of placeable blocks (builder, key B) or of every item (creative, AllItems): a
/// searchable grid; a click hands the item to the caller and closes the palette.
/// </summary>
public partial class BlockPaletteScreen : Control
{
    private readonly Action<ItemType> _onPick;
    private GridContainer _grid;
    private LineEdit _search;
    private Label _title;
    private Label _empty;

    /// <summary>True = every catalogue item (creative palette); false = placeable blocks only.</summary>
    public bool AllItems { get; set; }
    public bool IsOpen => Visible;

    public event Action Closed;

    public BlockPaletteScreen(Action<ItemType> onPick)
    {
        _onPick = onPick;
    }

    public override void _Ready()
    {
        // Always keeps the palette taking input and clicks while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();

        // Stop on the dimming rect swallows clicks outside the panel, so nothing under the modal
        // receives them.
        var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.7f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        AddChild(panel);
        UiTheme.ClampModal(panel, 720f, 560f);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        panel.AddChild(col);

        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 8);
        col.AddChild(top);
        _title = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _title.AddThemeFontSizeOverride("font_size", 22);
        top.AddChild(_title);
        var close = new Button { Text = "✕", CustomMinimumSize = new Vector2(38, 34), FocusMode = FocusModeEnum.None };
        close.Pressed += Close;
        top.AddChild(close);

        _search = new LineEdit { PlaceholderText = "🔎 szukaj…", ClearButtonEnabled = true, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Each keystroke recreates the whole grid from Entries rather than hiding slots.
        _search.TextChanged += _ => Rebuild();
        col.AddChild(_search);

        var hint = new Label { Text = "Klik = do aktywnej ręki · Esc zamyka", HorizontalAlignment = HorizontalAlignment.Center };
        hint.AddThemeFontSizeOverride("font_size", 13);
        hint.Modulate = new Color(1f, 1f, 1f, 0.75f);
        col.AddChild(hint);

        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        col.AddChild(scroll);
        var center = new CenterContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scroll.AddChild(center);
        _grid = new GridContainer { Columns = 12 };
        _grid.AddThemeConstantOverride("h_separation", 4);
        _grid.AddThemeConstantOverride("v_separation", 4);
        center.AddChild(_grid);

        _empty = new Label { Text = "Nic nie pasuje.", HorizontalAlignment = HorizontalAlignment.Center, Visible = false };
        _empty.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
        col.AddChild(_empty);

        // Open may run before _Ready, return early on the null search field and leave the palette
        // visible; the grid is then built here.
        if (Visible) Rebuild();
    }

    public void Open()
    {
        Visible = true;
        SoundManager.Instance?.Play(SoundManager.Sfx.UiOpen);
        if (_search == null) return;
        _search.Text = "";
        // The catalogue may have been reloaded (data editor), so the grid is rebuilt on each open.
        Rebuild();
        // Deferred so the focus request runs after the current call, once the control is shown.
        _search.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void Close()
    {
        // The guard makes Closed and the close sound fire once, even if Esc and the button both
        // close.
        if (!Visible) return;
        Visible = false;
        SoundManager.Instance?.Play(SoundManager.Sfx.UiClose);
        // Releasing focus stops the search field from taking keystrokes meant for the game.
        GetViewport()?.GuiReleaseFocus();
        Closed?.Invoke();
    }

    private IEnumerable<ItemType> Entries()
    {
        // A null field counts as empty, which matches everything; "  Stone " becomes "stone".
        string q = (_search?.Text ?? "").Trim().ToLowerInvariant();
        return ItemsDb.All()
            .Where(t => t != null && t.Id != ItemId.Air && (AllItems || t.IsPlaceable))
            .Where(t => q.Length == 0 || (t.Name?.ToLowerInvariant().Contains(q) ?? false) || ItemIcons.Slug(t).Contains(q))
            .OrderBy(t => (ushort)t.Id);
    }

    private void Rebuild()
    {
        if (_grid == null) return;
        _title.Text = AllItems ? "Wszystkie przedmioty" : "Paleta bloków";
        // Slots are removed before QueueFree so the new slots are laid out at once, not after the
        // old ones are freed at frame end.
        foreach (Node c in _grid.GetChildren()) { _grid.RemoveChild(c); c.QueueFree(); }
        int n = 0;
        foreach (var t in Entries())
        {
            var type = t;
            // n is both the slot index and the count that decides whether the empty label shows.
            var slot = new SlotControl(n++, SlotControl.Region.Inventory) { FocusMode = FocusModeEnum.All };
            slot.SetStack(ItemStack.Of(t.Id, 1));
            slot.TooltipText = t.Name;
            slot.Clicked += (_, button) =>
            {
                // Other mouse buttons are ignored and the palette stays open.
                if (button != MouseButton.Left) return;
                _onPick?.Invoke(type);
                SoundManager.Instance?.Play(SoundManager.Sfx.UiClick);
                Close();
            };
            _grid.AddChild(slot);
        }
        _empty.Visible = n == 0;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Visible) return;
        if (e.IsActionPressed("ui_cancel"))
        {
            Close();
            // Marking Esc handled keeps other handlers from reacting to the same press.
            AcceptEvent();
        }
    }
}
