/*
 * Reads JSON arrays of quest definitions into QuestDb. It skips null entries and gives each quest
 * a non-null objective list with no null items. It also turns collect targets written as an ItemId
 * name into the item number, so that QuestLog.OnItemGained, which compares the number as text, can
 * match them.
 */
namespace QubeQraft.Quests;

using System;
using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;
using QubeQraft.Items;

/// <summary>
/// Loader data/quests/*.json. Cel „collect” może podać przedmiot nazwą z ItemId (np. "Wood");
/// zamieniana jest na numer, bo postęp liczy się po numerze.
/// </summary>
public sealed class QuestRegistry : IContentRegistry
{
    static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public string Category => "quests";

    public void Clear() => QuestDb.Clear();

    public void LoadFromJson(string json, string sourcePath)
    {
        // A literal JSON null yields null, and nothing is loaded from that file.
        var list = JsonSerializer.Deserialize<List<QuestDefinition>>(json, Options);
        if (list == null) return;
        foreach (var q in list)
        {
            if (q == null) continue;
            q.Objectives ??= new List<QuestObjective>();
            q.Objectives.RemoveAll(o => o == null);
            // Targets that already parse as numbers stay as written, as do names that are not
            // ItemId members; for example "wood" becomes the number of ItemId.Wood, because the
            // parse ignores case.
            foreach (var o in q.Objectives)
                if (o.IsCollect && !int.TryParse(o.Target, out _)
                    && Enum.TryParse<ItemId>(o.Target, true, out var id))
                    o.Target = ((ushort)id).ToString();
            QuestDb.Register(q);
        }
    }
}
