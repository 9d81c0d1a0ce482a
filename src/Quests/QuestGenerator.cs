using System;
using System.Collections.Generic;
using QubeQraft.Items;
using QubeQraft.Mobs;

namespace QubeQraft.Quests;

/// <summary>
/// Zlecenia z tablicy ogłoszeń: wyliczane z ziarna świata, numeru tablicy i poziomu gracza,
/// więc ta sama tablica na tym samym poziomie zawsze pokazuje te same oferty. Klucz zlecenia
/// niesie te liczby, więc zapisane zlecenie odtwarza się z samego klucza (FromKey).
/// </summary>
public static class QuestGenerator
{
    private const string Prefix = "board:";
    private const int OffersPerBoard = 3;

    // Surowce, które wypadają z bloków świata.
    private static readonly ItemId[] Gatherables = { ItemId.Wood, ItemId.Cobblestone, ItemId.Dirt, ItemId.Sand };

    public static IEnumerable<QuestDefinition> Board(int worldSeed, int boardId, int salt, int level)
    {
        for (int i = 0; i < OffersPerBoard; i++)
        {
            var q = Make(worldSeed, boardId, salt, level, i);
            if (q != null) yield return q;
        }
    }

    /// <summary>Zlecenie z klucza "board:seed:board:salt:level:index"; null dla innych kluczy.</summary>
    public static QuestDefinition FromKey(string key)
    {
        if (key == null || !key.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var p = key.Substring(Prefix.Length).Split(':');
        if (p.Length != 5) return null;
        if (!int.TryParse(p[0], out int seed) || !int.TryParse(p[1], out int board)
            || !int.TryParse(p[2], out int salt) || !int.TryParse(p[3], out int level)
            || !int.TryParse(p[4], out int index)) return null;
        return Make(seed, board, salt, level, index);
    }

    private static QuestDefinition Make(int seed, int board, int salt, int level, int index)
    {
        level = Math.Max(1, level);
        var rng = new Random(Mix(seed, board, salt, level, index));
        var hostile = new List<MonsterDefinition>();
        foreach (var m in MonsterDb.Ordered)
            // Tylko wrogowie, którzy sami się pojawiają (bez bossów i strażników).
            if (m.IsHostile && !m.IsGuard && m.SpawnWeight > 0 && !string.IsNullOrEmpty(m.Key)) hostile.Add(m);

        var q = new QuestDefinition
        {
            Key = $"{Prefix}{seed}:{board}:{salt}:{level}:{index}",
            Procedural = true,
        };
        bool kill = hostile.Count > 0 && rng.Next(2) == 0;
        if (kill)
        {
            var m = hostile[rng.Next(hostile.Count)];
            int count = 3 + rng.Next(3) + level / 4;
            string name = m.DisplayName ?? m.Key;
            q.DisplayName = $"Zlecenie: {name} ×{count}";
            q.Description = $"Tablica ogłoszeń: pokonaj {count}× {name}.";
            q.Objectives.Add(new QuestObjective { Kind = "kill", Target = m.Key, Count = count });
            q.Reward = new QuestReward { Exp = count * (10 + 5 * level), Gold = count * (2 + level) };
        }
        else
        {
            var item = Gatherables[rng.Next(Gatherables.Length)];
            int count = 8 + 4 * rng.Next(5);
            string name = ItemsDb.Get(item)?.Name ?? item.ToString();
            q.DisplayName = $"Zlecenie: {name} ×{count}";
            q.Description = $"Tablica ogłoszeń: zbierz {count}× {name}.";
            q.Objectives.Add(new QuestObjective { Kind = "collect", Target = ((ushort)item).ToString(), Count = count });
            q.Reward = new QuestReward { Exp = count * (2 + level), Gold = count / 2 + level };
        }
        return q;
    }

    // Stałe mieszanie (niezależne od string.GetHashCode, które zmienia się między uruchomieniami).
    private static int Mix(int seed, int board, int salt, int level, int index)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (int v in new[] { seed, board, salt, level, index })
            {
                h = (h ^ (uint)v) * 16777619;
                h ^= h >> 15;
            }
            return (int)(h & 0x7FFFFFFF);
        }
    }
}
