using System.Collections.Generic;
using Godot;

namespace QubeQraft.Parties;

/// <summary>
/// Drużyny po stronie serwera (NetSync: zaproszenie najbliższego gracza, wyjście, wspólne PD i
/// buffy). Gracz należy najwyżej do jednej drużyny.
/// </summary>
public partial class PartyManager : Node
{
    private readonly Dictionary<int, Party> _byPeer = new();

    /// <summary>Drużyna gracza; null = brak.</summary>
    public Party GetParty(int peer) => _byPeer.TryGetValue(peer, out var p) ? p : null;

    /// <summary>
    /// Zapraszający dołącza do drużyny celu, cel do drużyny zapraszającego, a gdy żaden jej nie
    /// ma — obaj tworzą nową.
    /// </summary>
    public Party FormOrJoin(int requester, int target)
    {
        var theirs = GetParty(target);
        var mine = GetParty(requester);
        if (theirs != null && theirs == mine) return theirs;
        if (mine != null)
        {
            // Drużyna celu łączy się z drużyną zapraszającego (wszyscy dostaną nowy stan).
            if (theirs != null)
                foreach (int m in theirs.Members.ToArray()) Add(mine, m);
            Add(mine, target);
            return mine;
        }
        if (theirs != null)
        {
            Add(theirs, requester);
            return theirs;
        }
        var party = new Party();
        Add(party, requester);
        Add(party, target);
        return party;
    }

    public void Leave(int peer)
    {
        if (!_byPeer.Remove(peer, out var p)) return;
        // Pozostali członkowie zostają w drużynie (NetSync wyśle im nowy rozmiar).
        p.Members.Remove(peer);
    }

    private void Add(Party p, int peer)
    {
        if (!p.Members.Contains(peer)) p.Members.Add(peer);
        _byPeer[peer] = p;
    }
}
