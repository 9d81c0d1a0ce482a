using System;
using System.Linq;
using Godot;
using QubeQraft.Audio;
using QubeQraft.Character;
using QubeQraft.Core;
using QubeQraft.Inventory;
using QubeQraft.Items;
using QubeQraft.World;

namespace QubeQraft.UI;

/// <summary>
/// Shop window with the NPC, trading both ways:
///  - LEFT: goods for sale up to a few levels above the player
///    (prices follow the NPC's multiplier and the reputation discount)
///  - RIGHT: sell any carried item, you get half the value; gold
///    is NOT an item, it lives in the wallet (CharacterStats).
/// All settlements go through the wallet / inventory.
/// </summary>
public partial class ShopScreen : Control
{
    private readonly Inventory.Inventory _inv;
    private readonly CharacterStats _character;
    private readonly Action _onChanged;
    private readonly NpcDefinition _npc;
    private Label _goldLabel;
    /// <summary>Can you sell items to this NPC?</summary>
    private bool CanSellBack => _npc?.Buys ?? true;

    public event Action Closed;

    /// <summary>
    /// npc may be null, giving a generic merchant with multiplier 1, no discount, all items and
    /// buy-back enabled.
    /// </summary>
    public ShopScreen(Inventory.Inventory inv, CharacterStats character, Action onChanged,
        NpcDefinition npc = null)
    {
        _inv = inv;
        _character = character;
        _onChanged = onChanged;
        _npc = npc;
    }

    // the buy price - the NPC's own multiplier stacks with the reputation discount
    private int BuyPrice(ItemType t) =>
        Mathf.Max(1, Mathf.RoundToInt(t.ShopValue * (_npc?.PriceMult ?? 1f)
                                       * (1f - (_character?.NpcDiscount(_npc?.Key) ?? 0f))));
    private VBoxContainer _sellList;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();

        // The dim layer also stops mouse input from reaching the world behind the modal.
        var dim = new ColorRect { Color = new Color(0.04f, 0.04f, 0.06f, 0.85f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var panel = new PanelContainer
        {
            AnchorLeft = 0.5f,
            AnchorTop = 0.5f,
            AnchorRight = 0.5f,
            AnchorBottom = 0.5f,
            OffsetLeft = -550,
            OffsetTop = -280,
            OffsetRight = 550,
            OffsetBottom = 280
        };
        // Fixed 1100 by 560 design size centred on the anchor; clamping keeps it inside smaller
        // viewports.
        UiTheme.ClampToViewport(panel);
        panel.AddThemeStyleboxOverride("panel",
            UiTheme.Panel(UiTheme.WoodPanel, UiTheme.Gold, 3, 8));
        AddChild(panel);

        UiTheme.ClampModal(panel, 1100, 560);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 8);
        panel.AddChild(vbox);

        var header = new HBoxContainer();
        vbox.AddChild(header);
        var title = new Label { Text = _npc?.DisplayName ?? "Kupiec", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        title.AddThemeFontSizeOverride("font_size", 22);
        header.AddChild(title);
        _goldLabel = new Label { HorizontalAlignment = HorizontalAlignment.Right };
        _goldLabel.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.3f));
        header.AddChild(_goldLabel);

        // Kup / Sprzedaj in two columns - both visible at once
        var section = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        section.AddThemeConstantOverride("separation", 12);
        vbox.AddChild(section);
        section.AddChild(BuildColumn("Kup", BuildBuyList()));
        // With no sell column _sellList stays null, which RefreshSellList relies on to do nothing.
        if (CanSellBack)
        {
            _sellList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            _sellList.AddThemeConstantOverride("separation", 2);
            section.AddChild(BuildColumn("Sprzedaj (½ ceny)", _sellList));
            RefreshSellList();
        }

        var closeBtn = new Button { Text = "Zamknij" };
        closeBtn.Pressed += () => Closed?.Invoke();
        vbox.AddChild(closeBtn);

