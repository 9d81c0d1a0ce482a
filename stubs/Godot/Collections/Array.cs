// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Godot.Collections.Array is a list of Variants; Array<T> is a typed view that shares its storage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections;

internal interface IGenericGodotArray
{
    Array Underlying { get; }
}

public sealed class Array : IList<Variant>, IReadOnlyList<Variant>, IDisposable
{
    private readonly List<Variant> _items;

    public Array() { _items = new List<Variant>(); }
    public Array(IEnumerable<Variant> collection) { _items = new List<Variant>(collection); }
    public Array(Variant[] array) { _items = new List<Variant>(array); }

    internal Variant[] ToVariantArray() => _items.ToArray();

    public Variant this[int index]
    {
        get => _items[index];
        set { _items[index] = value; }
    }

    public int Count => _items.Count;
    /// <summary>
    /// Always false in this stub. In Godot it reports whether MakeReadOnly was called on the array.
    /// </summary>
    public bool IsReadOnly => false;

    /// <summary>
    /// The body is empty here. Godot's Dispose frees the native array data.
    /// </summary>
    public void Dispose() { }

    public Array Duplicate(bool deep = false)
    {
        if (!deep) return new Array(_items);
        return new Array(_items.Select(v => v.Obj switch
        {
            Array a => (Variant)a.Duplicate(true),
            Dictionary d => (Variant)d.Duplicate(true),
            _ => v,
        }));
    }

    public Error Resize(int newSize)
    {
        if (newSize < 0) return Error.InvalidParameter;
        if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
        while (_items.Count < newSize) _items.Add(default);
        return Error.Ok;
    }

    public void Add(Variant item) { _items.Add(item); }

    public bool Contains(Variant item) => _items.Contains(item);
    public void Clear() { _items.Clear(); }
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) { _items.Insert(index, item); }
    public bool Remove(Variant item) { return _items.Remove(item); }
    public void RemoveAt(int index) { _items.RemoveAt(index); }
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => "[" + string.Join(", ", _items.Select(v => v.AsString())) + "]";

}

public sealed class Array<T> : IList<T>, IReadOnlyList<T>, IGenericGodotArray
{
    private readonly Array _underlying;

    Array IGenericGodotArray.Underlying => _underlying;

    public Array() { _underlying = new Array(); }
    public Array(IEnumerable<T> collection) : this() { AddRange(collection); }
    public Array(T[] array) : this((IEnumerable<T>)array) { }

    private static Variant In(T item) => Variant.From(item);
    private static T Out(Variant v) => v.As<T>();

    public T this[int index]
    {
        get => Out(_underlying[index]);
        set => _underlying[index] = In(value);
    }

    public int Count => _underlying.Count;
    public bool IsReadOnly => _underlying.IsReadOnly;

    public int IndexOf(T item) => _underlying.IndexOf(In(item));
    public void Insert(int index, T item) => _underlying.Insert(index, In(item));
    public void RemoveAt(int index) => _underlying.RemoveAt(index);
    public void Add(T item) => _underlying.Add(In(item));

    public void AddRange(IEnumerable<T> collection)
    {
        foreach (var x in collection) Add(x);
    }

    public void Clear() => _underlying.Clear();
    public bool Contains(T item) => _underlying.Contains(In(item));

    public void CopyTo(T[] array, int arrayIndex)
    {
        for (int i = 0; i < Count; i++) array[arrayIndex + i] = this[i];
    }

    public bool Remove(T item) => _underlying.Remove(In(item));

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = 0; i < _underlying.Count; i++) yield return Out(_underlying[i]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => _underlying.ToString();

}
