namespace QubeQraft.Professions;

/// <summary>Wynik rzutu profesji przy zbiorze albo wyrobie przedmiotu.</summary>
public struct HarvestResult
{
    /// <summary>Blok/przedmiot należy do którejś profesji.</summary>
    public bool Matched;
    /// <summary>Profesja awansowała.</summary>
    public bool Leveled;
    /// <summary>Dodatkowe sztuki surowca.</summary>
    public int BonusCount;
    /// <summary>Rzadki przedmiot (0 = brak).</summary>
    public int RareItemId;
    public string ProfessionKey;
}
