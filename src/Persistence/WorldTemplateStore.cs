using Godot;

namespace QubeQraft.Persistence;

/// <summary>
/// Szablony światów: komplet plików świata (WorldFiles.Suffixes) zapisany pod kluczem w
/// `user://world_templates/`; nowy świat może wystartować z jego kopii. Wbudowane szablony
/// leżą jako `res://templates/<key>.qqworld`.
/// </summary>
public static class WorldTemplateStore
{
    private const string SavesDir = "user://saves";
    private const string Dir = "user://world_templates";
    // Pozycje graczy należą do świata, z którego zrobiono szablon, nie do nowych światów.
    private const string SkipSuffix = ".pstate";

    /// <summary>Kopiuje szablon jako pliki świata worldName; false, gdy szablonu brak.</summary>
    public static bool Materialize(string templateKey, string worldName)
    {
        string key = WorldMetaStore.Sanitize(templateKey);
        string world = WorldMetaStore.Sanitize(worldName);
        if (FileAccess.FileExists($"{Dir}/{key}.dat")) return CopyFiles(Dir, key, SavesDir, world) > 0;
        string builtIn = $"res://templates/{key}.qqworld";
        return FileAccess.FileExists(builtIn) && WorldFiles.ImportWorld(builtIn, worldName) > 0;
    }

    /// <summary>Zapisuje pliki świata jako szablon; zwraca klucz albo null, gdy świat nie ma plików.</summary>
    public static string SaveAsTemplate(string worldName, string templateName)
    {
        string key = WorldMetaStore.Sanitize(string.IsNullOrWhiteSpace(templateName) ? worldName : templateName.Trim());
        if (!FileAccess.FileExists($"{SavesDir}/{WorldMetaStore.Sanitize(worldName)}.dat")) return null;
        return CopyFiles(SavesDir, WorldMetaStore.Sanitize(worldName), Dir, key) > 0 ? key : null;
    }

    /// <summary>Kopiuje komplet plików; wywoływane tylko, gdy źródło ma `.dat`.</summary>
    private static int CopyFiles(string fromDir, string from, string toDir, string to)
    {
        if (!DirAccess.DirExistsAbsolute(toDir)) DirAccess.MakeDirRecursiveAbsolute(toDir);
        int n = 0;
        foreach (string suf in WorldFiles.Suffixes)
        {
            if (suf == SkipSuffix) continue;
            string src = $"{fromDir}/{from}{suf}";
            string dst = $"{toDir}/{to}{suf}";
            if (!FileAccess.FileExists(src))
            {
                // Stary plik tej samej nazwy nie może zostać przy nowej kopii.
                if (FileAccess.FileExists(dst)) DirAccess.RemoveAbsolute(dst);
                continue;
            }
            byte[] data = FileAccess.GetFileAsBytes(src);
            using var f = FileAccess.Open(dst, FileAccess.ModeFlags.Write);
            if (f == null) continue;
            f.StoreBuffer(data);
            n++;
        }
        return n;
    }
}
