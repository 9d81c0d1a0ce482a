using System;
using System.Collections.Generic;
using System.Linq;
using QubeQraft.Core;

namespace QubeQraft.Audio;

public sealed class MusicTrack
{
    public string Key;
    public string Name;
    public string File;
    /// <summary>Per-track level offset; negative for the few recordings that are mastered hot.</summary>
    public float VolumeDb;
    /// <summary>Game situations this track can score — see <see cref="MusicManager"/> for the names.</summary>
    public List<string> Contexts;
    /// <summary>Battle loops only: offsets (seconds) into the file where the body starts. The
    /// file is the full drum intro + riff + loop tail; a fight joins at one of these so it
    /// never opens on the silent tail of the previous pass.</summary>
    public List<float> CombatStarts;

    /// <summary>Authored name, else the key title-cased — "calm_1" reads as "Calm 1".</summary>
    public string DisplayName
    {
        get
        {
            // Blank names fall back to the key; RemoveEmptyEntries keeps "a__b" from indexing an
            // empty part.
            if (!string.IsNullOrWhiteSpace(Name)) return Name;
            var parts = (Key ?? "").Split('_', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
                parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            return string.Join(" ", parts);
        }
    }
}

public static class MusicDb
{
    static readonly Dictionary<string, List<MusicTrack>> _byContext =
        new(StringComparer.OrdinalIgnoreCase);
    static readonly List<MusicTrack> _all = new();
    static readonly Random _rng = new();

    public static IReadOnlyList<MusicTrack> All => _all;

    public static void Register(MusicTrack t)
    {
        // Keyless tracks are dropped entirely; tracks with no contexts still appear in All and
        // Get.
        if (t == null || string.IsNullOrEmpty(t.Key)) return;
        _all.Add(t);
        if (t.Contexts == null) return;
        foreach (var c in t.Contexts)
        {
            if (string.IsNullOrEmpty(c)) continue;
            // Contexts match case-insensitively, so "Calm" and "calm" share one list.
            if (!_byContext.TryGetValue(c, out var list)) _byContext[c] = list = new List<MusicTrack>();
            list.Add(t);
        }
    }

    /// <summary>Forget everything — a mod reload rebuilds from the merged files.</summary>
    public static void Clear() { _byContext.Clear(); _all.Clear(); }

    /// <summary>
    /// Linear scan returning the first match, so a duplicate key registered later is never found
    /// here.
    /// </summary>
    public static MusicTrack Get(string key)
    {
        foreach (var t in _all)
            if (string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)) return t;
        return null;
    }

    /// <summary>
    /// A random track for a context. <paramref name="avoidKey"/> is skipped when there is a
    /// choice to make, so the same song does not win twice running.
    /// </summary>
    public static MusicTrack ForContext(string context, string avoidKey = null,
                                        IReadOnlyCollection<string> favorites = null)
    {
        // Unknown or null contexts give null, so callers must handle no music.
        if (context == null || !_byContext.TryGetValue(context, out var list) || list.Count == 0) return null;
        // Never the same track twice running; with a single-track context there is no choice.
        bool skipRepeat = avoidKey != null && list.Count > 1;

        // Weighted pick: liked tracks (the music box's Add list) come up more often.
        float total = 0f;
        foreach (var t in list)
        {
            if (skipRepeat && string.Equals(t.Key, avoidKey, StringComparison.OrdinalIgnoreCase)) continue;
            total += Weight(t, favorites);
        }
        // Guard for a zero total; with weights of 1 or 3 and at least one eligible track it is not
        // reached.
        if (total <= 0f) return list[_rng.Next(list.Count)];

        // Example: two plain tracks and one liked give total 5; a roll of 1.5 passes the first
        // (0.5 left) and picks the second.
        float roll = (float)(_rng.NextDouble() * total);
        MusicTrack last = null;
        foreach (var t in list)
        {
            if (skipRepeat && string.Equals(t.Key, avoidKey, StringComparison.OrdinalIgnoreCase)) continue;
            last = t;
            roll -= Weight(t, favorites);
            if (roll <= 0f) return t;
        }
        // Float rounding can leave roll just above zero after the last track; returning it keeps
        // the pick in range.
        return last;
    }

    // Likes come up 3× as often as plain tracks. Not absolute — a liked track repeating
    // three times running is exactly what "never twice running" exists to prevent.
    const float FavoriteBoost = 3f;

    static float Weight(MusicTrack t, IReadOnlyCollection<string> favorites) =>
        favorites != null && favorites.Contains(t.Key) ? FavoriteBoost : 1f;
}
