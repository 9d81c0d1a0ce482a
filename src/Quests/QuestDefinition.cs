using System;
using System.Collections.Generic;

namespace QubeQraft.Quests;

/// <summary>Zadanie (data/quests/*.json albo tablica ogłoszeń, QuestGenerator).</summary>
public sealed class QuestDefinition
{
    public string Key;
    public string DisplayName;
    public string Description;
    /// <summary>Klucz NPC zleceniodawcy (oddanie zadania, znacznik na minimapie).</summary>
    public string GiverNpc;
    public int MinLevel;
    /// <summary>Zlecenie z tablicy: do wzięcia i oddania u każdego zleceniodawcy, powtarzalne.</summary>
    public bool Procedural;
    /// <summary>Klucz zadania, które przychodzi samo po oddaniu tego.</summary>
    public string Next;
    public List<QuestObjective> Objectives = new();
    public QuestReward Reward;

    public int ObjectiveCount => Objectives?.Count ?? 0;
}

/// <summary>
/// Cel zadania. Kind: "kill" (domyślny), "boss", "collect" (Target = numer przedmiotu),
/// "reach" (punkt X, Z), "talk" (Target = klucz NPC).
/// </summary>
public sealed class QuestObjective
{
    public string Kind = "kill";
    /// <summary>Klucz stwora, numer przedmiotu jako tekst albo klucz NPC; pusty przy zabójstwie = dowolny wróg.</summary>
    public string Target;
    public int Count = 1;
    public float X, Z;

    public bool IsReach => Is("reach");
    public bool IsTalk => Is("talk");
    public bool IsCollect => Is("collect");
    public bool IsBoss => Is("boss");

    private bool Is(string kind) => string.Equals(Kind, kind, StringComparison.OrdinalIgnoreCase);
}

public sealed class QuestReward
{
    public int Exp;
    public int Gold;
    public List<QuestRewardItem> Items;
}

/// <summary>Przedmiot w nagrodzie: losowo Min..Max sztuk (Max, gdy Min ≥ Max).</summary>
public sealed class QuestRewardItem
{
    public int ItemId;
    public int Min = 1;
    public int Max = 1;
}
