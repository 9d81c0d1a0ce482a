namespace QubeQraft.Character;

using System.Collections.Generic;

/// <summary>Węzeł drzewka umiejętności (data/skilltrees/trees.json).</summary>
public sealed class SkillNode
{
    public string Key;
    public string ClassKey;
    public string Name;
    public int Tier = 1;
    /// <summary>Koszt w punktach umiejętności: -1 = darmo, 0 = równy tierowi.</summary>
    public int Cost;
    public string Description;
    /// <summary>Premie do statystyk po odblokowaniu (klucze jak w CharacterStats).</summary>
    public Dictionary<string, float> Bonuses;
    public List<string> Prerequisites;
    /// <summary>Stary zapis pojedynczego wymagania.</summary>
    public string Prereq;
    /// <summary>Czar, którego węzeł uczy.</summary>
    public string UnlockSpell;

    /// <summary>Faktyczny koszt w punktach (0 = darmo).</summary>
    public int PointCost => Cost < 0 ? 0 : Cost == 0 ? System.Math.Max(1, Tier) : Cost;

    /// <summary>Wymagane węzły (lista i stary pojedynczy zapis razem).</summary>
    public IEnumerable<string> AllPrerequisites()
    {
        if (Prerequisites != null)
            foreach (var p in Prerequisites)
                if (!string.IsNullOrEmpty(p)) yield return p;
        if (!string.IsNullOrEmpty(Prereq)) yield return Prereq;
    }
}

/// <summary>Rejestr węzłów drzewek umiejętności wszystkich klas.</summary>
public static class SkillTreeDb
{
    static readonly Dictionary<string, SkillNode> _byKey = new(System.StringComparer.OrdinalIgnoreCase);
    static readonly List<SkillNode> _ordered = new();

    public static void Register(SkillNode n)
    {
        if (n == null || string.IsNullOrEmpty(n.Key)) return;
        if (_byKey.TryGetValue(n.Key, out var old)) _ordered.Remove(old);
        _byKey[n.Key] = n;
        _ordered.Add(n);
    }

    public static void Clear()
    {
        _byKey.Clear();
        _ordered.Clear();
    }

    public static SkillNode Get(string key)
        => key != null && _byKey.TryGetValue(key, out var n) ? n : null;

    /// <summary>Węzły klasy w kolejności tierów.</summary>
    public static IEnumerable<SkillNode> ForClass(string classKey)
    {
        var list = new List<SkillNode>();
        foreach (var n in _ordered)
            if (string.Equals(n.ClassKey, classKey, System.StringComparison.OrdinalIgnoreCase)) list.Add(n);
        list.Sort((a, b) => a.Tier.CompareTo(b.Tier));
        return list;
    }

    /// <summary>Czy któryś węzeł (dowolnej klasy) uczy tego czaru.</summary>
    public static bool UnlocksSpell(string spellKey)
    {
        foreach (var n in _ordered)
            if (string.Equals(n.UnlockSpell, spellKey, System.StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
