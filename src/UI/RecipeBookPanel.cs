/*
 * Shows every recipe in the recipe book as an icon button in a scrolling grid, dimmed or filtered
 * by whether the current inventory covers its ingredients. The constructor builds the whole tree
 * at once: header, filter toggle, count label, then one button per recipe, and it ends with a
 * Refresh. Button states, tooltips and the count are recomputed only in Refresh, so the owner must
 * call it whenever the inventory changes; the filter toggle also calls it. FitToViewport resizes
 * the grid when the window size changes.
 */
using System.Collections.Generic;
using System.Text;
using Godot;
using QubeQraft.Crafting;
using QubeQraft.Items;

namespace QubeQraft.UI;

/// <summary>
/// Recipe book: every recipe as a button with its icon. Hovering a button tells how it
/// is made — the ingredients and how many of each the inventory has — and clicking it
/// hands the recipe to the caller.
/// </summary>
public sealed partial class RecipeBookPanel : VBoxContainer
{
    private const int IconSize = 46;

    /// <summary>
    /// An alpha of 0.32 fades the buttons for recipes that can't be made yet.
    /// </summary>
    private static readonly Color Dim = new(1f, 1f, 1f, 0.32f);

    private readonly System.Func<QubeQraft.Items.ItemId, int> _available;
    private readonly System.Action<Recipe> _onPick;
    private GridContainer _grid = null!;
    private ScrollContainer _scroll = null!;
    private Button _filterBtn = null!;
    private Label _countLabel = null!;
    private bool _craftableOnly;
    private int _cols = 6;
    /// <summary>
    /// Each recipe is paired with its button in RecipeBook.All order, so Refresh can re-evaluate
    /// them without rebuilding the grid.
    /// </summary>
    private readonly List<(Recipe recipe, Button button)> _entries = new();

    /// <summary>
    /// <paramref name="available"/> answers "how many of this item is in the inventory
    /// now" (to colour buttons and to fill the tooltip); <paramref name="onPick"/> is
    /// called when a recipe is clicked.
    /// </summary>
    public RecipeBookPanel(System.Func<QubeQraft.Items.ItemId, int> available, System.Action<Recipe> onPick)
    {
        // If no counter is given, every item counts as 0 and every recipe looks uncraftable;
        // onPick may be null, and then clicks do nothing.
        _available = available ?? (_ => 0);
        _onPick = onPick;
        Build();
    }

