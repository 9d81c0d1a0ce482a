/*
 * Builds and runs a modal inventory screen in code. It has two columns of hand slots, a 3×3
 * crafting grid with a result slot, a 27-slot backpack, a row of equipment slots, a spellbook grid
 * and a recipe-book overlay. Bind attaches an Inventory whose Changed event repaints the slots,
 * and Open and Close show and hide the screen. Clicks on wired slots go through OnSlotClicked,
 * which hands them to quick-move, spell, result, equipment or plain stack handling. All of these
 * share the cursor state in _held and _heldSpell. Drag-and-drop is replayed as a sequence of those
 * clicks.
 */
using QubeQraft.Audio;
using QubeQraft.Character;
using QubeQraft.Core;
using QubeQraft.Crafting;
using QubeQraft.Inventory;
using QubeQraft.Items;
using QubeQraft.Spells;
using Godot;
using System;
using System.Collections.Generic;

namespace QubeQraft.UI;

public partial class InventoryScreen : Control
{
    public bool IsOpen => Visible;

    /// <summary>
    /// Set by Bind. Most slot handlers use it without a null check, so Bind has to run before the
    /// screen is opened or clicked.
    /// </summary>
    private Inventory.Inventory _inventory;
    /// <summary>
    /// Backpack slots. Element i shows inventory index 18 + i, both when it is built in _Ready and
    /// when RefreshInventory repaints it.
    /// </summary>
    private readonly SlotControl[] _mainSlots = new SlotControl[27];
    /// <summary>
    /// Hand slots, indexed by inventory index 0–17. BuildHandColumn fills 0–8 for the right-hand
    /// column and 9–17 for the left-hand one.
    /// </summary>
    private readonly SlotControl[] _hotbarSlots = new SlotControl[18];
    private readonly SlotControl[] _craftSlots = new SlotControl[9];
    /// <summary>
    /// Keyed by EquipmentSlot. Each slot control also stores the enum value as its int Index, which
    /// EquipClick and QuickMove cast back.
    /// </summary>
    private readonly Dictionary<EquipmentSlot, SlotControl> _equipSlots = new();
    private SlotControl _resultSlot;

    /// <summary>
    /// Crafting grid contents, held only here in row-major order (index = row * 3 + column). Items
    /// in it are outside the inventory until they are returned or used up by crafting.
    /// </summary>
    private readonly ItemStack[] _craftGrid = new ItemStack[9];
    /// <summary>
    /// Result of the last RecipeBook.Match over the grid. RefreshCrafting recomputes it and
    /// TakeResult reads it.
    /// </summary>
    private ItemStack _currentResult = ItemStack.Empty;
    /// <summary>
    /// Optional. While it is null, equipment clicks, equipment repaints and the spellbook do
    /// nothing.
    /// </summary>
    public CharacterStats Character;
    /// <summary>
    /// Host callbacks. EquipmentChanged fires after an equip or unequip goes through, ShowMessage
    /// carries a translated player message, and Crafted receives the output stack each time
    /// TakeResult succeeds.
    /// </summary>
    public Action EquipmentChanged;
    public Action<string> ShowMessage;
    public Action<ItemStack> Crafted;
    public event Action CloseRequested;

    /// <summary>
    /// Stack carried by the cursor. It sits in neither the inventory nor the grid until it is
    /// placed, which is why Close tries to push it back into the inventory.
    /// </summary>
    private ItemStack _held = ItemStack.Empty;

    // Receptury: przycisk w sekcji wytwarzania otwiera półprzezroczysty
    // ekran nad ekwipunkiem.
    private RecipeBookPanel _recipePanel;
    private Control _recipeOverlay;
    private Button _recipeToggleBtn;
    // Duch trzymanego przedmiotu lub czaru, podążający za kursorem.
    private SlotControl _heldGhost;
    // Czar trzymany kursorem (do przepinania między slotami ręki).
    private string _heldSpell;
    // Księga czarów w środku ekwipunku — klik w kwadracik bierze czar do ręki.
    private GridContainer _spellbookGrid;
    private Label _spellbookEmpty;
    /// <summary>
    /// Maps each spellbook tile to its spell key. RefreshSpellbook clears and rebuilds it on every
    /// call.
    /// </summary>
    private readonly Dictionary<SlotControl, string> _spellList = new();

    private PanelContainer _window;
    private Control _content;
    private const float ScreenSideMargin = 20f;
    private Button _closeBtn;
    /// <summary>
    /// Makes WireFocusNeighbors run once, because the backpack slot nodes are created only in
    /// _Ready.
    /// </summary>
    private bool _focusWired;

    /// <summary>
    /// Builds the whole control tree. Later children draw above earlier ones, so adding the dim,
    /// window, close button, cursor ghost and recipe overlay in that order keeps the overlay
    /// topmost and the ghost above the window.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        Theme = UiTheme.Get();

