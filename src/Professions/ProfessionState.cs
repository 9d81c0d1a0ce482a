using System;
using System.Collections.Generic;
using QubeQraft.Items;

namespace QubeQraft.Professions;

/// <summary>
/// Poziomy i PD profesji jednej postaci. Zbiór bloku profesji daje PD, szybsze kopanie i szansę
/// na dodatkową sztukę lub rzadki materiał; wyrób przedmiotu profesji — PD i szansę na premię.
/// </summary>
public sealed class ProfessionState
{
    private const int MaxLevel = 50;

    private readonly Dictionary<string, (int Level, long Xp)> _entries = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<ProfessionDefinition> Definitions => ProfessionDb.All;

    public int Level(string key) => key != null && _entries.TryGetValue(key, out var e) ? e.Level : 1;

    /// <summary>PD w bieżącym poziomie.</summary>
    public long Exp(string key) => key != null && _entries.TryGetValue(key, out var e) ? e.Xp : 0;

    /// <summary>PD potrzebne do następnego poziomu.</summary>
    private static long ExpToNext(int level) => 40L * level;

    /// <summary>Mnożnik czasu kopania bloku: −1% na poziom profesji, najwyżej −40%.</summary>
    public float BreakTimeMul(string blockEnumName)
    {
        var def = ProfessionDb.ForBlock(blockEnumName);
        if (def == null) return 1f;
        return Math.Max(0.6f, 1f - 0.01f * (Level(def.Key) - 1));
    }

    public HarvestResult OnHarvest(string blockEnumName, Random rng)
    {
        var def = ProfessionDb.ForBlock(blockEnumName);
        if (def == null) return default;
        var r = new HarvestResult { Matched = true, ProfessionKey = def.Key };
        r.Leveled = AddExp(def.Key, def.Exp);
        Roll(def, 0.02f, rng, ref r);
        return r;
    }

    /// <summary>PD za wyrób; klucz profesji albo null, gdy przedmiot nie należy do żadnej.</summary>
    public string OnCrafted(ushort itemId, int count)
    {
        var def = ProfessionDb.ForItem((ItemId)itemId);
        if (def == null || count <= 0) return null;
        AddExp(def.Key, (long)def.Exp * count);
        return def.Key;
    }

    /// <summary>Premia rzemieślnika: szansa na dodatkową sztukę wyrobu i na rzadki materiał.</summary>
    public HarvestResult OnCraftPerk(ushort itemId, int count, Random rng)
    {
        var def = ProfessionDb.ForItem((ItemId)itemId);
        if (def == null) return default;
        var r = new HarvestResult { Matched = true, ProfessionKey = def.Key };
        Roll(def, 0.015f, rng, ref r);
        return r;
    }

    private void Roll(ProfessionDefinition def, float bonusPerLevel, Random rng, ref HarvestResult r)
    {
        if (rng == null) return;
        int level = Level(def.Key);
        if (rng.NextDouble() < bonusPerLevel * level) r.BonusCount = 1;
        if (def.RareItemId > 0 && rng.NextDouble() < def.RareChance * (1f + 0.1f * (level - 1)))
            r.RareItemId = def.RareItemId;
    }

    /// <summary>Dodaje PD; true, gdy profesja awansowała.</summary>
    private bool AddExp(string key, long amount)
    {
        int level = Level(key);
        long xp = Exp(key) + amount;
        bool leveled = false;
        while (level < MaxLevel && xp >= ExpToNext(level))
        {
            xp -= ExpToNext(level);
            level++;
            leveled = true;
        }
        if (level >= MaxLevel) xp = 0;
        _entries[key] = (level, xp);
        return leveled;
    }

    public IEnumerable<KeyValuePair<string, (int Level, long Xp)>> Snapshot() => _entries;

    public void LoadEntry(string key, int level, long xp)
    {
        if (string.IsNullOrEmpty(key)) return;
        _entries[key] = (Math.Clamp(level, 1, MaxLevel), Math.Max(0, xp));
    }
}
