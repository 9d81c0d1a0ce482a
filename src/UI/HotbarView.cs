using System;
using Godot;
using QubeQraft.Core;
using QubeQraft.Inventory;
using QubeQraft.Spells;

namespace QubeQraft.UI;

public partial class HotbarView : Control
{
    private const int Gap = 4;
    private const int SlotSize = 48;

    // MC hand layout: 9 slots in a row; left = L offhand, right = R mainhand.
    private static int Hand => 9;

    /// <summary>
    /// Slots 0..Hand-1 are the R (mainhand) shelf and Hand..2*Hand-1 the L (offhand) shelf; every
    /// layout and dim loop relies on this split.
    /// </summary>
    private readonly SlotControl[] _slots = new SlotControl[Hand * 2];
    private readonly static Color RightColor = new(1f, 0.82f, 0.2f, 1f);   // gold — R / mainhand
    private readonly static Color LeftColor = new(0.3f, 0.8f, 1f, 1f);     // cyan — L / offhand
    private Inventory.Inventory? _inventory;
    private Godot.Label? _nameLabel, _rLabel, _lLabel;
    private Panel? _rBacking, _lBacking;
    private StyleBoxFlat? _rBackingBox, _lBackingBox;
    private Panel? _rightCursor, _leftCursor;
    private StyleBoxFlat? _rightBox, _leftBox;
    /// <summary>
    /// L starts at index Hand, the first slot of its own shelf, so both cursors begin on different
    /// shelves.
    /// </summary>
    private int _rightSel, _leftSel = Hand;
    private bool _rightActive = true;
    public Action<int>? SlotSelected;
    private bool _preferBottom;
    private bool _leftBlocked;   // R's hand holds a 2H item → L shelf dimmed
    private bool _rightBlocked;  // L's hand holds a 2H item → R shelf dimmed

