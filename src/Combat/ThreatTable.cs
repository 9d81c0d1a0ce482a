namespace QubeQraft.Combat;

using System.Collections.Generic;

/// <summary>Zagrożenie (aggro) jednego stwora wobec graczy: peer → punkty.</summary>
public sealed class ThreatTable
{
    readonly Dictionary<int, float> _threat = new();

    public void Add(int peer, float amt)
    {
        if (amt <= 0f) return;
        _threat.TryGetValue(peer, out float v);
        _threat[peer] = v + amt;
    }

    public void Clear() => _threat.Clear();

    /// <summary>Prowokacja: gracz staje na szczycie z przewagą <paramref name="lead"/> nad dotychczasowym liderem.</summary>
    public void ForceTop(int peer, float lead)
    {
        float top = 0f;
        foreach (var kv in _threat)
            if (kv.Key != peer && kv.Value > top) top = kv.Value;
        _threat.TryGetValue(peer, out float mine);
        _threat[peer] = System.Math.Max(mine, top + lead);
    }

    public void Reduce(int peer, float amt)
    {
        if (!_threat.TryGetValue(peer, out float v)) return;
        v -= amt;
        if (v <= 0f) _threat.Remove(peer);
        else _threat[peer] = v;
    }

    /// <summary>Zagrożenie maleje o rate na sekundę; wpisy ≤ 0 znikają.</summary>
    public void Decay(float dt, float rate)
    {
        if (_threat.Count == 0) return;
        float d = dt * rate;
        var keys = new List<int>(_threat.Keys);
        foreach (var k in keys)
        {
            float v = _threat[k] - d;
            if (v <= 0f) _threat.Remove(k);
            else _threat[k] = v;
        }
    }

    /// <summary>Gracz z największym zagrożeniem; false, gdy tabela pusta.</summary>
    public bool Top(out int peer)
    {
        peer = 0;
        float best = float.MinValue;
        bool any = false;
        foreach (var kv in _threat)
            if (!any || kv.Value > best) { best = kv.Value; peer = kv.Key; any = true; }
        return any;
    }
}
