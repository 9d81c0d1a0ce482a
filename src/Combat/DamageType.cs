namespace QubeQraft.Combat;

/// <summary>
/// Rodzaj obrażeń. Wysyłany siecią jako int (Physical = 0); ToString().ToLowerInvariant()
/// jest kluczem odporności potworów i mnożników krain.
/// </summary>
public enum DamageType
{
    Physical = 0,
    Fire,
    Ice,
    Holy,
    Poison,
    Arcane,
    Magic,
}
