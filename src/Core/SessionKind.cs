namespace QubeQraft.Core;

/// <summary>
/// Rodzaj sesji gry. Client = 0 (wartość domyślna), więc menu zawsze ustawia Kind;
/// Offline to ta sama wartość co SinglePlayer (gra bez sieci, świat lokalny).
/// </summary>
public enum SessionKind
{
    Client = 0,
    SinglePlayer,
    Offline = SinglePlayer,
    Host,
    DedicatedServer,
}
