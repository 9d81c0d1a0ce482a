namespace QubeQraft.Mobs;

using System.Collections.Generic;

/// <summary>
/// Rejestr stworów. Kolejność (Ordered) jest posortowana po kluczu, więc host i klient mają te
/// same indeksy (indeks idzie siecią jako "kind").
/// </summary>
public static class MonsterDb
{
    static readonly Dictionary<string, MonsterDefinition> _byKey = new(System.StringComparer.OrdinalIgnoreCase);
    static readonly List<MonsterDefinition> _ordered = new();

    public static void Register(MonsterDefinition m)
    {
        if (m == null || string.IsNullOrEmpty(m.Key)) return;
        if (_byKey.TryGetValue(m.Key, out var old)) _ordered.Remove(old);
        _byKey[m.Key] = m;
        _ordered.Add(m);
        _ordered.Sort((a, b) => string.CompareOrdinal(a.Key.ToLowerInvariant(), b.Key.ToLowerInvariant()));
    }

    public static void Clear()
    {
        _byKey.Clear();
        _ordered.Clear();
    }

    public static IReadOnlyList<MonsterDefinition> Ordered => _ordered;

    public static MonsterDefinition Get(string key)
        => key != null && _byKey.TryGetValue(key, out var m) ? m : null;

    public static MonsterDefinition ByIndex(int index)
        => index >= 0 && index < _ordered.Count ? _ordered[index] : null;

    /// <summary>Indeks w Ordered; −1 dla nieznanego klucza (np. "_fallback").</summary>
    public static int IndexOf(string key)
    {
        var m = Get(key);
        return m == null ? -1 : _ordered.IndexOf(m);
    }

    /// <summary>
    /// Losowanie ważone SpawnWeight spośród stworów pasujących do biomu (null = każdy) i odległości
    /// od spawnu (ujemna = bez filtra). Null, gdy nic nie pasuje.
    /// </summary>
    public static MonsterDefinition WeightedRandom(System.Random rng, string biome = null, float distFromSpawn = -1f)
    {
        float total = 0f;
        var pool = new List<MonsterDefinition>();
        foreach (var m in _ordered)
        {
            if (m.SpawnWeight <= 0f) continue;
            if (biome != null && m.Biomes != null && m.Biomes.Count > 0
                && !m.Biomes.Exists(b => string.Equals(b, biome, System.StringComparison.OrdinalIgnoreCase)))
                continue;
            if (distFromSpawn >= 0f)
            {
                if (m.MinDistance > 0f && distFromSpawn < m.MinDistance) continue;
                if (m.MaxDistance > 0f && distFromSpawn > m.MaxDistance) continue;
            }
            pool.Add(m);
            total += m.SpawnWeight;
        }
        if (pool.Count == 0) return null;
        double roll = rng.NextDouble() * total;
        foreach (var m in pool)
        {
            roll -= m.SpawnWeight;
            if (roll < 0) return m;
        }
        return pool[pool.Count - 1];
    }
}