    public override void _Ready()
    {
        // The root ignores the mouse, so clicks on empty HUD area reach whatever lies behind it.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        for (int i = 0; i < _slots.Length; i++)
            _slots[i] = AddSlot(i);

        // Hand-colored frosted plates directly behind each row (MC offhand vs mainhand).
        (_lBacking, _lBackingBox) = AddBacking();
        (_rBacking, _rBackingBox) = AddBacking();

        _rLabel = MakeLabel("R", RightColor);
        _lLabel = MakeLabel("L", LeftColor);

        (_rightCursor, _rightBox) = MakeCursor(RightColor);
        (_leftCursor, _leftBox) = MakeCursor(LeftColor);

        _nameLabel = new Label
        {
            Name = "SelectedName",
            HorizontalAlignment = HorizontalAlignment.Center,
            // Never a mouse target — clicks on it would otherwise hit slots underneath.
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _nameLabel.AddThemeColorOverride("font_color", new Color(1f, 1f, 0.85f, 1f));
        AddChild(_nameLabel);

        GetViewport().SizeChanged += Relayout;
        Relayout();
    }

    // Scene side shelves when viewport is tall enough; else bottom two rows (MC-style).
    // Cursors are never pixel-offset — they are pinned on whatever slot each hand
    // currently holds.
    private void Relayout()
    {
        Vector2 vp = GetViewportRect().Size;
        float step = SlotSize + Gap;
        float colH = Hand * step - Gap; // vertical nine-slot column when shelves are tall

        // With Hand = 9, colH = 9 * 52 - 4 = 464, so side columns need a viewport at least 560 px
        // tall.
        bool tall = !_preferBottom && vp.Y >= colH + 96f;

        if (tall) LayoutSide(vp, step, colH);
        else LayoutBottom(vp, step);

        // Re-place overlays for current selection (after slot positions settle).
        SetSelected(_rightSel, _leftSel, _rightActive);
    }

    private void LayoutSide(Vector2 vp, float step, float colH)
    {
        // The column is centred, but never starts higher than 36 px.
        float y0 = Mathf.Max(36f, (vp.Y - colH) * 0.5f);
        float maxY0 = vp.Y - 172f;
        // Keeps the column bottom at least 172 px above the screen edge. At height 600, y0 = 68
        // and 68 + 464 > 428, so y0 = max(36, -36) = 36. When that floor wins, the bottom limit
        // gives way.
        if (y0 + colH > maxY0) y0 = Mathf.Max(36f, maxY0 - colH);

        const float sideMargin = 14f;
        float lx = sideMargin;
        // 48 matches SlotSize, so the R column's right edge sits sideMargin from the screen edge.
        float rx = vp.X - sideMargin - 48f;

        for (int i = 0; i < Hand; i++)
            _slots[Hand + i].Position = new Vector2(lx, y0 + i * step); // L = offhand
        for (int i = 0; i < Hand; i++)
            _slots[i].Position = new Vector2(rx, y0 + i * step);       // R = mainhand

        PlaceBacking(_lBacking!, lx, y0, SlotSize, colH);
        PlaceBacking(_rBacking!, rx, y0, SlotSize, colH);

        _lLabel!.Position = new Vector2(lx, y0 - 22f);
        _rLabel!.Position = new Vector2(rx, y0 - 22f);

        _nameLabel!.Position = new Vector2(vp.X * 0.5f - 160f, vp.Y - 28f);
        _nameLabel.Size = new Vector2(320f, 20f);
    }

    private void LayoutBottom(Vector2 vp, float step)
    {
        // Two-row rack that never commandeers the head: it rides the bottom edge.
        float rackW = Hand * step - Gap;
        const float hintClearance = 12f;
        const float rowGap = 58f; // loadout → inventory
        float y1 = vp.Y - hintClearance - SlotSize;         // inventory (to drag) — bottom
        // The rows are 58 apart and a slot is 48 high, leaving a 10 px gap between the loadout row
        // and the bottom row.
        float y0 = y1 - rowGap;                            // loadout/hands — above it
        // This centres the 464 px rack horizontally.
        float bx = vp.X * 0.5f - rackW * 0.5f;

        for (int i = 0; i < Hand; i++)
            _slots[i].Position = new Vector2(bx + i * step, y1); // inventory row (bottom)
        for (int i = 0; i < Hand; i++)
            _slots[Hand + i].Position = new Vector2(bx + i * step, y0); // loadout row (above)

        // Backings trace the two ACTUAL rows by their independent hand colors (R gold on
        // the bottom inventory row, L cyan on the loadout row) — as plates directly behind
        // each row, never a band spanning the gap (which looked like a frame).
        PlaceBacking(_lBacking!, bx, y0, rackW, SlotSize);
        PlaceBacking(_rBacking!, bx, y1, rackW, SlotSize);

        _rLabel!.Position = new Vector2(bx - 16f, y1 + SlotSize * 0.5f - 10f);
        _lLabel!.Position = new Vector2(bx - 16f, y0 + SlotSize * 0.5f - 10f);

        _nameLabel!.Position = new Vector2(bx, y0 - 24f);
        _nameLabel.Size = new Vector2(rackW, 20f);
    }

    // Frosted plate flush behind a shelf column/row, colored by hand (gold=R / cyan=L).
    // x/y/w/h describe the 48px SLOT row/column; the plate adds a small uniform bleed.
    private static void PlaceBacking(Panel bg, float x, float y, float w, float h)
    {
        const float bleed = 5f;
        bg.Position = new Vector2(x - bleed, y - bleed);
        // A 48x464 column gets a 58x474 plate, offset 5 px up and left.
        bg.Size = new Vector2(w + bleed * 2, h + bleed * 2);
    }

    private (Panel panel, StyleBoxFlat box) AddBacking()
    {
        // Lighter, see-through hand plates; the rim color is applied per hand when highlighted.
        var box = new StyleBoxFlat { BgColor = new Color(0.12f, 0.1f, 0.08f, 0.58f) };
        box.SetCornerRadiusAll(6);
        var bg = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        bg.AddThemeStyleboxOverride("panel", box);
        AddChild(bg);
        return (bg, box);
    }

    private static void HighlightBacking(StyleBoxFlat? box, Color color, bool active)
    {
        if (box == null) return;
        box.SetBorderWidthAll(active ? 3 : 1);
        box.BorderColor = active ? color : new Color(0.52f, 0.35f, 0.19f, 0.55f);
        box.BgColor = new Color(0.12f, 0.1f, 0.08f, active ? 0.5f : 0.66f);
    }

    private SlotControl AddSlot(int index)
    {
        var slot = new SlotControl(index, SlotControl.Region.Inventory);
        slot.Clicked += (s, btn) =>
        {
            // Only left clicks are reported, and they report the slot's own index in the
            // 0..2*Hand-1 layout.
            if (btn == MouseButton.Left) SlotSelected?.Invoke(s.Index);
        };
        AddChild(slot);
        return slot;
    }

    public void SetPreferBottom(bool on) { _preferBottom = on; Relayout(); }

    private Label MakeLabel(string text, Color color)
    {
        var lbl = new Label { Text = text, MouseFilter = MouseFilterEnum.Ignore };
        lbl.AddThemeColorOverride("font_color", color);
        UiTheme.OutlineLabel(lbl, 4); // legible over bright sky and dark cave alike
        AddChild(lbl);
        return lbl;
    }

    private (Panel, StyleBoxFlat) MakeCursor(Color color)
    {
        var box = new StyleBoxFlat { BgColor = new Color(color.R, color.G, color.B, 0f) };
        box.SetBorderWidthAll(2);
        box.BorderColor = color;
        // Hidden until the first SetSelected gives it a valid slot. An out-of-range slot leaves it
        // where it was.
        var cursor = new Panel { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        cursor.AddThemeStyleboxOverride("panel", box);
        cursor.Size = new Vector2(SlotSize, SlotSize);
        AddChild(cursor);
        return (cursor, box);
    }

    public void Bind(Inventory.Inventory inventory)
    {
        // Drops the old subscription first, so rebinding never makes Refresh fire twice per
        // change.
        if (_inventory != null) _inventory.Changed -= Refresh;
        _inventory = inventory;
        _inventory.Changed += Refresh;
        Refresh();
    }

    public void SetSelected(int right, int left, bool rightActive)
    {
        _rightSel = right;
        _leftSel = left;
        _rightActive = rightActive;
        // No slot-wrapping frames at all — hand identity is the cursor rect + backing
        // plate color; slots themselves are never tinted (no pixel offsets either).
        for (int i = 0; i < _slots.Length; i++) _slots[i].SetHighlight(false);

        // One cursor per hand, each its own color.
        PlaceCursor(_rightCursor!, _rightBox!, RightColor, right, rightActive);
        // Both cursors stay visible, and only the active hand's cursor gets the thick border and
        // fill.
        PlaceCursor(_leftCursor!, _leftBox!, LeftColor, left, !rightActive);

        HighlightBacking(_rBackingBox, RightColor, rightActive);
        HighlightBacking(_lBackingBox, LeftColor, !rightActive);

        if (_rLabel != null) _rLabel.Modulate = new Color(1f, 1f, 1f, rightActive ? 1f : 0.75f);
        if (_lLabel != null) _lLabel.Modulate = new Color(1f, 1f, 1f, rightActive ? 0.75f : 1f);
        // A 2H pick is one held item across R+L (real MC): the OTHER hand's shelf dims
        // to read as one pick. Cursors still show where each hand's pick sits.
        RecomputeBlocked();
        ApplyBlockedDim();
        UpdateName();
    }

    private void RecomputeBlocked()
    {
        // A two-handed item in R dims the L shelf, and a two-handed item in L dims the R shelf.
        _leftBlocked = HandHas2H(_rightSel);   // gold R bundled the axe → L dims
        _rightBlocked = HandHas2H(_leftSel);   // cyan L bundled the axe → R dims
    }

    private bool HandHas2H(int slot)
    {
        // Out-of-range selections and an unbound inventory count as not two-handed.
        if (_inventory == null || slot < 0 || slot >= _slots.Length) return false;
        // A slot holding a spell is never two-handed, whatever item may also be stored there.
        if (_inventory.HasSpell(slot)) return false;
        return _inventory.Get(slot).Type?.TwoHanded ?? false;
    }

    // Dim the other shelf when this hand holds a 2H pick; spells and food/potions in the
    // other shelf stay fully readable (you drink while swinging).
    private void ApplyBlockedDim()
    {
        for (int i = 0; i < Hand; i++)
        {
            // Spells and consumables stay undimmed even on a blocked shelf.
            _slots[i].SetDimmed(_rightBlocked && !IsQuickUse(i));
            // L shelf = slots Hand..2Hand.
            _slots[Hand + i].SetDimmed(_leftBlocked && !IsQuickUse(Hand + i));
        }
    }

    /// <summary>
    /// There is no bounds check here. Callers only pass indices 0..2*Hand-1.
    /// </summary>
    private bool IsQuickUse(int slot)
    {
        if (_inventory == null) return false;
        if (_inventory.HasSpell(slot)) return true; // spells always usable
        return _inventory.Get(slot).Type?.IsConsumable == true; // food/potions too
    }

    /// Quick red echo behind a 2H-locked column when the player tries to bundle an axe
    /// with the other hand. `left` flashes the L plate (cyan hand), else R (gold hand).
    public void FlashBlocked(bool left)
    {
        var box = left ? _lBackingBox : _rBackingBox; // flash the BLOCKED hand's plate
        if (box == null) return;
        // The fade ends darker (0.46) when the flashed plate's hand is inactive and lighter (0.28)
        // when it is active.
        float rest = (left ? !_rightActive : _rightActive) ? 0.28f : 0.46f;
        box.BgColor = new Color(0.7f, 0.1f, 0.1f, 0.5f);
        // The tween ends on black at the rest alpha, not on the colour HighlightBacking set.
        CreateTween().TweenProperty(box, "bg_color", new Color(0, 0, 0, rest), 0.35);
    }

    private void PlaceCursor(Panel cursor, StyleBoxFlat box, Color color, int slot, bool active)
    {
        if (cursor == null || slot < 0 || slot >= _slots.Length) return;
        cursor.Position = _slots[slot].Position;
        cursor.Visible = true;
        // chunky when this hand is active, quieter when the other hand holds it
        box.SetBorderWidthAll(active ? 4 : 2);
        box.BgColor = new Color(color.R, color.G, color.B, active ? 0.22f : 0f);
    }

    /// Cooldown overlay on a slot.
    public void SetSpellCooldown(int slot, float frac, float secondsRemaining = 0f)
    {
        // Out-of-range slots are ignored.
        if (slot >= 0 && slot < _slots.Length)
            _slots[slot].SetCooldown(frac, secondsRemaining);
    }

    private void Refresh()
    {
        if (_inventory == null) return;
        for (int i = 0; i < _slots.Length; i++)
        {
            string? spell = _inventory.GetSpell(i);
            // A non-empty spell name takes priority over any item stack in the same slot.
            if (!string.IsNullOrEmpty(spell))
            {
                SpellDefinition? def = SpellDb.Get(spell);
                // An unknown spell still shows a "?" tag in a fallback violet.
                _slots[i].ShowSpell(def?.Key, def?.Tag ?? "?", def?.IconColor ?? new Color(0.6f, 0.4f, 0.9f, 1f));
            }
            else
            {
                _slots[i].SetStack(_inventory.Get(i));
            }
        }
        // A changed inventory can add or remove a two-handed item, so blocking and dimming are
        // recomputed here too.
        RecomputeBlocked();
        ApplyBlockedDim();
        UpdateName();
    }

    private void UpdateName()
    {
        if (_nameLabel == null) return;
        string r = SlotLabel(_rightSel);
        string l = SlotLabel(_leftSel);
        // Substitution uses Replace, so a translation without "{0}" just drops the name instead of
        // throwing.
        string rTxt = Loc.T("R: {0}").Replace("{0}", r);
        string lTxt = Loc.T("L: {0}").Replace("{0}", l);
        // Brackets mark the active hand. L is always printed first, for example "L: Torch     [R:
        // Sword]".
        rTxt = _rightActive ? $"[{rTxt}]" : rTxt;
        lTxt = _rightActive ? lTxt : $"[{lTxt}]";
        _nameLabel.Text = $"{lTxt}     {rTxt}";
    }

    private string SlotLabel(int slot)
    {
        string? spell = _inventory?.GetSpell(slot);
        if (!string.IsNullOrEmpty(spell))
            return SpellDb.Get(spell)?.Name ?? "spell";
        // An empty slot, or an unbound inventory, shows "—".
        return _inventory?.Get(slot).Type?.Name ?? "—";
    }

    public override void _ExitTree()
    {
        // Unsubscribes so the inventory does not keep calling Refresh on a node that has left the
        // tree.
        if (_inventory != null) _inventory.Changed -= Refresh;
        GetViewport().SizeChanged -= Relayout;
    }
}
