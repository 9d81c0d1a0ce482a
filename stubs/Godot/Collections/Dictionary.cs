// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Godot.Collections.Dictionary keeps insertion order, keys and values are Variants;
// Dictionary<TKey, TValue> is a typed view that shares its storage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections;

internal interface IGenericGodotDictionary
{
    Dictionary Underlying { get; }
}

public sealed class Dictionary : IDictionary<Variant, Variant>, IReadOnlyDictionary<Variant, Variant>, IDisposable
{
    private readonly OrderedDictionary<Variant, Variant> _map = new();

    public Dictionary() { }

    public ICollection<Variant> Keys => _map.Keys.ToList();
    public ICollection<Variant> Values => _map.Values.ToList();
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => Keys;
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => Values;

    public Variant this[Variant key]
    {
        get => _map.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The given key '{key}' was not present in the dictionary.");
        set { _map[key] = value; }
    }

    public int Count => _map.Count;
    /// <summary>
    /// Always false in this stub. In Godot it reports whether MakeReadOnly was called on the
    /// dictionary.
    /// </summary>
    public bool IsReadOnly => false;

    /// <summary>
    /// The body is empty here. Godot's Dispose frees the native dictionary data.
    /// </summary>
    public void Dispose() { }

    public Dictionary Duplicate(bool deep = false)
    {
        var copy = new Dictionary();
        foreach (var kv in _map)
        {
            var v = kv.Value;
            if (deep)
                v = v.Obj switch { Array a => a.Duplicate(true), Dictionary d => d.Duplicate(true), _ => v };
            copy._map[kv.Key] = v;
        }
        return copy;
    }

    public void Add(Variant key, Variant value)
    {
        if (_map.ContainsKey(key)) throw new ArgumentException("An element with the same key already exists.", nameof(key));
        _map[key] = value;
    }

    public void Clear() { _map.Clear(); }
    public bool ContainsKey(Variant key) => _map.ContainsKey(key);
    public bool Remove(Variant key) { return _map.Remove(key); }
    public bool TryGetValue(Variant key, out Variant value) => _map.TryGetValue(key, out value);

    void ICollection<KeyValuePair<Variant, Variant>>.Add(KeyValuePair<Variant, Variant> item) => Add(item.Key, item.Value);
    bool ICollection<KeyValuePair<Variant, Variant>>.Contains(KeyValuePair<Variant, Variant> item) =>
        _map.TryGetValue(item.Key, out var v) && v.Equals(item.Value);
    void ICollection<KeyValuePair<Variant, Variant>>.CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) =>
        ((ICollection<KeyValuePair<Variant, Variant>>)_map).CopyTo(array, arrayIndex);
    /// <summary>
    /// Removes the key whatever value it holds. Godot removes the pair only when the stored value
    /// equals the given one.
    /// </summary>
    bool ICollection<KeyValuePair<Variant, Variant>>.Remove(KeyValuePair<Variant, Variant> item) => Remove(item.Key);

    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _map.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() =>
        "{ " + string.Join(", ", _map.Select(kv => kv.Key.AsString() + ": " + kv.Value.AsString())) + " }";
}

public sealed class Dictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>, IGenericGodotDictionary
{
    private readonly Dictionary _underlying;

    Dictionary IGenericGodotDictionary.Underlying => _underlying;

    public Dictionary() { _underlying = new Dictionary(); }

    private static Variant In<T>(T x) => Variant.From(x);

    public TValue this[TKey key]
    {
        get => _underlying[In(key)].As<TValue>();
        set => _underlying[In(key)] = In(value);
    }

    public ICollection<TKey> Keys => _underlying.Keys.Select(k => k.As<TKey>()).ToList();
    public ICollection<TValue> Values => _underlying.Values.Select(v => v.As<TValue>()).ToList();
    IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => Keys;
    IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Values;

    public int Count => _underlying.Count;
    public bool IsReadOnly => _underlying.IsReadOnly;

    public void Add(TKey key, TValue value) => _underlying.Add(In(key), In(value));
    public bool ContainsKey(TKey key) => _underlying.ContainsKey(In(key));
    public bool Remove(TKey key) => _underlying.Remove(In(key));

    public bool TryGetValue(TKey key, out TValue value)
    {
        if (_underlying.TryGetValue(In(key), out var v))
        {
            value = v.As<TValue>();
            return true;
        }
        value = default!;
        return false;
    }

    public void Clear() => _underlying.Clear();

    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
    bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) =>
        TryGetValue(item.Key, out var v) && EqualityComparer<TValue>.Default.Equals(v, item.Value);
    void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
        foreach (var kv in this) array[arrayIndex++] = kv;
    }
    /// <summary>
    /// Like the untyped version, this removes by key alone, without the value comparison Godot
    /// makes.
    /// </summary>
    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) => Remove(item.Key);

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        foreach (var kv in _underlying)
            yield return new KeyValuePair<TKey, TValue>(kv.Key.As<TKey>(), kv.Value.As<TValue>());
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => _underlying.ToString();

}
