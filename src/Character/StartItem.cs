namespace QubeQraft.Character;

/// <summary>Przedmiot startowy klasy (classes JSON, "startingItems").</summary>
public sealed class StartItem
{
    /// <summary>Numer przedmiotu (Items.ItemId).</summary>
    public int Id;
    /// <summary>Liczba sztuk; 0 lub mniej = 1.</summary>
    public int Count = 1;
    /// <summary>Od razu założyć (zbroja, biżuteria).</summary>
    public bool Equip;
    /// <summary>"left" = lewy pasek (sloty 9-17), inaczej prawy (0-8).</summary>
    public string Hand;
}
