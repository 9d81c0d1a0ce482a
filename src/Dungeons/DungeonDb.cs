namespace QubeQraft.Dungeons;

using System;
using System.Collections.Generic;
using QubeQraft.Items;
using QubeQraft.Mobs;

// --- SILNIK LOCHOW PROCEDURALNYCH ---

/// <summary>
/// Jeden segment (pokoj) lochu. Box (width × height × length): podloga, sciany i strop
/// z blokow bazowych, srodek wypelniony powietrzem; opcjonalnie co 4 bloki w suficie
/// blok swietlny LightBlock. W segmencie pojawia sie MinMonsters-MaxMonsters mobow z MonsterKeys.
/// </summary>
public sealed class DungeonSegment
{
    public string Key;
    /// <summary>Typ bloku podlogi.</summary>
    public string FloorBlock = "Cobblestone";
    /// <summary>Typ bloku scian.</summary>
    public string WallBlock = "Stone";
    /// <summary>Typ bloku sufitu.</summary>
    public string CeilingBlock = "Stone";
    /// <summary>Klucz bloku swietlnego (pusty = brak swiatla).</summary>
    public string LightBlock;
    /// <summary>Klucze mobow do spawnu. Pusty = brak mobow.</summary>
    public string[] MonsterKeys;
    /// <summary>Min / max ilosc mobow na pokoj.</summary>
    public int MinMonsters;
    /// <summary>
    /// The generator clamps these values: a negative minimum counts as 0, a max below min becomes
    /// min, and a max of 0 or less spawns nothing.
    /// </summary>
    public int MaxMonsters;
    /// <summary>Rola w lochu: entrance / combat / boss.</summary>
    public string Role = "combat";
    /// <summary>Waga wyboru w puli (im wyzsza, tym czesciej w generacji).</summary>
    public float Weight = 1f;
    /// <summary>Wymiary w blokach.</summary>
    public int Width = 7;
    /// <summary>
    /// Width, Height and Length are each raised to at least 3 when the room is carved.
    /// </summary>
    public int Height = 5;
    public int Length = 7;
    /// <summary>Loot segmentu.</summary>
    public LootDrop[] Loot;
}

/// <summary>
/// Nagroda za oczyszczenie lochu. Kazdy przedmiot ma wlasna szanse (<see cref="LootDrop"/>, 0-1).
/// Marks trafiaja do waluty "marks".
/// </summary>
public sealed class DungeonReward
{
    public int Exp;
    public int Gold;
    public int Marks;
    public LootDrop[] Items;
}

/// <summary>
/// Definicja calego proceduralnego lochu: segment wejsciowy, bossowy i pula segmentow
/// miedzy nimi. Generator laczy je w losowy ciag segmentow.
/// Dane ladowane z data/dungeons/*.json.
/// </summary>
public sealed class DungeonDefinition
{
    public string Key;
    public string DisplayName;
    /// <summary>Segment wejsciowy.</summary>
    public string EntranceSegment;
    /// <summary>Segment bossowy (koniec lochu - skrzynia + boss).</summary>
    public string BossSegment;
    /// <summary>Min/max liczba segmentow.</summary>
    public int MinSegments = 4;
    /// <summary>
    /// The generator forces at least 2 (entrance plus boss), and a max below min is raised to min.
    /// </summary>
    public int MaxSegments = 8;
    /// <summary>Pula kluczy segmentow srodkowych. Generator wybiera losowo wg wagi.</summary>
    public string[] SegmentPool;
    /// <summary>Zalecany poziom. Skaluje moby w lochu.</summary>
    public int RecommendedLevel = 1;
    /// <summary>Waga losowania lochu.</summary>
    public float SpawnWeight = 1f;
    /// <summary>Nagroda za oczyszczenie lochu.</summary>
    public DungeonReward Reward;
    /// <summary>Theme lochu (eg. "crypt", "cave", "nether").</summary>
    public string Theme = "crypt";
    /// <summary>"underground" (Depth pod powierzchnia) lub "surface".</summary>
    public string Placement = "underground";
    /// <summary>Głębokość podłogi pierwszego segmentu pod powierzchnią (tylko "underground").</summary>
    public int Depth = 18;
    /// <summary>Wymiary, w ktorych loch moze powstac (pusty = wszystkie).</summary>
    public int[] Dimensions;
    /// <summary>True = szyb z pierwszego pokoju na powierzchnię.</summary>
    public bool SurfaceEntrance;

    /// <summary>
    /// A null or empty Dimensions list means the dungeon is allowed in every dimension.
    /// </summary>
    public bool EligibleIn(int dim) => Dimensions == null || Dimensions.Length == 0 || Array.IndexOf(Dimensions, dim) >= 0;
}

/// <summary>
/// Globalny magazyn segmentow i definicji lochow.
/// </summary>
public static class DungeonDb
{
    /// <summary>
    /// Both maps are case-insensitive, so keys in the JSON files can differ in case from the names
    /// they refer to.
    /// </summary>
    static readonly Dictionary<string, DungeonSegment> _segments
        = new Dictionary<string, DungeonSegment>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, DungeonDefinition> _dungeons
        = new Dictionary<string, DungeonDefinition>(StringComparer.OrdinalIgnoreCase);

    public static void RegisterSegment(DungeonSegment s)
    {
        // Null segments and segments without a key are ignored, and a repeated key replaces the
        // earlier entry.
        if (!string.IsNullOrEmpty(s?.Key)) _segments[s.Key] = s;
    }

    public static void RegisterDungeon(DungeonDefinition d)
    {
        if (!string.IsNullOrEmpty(d?.Key)) _dungeons[d.Key] = d;
    }

    public static void Clear()
    {
        _segments.Clear();
        _dungeons.Clear();
    }

    /// <summary>
    /// A null key returns null without a lookup, because Dictionary throws on a null key.
    /// </summary>
    public static DungeonSegment GetSegment(string key) => key != null && _segments.TryGetValue(key, out var s) ? s : null;
    public static DungeonDefinition GetDungeon(string key) => key != null && _dungeons.TryGetValue(key, out var d) ? d : null;

    public static IReadOnlyCollection<DungeonSegment> Segments => _segments.Values;
    public static IReadOnlyCollection<DungeonDefinition> Dungeons => _dungeons.Values;
}