        // The Stop filter on the full-screen dim swallows clicks outside the window, so they do
        // not reach controls behind the screen.
        var dim = new ColorRect
        {
            Name = "Dim",
            Color = new Color(0f, 0f, 0f, 0.72f),
            MouseFilter = MouseFilterEnum.Stop,
        };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var window = new PanelContainer { Name = "Window" };
        window.AddThemeStyleboxOverride("panel",
            UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        // Ramka okna może się zmienić w czasie gry — odświeżamy ją w miejscu.
        Action refreshFrame = () =>
        {
            Theme = UiTheme.Get();
            window.AddThemeStyleboxOverride("panel",
                UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        };
        // The handler is removed on TreeExiting, so the static FrameChanged event stops calling
        // into this screen once it leaves the tree.
        UiTheme.FrameChanged += refreshFrame;
        TreeExiting += () => UiTheme.FrameChanged -= refreshFrame;
        AddChild(window);
        var pad = new MarginContainer();
        foreach (string s in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
        {
            pad.AddThemeConstantOverride(s, 16);
        }
        window.AddChild(pad);

        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        pad.AddChild(scroll);

        var content = new HBoxContainer();
        content.AddThemeConstantOverride("separation", 22);
        content.Alignment = BoxContainer.AlignmentMode.Center;
        content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(content);
        _window = window;
        _content = content;

        // Jedno ✕ na całe okno.
        _closeBtn = new Button { Text = "✕", FocusMode = FocusModeEnum.None };
        _closeBtn.CustomMinimumSize = new Vector2(38, 38);
        // The button does not hide the screen itself. It only raises CloseRequested for the owner
        // to act on.
        _closeBtn.Pressed += () => CloseRequested?.Invoke();
        // Added to the screen rather than inside the window, because _Process moves it every frame
        // over the window's top-right corner.
        AddChild(_closeBtn);

        // Lewa ręka | ekwipunek ze slotami ekwipunkowymi | prawa ręka.
        content.AddChild(BuildHandColumn("Lewa ręka", 9));
        var midCol = new VBoxContainer();
        midCol.AddThemeConstantOverride("separation", 8);
        content.AddChild(midCol);

        // „Wytwarzanie" + przycisk receptur, pod spodem siatka 3×3 → wynik.
        var craftHeader = new HBoxContainer();
        craftHeader.AddThemeConstantOverride("separation", 12);
        craftHeader.Alignment = BoxContainer.AlignmentMode.Center;
        craftHeader.AddChild(Heading("Wytwarzanie"));
        _recipeToggleBtn = new Button { Text = "📖 Receptury", FocusMode = FocusModeEnum.None };
        // Toggles the overlay. Before BuildRecipeOverlay has run the overlay is null, so the press
        // asks to show it, and ShowRecipeBook then ignores the request.
        _recipeToggleBtn.Pressed += () => ShowRecipeBook(_recipeOverlay == null || !_recipeOverlay.Visible);
        craftHeader.AddChild(_recipeToggleBtn);
        midCol.AddChild(craftHeader);

        var craftRow = new HBoxContainer();
        craftRow.AddThemeConstantOverride("separation", 12);
        craftRow.Alignment = BoxContainer.AlignmentMode.Center;
        midCol.AddChild(craftRow);
        var grid = new GridContainer { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        craftRow.AddChild(grid);
        for (int i = 0; i < _craftSlots.Length; i++)
        {
            // A crafting slot's Index is its grid position 0–8, which is also its _craftGrid
            // index.
            var slot = new SlotControl(i, SlotControl.Region.Crafting);
            Wire(slot);
            _craftSlots[i] = slot;
            grid.AddChild(slot);
        }
        craftRow.AddChild(new Label { Text = "  →  ", VerticalAlignment = VerticalAlignment.Center });
        // Single result slot. Its Index is not used, and clicks on it always go to TakeResult.
        _resultSlot = new SlotControl(0, SlotControl.Region.Result);
        Wire(_resultSlot);
        // Slot wyniku (jeden) — z boku siatki wytwarzania, wyśrodkowany.
        var resultHolder = new CenterContainer();
        resultHolder.AddChild(_resultSlot);
        craftRow.AddChild(resultHolder);

        midCol.AddChild(new HSeparator());
        midCol.AddChild(Heading("Plecak"));

        var main = new GridContainer { Columns = 9 };
        main.AddThemeConstantOverride("h_separation", 4);
        main.AddThemeConstantOverride("v_separation", 4);
        midCol.AddChild(main);
        for (int i = 0; i < 27; i++)
        {
            // Backpack slots carry inventory indices 18–44, which come after the 18 hand indices.
            var slot = new SlotControl(18 + i, SlotControl.Region.Inventory);
            Wire(slot);
            _mainSlots[i] = slot;
            main.AddChild(slot);
        }

        midCol.AddChild(new HSeparator());
        midCol.AddChild(Heading("Założone"));
        // Sloty ekwipunkowe — pod plecakiem, w jednej linii poziomo, z
        // nazwą slotu pod kratką.
        var eqRow = new HBoxContainer();
        eqRow.AddThemeConstantOverride("separation", 6);
        eqRow.Alignment = BoxContainer.AlignmentMode.Center;
        midCol.AddChild(eqRow);
        var eqCells = new List<VBoxContainer>();
        foreach (EquipmentSlot eq in EquipmentSlots.All)
        {
            var cell = new VBoxContainer();
            cell.AddThemeConstantOverride("separation", 2);
            var slot = new SlotControl((int)eq, SlotControl.Region.Equipment) { SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
            Wire(slot);
            _equipSlots[eq] = slot;
            cell.AddChild(slot);
            var lbl = new Label { Text = EquipmentSlots.DisplayName(eq), HorizontalAlignment = HorizontalAlignment.Center };
            lbl.AddThemeFontSizeOverride("font_size", 13);
            cell.AddChild(lbl);
            eqRow.AddChild(cell);
            eqCells.Add(cell);
        }
        // Wspólna szerokość komórek: najszersza, ale nie więcej niż 66 —
        // zbyt szerokie etykiety dostają mniejszą czcionkę.
        float slotWidth = 48f;
        // Finds the widest cell, starting from 48. For example, cells measuring 52, 60 and 80 give
        // 80, which is over 66. The width then becomes 66, and only the label wider than 66 drops
        // to font size 11.
        foreach (var cell in eqCells)
        {
            slotWidth = Mathf.Max(slotWidth, cell.GetMinimumSize().X);
        }
        if (slotWidth > 66f)
        {
            slotWidth = 66f;
            foreach (var cell in eqCells)
            {
                // The label is the second child of a cell, after its slot, so cells without it are
                // skipped.
                if (cell.GetChildCount() <= 1) continue;
                if (cell.GetChild(1) is Label lbl && lbl.GetMinimumSize().X > 66f)
                {
                    lbl.AddThemeFontSizeOverride("font_size", 11);
                }
            }
        }
        // Every equipment cell gets the same minimum width, so the row stays evenly spaced.
        foreach (var cell in eqCells)
        {
            cell.CustomMinimumSize = new Vector2(slotWidth, 0f);
        }

        midCol.AddChild(Heading("Księga czarów (klik → ręka · klik trzymanego → schowaj)"));
        // The column count set here is only a starting value. RefreshSpellbook replaces it on
        // every open.
        _spellbookGrid = new GridContainer { Columns = 10 };
        _spellbookGrid.AddThemeConstantOverride("h_separation", 3);
        _spellbookGrid.AddThemeConstantOverride("v_separation", 3);
        var spellbookHolder = new CenterContainer();
        spellbookHolder.AddChild(_spellbookGrid);
        midCol.AddChild(spellbookHolder);
        _spellbookEmpty = new Label
        {
            Text = "Nie znasz jeszcze żadnych czarów — odblokuj je w drzewku umiejętności.",
            HorizontalAlignment = HorizontalAlignment.Center,
            Visible = false,
        };
        _spellbookEmpty.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
        _spellbookEmpty.AddThemeFontSizeOverride("font_size", 14);
        midCol.AddChild(_spellbookEmpty);

        // Built after the middle column so the right hand sits on the right. It fills _hotbarSlots
        // 0–8.
        content.AddChild(BuildHandColumn("Prawa ręka", 0));

        // Deferred: kontenery zdążą dostać ostateczny rozmiar przed pomiarem.
        CallDeferred(MethodName.ClampWindowToContent);

        // Cursor ghost. It ignores the mouse so clicks land on the slot underneath.
        // UpdateHeldGhost fills and shows it, and _Process moves it.
        _heldGhost = new SlotControl(0, SlotControl.Region.Inventory) { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _heldGhost.SetHighlight(false);
        AddChild(_heldGhost);

        BuildRecipeOverlay();
    }

    /// <summary>
    /// The recipe panel gets two callbacks: one counts the items available in the inventory plus
    /// the grid, and one runs when a recipe is picked.
    /// </summary>
    private void BuildRecipeOverlay()
    {
        _recipePanel = new RecipeBookPanel(
            id => AvailableForRecipes(id),
            r => OnRecipePicked(r));

        var overlay = new Control { Name = "RecipeOverlay", Visible = false };
        overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Pół-przezroczyste przyciemnienie — klik na nie zamyka receptury.
        var dim = new Panel { MouseFilter = MouseFilterEnum.Stop };
        dim.AddThemeStyleboxOverride("panel", UiTheme.Panel(new Color(0, 0, 0, 0.5f), default, 0, 0));
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Any mouse press on the dim closes the book. The book window stops mouse input, so
        // presses inside it never reach the dim.
        dim.GuiInput += e =>
        {
            if (e is InputEventMouseButton m && m.Pressed) ShowRecipeBook(false);
        };
        overlay.AddChild(dim);
        // Centruje okno receptur w środku overlay.
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        // The Ignore filter set on this container lets presses beside the book window fall through
        // to the dim.
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        overlay.AddChild(center);
        var window = new PanelContainer { Name = "BookWindow", MouseFilter = MouseFilterEnum.Stop };
        window.AddThemeStyleboxOverride("panel", UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        center.AddChild(window);
        var pad = new MarginContainer();
        foreach (string s in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
        {
            pad.AddThemeConstantOverride(s, 14);
        }
        window.AddChild(pad);
        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 6);
        pad.AddChild(vbox);
        var topRow = new HBoxContainer();
        topRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        var closeBtn = new Button { Text = "✕", FocusMode = FocusModeEnum.None };
        closeBtn.Pressed += () => ShowRecipeBook(false);
        topRow.AddChild(closeBtn);
        vbox.AddChild(topRow);
        vbox.AddChild(_recipePanel);
        AddChild(overlay);
        _recipeOverlay = overlay;
    }

    /// <summary>
    /// Shows or hides the overlay. The panel's recipe list is refreshed only when showing, and the
    /// toggle button is tinted gold while the book is open. Does nothing before the overlay exists.
    /// </summary>
    private void ShowRecipeBook(bool show)
    {
        if (_recipeOverlay == null) return;
        _recipeOverlay.Visible = show;
        if (show) _recipePanel?.Refresh();
        if (_recipeToggleBtn != null) _recipeToggleBtn.Modulate = show ? UiTheme.Gold : Colors.White;
    }

    // Dopasowuje okno do zawartości (co najmniej 700×480) z marginesem 20px
    // od krawędzi ekranu.
    private void ClampWindowToContent()
    {
        if (_window == null || _content == null) return;
        // Minimum content size, with each side raised to at least 700×480. Adding 38 covers the
        // 16-pixel padding and 3-pixel frame on both sides. For example, content of 650×520 gives
        // 738×558.
        Vector2 natural = _content.GetCombinedMinimumSize();
        float minW = Mathf.Max(natural.X, 700) + 38;
        float minH = Mathf.Max(natural.Y, 480) + 38;
        UiTheme.ClampModal(_window, minW, minH, ScreenSideMargin);
    }

    /// <summary>
    /// Shared style for section titles: centered, gold, font size 20.
    /// </summary>
    private static Label Heading(string text)
    {
        var l = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        l.AddThemeColorOverride("font_color", UiTheme.Gold);
        l.AddThemeFontSizeOverride("font_size", 20);
        return l;
    }

    /// <summary>
    /// Builds nine hand slots for inventory indices baseIdx to baseIdx + 8 and stores them at those
    /// indices in _hotbarSlots. baseIdx has to be 0 or 9 to stay inside the 18-element array.
    /// </summary>
    private Control BuildHandColumn(string title, int baseIdx)
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 4);
        col.AddChild(Heading(title));
        for (int i = 0; i < 9; i++)
        {
            int idx = baseIdx + i;
            var slot = new SlotControl(idx, SlotControl.Region.Inventory) { SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
            Wire(slot);
            _hotbarSlots[idx] = slot;
            col.AddChild(slot);
        }
        return col;
    }

    /// <summary>
    /// Rebuilds the spellbook tiles from the character's known spells. Keys that SpellDb cannot
    /// resolve and repeated keys are dropped, and first-seen order is kept.
    /// </summary>
    private void RefreshSpellbook()
    {
        if (_spellbookGrid == null || Character == null) return;
        // QueueFree removes the old tiles at the end of the frame. _spellList is cleared right
        // away, so stale tiles no longer map to keys.
        foreach (var child in _spellbookGrid.GetChildren()) child.QueueFree();
        _spellList.Clear();
        var entries = new List<string>();
        var seen = new HashSet<string>();
        foreach (string key in Character.KnownSpellKeys())
        {
            if (SpellDb.Get(key) == null) continue;
            if (seen.Add(key)) entries.Add(key);
        }
        // Liczba kolumn i rozmiar kafelka zależą od liczby znanych czarów.
        int total = entries.Count;
        // Columns are half the spell count, rounded up and clamped to 8–16, and tiles shrink as
        // rows grow. For example, 5 spells give ceil(2.5) = 3, clamped to 8 columns, 1 row and 44
        // px. 40 spells give 20, clamped to 16 columns, 3 rows and 36 px. 0 spells give 8 columns,
        // and the empty-book label shows.
        int cols = Mathf.Clamp(Mathf.CeilToInt(total / 2f), 8, 16);
        _spellbookGrid.Columns = Mathf.Max(1, cols);
        int rows = Mathf.Max(1, Mathf.CeilToInt((float)total / cols));
        int slotSize = rows <= 2 ? 44 : (rows == 3 ? 36 : 30);
        foreach (string key in entries)
        {
            var def = SpellDb.Get(key);
            var slot = new SlotControl(0, SlotControl.Region.Inventory) { CustomMinimumSize = new Vector2(slotSize, slotSize) };
            slot.ShowSpell(def.Key, def.Tag ?? "?", def.IconColor);
            // Tiles are not passed through Wire, so they cannot be dragged and their clicks go to
            // OnSpellListClicked instead of the slot dispatcher.
            slot.Clicked += OnSpellListClicked;
            slot.FocusMode = FocusModeEnum.All;
            slot.TooltipText = def.Name + "\n" + def.Description;
            _spellList[slot] = def.Key;
            _spellbookGrid.AddChild(slot);
        }
        if (_spellbookEmpty != null) _spellbookEmpty.Visible = _spellList.Count == 0;
    }

    /// <summary>
    /// Handles spellbook tiles. A right click drops the cursor spell. A left click picks the tile's
    /// spell up, swaps a held spell for a different one, or puts it back when the same tile is
    /// clicked.
    /// </summary>
    private void OnSpellListClicked(SlotControl slot, MouseButton button)
    {
        // PPM anuluje trzymany czar.
        if (button == MouseButton.Right)
        {
            _heldSpell = null;
            UpdateHeldGhost();
            return;
        }
        if (!_spellList.TryGetValue(slot, out string spellKey)) return;
        if (_heldSpell != null)
        {
            // Klik ten sam kwadracik -> schowaj; inny -> przepnij (to, co trzymasz).
            _heldSpell = _heldSpell == spellKey ? null : spellKey;
            UpdateHeldGhost();
            return;
        }
        // Before a spell is taken, a held item is pushed into the inventory. Add returns the count
        // that did not fit, so a partial fit leaves the rest on the cursor and no spell is picked
        // up.
        if (!_held.IsEmpty)
        {
            _held.Count = _inventory.Add(_held);
            if (_held.Count > 0) { UpdateHeldGhost(); return; } // no room: the item stays on the cursor
            _held = ItemStack.Empty;
        }
        _heldSpell = spellKey;
        UpdateHeldGhost();
    }

    // Klik w slot ekwipunku: zdejmuje założony przedmiot albo zakłada trzymany.
    private void EquipClick(SlotControl slot)
    {
        if (Character == null) return;
        var eq = (EquipmentSlot)slot.Index;
        ItemStack current = Character.Equipment.Get(eq);
        // With an empty cursor, the worn item moves onto the cursor. Clicking an empty equipment
        // slot with nothing held does nothing.
        if (_held.IsEmpty)
        {
            if (current.IsEmpty) return;
            _held = current;
            Character.Equipment.Set(eq, ItemStack.Empty);
        }
        else
        {
            ItemType t = _held.Type;
            if (t == null) return;
            // Refuses items that are not equippable or whose slot type EquipmentSlots.Accepts
            // rejects for this slot, and flashes the slot.
            if (!t.IsEquippable || !EquipmentSlots.Accepts(eq, t.EquipSlot))
            {
                ShowMessage?.Invoke(Loc.T("„{0}” nie pasuje do slotu {1}.")
                    .Replace("{0}", t.Name)
                    .Replace("{1}", EquipmentSlots.DisplayName(eq)));
                slot.FlashDenied();
                return;
            }
            if (!Character.CanEquip(t))
            {
                // Reports the first failing requirement it checks: level first, then class,
                // otherwise a generic text. The {0} and {1} placeholders are filled by plain
                // string replacement after translation.
                string reason = Character.Level < t.RequiredLevel
                    ? Loc.T("wymaga poziomu {0} (masz {1})")
                        .Replace("{0}", t.RequiredLevel.ToString())
                        .Replace("{1}", Character.Level.ToString())
                    : !string.IsNullOrEmpty(t.RequiredClass)
                        ? Loc.T("tylko klasa: {0}").Replace("{0}", t.RequiredClass)
                        : Loc.T("nie spełniasz wymagań");
                ShowMessage?.Invoke(Loc.T("Nie możesz założyć „{0}”: {1}.")
                    .Replace("{0}", t.Name)
                    .Replace("{1}", reason));
                slot.FlashDenied();
                return;
            }
            // Swap: the held item is worn, and whatever was worn before (possibly an empty stack)
            // becomes the cursor stack.
            Character.Equipment.Set(eq, _held);
            _held = current;
        }
        // Stats are recomputed before the slots repaint and before EquipmentChanged fires, so
        // listeners see the new values.
        Character.Recompute();
        RefreshEquipment();
        EquipmentChanged?.Invoke();
    }

    /// <summary>
    /// Equipment slots are not driven by the inventory's Changed event, so each equipment change
    /// has to call this to repaint them.
    /// </summary>
    private void RefreshEquipment()
    {
        if (Character == null) return;
        foreach (var kv in _equipSlots)
        {
            kv.Value.SetStack(Character.Equipment.Get(kv.Key));
        }
    }


    public void Bind(Inventory.Inventory inventory)
    {
        // Unhooks the previous inventory first, so only the bound inventory repaints the slots.
        if (_inventory != null)
            _inventory.Changed -= RefreshInventory;
        _inventory = inventory;
        _inventory.Changed += RefreshInventory;
        RefreshInventory();
    }

    public void Open()
    {
        // Every section is repainted on each open. The spellbook is rebuilt only here, so spells
        // learned while the screen was closed appear now.
        Visible = true;
        SoundManager.Instance?.Play(SoundManager.Sfx.UiOpen);
        RefreshInventory();
        RefreshCrafting();
        RefreshEquipment();
        RefreshSpellbook();
        WireFocusNeighbors();
        // Focus goes to hand index 0, the top of the right-hand column. The call is deferred so
        // the grab happens after the screen becomes visible.
        var first = _hotbarSlots[0] ?? _mainSlots[0];
        first?.CallDeferred(Control.MethodName.GrabFocus);
    }

    // Dev: otwiera ekwipunek razem z ekranem receptur.
    public void DevOpenRecipeBook()
    {
        // Opening first refreshes every section before the book is shown on top.
        if (!Visible) Open();
        ShowRecipeBook(true);
    }

    // Dev: wybiera pierwszy przepis, na który starcza zasobów.
    public void DevPickFirstCraftable()
    {
        // Walks RecipeBook.All in order and picks the first recipe whose required counts are all
        // covered by inventory plus grid items.
        if (!Visible) Open();
        foreach (Recipe r in RecipeBook.All)
        {
            bool can = true;
            foreach (KeyValuePair<ItemId, int> req in RecipeBook.RequiredCounts(r))
            {
                if (AvailableForRecipes(req.Key) < req.Value) { can = false; break; }
            }
            if (!can) continue;
            OnRecipePicked(r);
            break;
        }
    }

    // Nawigacja strzałkami/padem po plecaku: lewo/prawo zawija w obrębie
    // wiersza, góra/dół w obrębie kolumny.
    private void WireFocusNeighbors()
    {
        // The backpack slot nodes are fixed after _Ready, so the neighbor paths only need setting
        // once.
        if (_focusWired) return;
        _focusWired = true;
        int cols = 9;
        int rows = 27 / cols;
        for (int i = 0; i < _mainSlots.Length; i++)
        {
            var slot = _mainSlots[i];
            if (slot == null) continue;
            int row = i / cols;
            int col = i % cols;
            // Example for index 9 (row 1, column 0): left wraps to 1 * 9 + 8 = 17, right is 10,
            // top is 0 and bottom is 18. The first row gets no top neighbor and the last row no
            // bottom one.
            slot.FocusNeighborLeft = _mainSlots[row * cols + (col + cols - 1) % cols].GetPath();
            slot.FocusNeighborRight = _mainSlots[row * cols + (col + 1) % cols].GetPath();
            if (row > 0) slot.FocusNeighborTop = _mainSlots[(row - 1) * cols + col].GetPath();
            if (row < rows - 1) slot.FocusNeighborBottom = _mainSlots[(row + 1) * cols + col].GetPath();
        }
    }

    /// <summary>
    /// Pushes each grid stack into the inventory. Whatever does not fit stays in its cell with the
    /// reduced count. It does not repaint, so callers run RefreshCrafting afterwards.
    /// </summary>
    private void ReturnCraftGridToInventory()
    {
        for (int i = 0; i < _craftGrid.Length; i++)
        {
            if (!_craftGrid[i].IsEmpty)
            {
                _craftGrid[i].Count = _inventory.Add(_craftGrid[i]);
                if (_craftGrid[i].Count <= 0) _craftGrid[i] = ItemStack.Empty;
            }
        }
    }

    // Zasoby dostępne dla receptur: ekwipunek + sloty siatki craftingowej.
    private int AvailableForRecipes(ItemId id)
    {
        // Items already laid out in the grid count as owned here, for both the recipe panel and
        // the dev picker.
        int total = _inventory?.CountItem((ushort)id) ?? 0;
        for (int i = 0; i < _craftGrid.Length; i++)
        {
            if (!_craftGrid[i].IsEmpty && _craftGrid[i].Id == id) total += _craftGrid[i].Count;
        }
        return total;
    }

    // Wybór z panelu receptur — wstępnie zapełnia siatkę crafting przedmiotami
    // wymaganymi przez recepturę; potem kliknięcie w wynik go wytwarza.
    private void OnRecipePicked(Recipe r)
    {
        // Sequence: empty the grid, check the requirements, take the items from the inventory and
        // lay them out, then close the book and repaint.
        if (r == null || _inventory == null) return;
        // Zwróć najpierw poprzednie zapełnienie, by nie gubić przedmiotów.
        ReturnCraftGridToInventory();
        // If anything stayed in the grid for lack of room, the pick is refused so the new layout
        // cannot overwrite those items.
        if (Array.Exists(_craftGrid, s => !s.IsEmpty)) { SoundManager.Instance?.Play(SoundManager.Sfx.UiError); RefreshCrafting(); return; }
        // Wymaganie musi przejść PRZED zdjęciem z plecaka, żeby nie tracić nic,
        // gdy go zabraknie.
        foreach (var req in RecipeBook.RequiredCounts(r))
        {
            // Checked against the inventory alone, because the grid has just been emptied.
            if (_inventory.CountItem((ushort)req.Key) < req.Value)
            {
                SoundManager.Instance?.Play(SoundManager.Sfx.UiError);
                RefreshCrafting();
                RefreshInventory();
                return;
            }
        }
        // Shaped recipes keep their layout anchored at the top-left of the 3×3 grid. Pattern cell
        // (h, w) lands at h * 3 + w, so a 2×2 pattern fills cells 0, 1, 3 and 4. Each non-air cell
        // makes one ConsumeItem call and becomes a one-item stack.
        if (r.Shaped)
        {
            for (int h = 0; h < r.Height; h++)
            {
                for (int w = 0; w < r.Width; w++)
                {
                    ItemId req = r.Pattern[h * r.Width + w];
                    if (req == ItemId.Air) continue;
                    _inventory.ConsumeItem((ushort)req);
                    _craftGrid[h * 3 + w] = ItemStack.Of(req, 1);
                }
            }
        }
        else
        {
            // Shapeless recipes lay out one ingredient per cell, starting at cell 0 in list order.
            int sizeI = 0;
            foreach (ItemId ing in r.Ingredients)
            {
                _inventory.ConsumeItem((ushort)ing);
                _craftGrid[sizeI++] = ItemStack.Of(ing, 1);
            }
        }
        // The book closes after a successful pick so the filled grid and its result are visible.
        // Clicking the result slot then crafts it.
        SoundManager.Instance?.Play(SoundManager.Sfx.UiSuccess);
        ShowRecipeBook(false);
        RefreshCrafting();
        RefreshInventory();
    }

    // Zamknięcie oddaje zawartość siatki i trzymany przedmiot do ekwipunku.
    public void Close()
    {
        // The book is hidden, and the grid and cursor item are returned, before the screen hides.
        // Anything that still does not fit stays in the grid or on the cursor.
        ShowRecipeBook(false);
        ReturnCraftGridToInventory();
        if (!_held.IsEmpty)
        {
            _held.Count = _inventory.Add(_held);
            if (_held.Count <= 0) _held = ItemStack.Empty;
        }
        // Dropping a cursor spell only discards the pending slot assignment. The spellbook keeps
        // listing the spell because its list comes from Character.
        _heldSpell = null;
        RefreshCrafting();
        UpdateHeldGhost();
        Visible = false;
        SoundManager.Instance?.Play(SoundManager.Sfx.UiClose);
        // Releases GUI focus so arrow-key or pad input stops moving between the hidden slots.
        GetViewport()?.GuiReleaseFocus();
    }

    public override void _Process(double delta)
    {
        // The ghost follows the mouse only while an item or spell is held. It is offset by 24 px
        // on each axis so the pointer sits near its middle.
        if (Visible && !(_held.IsEmpty && _heldSpell == null))
        {
            _heldGhost.Position = GetGlobalMousePosition() - new Vector2(24, 24);
        }
        // ✕ trzyma się prawego górnego rogu okna.
        if (Visible && _closeBtn != null && _window != null)
            _closeBtn.Position = _window.Position + new Vector2(_window.Size.X - 46, 8);
    }

    /// <summary>
    /// Hooks a slot into the shared click and drag-and-drop paths.
    /// </summary>
    private void Wire(SlotControl slot)
    {
        slot.Clicked += OnSlotClicked;
        slot.CanDragFrom = CanDragSlot;
        slot.OnDropFrom = OnSlotDrop;
        // Sloty przyjmują fokus, by działała nawigacja strzałkami i padem.
        slot.FocusMode = FocusModeEnum.All;
    }

    /// <summary>
    /// A drag starts only with an empty cursor and from a slot that has something to pick up.
    /// </summary>
    private bool CanDragSlot(SlotControl slot)
    {
        return _held.IsEmpty && _heldSpell == null && SlotHasContent(slot);
    }

    private bool SlotHasContent(SlotControl slot)
    {
        // The result slot never counts as draggable. A hand slot counts when it holds a spell,
        // even if its item stack is empty.
        return slot.Kind switch
        {
            SlotControl.Region.Result => false,
            SlotControl.Region.Equipment => Character != null && !Character.Equipment.Get((EquipmentSlot)slot.Index).IsEmpty,
            SlotControl.Region.Crafting => !_craftGrid[slot.Index].IsEmpty,
            SlotControl.Region.Inventory => (slot.Index < 18 && _inventory.HasSpell(slot.Index)) || !_inventory.Get(slot.Index).IsEmpty,
            _ => false,
        };
    }

    /// <summary>
    /// Replays a drag as clicks: pick up from the source, left click the target, and if the target
    /// put something back on the cursor, click the source to drop it there. Dragging onto a
    /// different item type therefore exchanges the two stacks, and the surplus from a merge into a
    /// nearly full stack goes back to the source.
    /// </summary>
    private void OnSlotDrop(SlotControl target, SlotControl source)
    {
        // Ignored while anything is held, so the replay always starts from an empty cursor.
        if (source == null || source == target || !_held.IsEmpty || _heldSpell != null) return;
        OnSlotClicked(source, MouseButton.Left);  // podnieś
        OnSlotClicked(target, MouseButton.Left);  // upuść do celu
        if (!_held.IsEmpty || _heldSpell != null) OnSlotClicked(source, MouseButton.Left);  // oddaj
        UpdateHeldGhost();
    }

    // Shift-klik: szybki przerzut. Slot ekwipunku zdejmuje przedmiot do
    // pierwszego wolnego miejsca; przedmiot z ręki/plecaka zakłada się, gdy
    // jego slot jest pusty, a inaczej przechodzi między rękami a plecakiem.
    // Zwraca prawdę, gdy klik został obsłużony.
    private bool QuickMove(SlotControl slot)
    {
        if (slot.Kind == SlotControl.Region.Equipment)
        {
            if (Character == null) return false;
            var eq = (EquipmentSlot)slot.Index;
            ItemStack worn = Character.Equipment.Get(eq);
            if (worn.IsEmpty) return false;
            // Looks for an empty slot without a spell across the hands and backpack, indices 0–44.
            int free = FirstFreeInv(0, 45);
            if (free < 0)
            {
                ShowMessage?.Invoke(Loc.T("Brak miejsca w ekwipunku."));
                // Returns true even though nothing moved, so the click is not also handled as a
                // normal pickup.
                return true;
            }
            _inventory.Set(free, worn);
            Character.Equipment.Set(eq, ItemStack.Empty);
            Character.Recompute();
            RefreshEquipment();
            EquipmentChanged?.Invoke();
            return true;
        }
        // Shift-click on a grid cell pushes its stack into the inventory. Any part that does not
        // fit stays in the cell.
        if (slot.Kind == SlotControl.Region.Crafting)
        {
            if (_craftGrid[slot.Index].IsEmpty) return false;
            _craftGrid[slot.Index].Count = _inventory.Add(_craftGrid[slot.Index]);
            if (_craftGrid[slot.Index].Count <= 0) _craftGrid[slot.Index] = ItemStack.Empty;
            RefreshCrafting();
            return true;
        }
        if (slot.Kind != SlotControl.Region.Inventory) return false;
        int idx = slot.Index;
        // Slot z czarem nie bierze udziału w przerzucie.
        if (_inventory.HasSpell(idx)) return false;
        ItemStack src = _inventory.Get(idx);
        if (src.IsEmpty) return false;
        ItemType t = src.Type;
        // Auto-equips only when the item is wearable, the character meets its requirements and its
        // own slot is empty. Otherwise the stack is shuttled between areas.
        if (t != null && t.IsEquippable && Character != null && Character.CanEquip(t)
            && Character.Equipment.Get(t.EquipSlot).IsEmpty)
        {
            Character.Equipment.Set(t.EquipSlot, src);
            _inventory.Set(idx, ItemStack.Empty);
            Character.Recompute();
            RefreshEquipment();
            EquipmentChanged?.Invoke();
            return true;
        }
        // A stack in the hands moves into the backpack range [HotbarSize, TotalSize), and a
        // backpack stack moves into the hands range [0, HotbarSize).
        bool inHands = idx < Inventory.Inventory.HotbarSize;
        int lo = inHands ? Inventory.Inventory.HotbarSize : 0;
        int hi = inHands ? Inventory.Inventory.TotalSize : Inventory.Inventory.HotbarSize;
        Shuttle(idx, lo, hi);
        return true;
    }

    /// <summary>
    /// Returns the first index in [lo, hi) with no item and no spell, or -1 if there is none.
    /// </summary>
    private int FirstFreeInv(int lo, int hi)
    {
        for (int i = lo; i < hi; i++)
        {
            if (_inventory.Get(i).IsEmpty && !_inventory.HasSpell(i)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Tops up matching partial stacks in [lo, hi) first, then puts any remainder into the first
    /// free slot there. Whatever still does not fit stays at from. For example, 20 items with a
    /// matching stack at 60/64 in range: 4 go there, 16 go to a free slot, and from becomes empty.
    /// </summary>
    private void Shuttle(int from, int lo, int hi)
    {
        ItemStack s = _inventory.Get(from);
        for (int i = lo; i < hi && s.Count > 0; i++)
        {
            // Slots holding spells are skipped, so item stacks are never merged into them.
            if (_inventory.HasSpell(i)) continue;
            ItemStack t = _inventory.Get(i);
            if (t.IsEmpty || !t.CanStackWith(s)) continue;
            int room = t.MaxStack - t.Count;
            if (room <= 0) continue;
            int mv = Math.Min(room, s.Count);
            t.Count += mv;
            s.Count -= mv;
            _inventory.Set(i, t);
        }
        if (s.Count > 0)
        {
            int free = FirstFreeInv(lo, hi);
            if (free >= 0)
            {
                _inventory.Set(free, s);
                s = ItemStack.Empty;
            }
        }
        _inventory.Set(from, s.Count > 0 ? s : ItemStack.Empty);
    }

    /// <summary>
    /// Central click handler for wired slots. Checks run in a fixed order: shift quick-move,
    /// spell-on-cursor limits, result, equipment, hand spells, then plain left or right stack
    /// handling.
    /// </summary>
    private void OnSlotClicked(SlotControl slot, MouseButton button)
    {
        // Quick-move applies only to a left click with an empty cursor. When QuickMove returns
        // false, the click carries on as a normal click.
        if (button == MouseButton.Left && _held.IsEmpty && _heldSpell == null && Input.IsKeyPressed(Key.Shift))
        {
            if (QuickMove(slot)) { UpdateHeldGhost(); return; }
        }
        // Trzymany czar: PPM go odkłada, a LPM działa tylko na slotach ręki.
        if (_heldSpell != null)
        {
            if (button == MouseButton.Right)
            {
                _heldSpell = null;
                UpdateHeldGhost();
                return;
            }
            // A left click with a cursor spell is allowed only on hand slots, indices below 18.
            // Anywhere else it is refused with a message.
            if (!(slot.Kind == SlotControl.Region.Inventory && slot.Index < 18))
            {
                ShowMessage?.Invoke(Loc.T("Czar trzymasz tylko w slocie ręki (nie w plecaku)."));
                slot.FlashDenied();
                return;
            }
        }
        // The result slot takes any button and always goes to TakeResult.
        if (slot.Kind == SlotControl.Region.Result)
        {
            TakeResult();
            return;
        }
        if (slot.Kind == SlotControl.Region.Equipment)
        {
            EquipClick(slot);
            UpdateHeldGhost();
            return;
        }

        // Hand slots try spell handling first. When it returns false, the click falls through to
        // the item handlers.
        if (slot.Kind == SlotControl.Region.Inventory && slot.Index < 18 && HandleSpellSlot(slot.Index, button))
        {
            UpdateHeldGhost();
            return;
        }
        if (button == MouseButton.Left) LeftClick(slot); else RightClick(slot);
        UpdateHeldGhost();
    }

    // Czary w slotach ręki: PPM usuwa czar ze slotu; LPM z trzymanym czarem
    // wstawia go (zamieniając z poprzednim), a bez niego podnosi czar ze slotu.
    // Zwraca prawdę, gdy klik został obsłużony.
    private bool HandleSpellSlot(int index, MouseButton button)
    {
        bool has = _inventory.HasSpell(index);
        if (button == MouseButton.Right)
        {
            // A right click clears the slot's spell without putting it on the cursor. If the slot
            // has no spell, it drops a cursor spell. Otherwise the click is left to item handling.
            if (has) { _inventory.SetSpell(index, null); return true; }
            if (_heldSpell != null) { _heldSpell = null; return true; }
            return false;
        }
        if (_heldSpell != null)
        {
            // Przedmiot zajmujący slot musi zmieścić się w ekwipunku.
            ItemStack occupant = _inventory.Get(index);
            // The item occupying the slot has to fit somewhere in the inventory before the spell
            // takes the slot. If it does not, the click is consumed with a message.
            if (!occupant.IsEmpty && !_inventory.HasRoomFor(occupant, index))
            {
                ShowMessage?.Invoke(Loc.T("Brak miejsca w plecaku na przedmiot z tego slotu."));
                return true;
            }
            if (!occupant.IsEmpty) _inventory.Add(occupant);
            // Swap: the slot's previous spell, possibly null, becomes the cursor spell.
            string prev = _inventory.GetSpell(index);
            _inventory.SetSpell(index, _heldSpell);
            _heldSpell = prev;
            return true;
        }
        // A spell is picked up only with an empty cursor. With an item held, the click falls
        // through to item handling.
        if (_held.IsEmpty && has)
        {
            _heldSpell = _inventory.GetSpell(index);
            _inventory.SetSpell(index, null);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Four cases. An empty cursor takes the whole slot stack. An empty slot takes the whole cursor
    /// stack. Matching stacks merge up to MaxStack, with the surplus left on the cursor. Different
    /// items swap. For example, slot 50/64 with 20 on the cursor moves 14, and the cursor keeps 6.
    /// </summary>
    private void LeftClick(SlotControl slot)
    {
        ItemStack slotStack = GetSlot(slot);
        if (_held.IsEmpty)
        {
            _held = slotStack;
            SetSlot(slot, ItemStack.Empty);
            return;
        }
        if (slotStack.IsEmpty)
        {
            SetSlot(slot, _held);
            _held = ItemStack.Empty;
            return;
        }
        if (slotStack.CanStackWith(_held))
        {
            int space = slotStack.MaxStack - slotStack.Count;
            int move = Math.Min(space, _held.Count);
            slotStack.Count += move;
            _held.Count -= move;
            if (_held.Count <= 0) _held = ItemStack.Empty;
            SetSlot(slot, slotStack);
            return;
        }
        SetSlot(slot, _held);
        _held = slotStack;
    }

    /// <summary>
    /// With an empty cursor, takes the larger half: 5 gives cursor 3 and slot 2, and 1 gives cursor
    /// 1 with the slot emptied. Otherwise it places one cursor item into an empty or matching
    /// non-full slot. A slot holding a different item is left alone.
    /// </summary>
    private void RightClick(SlotControl slot)
    {
        ItemStack slotStack = GetSlot(slot);
        if (_held.IsEmpty)
        {
            if (slotStack.IsEmpty) return;
            int half = (slotStack.Count + 1) / 2;
            // The split-off stack keeps the source's Durability.
            _held = new ItemStack { Id = slotStack.Id, Count = half, Durability = slotStack.Durability };
            slotStack.Count -= half;
            SetSlot(slot, slotStack.Count > 0 ? slotStack : ItemStack.Empty);
            return;
        }
        if (slotStack.IsEmpty)
        {
            SetSlot(slot, new ItemStack { Id = _held.Id, Count = 1, Durability = _held.Durability });
            if (--_held.Count <= 0) _held = ItemStack.Empty;
            return;
        }
        if (slotStack.CanStackWith(_held) && slotStack.Count < slotStack.MaxStack)
        {
            slotStack.Count++;
            if (--_held.Count <= 0) _held = ItemStack.Empty;
            SetSlot(slot, slotStack);
        }
    }

    /// <summary>
    /// Puts the crafted result on the cursor. If the cursor already holds the same stackable item,
    /// it merges only when the total fits MaxStack. For example, 60 of 64 held plus a 4-item result
    /// fits, while a 5-item result is refused and nothing is consumed.
    /// </summary>
    private void TakeResult()
    {
        if (_currentResult.IsEmpty) return;
        ItemStack output = _currentResult;
        if (_held.IsEmpty)
        {
            _held = _currentResult;
        }
        else if (_held.Id == _currentResult.Id && _held.Type != null && _held.Type.MaxStack > 1
                 && _held.Count + _currentResult.Count <= _held.MaxStack)
        {
            _held.Count += _currentResult.Count;
        }
        else return;
        // Każde wytworzenie zużywa po jednej sztuce z każdego zajętego slotu siatki.
        for (int i = 0; i < _craftGrid.Length; i++)
        {
            // One item is taken from each occupied grid cell only after the result is on the
            // cursor, whatever counts the recipe lists. Cells that reach zero are emptied.
            if (!_craftGrid[i].IsEmpty)
            {
                _craftGrid[i].Count--;
                if (_craftGrid[i].Count <= 0) _craftGrid[i] = ItemStack.Empty;
            }
        }
        RefreshCrafting();
        UpdateHeldGhost();
        // RefreshCrafting has already matched the reduced grid again, so repeated clicks keep
        // crafting while ingredients last.
        Crafted?.Invoke(output);
    }

    /// <summary>
    /// Reads the stack a slot shows. The result slot and unknown regions read as empty.
    /// </summary>
    private ItemStack GetSlot(SlotControl slot)
    {
        return slot.Kind switch
        {
            SlotControl.Region.Inventory => _inventory.Get(slot.Index),
            SlotControl.Region.Crafting => _craftGrid[slot.Index],
            SlotControl.Region.Equipment => Character != null ? Character.Equipment.Get((EquipmentSlot)slot.Index) : ItemStack.Empty,
            _ => ItemStack.Empty,
        };
    }

    /// <summary>
    /// Writes only inventory and crafting slots. Equipment and result changes go through EquipClick
    /// and TakeResult instead. Grid writes repaint straight away, because the grid has no change
    /// event.
    /// </summary>
    private void SetSlot(SlotControl slot, ItemStack stack)
    {
        switch (slot.Kind)
        {
            case SlotControl.Region.Inventory:
                _inventory.Set(slot.Index, stack);
                break;
            case SlotControl.Region.Crafting:
                _craftGrid[slot.Index] = stack;
                RefreshCrafting();
                break;
        }
    }

    /// <summary>
    /// Runs on each inventory Changed event, on Bind, on Open and after a recipe pick.
    /// </summary>
    private void RefreshInventory()
    {
        if (_inventory == null) return;
        // Sloty ręki pokazują czar, jeśli jest przypisany, a inaczej przedmiot.
        for (int i = 0; i < _hotbarSlots.Length; i++)
        {
            string spellKey = _inventory.GetSpell(i);
            if (!string.IsNullOrEmpty(spellKey))
            {
                var def = SpellDb.Get(spellKey);
                // A key that SpellDb cannot resolve still shows, with a "?" tag and a fallback
                // purple color.
                _hotbarSlots[i].ShowSpell(def?.Key, def?.Tag ?? "?", def?.IconColor ?? new Color(0.6f, 0.4f, 0.9f));
            }
            else
            {
                _hotbarSlots[i].SetStack(_inventory.Get(i));
            }
        }

        for (int i = 0; i < _mainSlots.Length; i++)
        {
            _mainSlots[i].SetStack(_inventory.Get(18 + i));
        }
        // Keeps the open recipe book's item counts in step with inventory changes.
        if (_recipeOverlay != null && _recipeOverlay.Visible) _recipePanel?.Refresh();
    }

    /// <summary>
    /// Repaints the grid, then matches the nine item ids in row-major order against RecipeBook. No
    /// match leaves an empty result.
    /// </summary>
    private void RefreshCrafting()
    {
        for (int i = 0; i < _craftSlots.Length; i++)
        {
            _craftSlots[i].SetStack(_craftGrid[i]);
        }
        var ids = new ItemId[9];
        for (int i = 0; i < 9; i++) ids[i] = _craftGrid[i].Id;
        Recipe recipe = RecipeBook.Match(ids);
        _currentResult = recipe != null ? recipe.Result : ItemStack.Empty;
        _resultSlot.SetStack(_currentResult);
    }

    // Duch trzymanego czaru albo przedmiotu; ukryty, gdy nic nie jest trzymane.
    private void UpdateHeldGhost()
    {
        // A held spell takes priority over the item stack for display. With neither, the ghost
        // hides.
        if (_heldSpell != null)
        {
            var def = SpellDb.Get(_heldSpell);
            _heldGhost.ShowSpell(def?.Key, def?.Tag ?? "?", def?.IconColor ?? new Color(0.6f, 0.4f, 0.9f));
            _heldGhost.Visible = true;
        }
        else
        {
            _heldGhost.SetStack(_held);
            _heldGhost.Visible = !_held.IsEmpty;
        }
    }

    /// <summary>
    /// Drops the Changed subscription so the inventory stops calling into a screen that has left
    /// the tree.
    /// </summary>
    public override void _ExitTree()
    {
        if (_inventory != null)
            _inventory.Changed -= RefreshInventory;
    }
}
