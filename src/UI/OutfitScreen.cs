/*
 * Builds a modal wardrobe overlay where the player picks a UI frame style, equips owned outfits
 * and buys others with gems. The constructor stores the character and two callbacks; _Ready builds
 * the fixed layout and calls Rebuild, which regenerates the outfit rows from OutfitDb after every
 * state change. Buy spends gems, records ownership, calls the change callback and then Equip,
 * which sets the outfit key, calls the equip callback and rebuilds, so row markers and the gem
 * count stay current. Without a character, Equip and Buy do nothing and the gem count reads 0.
 * Closing only raises Closed.
 */
using System;
using Godot;
using QubeQraft.Character;
using QubeQraft.Cosmetics;

namespace QubeQraft.UI;

/// <summary>
/// Wardrobe: equip an owned outfit (styles the character body), buy new ones
/// with gems. Keys: the wardrobe key or Esc close.
/// </summary>
public partial class OutfitScreen : Control
{
    public event Action? Closed;

    /// <summary>
    /// May be null; Equip and Buy return early in that case and no outfit counts as owned.
    /// </summary>
    private readonly CharacterStats? _character;
    private readonly Action? _onEquip;          // re-apply outfit on the avatar
    private readonly Action? _onChanged;        // persist wallet/wardrobe

    /// <summary>
    /// Assigned in _Ready, so Rebuild needs _Ready to have run first; RefreshGems guards its label
    /// separately.
    /// </summary>
    private VBoxContainer _list = null!;
    private Label _gemsLabel = null!;

    public OutfitScreen(CharacterStats? character, Action? onEquip, Action? onChanged)
    {
        _character = character;
        _onEquip = onEquip;
        _onChanged = onChanged;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();

        var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.85f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var panel = new PanelContainer
        {
            AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -300, OffsetTop = -240, OffsetRight = 300, OffsetBottom = 240,
        };
        UiTheme.ClampToViewport(panel);
        panel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        AddChild(panel);
        UiTheme.ClampModal(panel, 600f, 480f);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        panel.AddChild(col);

        var top = new HBoxContainer();
        col.AddChild(top);
        var title = new Label { Text = "Garderoba", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        title.AddThemeFontSizeOverride("font_size", 22);
        top.AddChild(title);
        _gemsLabel = new Label { HorizontalAlignment = HorizontalAlignment.Right };
        _gemsLabel.AddThemeColorOverride("font_color", new Color(0.7f, 0.6f, 1f, 1f));
        top.AddChild(_gemsLabel);

        // UI frame picker — cosmetic, just swaps the frame style
        var frameRow = new HBoxContainer();
        col.AddChild(frameRow);
        frameRow.AddChild(new Label { Text = "Ramka UI:" });
        // The empty key is the automatic class-based frame; every other key is stored verbatim in
        // Settings.UiFrame.
        var frameOpts = new (string label, string key)[]
        {
            ("Auto (klasa)", ""),
            ("Neutralna (drewno)", "panel"),
            ("Łucznik", "frame_archer"),
            ("Barbarzyńca", "frame_barbarian"),
            ("Budowniczy", "frame_builder"),
            ("Druid", "frame_druid"),
            ("Rycerz", "frame_knight"),
            ("Mag", "frame_mage"),
        };
        var frameOpt = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        foreach (var f in frameOpts) frameOpt.AddItem(f.label);
        // A null setting is treated as the automatic entry; an unknown saved key gives -1, which
        // falls back to entry 0.
        int cur = Array.FindIndex(frameOpts, f => f.key == (Core.Settings.UiFrame ?? ""));
        frameOpt.Selected = cur < 0 ? 0 : cur;
        frameOpt.ItemSelected += idx =>
        {
            Core.Settings.UiFrame = frameOpts[(int)idx].key;
            Core.Settings.Save();
            // live-swap: rebuild the theme + this panel's frame style
            UiTheme.ApplyFrameFromSettings();
            Theme = UiTheme.Get();
            // The panel's stylebox was set as an explicit override, so a new theme alone would not
            // restyle it; it is built again after the frame has been applied.
            panel.AddThemeStyleboxOverride("panel",
                UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        };
        frameRow.AddChild(frameOpt);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        col.AddChild(scroll);
        _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_list);

        var close = new Button { Text = "Zamknij" };
        close.Pressed += () => Closed?.Invoke();
        col.AddChild(close);

        Rebuild();
        UiNav.FocusFirst(this);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e.IsActionPressed("ui_accept", false, false) && UiNav.TryAccept(GetViewport(), e)) { AcceptEvent(); return; }
        // Closes on cancel or on a fresh press of the key bound to the wardrobe action; echo
        // repeats are ignored so holding the key does not retrigger.
        if (e.IsActionPressed("ui_cancel", false, false)
            || (e is InputEventKey key && key.Pressed && !key.Echo && Player.InputSetup.Matches(key, "wardrobe")))
        {
            Closed?.Invoke();
            AcceptEvent();
        }
    }

