using System.Collections.Generic;
using QubeQraft.Items;

namespace QubeQraft.Professions;

/// <summary>Profesja (data/professions/*.json): zbierane bloki albo wytwarzane przedmioty.</summary>
public sealed class ProfessionDefinition
{
    public string Key;
    public string DisplayName;
    /// <summary>Nazwy BlockId, których wydobycie daje PD tej profesji.</summary>
    public List<string> Blocks;
    /// <summary>Przedmioty, których wyrób daje PD tej profesji.</summary>
    public List<ItemId> Items;
    /// <summary>PD za jeden blok / jedną wytworzoną sztukę.</summary>
    public int Exp = 5;
    /// <summary>Rzadki przedmiot, który może wypaść przy zbiorze lub wyrobie (0 = brak).</summary>
    public int RareItemId;
    /// <summary>Szansa na rzadki przedmiot na poziomie 1 (rośnie z poziomem).</summary>
    public float RareChance;
}