    private void Build()
    {
        AddThemeConstantOverride("separation", 6);
        // Each column takes 52 pixels, the 46-pixel icon plus 6 of separation; six columns give a
        // width of 338.
        CustomMinimumSize = new Vector2(_cols * 52 + 26, 0);

        HBoxContainer head = new();
        head.AddThemeConstantOverride("separation", 8);
        head.Alignment = BoxContainer.AlignmentMode.Center;
        Label title = new() { Text = "Receptury", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeColorOverride("font_color", UiTheme.Gold);
        title.AddThemeFontSizeOverride("font_size", 20);
        head.AddChild(title);
        AddChild(head);

        _filterBtn = new Button { Text = "Tylko dostępne", ToggleMode = true, FocusMode = FocusModeEnum.None };
        _filterBtn.Toggled += on =>
        {
            _craftableOnly = on;
            _filterBtn.Text = on ? "Pokaż wszystkie" : "Tylko dostępne";
            Refresh();
        };
        AddChild(_filterBtn);

        _countLabel = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _countLabel.AddThemeColorOverride("font_color", UiTheme.ParchmentDim);
        _countLabel.AddThemeFontSizeOverride("font_size", 13);
        AddChild(_countLabel);

        _scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _scroll.CustomMinimumSize = new Vector2(0, 420);
        AddChild(_scroll);

        _grid = new GridContainer { Columns = _cols };
        _grid.AddThemeConstantOverride("h_separation", 6);
        _grid.AddThemeConstantOverride("v_separation", 6);
        _grid.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _scroll.AddChild(_grid);

        BuildEntries();
    }

    public override void _Ready()
    {
        GetViewport().SizeChanged += FitToViewport;
        FitToViewport();
    }

    /// <summary>
    /// There is one column per 140 pixels of viewport width, kept between 5 and 8: 1280 wide gives
    /// 9, capped to 8, and 800 wide gives 5. The scroll area gets 52% of the height, kept between
    /// 260 and 980, so 720 high gives about 374.
    /// </summary>
    private void FitToViewport()
    {
        Vector2 vp = GetViewportRect().Size;
        int cols = Mathf.Clamp((int)(vp.X / 140f), 5, 8);
        if (_grid != null && cols != _cols)
        {
            _cols = cols;
            _grid.Columns = cols;
        }

        CustomMinimumSize = new Vector2(_cols * 52 + 26, 0);
        if (_scroll != null)
        {
            _scroll.CustomMinimumSize = new Vector2(0, Mathf.Clamp(vp.Y * 0.52f, 260f, 980f));
        }
    }

    private void BuildEntries()
    {
        foreach (Recipe recipe in RecipeBook.All)
        {
            // A result that carries its own item type wins over a lookup by id; if there is
            // neither, the button has no icon.
            ItemType? output = recipe.Result.Type ?? ItemsDb.Get(recipe.Result.Id);
            Button btn = new()
            {
                FocusMode = FocusModeEnum.None,
                ExpandIcon = true,
                Icon = output != null ? ItemIcons.For(output) : null,
                IconAlignment = HorizontalAlignment.Center,
                CustomMinimumSize = new Vector2(IconSize, IconSize),
            };
            // The handler closes over this recipe, so each button reports its own recipe.
            Recipe captured = recipe;
            btn.Pressed += () => _onPick?.Invoke(captured);
            _entries.Add((recipe, btn));
            _grid.AddChild(btn);
        }

        Refresh();
    }

    /// <summary>
    /// Re-evaluates every entry against the current inventory: can it be crafted right
    /// now, what does the tooltip say.
    /// </summary>
    public void Refresh()
    {
        // The count covers every entry, hidden ones included, so it stays the same when the filter
        // is toggled.
        int craftable = 0;
        foreach ((Recipe recipe, Button button) in _entries)
        {
            bool can = CanCraft(recipe);
            if (can) craftable++;
            // With the filter on, uncraftable recipes are hidden; otherwise they stay visible but
            // dimmed.
            button.Visible = !_craftableOnly || can;
            button.Modulate = can ? Colors.White : Dim;
            button.TooltipText = BuildTooltip(recipe, can);
        }

        if (_countLabel != null)
        {
            _countLabel.Text = $"Można zrobić teraz: {craftable} / {_entries.Count}";
        }
    }

    /// <summary>
    /// A recipe is craftable when the inventory holds at least the required total of each
    /// ingredient; a recipe with no requirements is always craftable.
    /// </summary>
    private bool CanCraft(Recipe r)
    {
        foreach (var kv in RecipeBook.RequiredCounts(r))
        {
            if (_available(kv.Key) < kv.Value)
            {
                return false;
            }
        }

        return true;
    }

    private string BuildTooltip(Recipe r, bool can)
    {
        ItemType? output = r.Result.Type ?? QubeQraft.Items.ItemsDb.Get(r.Result.Id);
        StringBuilder sb = new();
        sb.Append(output?.Name ?? r.Result.Id.ToString());
        // The output count appears only when a craft yields more than one item.
        if (r.Result.Count > 1)
        {
            sb.Append($" ×{r.Result.Count}");
        }

        sb.Append(can ? "\n✓ Można zrobić — kliknij, aby ułożyć" : "\n✗ Brak składników");
        sb.Append("\nSkładniki:");
        foreach (var kv in RecipeBook.RequiredCounts(r))
        {
            ItemType? it = QubeQraft.Items.ItemsDb.Get(kv.Key);
            int have = _available(kv.Key);
            // With 4 held and 2 needed, the line starts with a check mark and ends in 4/2; an id
            // with no item entry is shown as the id itself.
            sb.Append($"\n  {(have >= kv.Value ? "✓" : "✗")} {it?.Name ?? kv.Key.ToString()}  {have}/{kv.Value}");
        }

        return sb.ToString();
    }
}
