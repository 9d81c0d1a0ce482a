using System.Collections.Generic;

namespace QubeQraft.Parties;

/// <summary>Drużyna: identyfikatory peerów jej członków.</summary>
public sealed class Party
{
    public readonly List<int> Members = new();
}
