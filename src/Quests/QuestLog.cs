using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.Quests;

/// <summary>
/// Dziennik zadań postaci: przyjęte zadania z postępem celów (zabójstwa, zebrane przedmioty,
/// dotarcie na miejsce), oddawanie po nagrodę i lista ukończonych.
/// </summary>
public sealed class QuestLog
{
    /// <summary>Odległość (w poziomie) od punktu celu „Dotrzyj”, która go zalicza.</summary>
    private const float ReachRadius = 4f;

    public event Action Changed;

    public List<ActiveQuest> Active { get; } = new();
    public HashSet<string> Completed { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Zadania zapisywane przez QuestSave (zlecenia z tablicy odtwarza QuestGenerator z klucza).</summary>
    public IEnumerable<ActiveQuest> Persistable => Active;

    public bool CanAccept(QuestDefinition def, int level)
    {
        if (def == null || string.IsNullOrEmpty(def.Key) || Find(def.Key) != null) return false;
        if (level < def.MinLevel) return false;
        return !Completed.Contains(def.Key);
    }

    public void Accept(QuestDefinition def)
    {
        if (def == null || string.IsNullOrEmpty(def.Key) || Find(def.Key) != null) return;
        Active.Add(new ActiveQuest(def));
        Changed?.Invoke();
    }

    /// <summary>Nagroda za ukończone zadanie (zdejmuje je z listy); null, gdy nie jest gotowe.</summary>
    public QuestReward TurnIn(string key)
    {
        var q = Find(key);
        if (q == null || !q.IsComplete) return null;
        Active.Remove(q);
        // Zlecenia z tablicy są powtarzalne, więc nie trafiają do ukończonych.
        if (!q.Def.Procedural) Completed.Add(q.Def.Key);
        Changed?.Invoke();
        return q.Def.Reward ?? new QuestReward();
    }

    public void Abandon(string key)
    {
        var q = Find(key);
        if (q == null) return;
        Active.Remove(q);
        Changed?.Invoke();
    }

    /// <summary>Po oddaniu zadania przyjmuje jego kontynuację (QuestDefinition.Next).</summary>
    public void ChainFollowUp(string key)
    {
        if (key == null || !Completed.Contains(key)) return;
        var next = QuestDb.Get(QuestDb.Get(key)?.Next);
        if (next == null || Find(next.Key) != null || Completed.Contains(next.Key)) return;
        Accept(next);
    }

    public void OnMobKilled(string defKey, bool boss)
    {
        Advance(o =>
        {
            bool anyTarget = string.IsNullOrEmpty(o.Target);
            bool match = anyTarget || string.Equals(o.Target, defKey, StringComparison.OrdinalIgnoreCase);
            if (o.IsBoss) return boss && match ? 1 : 0;
            if (o.IsReach || o.IsTalk || o.IsCollect) return 0;
            return match ? 1 : 0;
        });
    }

    public void OnItemGained(int itemId, int count)
    {
        if (count <= 0) return;
        string id = itemId.ToString();
        Advance(o => o.IsCollect && o.Target == id ? count : 0);
    }

    public void OnReached(Vector3 pos)
    {
        Advance(o =>
        {
            if (!o.IsReach) return 0;
            float dx = pos.X - o.X, dz = pos.Z - o.Z;
            return dx * dx + dz * dz <= ReachRadius * ReachRadius ? o.Count : 0;
        });
    }

    /// <summary>Dolicza postęp niezakończonym celom; Changed tylko przy zmianie.</summary>
    private void Advance(Func<QuestObjective, int> gain)
    {
        bool changed = false;
        foreach (var q in Active)
            for (int i = 0; i < q.Progress.Length; i++)
            {
                if (q.ObjectiveDone(i)) continue;
                int add = gain(q.Def.Objectives[i]);
                if (add <= 0) continue;
                q.Progress[i] = Math.Min(q.Def.Objectives[i].Count, q.Progress[i] + add);
                changed = true;
            }
        if (changed) Changed?.Invoke();
    }

    /// <summary>QuestSave: przywraca przyjęte zadanie; nieznany klucz jest pomijany.</summary>
    public void LoadActive(string key, int[] progress)
    {
        var def = QuestDb.Get(key) ?? QuestGenerator.FromKey(key);
        if (def == null || Find(def.Key) != null) return;
        Active.Add(new ActiveQuest(def, progress));
        Changed?.Invoke();
    }

    public void LoadCompleted(string key)
    {
        if (!string.IsNullOrEmpty(key)) Completed.Add(key);
    }

    private ActiveQuest Find(string key)
    {
        foreach (var q in Active)
            if (string.Equals(q.Def.Key, key, StringComparison.OrdinalIgnoreCase)) return q;
        return null;
    }
}
