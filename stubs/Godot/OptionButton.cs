// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A list of (text, id) items; selecting one shows its text on the button. No popup opens here:
// a user's choice is Select(idx) followed by EmitSignal(SignalName.ItemSelected, idx).
using System.Collections.Generic;

namespace Godot;

public partial class OptionButton : Button
{
    public new class SignalName : Button.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }

    public delegate void ItemSelectedEventHandler(long index);

    public event ItemSelectedEventHandler? ItemSelected;

    private readonly List<(string text, int id)> _items = new();
    private int _selected = -1;

    public OptionButton() { }

    public int ItemCount => _items.Count;

    public int Selected
    {
        get => _selected;
        set => Select(value);
    }

    // Without an id the item's index is its id; the first item added becomes the selected one.
    public void AddItem(string label, int id = -1)
    {
        _items.Add((label, id == -1 ? _items.Count : id));
        if (_items.Count == 1) Select(0);
    }

    public void Clear()
    {
        _items.Clear();
        Select(-1);
    }

    public void Select(int idx)
    {
        if (idx < -1 || idx >= _items.Count)
        {
            GD.PushError($"Index p_idx = {idx} is out of bounds (items = {_items.Count}).");
            return;
        }
        _selected = idx;
        Text = idx == -1 ? "" : _items[idx].text;
    }

    public int GetItemId(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].id : -1;
}