        // live refresh on inventory changes (loot mid-window)
        if (_inv != null) _inv.Changed += OnInventoryChanged;
        RefreshGold();
        UiNav.FocusFirst(this); // pad focus goes straight into the list
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // accept presses the focused control; cancel closes the window
        if (e.IsActionPressed("ui_accept") && UiNav.TryAccept(GetViewport(), e))
            AcceptEvent();
        else if (e.IsActionPressed("ui_cancel"))
        {
            Closed?.Invoke();
            AcceptEvent();
        }
    }

    public override void _ExitTree()
    {
        // Without this the inventory keeps a reference to this screen and its handler would touch
        // freed labels.
        if (_inv != null) _inv.Changed -= OnInventoryChanged;
    }

    private void OnInventoryChanged()
    {
        RefreshSellList();
        RefreshGold();
    }

    // a titled column: static heading + scroll area holding the rows
    private static Control BuildColumn(string heading, Control body)
    {
        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var head = new Label { Text = heading, HorizontalAlignment = HorizontalAlignment.Center };
        head.AddThemeColorOverride("font_color", new Color(0.8f, 0.85f, 0.95f));
        col.AddChild(head);
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scroll.AddChild(body);
        col.AddChild(scroll);
        return col;
    }

    private VBoxContainer BuildBuyList()
    {
        var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", 2);

        // only goods the player's level comfortably uses, cheapest first.
        // 5 levels of margin, not a hard wall - the shelf still GROWS with the
        // character (at L20 everything up to L25 shows).
        int maxLevel = (_character?.Level ?? 1) + 5;
        // The buy list is built once in _Ready; level or reputation changes while the window is
        // open do not reshuffle it or update its prices.
        foreach (var t in ItemsDb.All()
                     .Where(t => t is not null && t.Id != 0
                                 && (_npc?.SellsItem(t) ?? true)  // NPC filter
                                 && t.RequiredLevel <= maxLevel)
                     .OrderBy(t => t.ShopValue).ThenBy(t => t.Name))
        {
            var item = t;
            // Copying into a local gives each button its own item to buy.
            list.AddChild(Row(t.Name, Rarities.Color(t.Rarity), BuyPrice(t), "Kup", () => TryBuy(item)));
        }
        return list;
    }

    // every carried stack, one row per slot - each click sells one item
    private void RefreshSellList()
    {
        if (_sellList == null || _inv == null) return;
        // QueueFree defers removal, so old rows linger until the frame ends while new rows are
        // appended after them.
        foreach (Node c in _sellList.GetChildren()) c.QueueFree();
        // Walks slots 0 to 44 by index; the slot number captured per row is what TrySell consumes,
        // not the item type.
        for (int i = 0; i < 45; i++)
        {
            var s = _inv.Get(i);
            var t = s.Type;
            // Empty slots, zero counts and NoSell items get no row, so they cannot be sold here.
            if (t is null || s.Count <= 0 || t.NoSell) continue; // NoSell items stay off the list
            // Same formula as TrySell, so the listed price is what the sale pays.
            int sell = Mathf.Max(1, t.ShopValue / 2);
            int slot = i;
            _sellList.AddChild(Row(t.Name, Rarities.Color(t.Rarity), sell, "Sprzedaj", () => TrySell(slot, t), s.Count));
        }
    }

    private HBoxContainer Row(string text, Color nameColor, int price, string action, Action onClick, int count = 0)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        var fmt = text;
        var l = new Label { Text = fmt, SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, TooltipText = fmt, MouseFilter = MouseFilterEnum.Pass };
        l.AddThemeColorOverride("font_color", nameColor);
        row.AddChild(l);
        if (count > 1)
        {
            var c = new Label { Text = $"x{count}" };
            c.AddThemeColorOverride("font_color", nameColor);
            row.AddChild(c);
        }
        var p = new Label { Text = $"{price} G", CustomMinimumSize = new Vector2(70, 0), HorizontalAlignment = HorizontalAlignment.Right };
        p.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.3f));
        row.AddChild(p);
        var btn = new Button { Text = action, CustomMinimumSize = new Vector2(64, 36) };
        btn.Pressed += () => onClick();
        row.AddChild(btn);
        return row;
    }

    private void TryBuy(ItemType t)
    {
        if (_character == null || _inv == null) return;
        // Price is recomputed at click time, so a reputation gain since the row was built lowers
        // what is charged even though the row label still shows the old price.
        int price = BuyPrice(t);
        if (!_character.TrySpend("gold", price))
        {
            SoundManager.Instance?.Play(SoundManager.Sfx.UiError); // cannot afford
            RefreshGold(Loc.T("za mało złota"));
            return;
        }
        // Gold is taken before the add; a nonzero return means some of the stack did not fit, so
        // the full price goes back and no reputation is granted.
        if (_inv.Add(ItemStack.Of(t.Id, 1)) > 0)
        {
            _character.AddCurrency("gold", price); // inventory full - refund
            SoundManager.Instance?.Play(SoundManager.Sfx.UiError);
            RefreshGold(Loc.T("plecak pełny"));
            return;
        }
        _onChanged?.Invoke();
        // Reputation grows by one trade only after a completed purchase, never on a refused one.
        _character.AddNpcRep(_npc?.Key); // trading builds the relationship
        SoundManager.Instance?.Play(SoundManager.Sfx.Pickup);
        RefreshGold(Loc.T("kupiono: {0}").Replace("{0}", t.Name));
    }

    private void TrySell(int slot, ItemType t)
    {
        if (_character == null || _inv == null) return;
        // The slot is consumed first and gold paid only on success, so a stale row whose slot was
        // emptied by other code pays nothing.
        if (!_inv.ConsumeOne(slot)) return;
        // Must match the figure shown in RefreshSellList; integer halving floors, e.g. value 7
        // pays 3, and anything worth 0 or 1 still pays 1.
        int price = Mathf.Max(1, t.ShopValue / 2); // sell back at half
        _character.AddCurrency("gold", price);
        _onChanged?.Invoke();
        _character.AddNpcRep(_npc?.Key); // trading builds the relationship
        SoundManager.Instance?.Play(SoundManager.Sfx.Pickup);
        RefreshGold(Loc.T("sprzedano: {0}").Replace("{0}", t.Name));
    }

    private void RefreshGold(string note = null)
    {
        // Guards calls that arrive before _Ready has created the label.
        if (_goldLabel == null) return;
        long gold = _character?.Balance("gold") ?? 0;
        // show the reputation building with this NPC if there is one
        string rep = "";
        // Reputation text appears only when there is an NPC with a key; a plain merchant shows
        // gold alone.
        if (_npc?.Key != null && _character != null)
        {
            float disc = _character.NpcDiscount(_npc.Key);
            // Percent is the discount times 100 rounded to a whole number, e.g. 0.125 shows as
            // 13%.
            rep = disc > 0
                ? Loc.T("   ·   Reputacja: {0} (zniżka {1}%)")
                    .Replace("{0}", _character.NpcRepLevel(_npc.Key).ToString())
                    .Replace("{1}", (disc * 100f).ToString("0"))
                : Loc.T("   ·   Reputacja: {0}").Replace("{0}", _character.NpcRepLevel(_npc.Key).ToString());
        }
        _goldLabel.Text = (note == null ? Loc.T("Złoto: {0}").Replace("{0}", gold.ToString())
                                        : Loc.T("Złoto: {0}   ({1})").Replace("{0}", gold.ToString()).Replace("{1}", note))
                          + rep;
    }
}
