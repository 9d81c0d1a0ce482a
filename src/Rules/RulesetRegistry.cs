/*
 * Loads JSON arrays of world rulesets into RulesetDb. After Clear, Default is the built-in ruleset
 * until a "default" entry loads again.
 */
namespace QubeQraft.Rules;

using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;

/// <summary>
/// Loader data/rulesets/*.json.
/// </summary>
public sealed class RulesetRegistry : IContentRegistry
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Category => "rulesets";

    public void Clear() => RulesetDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        var list = JsonSerializer.Deserialize<List<WorldRuleset>>(json, Options);
        if (list == null) return;
        // Null entries and entries without a key are dropped by RulesetDb.Register.
        foreach (var r in list) RulesetDb.Register(r);
    }
}
