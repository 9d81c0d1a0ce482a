namespace QubeQraft.Mobs;

using System.Collections.Generic;
using QubeQraft.Combat;
using QubeQraft.Items;

/// <summary>Definicja stwora (data/monsters/*.json, pola publiczne).</summary>
public sealed class MonsterDefinition
{
    public string Key;
    public string DisplayName;
    /// <summary>"hostile" | "passive".</summary>
    public string Behavior = "hostile";
    /// <summary>Model sceny pod "mobs/" (np. "Wolf"); brak = kolorowy klocek.</summary>
    public string Model;
    public float ModelYaw;

    public int MaxHealth = 20;
    public int Armor;
    /// <summary>Odporność na magię; 0 = połowa pancerza.</summary>
    public int MagicResist;
    public int ContactDamage = 3;
    public DamageType ContactElement;
    public int ExpReward;
    public int GoldReward;
    public float MoveSpeed = 2.5f;
    public float AggroRange = 12f;
    /// <summary>Zasięg smyczy od domu; 0 lub mniej = bez smyczy.</summary>
    public float LeashRange;
    /// <summary>Zamach przed ciosem w zwarciu (s); 0 = od razu.</summary>
    public float WindupSec;

    public bool IsRanged;
    public int RangedHit = 4;
    public float RangedRange = 14f;
    public double RangedCooldown = 2.0;
    public DamageType RangedDamageType;

    public bool Flying;
    public bool IsGuard;

    /// <summary>Kolor [r, g, b] klocka zastępczego.</summary>
    public float[] Color;
    /// <summary>Rozmiar [szer., wys., gł.]; brak = 0.8 × 1 × 0.8.</summary>
    public float[] Size;
    /// <summary>Mnożnik obrażeń wg żywiołu (klucz małymi literami, 1 = bez zmian).</summary>
    public Dictionary<string, float> Resistances;
    public List<LootDrop> Loot;

    /// <summary>Waga losowania przy spawnie w otoczeniu; 0 = nie pojawia się sam.</summary>
    public float SpawnWeight;
    /// <summary>Biomy/krainy spawnu (forest, desert, mountains, snow, shadow…); brak = wszędzie.</summary>
    public List<string> Biomes;
    /// <summary>Odległość od (0,0) w świecie głównym: od–do (0 = bez granicy).</summary>
    public float MinDistance;
    public float MaxDistance;

    public bool IsHostile => string.Equals(Behavior, "hostile", System.StringComparison.OrdinalIgnoreCase);

    public float EffectiveMagicResist => MagicResist > 0 ? MagicResist : Armor * 0.5f;
}
