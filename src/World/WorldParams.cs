using System.Collections.Generic;

namespace QubeQraft.World;

/// <summary>
/// Parametry świata z kategorii "world": poziom morza, skała macierzysta i warstwy rud
/// Overworldu. Apply podmienia listę rud w całości, więc generator na innym wątku widzi albo
/// starą, albo nową listę.
/// </summary>
public static class WorldParams
{
    public static int SeaLevel { get; private set; } = 26;
    /// <summary>Komórki na tej wysokości i niżej są nieedytowalne.</summary>
    public static int BedrockY { get; private set; }
    public static List<OreLayer> Ores { get; private set; } = new List<OreLayer>();

    /// <summary>Nieznane nazwy bloków i OneIn ≤ 0 są pomijane; null = domyślne bez rud.</summary>
    public static void Apply(WorldParamsDef def)
    {
        var ores = new List<OreLayer>();
        if (def?.Ores != null)
        {
            foreach (var l in def.Ores)
            {
                if (l == null || l.OneIn <= 0) continue;
                ushort id = Blocks.IdFromName(l.Block);
                if (id == 0) continue;
                ores.Add(new OreLayer { Block = id, MinY = l.MinY, MaxY = l.MaxY, OneIn = l.OneIn });
            }
        }
        SeaLevel = def != null && def.SeaLevel > 0 ? def.SeaLevel : 26;
        BedrockY = def?.BedrockY ?? 0;
        Ores = ores;
    }
}

/// <summary>Plik data/world/*.json.</summary>
public sealed class WorldParamsDef
{
    public int SeaLevel = 26;
    public int BedrockY;
    public int SurfaceRef;
    public int MaxY;
    public OreLayerDef[] Ores;
}

/// <summary>Warstwa rudy w danych: blok (nazwa BlockId lub polska nazwa), zakres Y, szansa 1 na OneIn.</summary>
public sealed class OreLayerDef
{
    public string Block;
    public int MinY;
    public int MaxY;
    public int OneIn;
}

/// <summary>Rozwiązana warstwa rudy.</summary>
public struct OreLayer
{
    public ushort Block;
    public int MinY;
    public int MaxY;
    public int OneIn;
}
