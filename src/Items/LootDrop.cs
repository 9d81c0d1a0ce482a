namespace QubeQraft.Items;

/// <summary>Jedna pozycja łupu (potwory, lochy): przedmiot, szansa 0..1 i liczba sztuk Min..Max.</summary>
public sealed class LootDrop
{
    public int ItemId;
    public float Chance = 1f;
    public int Min = 1;
    public int Max = 1;
}
