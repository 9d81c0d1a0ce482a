/*
 * Runs the chest window as a modal overlay over the game. One loop of slot controls mirrors the
 * chest array; the other shows the inventory, with the backpack rows above the hand rows. Every
 * slot routes clicks and drops into one cursor-held stack, `_held`. `Get` and `Set` decide, by
 * membership in `_isChest`, whether a slot index reads the chest array or the inventory. Drops are
 * replayed as ordinary left clicks, so one set of rules covers both input styles. Closing goes
 * through `TryClose`, which must put the held stack somewhere before `Closed` is raised.
 */
using System;
using System.Collections.Generic;
using Godot;
using QubeQraft.Audio;
using QubeQraft.Core;
using QubeQraft.Items;

namespace QubeQraft.UI;

/// <summary>
/// Chest window: the chest's slots above the player's backpack and both hand rows. Click picks up
/// / puts down (right click: half / one), shift-click moves a stack to the other side, drag and
/// drop moves directly. The chest array is the store's own, so edits land in it at once.
/// </summary>
public partial class ChestScreen : Control
{
    /// <summary>
    /// Indexed by each chest slot's `Index`. Writes go straight into this array, and the chest rows
    /// only redraw when `RefreshChest` is called.
    /// </summary>
    private readonly ItemStack[] _chest;
    private readonly Inventory.Inventory _inv;
    /// <summary>
    /// Created in `_Ready`, so it stays null until then; `RefreshChest` checks for that.
    /// </summary>
    private SlotControl[] _chestSlots;
    /// <summary>
    /// Indexed by inventory index. `_Ready` fills every entry through `InvSlot`, and
    /// `RefreshInventory` skips any entry that is still null.
    /// </summary>
    private readonly SlotControl[] _invSlots = new SlotControl[Inventory.Inventory.TotalSize];
    /// <summary>
    /// Chest and inventory slots are both built with `Region.Inventory`, so this set is the only
    /// thing that tells a chest index from an inventory index.
    /// </summary>
    private readonly HashSet<SlotControl> _isChest = new();
    /// <summary>
    /// The stack on the mouse cursor, outside both the chest and the inventory until it is put down
    /// or returned by `TryClose`.
    /// </summary>
    private ItemStack _held = ItemStack.Empty;
    /// <summary>
    /// A non-interactive copy of a slot that follows the pointer and draws `_held`. It is not wired
    /// to any handler and is not in `_isChest`.
    /// </summary>
    private SlotControl _ghost;
    /// <summary>
    /// Shows short warnings such as a full destination. Every click clears it.
    /// </summary>
    private Label _note;

    /// <summary>
    /// Raised only by `TryClose`, and only once the held stack has been stored. The screen does not
    /// free itself.
    /// </summary>
    public event Action Closed;

    public ChestScreen(ItemStack[] chest, Inventory.Inventory inventory)
    {
        // A null chest becomes an empty array, so the window opens with no chest slots. A null
        // inventory is allowed too, and every use of `_inv` checks for it.
        _chest = chest ?? Array.Empty<ItemStack>();
        _inv = inventory;
    }

