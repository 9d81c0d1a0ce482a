using System;
using System.Collections.Generic;
using QubeQraft.Items;

namespace QubeQraft.World;

/// <summary>Postacie niezależne z data/npcs w kolejności plików (BuilderToolbar indeksuje po pozycji).</summary>
public static class NpcDb
{
    private static readonly List<NpcDefinition> _ordered = new List<NpcDefinition>();

    public static bool Any => _ordered.Count > 0;
    public static IEnumerable<NpcDefinition> Ordered => _ordered;

    /// <summary>null dla pustego lub nieznanego klucza.</summary>
    public static NpcDefinition Get(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        foreach (var d in _ordered)
            if (string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase)) return d;
        return null;
    }

    internal static void Clear() => _ordered.Clear();

    /// <summary>Wpis bez klucza jest pomijany; ten sam klucz zastępuje poprzedni na jego miejscu.</summary>
    internal static void Register(NpcDefinition d)
    {
        if (d == null || string.IsNullOrEmpty(d.Key)) return;
        int at = _ordered.FindIndex(o => string.Equals(o.Key, d.Key, StringComparison.OrdinalIgnoreCase));
        if (at >= 0) _ordered[at] = d; else _ordered.Add(d);
    }
}

/// <summary>Jedna postać z data/npcs/*.json.</summary>
public sealed class NpcDefinition
{
    public string Key;
    public string DisplayName;
    /// <summary>Nazwa modelu (assets/models/npcs); puste = klucz.</summary>
    public string Model;
    /// <summary>Barwa zastępczej kapsuły [r, g, b].</summary>
    public float[] Color;
    public string[] Dialogue;
    /// <summary>Kantor: wymiana marek zamiast handlu.</summary>
    public bool IsExchange;
    public bool IsQuestGiver;
    /// <summary>Skupuje przedmioty od gracza.</summary>
    public bool Buys = true;
    /// <summary>Tablica zadań; &lt; 0 = brak.</summary>
    public int BoardId = -1;
    /// <summary>Przesunięcie miejsca od środka spawnu (8, 8).</summary>
    public int SpawnDX;
    public int SpawnDZ;
    public float PriceMult = 1f;
    /// <summary>Oferta: nazwy ItemId albo numery; brak = wszystko.</summary>
    public string[] Sells;

    public bool SellsItem(ItemType t)
    {
        if (t == null) return false;
        if (Sells == null || Sells.Length == 0) return true;
        string name = t.Id.ToString();
        string num = ((ushort)t.Id).ToString();
        foreach (var s in Sells)
            if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase) || s == num) return true;
        return false;
    }
}
