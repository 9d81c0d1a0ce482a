using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.Data;

/// <summary>
/// Wczytuje całą zawartość gry z res://data/&lt;kategoria&gt;/*.json do rejestrów. Przy starcie
/// i ponownie po zapisie w edytorach (przeładowanie na gorąco): każdy rejestr jest czyszczony
/// przed wczytaniem, więc ponowne wywołanie nie dubluje wpisów.
/// </summary>
public static class JsonContentLoader
{
    private const string Root = "res://data";

    /// <summary>
    /// Kolejność ma znaczenie: przedmioty i waluty przed tym, co się do nich odwołuje.
    /// Plik z błędem jest zgłaszany i pomijany, reszta wczytuje się dalej.
    /// </summary>
    private static IContentRegistry[] CreateRegistries() => new IContentRegistry[]
    {
        new Economy.CurrencyRegistry(),
        new Items.ItemRegistry(),
        new World.WorldParamsRegistry(),
        new World.DimensionRegistry(),
        new World.NpcRegistry(),
        new Character.ClassRegistry(),
        new Spells.SpellRegistry(),
        new Character.SkillTreeRegistry(),
        new Mobs.MonsterRegistry(),
        new Mobs.BossMechanicsRegistry(),
        new Cosmetics.OutfitRegistry(),
        new Rules.RulesetRegistry(),
        new Quests.QuestRegistry(),
        new Crafting.RecipeRegistry(),
        new Professions.ProfessionRegistry(),
        new Audio.MusicRegistry(),
        new Structures.TileSetRegistry(),
        new Structures.TemplateRegistry(),
        new Dungeons.DungeonRegistry(),
    };

    public static void LoadAll()
    {
        foreach (var reg in CreateRegistries())
        {
            reg.Clear();
            foreach (string path in JsonFiles(reg.Category))
            {
                try
                {
                    reg.LoadFromJson(FileAccess.GetFileAsString(path), path);
                }
                catch (Exception e)
                {
                    GD.PushError($"Dane: nie wczytano {path}: {e.Message}");
                }
            }
        }
    }

    /// <summary>Pliki *.json kategorii w kolejności nazw; brak folderu = brak plików.</summary>
    private static List<string> JsonFiles(string category)
    {
        var list = new List<string>();
        string dir = $"{Root}/{category}";
        if (!DirAccess.DirExistsAbsolute(dir)) return list;
        foreach (string f in DirAccess.GetFilesAt(dir))
            if (f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) list.Add($"{dir}/{f}");
        list.Sort(StringComparer.Ordinal);
        return list;
    }
}
