/*
 * Keeps rulesets by case-insensitive key, and a later Register with the same key replaces the
 * earlier one. Default falls back to the built-in ruleset while no "default" entry is loaded.
 */
namespace QubeQraft.Rules;

using System.Collections.Generic;

/// <summary>Rejestr zasad świata. Default istnieje zawsze (wpis "default" albo wbudowany).</summary>
public static class RulesetDb
{
    static readonly Dictionary<string, WorldRuleset> _byKey = new(System.StringComparer.OrdinalIgnoreCase);

    static readonly WorldRuleset BuiltIn = new()
    {
        Key = "default", DisplayName = "Standardowe", HouseProtection = true, ExpLossPercent = 0.05f,
    };

    public static void Register(WorldRuleset r)
    {
        if (r == null || string.IsNullOrEmpty(r.Key)) return;
        _byKey[r.Key] = r;
    }

    public static void Clear() => _byKey.Clear();

    public static WorldRuleset Default => _byKey.TryGetValue("default", out var r) ? r : BuiltIn;

    /// <summary>
    /// A null or unknown key yields Default, so callers never get null.
    /// </summary>
    public static WorldRuleset GetOrDefault(string key)
        => key != null && _byKey.TryGetValue(key, out var r) ? r : Default;
}
