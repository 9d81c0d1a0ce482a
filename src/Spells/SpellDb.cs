/*
 * Holds spells by case-insensitive key, plus a list in registration order that All exposes.
 */
namespace QubeQraft.Spells;

using System.Collections.Generic;

/// <summary>Rejestr czarów (klucz bez względu na wielkość liter).</summary>
public static class SpellDb
{
    static readonly Dictionary<string, SpellDefinition> _byKey = new(System.StringComparer.OrdinalIgnoreCase);
    static readonly List<SpellDefinition> _ordered = new();

    public static void Register(SpellDefinition s)
    {
        if (s == null || string.IsNullOrEmpty(s.Key)) return;
        // Registering a key again removes the old entry from the list and appends the new one, so
        // the spell moves to the end of All and appears there only once.
        if (_byKey.TryGetValue(s.Key, out var old)) _ordered.Remove(old);
        _byKey[s.Key] = s;
        _ordered.Add(s);
    }

    public static void Clear()
    {
        _byKey.Clear();
        _ordered.Clear();
    }

    /// <summary>Czar albo null (także dla klucza null).</summary>
    public static SpellDefinition Get(string key)
        => key != null && _byKey.TryGetValue(key, out var s) ? s : null;

    public static IEnumerable<SpellDefinition> All => _ordered;
}
