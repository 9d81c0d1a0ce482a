namespace QubeQraft.Character;

using System.Collections.Generic;

/// <summary>Definicja klasy postaci (data/classes/*.json).</summary>
public sealed class ClassDefinition
{
    public string Key;
    public string DisplayName;
    public string Role;
    /// <summary>Statystyki na poziomie 1 (klucze jak w CharacterStats, np. maxHealth, attack).</summary>
    public Dictionary<string, float> BaseStats;
    /// <summary>Przyrost statystyk na każdy poziom powyżej 1.</summary>
    public Dictionary<string, float> GrowthPerLevel;
    /// <summary>Mnożniki otrzymywanych obrażeń wg żywiołu (1 = bez zmian).</summary>
    public Dictionary<string, float> Resistances;
    public List<StartItem> StartingItems;
}

/// <summary>Rejestr klas (klucz bez względu na wielkość liter).</summary>
public static class ClassDb
{
    static readonly Dictionary<string, ClassDefinition> _byKey = new(System.StringComparer.OrdinalIgnoreCase);
    static readonly List<ClassDefinition> _ordered = new();

    public static void Register(ClassDefinition c)
    {
        if (c == null || string.IsNullOrEmpty(c.Key)) return;
        if (_byKey.TryGetValue(c.Key, out var old)) _ordered.Remove(old);
        _byKey[c.Key] = c;
        _ordered.Add(c);
    }

    public static void Clear()
    {
        _byKey.Clear();
        _ordered.Clear();
    }

    public static ClassDefinition Get(string key)
        => key != null && _byKey.TryGetValue(key, out var c) ? c : null;

    public static IReadOnlyList<ClassDefinition> All() => _ordered;
}