    private void Rebuild()
    {
        // Old rows are queued for deletion rather than removed at once, and the new rows are added
        // to the same container after them.
        foreach (Node child in _list.GetChildren()) child.QueueFree();

        foreach (var outfit in OutfitDb.All())
        {
            if (outfit.Hidden) continue;    // not sold here
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);

            // This case-insensitive match decides both the ▸ marker and the disabled button.
            bool wearing = string.Equals(_character?.OutfitKey, outfit.Key, StringComparison.OrdinalIgnoreCase);
            var tag = new Label { Text = wearing ? "▸" : "", CustomMinimumSize = new Vector2(18, 0) };
            row.AddChild(tag);

            var name = new Label { Text = outfit.DisplayName ?? outfit.Key, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            // Tint needs at least three components; shorter or missing tints keep the theme font
            // colour.
            if (outfit.Tint != null && outfit.Tint.Length >= 3)
            {
                Color c = new(outfit.Tint[0], outfit.Tint[1], outfit.Tint[2], 1f);
                float lum = c.Luminance;
                // Lerping toward white by (0.45 - lum) / (1 - lum) lifts luminance to exactly
                // 0.45: black (0) moves 0.45 of the way to a mid grey; lum 0.2 moves 0.25 / 0.8 =
                // 0.3125, giving 0.2 + 0.3125 × 0.8 = 0.45.
                if (lum < 0.45f) c = c.Lerp(Colors.White, (0.45f - lum) / (1f - lum));  // readable text
                name.AddThemeColorOverride("font_color", c);
            }
            row.AddChild(name);

            bool owned = _character != null && _character.OwnsOutfit(outfit.Key);
            var act = new Button { CustomMinimumSize = new Vector2(110, 0) };
            // Three exclusive states: worn (disabled), owned (equip) or neither (buy at the listed
            // gem price).
            if (wearing)
            {
                act.Text = "Założony";
                act.Disabled = true;
            }
            else if (owned)
            {
                act.Text = "Załóż";
                act.Pressed += () => Equip(outfit);
            }
            else
            {
                act.Text = $"Kup ◆{outfit.Price}";
                act.Pressed += () => Buy(outfit);
            }
            row.AddChild(act);

            _list.AddChild(row);
        }

        RefreshGems();
    }

    private void Equip(OutfitDefinition outfit)
    {
        if (_character == null) return;
        // Only the key changes here; restyling the avatar is left to _onEquip, and Rebuild moves
        // the marker and button states.
        _character.OutfitKey = outfit.Key;
        _onEquip?.Invoke();
        Rebuild();
    }

    private void Buy(OutfitDefinition outfit)
    {
        if (_character == null) return;
        // On failure nothing changes and the gem label shows a note until the next rebuild.
        if (!_character.TrySpend("gems", outfit.Price))
        {
            RefreshGems("za mało klejnotów");
            return;
        }
        // Ownership is recorded only after the spend succeeds, and _onChanged runs before Equip,
        // so it sees the new ownership but still the previous OutfitKey.
        _character.OwnedOutfits.Add(outfit.Key);
        _onChanged?.Invoke();
        Equip(outfit);      // also re-renders
    }

    private void RefreshGems(string? note = null)
    {
        // Guards calls made before _Ready has created the label.
        if (_gemsLabel == null) return;
        long g = _character?.Balance("gems") ?? 0;
        // With 12 gems and a note this reads "Klejnoty: 12   (za mało klejnotów)"; Rebuild calls
        // it without a note, which clears the note.
        _gemsLabel.Text = note == null ? $"Klejnoty: {g}" : $"Klejnoty: {g}   ({note})";
    }
}