    public override void _Ready()
    {
        // Keeps input and `_Process` running while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();

        // The dim backdrop stops mouse events, so clicks outside the panel never reach the game
        // underneath.
        var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.8f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        AddChild(panel);
        UiTheme.ClampModal(panel, 620f, 680f);

        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        panel.AddChild(scroll);
        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(col);

        var top = new HBoxContainer();
        col.AddChild(top);
        var title = new Label { Text = "Skrzynia", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        title.AddThemeFontSizeOverride("font_size", 22);
        top.AddChild(title);
        var close = new Button { Text = "✕", CustomMinimumSize = new Vector2(38, 34), FocusMode = FocusModeEnum.None };
        close.Pressed += TryClose;
        top.AddChild(close);

        // Chest slot `i` maps to `_chest[i]`. They use the inventory region too and are marked as
        // chest slots through `_isChest`.
        _chestSlots = new SlotControl[_chest.Length];
        var chestGrid = Grid();
        for (int i = 0; i < _chest.Length; i++)
        {
            var s = new SlotControl(i, SlotControl.Region.Inventory);
            Wire(s);
            _isChest.Add(s);
            _chestSlots[i] = s;
            chestGrid.AddChild(s);
        }
        col.AddChild(Centered(chestGrid));

        col.AddChild(new HSeparator());
        col.AddChild(Heading("Plecak"));
        var pack = Grid();
        // Inventory indexes from `HotbarSize` up to `TotalSize`-1 form the backpack. The loop
        // below adds indexes 0 to `HotbarSize`-1 as the hand rows, so the hands appear last.
        for (int i = Inventory.Inventory.HotbarSize; i < Inventory.Inventory.TotalSize; i++) pack.AddChild(InvSlot(i));
        col.AddChild(Centered(pack));
        col.AddChild(Heading("Prawa ręka · Lewa ręka"));
        var hands = Grid();
        for (int i = 0; i < Inventory.Inventory.HotbarSize; i++) hands.AddChild(InvSlot(i));
        col.AddChild(Centered(hands));

        var hint = new Label
        {
            Text = "Klik = weź / połóż · PPM = połowa / jedna sztuka · Shift+klik = na drugą stronę · przeciągnij = przenieś",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        hint.AddThemeFontSizeOverride("font_size", 13);
        hint.Modulate = new Color(1f, 1f, 1f, 0.75f);
        col.AddChild(hint);
        _note = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _note.AddThemeColorOverride("font_color", new Color(1f, 0.7f, 0.6f));
        col.AddChild(_note);

        // Index 0 is only a placeholder, since the ghost never reads or writes a store. Ignoring
        // the mouse keeps it from catching the clicks meant for the slot beneath it.
        _ghost = new SlotControl(0, SlotControl.Region.Inventory) { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        AddChild(_ghost);

        // Inventory writes made through `Set` come back through `Changed` and redraw the inventory
        // rows. The handler is removed in `_ExitTree`.
        if (_inv != null) _inv.Changed += RefreshInventory;
        RefreshChest();
        RefreshInventory();
        SoundManager.Instance?.Play(SoundManager.Sfx.ChestOpen);
        // The focus request is deferred so it runs after the nodes built here have settled in the
        // tree.
        if (_chestSlots.Length > 0) _chestSlots[0].CallDeferred(Control.MethodName.GrabFocus);
    }

    public override void _ExitTree()
    {
        // Detaching here stops the inventory from calling `RefreshInventory` on a screen that has
        // left the tree.
        if (_inv != null) _inv.Changed -= RefreshInventory;
    }

    public override void _Process(double delta)
    {
        // Moves the ghost up and left by 24 px so it sits around the pointer rather than below and
        // to the right of it.
        if (!_held.IsEmpty) _ghost.Position = GetGlobalMousePosition() - new Vector2(24, 24);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Escape or the inventory key closes the window. Key echoes are ignored, so holding the
        // key does not repeat. The event is consumed even when `TryClose` refuses to close.
        if (e.IsActionPressed("ui_cancel")
            || (e is InputEventKey k && k.Pressed && !k.Echo && Player.InputSetup.Matches(k, "inventory")))
        {
            TryClose();
            AcceptEvent();
        }
    }

    private static GridContainer Grid()
    {
        // Nine columns per row for both the chest grid and the inventory grids.
        var g = new GridContainer { Columns = 9 };
        g.AddThemeConstantOverride("h_separation", 4);
        g.AddThemeConstantOverride("v_separation", 4);
        return g;
    }

    private static Control Centered(Control c)
    {
        var holder = new CenterContainer();
        holder.AddChild(c);
        return holder;
    }

    private static Label Heading(string text)
    {
        var l = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        l.AddThemeColorOverride("font_color", UiTheme.Gold);
        l.AddThemeFontSizeOverride("font_size", 18);
        return l;
    }

    private SlotControl InvSlot(int index)
    {
        var s = new SlotControl(index, SlotControl.Region.Inventory);
        Wire(s);
        _invSlots[index] = s;
        return s;
    }

    private void Wire(SlotControl s)
    {
        // Full focus lets slots be reached by keyboard or gamepad navigation.
        s.FocusMode = FocusModeEnum.All;
        s.Clicked += OnClicked;
        // Drags start only with an empty cursor, so a drop can be replayed as plain clicks.
        s.CanDragFrom = slot => _held.IsEmpty && !Get(slot).IsEmpty;
        // The handler receives the target slot and the slot the drag started from.
        s.OnDropFrom = OnDrop;
    }

    // ---------- slot access ----------

    private bool IsSpellSlot(SlotControl s) => !_isChest.Contains(s) && _inv != null && _inv.HasSpell(s.Index);

    /// <summary>
    /// A chest slot reads the array. Any other slot reads the inventory, or gets an empty stack
    /// when there is no inventory.
    /// </summary>
    private ItemStack Get(SlotControl s)
    {
        if (_isChest.Contains(s)) return _chest[s.Index];
        return _inv?.Get(s.Index) ?? ItemStack.Empty;
    }

    /// <summary>
    /// On the chest side an empty stack is normalised to `ItemStack.Empty`, for example one whose
    /// count fell to 0. The chest rows are then redrawn here, because the array raises no change
    /// event.
    /// </summary>
    private void Set(SlotControl s, ItemStack stack)
    {
        if (_isChest.Contains(s))
        {
            _chest[s.Index] = stack.IsEmpty ? ItemStack.Empty : stack;
            RefreshChest();
        }
        else _inv?.Set(s.Index, stack);   // Changed refreshes the inventory rows
    }

    // ---------- clicks ----------

    private void OnClicked(SlotControl slot, MouseButton button)
    {
        // Clears the previous message first, so a warning lasts only until the next click.
        _note.Text = "";
        // A hand slot holding a spell is not an item slot here: nothing to take, nothing to drop on it.
        if (IsSpellSlot(slot))
        {
            slot.FlashDenied();
            return;
        }
        // Shift only matters when the cursor is empty. With a stack held, shift+left behaves as a
        // plain left click.
        if (button == MouseButton.Left && _held.IsEmpty && Input.IsKeyPressed(Key.Shift))
            QuickMove(slot);
        else if (button == MouseButton.Left) LeftClick(slot);
        else if (button == MouseButton.Right) RightClick(slot);
        // Every click ends by syncing the ghost with whatever `_held` now contains.
        UpdateGhost();
    }

    /// <summary>
    /// There are four cases: pick up the whole stack, put down onto an empty slot, merge into a
    /// matching stack, or swap with a different item.
    /// </summary>
    private void LeftClick(SlotControl slot)
    {
        ItemStack s = Get(slot);
        if (_held.IsEmpty)
        {
            if (s.IsEmpty) return;
            _held = s;
            Set(slot, ItemStack.Empty);
            return;
        }
        if (s.IsEmpty)
        {
            Set(slot, _held);
            _held = ItemStack.Empty;
            return;
        }
        if (s.CanStackWith(_held))
        {
            // Moves only what fits. For example, a slot with 60 of 64 and 10 held moves 4, leaving
            // a full slot and 6 on the cursor.
            int move = Math.Min(s.MaxStack - s.Count, _held.Count);
            s.Count += move;
            _held.Count -= move;
            // A fully merged cursor is reset to `Empty` instead of keeping a zero-count stack.
            if (_held.Count <= 0) _held = ItemStack.Empty;
            Set(slot, s);
            return;
        }
        // Different items swap places.
        Set(slot, _held);
        _held = s;
    }

    /// <summary>
    /// Right click splits a stack when the cursor is empty, and otherwise drops a single item.
    /// </summary>
    private void RightClick(SlotControl slot)
    {
        ItemStack s = Get(slot);
        if (_held.IsEmpty)
        {
            if (s.IsEmpty) return;
            // The cursor takes the larger half: 5 → 3 held, 2 left.
            int half = (s.Count + 1) / 2;
            // The split-off half keeps the original's id and durability.
            _held = new ItemStack { Id = s.Id, Count = half, Durability = s.Durability };
            s.Count -= half;
            Set(slot, s.Count > 0 ? s : ItemStack.Empty);
            return;
        }
        if (s.IsEmpty)
        {
            // An empty slot receives one item with the held id and durability.
            Set(slot, new ItemStack { Id = _held.Id, Count = 1, Durability = _held.Durability });
            if (--_held.Count <= 0) _held = ItemStack.Empty;
            return;
        }
        // Adds one item only to a matching stack that still has room. A different item or a full
        // stack leaves everything as it was, and unlike left click there is no swap.
        if (s.CanStackWith(_held) && s.Count < s.MaxStack)
        {
            s.Count++;
            if (--_held.Count <= 0) _held = ItemStack.Empty;
            Set(slot, s);
        }
    }

    /// <summary>Shift-click: chest → backpack first; inventory → chest. What does not fit stays.</summary>
    private void QuickMove(SlotControl slot)
    {
        ItemStack s = Get(slot);
        // Unknown items are left where they are (the inventory would report them as placed).
        if (s.IsEmpty || s.Type == null || _inv == null) return;
        // From the chest the stack goes to the backpack; from the inventory it goes to the chest.
        // Both calls return the count that did not fit.
        int left = _isChest.Contains(slot) ? _inv.AddToBackpack(s) : AddToChest(s);
        // The leftover stays in the source slot, and the source is emptied when everything moved.
        s.Count = left;
        Set(slot, left > 0 ? s : ItemStack.Empty);
        if (left > 0)
        {
            _note.Text = "Brak miejsca.";
            slot.FlashDenied();
        }
    }

    /// <summary>Merges into matching chest stacks, then fills empty chest slots; returns the leftover count.</summary>
    private int AddToChest(ItemStack s)
    {
        // Works in two passes. First it tops up existing matching stacks in slot order, then it
        // fills empty slots. For example, 10 items with one matching stack at 60/64: the first
        // pass adds 4, and the second pass puts the remaining 6 in the first empty slot.
        int remaining = s.Count;
        // A `MaxStack` of 0 or less is treated as 1, so each empty slot still takes at least one
        // item.
        int max = Math.Max(1, s.MaxStack);
        for (int i = 0; i < _chest.Length && remaining > 0; i++)
        {
            // Skips slots holding other items and matching stacks that are already full.
            if (!_chest[i].CanStackWith(s) || _chest[i].Count >= max) continue;
            int add = Math.Min(max - _chest[i].Count, remaining);
            _chest[i].Count += add;
            remaining -= add;
        }
        for (int i = 0; i < _chest.Length && remaining > 0; i++)
        {
            if (!_chest[i].IsEmpty) continue;
            int add = Math.Min(max, remaining);
            // New chest stacks copy the id and durability of the incoming stack.
            _chest[i] = new ItemStack { Id = s.Id, Count = add, Durability = s.Durability };
            remaining -= add;
        }
        // Both loops write to the array directly, bypassing `Set`, so the chest rows are redrawn
        // here.
        RefreshChest();
        return remaining;
    }

    /// <summary>A drop replays three clicks: pick up the source, put down on the target, return the rest.</summary>
    private void OnDrop(SlotControl target, SlotControl source)
    {
        // Ignores a drop with no source, a drop back onto its own slot, or a drop while something
        // is already held.
        if (source == null || source == target || !_held.IsEmpty) return;
        // Picking up the source first leaves it empty. That is why the third click can always put
        // a remainder or a swapped item back there.
        OnClicked(source, MouseButton.Left);
        // Traced: onto an empty target the stack lands; onto a matching stack it merges as far as
        // it fits; onto a different item the two swap. A spell slot refuses the click and the
        // stack stays held.
        OnClicked(target, MouseButton.Left);
        // Returns a merge leftover, a swapped-out item, or a refused stack to the now-empty
        // source.
        if (!_held.IsEmpty) OnClicked(source, MouseButton.Left);
        UpdateGhost();
    }

    // ---------- closing ----------

    private void TryClose()
    {
        // The held stack goes back: inventory first, then the chest. Closing is refused rather
        // than letting items vanish when both are full.
        if (!_held.IsEmpty)
        {
            // With no inventory the whole count is kept and passed on to the chest.
            _held.Count = _inv?.Add(_held) ?? _held.Count;
            // Whatever the inventory could not take is offered to the chest next.
            if (_held.Count > 0) _held.Count = AddToChest(_held);
            if (_held.Count > 0)
            {
                _note.Text = "Brak miejsca na trzymany przedmiot — odłóż go.";
                SoundManager.Instance?.Play(SoundManager.Sfx.UiError);
                UpdateGhost();
                return;
            }
            // Only now is the cursor cleared, after the whole stack has been placed.
            _held = ItemStack.Empty;
            UpdateGhost();
        }
        Closed?.Invoke();
    }

    // ---------- refresh ----------

    private void RefreshChest()
    {
        if (_chestSlots == null) return;
        // Slot `i` always mirrors `_chest[i]`, because both arrays share the chest length.
        for (int i = 0; i < _chestSlots.Length; i++) _chestSlots[i].SetStack(_chest[i]);
    }

    private void RefreshInventory()
    {
        if (_inv == null) return;
        for (int i = 0; i < _invSlots.Length; i++)
        {
            if (_invSlots[i] == null) continue;
            // A hand slot that holds a spell shows the spell instead of an item stack.
            string spell = _inv.GetSpell(i);
            if (!string.IsNullOrEmpty(spell))
            {
                var def = Spells.SpellDb.Get(spell);
                // If `SpellDb` has no entry for the spell, the slot falls back to a "?" tag and a
                // fixed purple colour.
                _invSlots[i].ShowSpell(def?.Key, def?.Tag ?? "?", def?.IconColor ?? new Color(0.6f, 0.4f, 0.9f));
            }
            else _invSlots[i].SetStack(_inv.Get(i));
        }
    }

    private void UpdateGhost()
    {
        // Called after every change to `_held`, so the ghost shows and hides together with the
        // cursor stack.
        _ghost.SetStack(_held);
        _ghost.Visible = !_held.IsEmpty;
        _ghost.Position = GetGlobalMousePosition() - new Vector2(24, 24);
    }
}
