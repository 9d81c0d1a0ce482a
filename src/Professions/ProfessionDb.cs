/*
 * Professions are kept in a case-insensitive key map and in a list in registration order.
 * Registering an existing key replaces its definition and moves it to the end of that order.
 * ForBlock and ForItem scan the list and return the first profession that lists the block name or
 * item, so the earlier-registered one wins when two professions list the same entry.
 */
using System;
using System.Collections.Generic;
using QubeQraft.Items;

namespace QubeQraft.Professions;

/// <summary>Profesje z danych, po kluczu; wyszukiwanie profesji po bloku i po przedmiocie.</summary>
public static class ProfessionDb
{
    static readonly Dictionary<string, ProfessionDefinition> _byKey = new(StringComparer.OrdinalIgnoreCase);
    static readonly List<ProfessionDefinition> _ordered = new();

    public static void Register(ProfessionDefinition p)
    {
        if (p == null || string.IsNullOrEmpty(p.Key)) return;
        // Removing the old definition keeps each key in _ordered once; otherwise All would still
        // yield the replaced profession.
        if (_byKey.TryGetValue(p.Key, out var old)) _ordered.Remove(old);
        _byKey[p.Key] = p;
        _ordered.Add(p);
    }

    public static void Clear()
    {
        _byKey.Clear();
        _ordered.Clear();
    }

    public static ProfessionDefinition Get(string key)
        => key != null && _byKey.TryGetValue(key, out var p) ? p : null;

    public static IEnumerable<ProfessionDefinition> All => _ordered;

    /// <summary>Profesja zbierająca dany blok (nazwa BlockId); null = żadna.</summary>
    public static ProfessionDefinition ForBlock(string blockEnumName)
    {
        // A profession with a null Blocks list is skipped.
        foreach (var p in _ordered)
            if (p.Blocks != null)
                foreach (string b in p.Blocks)
                    if (string.Equals(b, blockEnumName, StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    /// <summary>Profesja wytwarzająca dany przedmiot; null = żadna.</summary>
    public static ProfessionDefinition ForItem(ItemId id)
    {
        foreach (var p in _ordered)
            if (p.Items != null && p.Items.Contains(id)) return p;
        return null;
    }
}
