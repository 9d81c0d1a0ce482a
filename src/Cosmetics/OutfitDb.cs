namespace QubeQraft.Cosmetics;

using System.Collections.Generic;

/// <summary>Rejestr strojów. Default = wpis "default" albo pierwszy wczytany.</summary>
public static class OutfitDb
{
    static readonly Dictionary<string, OutfitDefinition> _byKey = new(System.StringComparer.OrdinalIgnoreCase);
    static readonly List<OutfitDefinition> _ordered = new();

    public static void Register(OutfitDefinition o)
    {
        if (o == null || string.IsNullOrEmpty(o.Key)) return;
        // Keys compare case-insensitively. Re-registering a key replaces the entry and moves it to
        // the end of the order, which can change the first-loaded fallback in Default.
        if (_byKey.TryGetValue(o.Key, out var old)) _ordered.Remove(old);
        _byKey[o.Key] = o;
        _ordered.Add(o);
    }

    public static void Clear()
    {
        _byKey.Clear();
        _ordered.Clear();
    }

    public static OutfitDefinition Get(string key)
        => key != null && _byKey.TryGetValue(key, out var o) ? o : null;

    public static OutfitDefinition Default()
        => Get("default") ?? (_ordered.Count > 0 ? _ordered[0] : null);

    public static IEnumerable<OutfitDefinition> All() => _ordered;
}
