// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A list of text items with a selection. Select() raises nothing; a user's click is
// EmitSignal(SignalName.ItemSelected, idx) (or MultiSelected, idx, selected in multi mode).
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class ItemList : Control
{

    public enum SelectModeEnum : long { Single = 0, Multi = 1, Toggle = 2 }

    public delegate void ItemSelectedEventHandler(long index);
    public delegate void MultiSelectedEventHandler(long index, bool selected);

    public event ItemSelectedEventHandler? ItemSelected;
    public event MultiSelectedEventHandler? MultiSelected;

    private readonly List<(string text, bool selected)> _items = new();

    public ItemList()
    {
        FocusMode = FocusModeEnum.All;
    }

    public SelectModeEnum SelectMode { get; set; }

    public int ItemCount => _items.Count;

    public int AddItem(string text, Texture2D? icon = null, bool selectable = true)
    {
        _items.Add((text, false));
        QueueRedraw();
        return _items.Count - 1;
    }

    public void Clear()
    {
        _items.Clear();
        QueueRedraw();
    }

    // In single mode, or when asked, the other items are deselected.
    public void Select(int idx, bool single = true)
    {
        if (idx < 0 || idx >= _items.Count)
        {
            GD.PushError($"Index p_idx = {idx} is out of bounds (items = {_items.Count}).");
            return;
        }
        if (single || SelectMode == SelectModeEnum.Single)
            for (int i = 0; i < _items.Count; i++) _items[i] = (_items[i].text, false);
        _items[idx] = (_items[idx].text, true);
        QueueRedraw();
    }

    public int[] GetSelectedItems() => Enumerable.Range(0, _items.Count).Where(i => _items[i].selected).ToArray();
}
