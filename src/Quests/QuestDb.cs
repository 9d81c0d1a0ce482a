/*
 * Stores quest definitions in a case-insensitive key map and in a list in registration order.
 * Re-registering a key replaces the definition and moves it to the end, so ForGiver yields it
 * last. Get returns null for a null or unknown key.
 */
using System;
using System.Collections.Generic;

namespace QubeQraft.Quests;

/// <summary>Zadania z danych (data/quests/*.json), po kluczu i po zleceniodawcy.</summary>
public static class QuestDb
{
    static readonly Dictionary<string, QuestDefinition> _byKey = new(StringComparer.OrdinalIgnoreCase);
    static readonly List<QuestDefinition> _ordered = new();

    public static void Register(QuestDefinition q)
    {
        if (q == null || string.IsNullOrEmpty(q.Key)) return;
        if (_byKey.TryGetValue(q.Key, out var old)) _ordered.Remove(old);
        _byKey[q.Key] = q;
        _ordered.Add(q);
    }

    public static void Clear()
    {
        _byKey.Clear();
        _ordered.Clear();
    }

    public static QuestDefinition Get(string key)
        => key != null && _byKey.TryGetValue(key, out var q) ? q : null;

    /// <summary>Zadania danego NPC w kolejności wczytania.</summary>
    public static IEnumerable<QuestDefinition> ForGiver(string giverKey)
    {
        // The iterator is lazy: it reads _ordered only while being enumerated, and the giver key
        // matches ignoring case. A null giverKey matches quests whose GiverNpc is null.
        foreach (var q in _ordered)
            if (string.Equals(q.GiverNpc, giverKey, StringComparison.OrdinalIgnoreCase)) yield return q;
    }
}
