namespace QubeQraft.Economy;

using System.Collections.Generic;

/// <summary>
/// Definicja jednej waluty (gold, marks itp.).
/// Walutę definiujesz w data/currencies/*.json — kod nie wymaga zmian.
/// </summary>
public sealed class CurrencyDefinition
{
    public string Key;
    public string DisplayName;
    public string Symbol;
    /// <summary>RGBA 0..1.</summary>
    public float[] Color;
    /// <summary>True = waluta premium.</summary>
    public bool Premium;
    public int SortOrder;
    public string Description;
}

/// <summary>
/// Rejestr walut (slownik Key → Definition). Dane ladowane z
/// data/currencies/*.json przez CurrencyRegistry.
/// </summary>
public static class CurrencyDb
{
    /// <summary>
    /// Keys are matched case-insensitively, so "Gold" and "gold" name the same currency.
    /// </summary>
    static readonly Dictionary<string, CurrencyDefinition> _byKey
        = new Dictionary<string, CurrencyDefinition>(System.StringComparer.OrdinalIgnoreCase);
    static readonly List<CurrencyDefinition> _ordered = new List<CurrencyDefinition>();

    public static void Register(CurrencyDefinition c)
    {
        if (c == null || string.IsNullOrEmpty(c.Key)) return;
        _byKey[c.Key] = c;
        // This removal is case-sensitive, unlike _byKey, so re-registering with a different case
        // can leave a duplicate in the ordered list.
        _ordered.RemoveAll(x => x.Key == c.Key);
        _ordered.Add(c);
        // The list is sorted again on every register so that All() always returns entries in
        // SortOrder order.
        _ordered.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
    }

    public static void Clear()
    {
        _byKey.Clear();
        _ordered.Clear();
    }

    public static CurrencyDefinition Get(string key)
    {
        if (key == null) return null;
        return _byKey.TryGetValue(key, out var c) ? c : null;
    }

    /// <summary>Wszystkie waluty w kolejności SortOrder.</summary>
    public static IReadOnlyList<CurrencyDefinition> All() => _ordered;
}
