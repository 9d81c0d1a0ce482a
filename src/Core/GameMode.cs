namespace QubeQraft.Core;

/// <summary>Tryb gry gracza: przetrwanie (domyślny) albo twórczy.</summary>
public enum GameMode
{
    Survival = 0,
    Creative,
}
