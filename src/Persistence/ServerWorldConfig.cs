using Godot;

namespace QubeQraft.Persistence;

/// <summary>
/// Przekazanie świata serwera dedykowanego po /newworld: zapis nazwy i ziarna, wyjście z kodem 42,
/// a ponowne uruchomienie czyta je tutaj (`user://server_world.cfg`).
/// </summary>
public static class ServerWorldConfig
{
    private const string Path = "user://server_world.cfg";

    public static bool TryLoad(out string worldName, out long seed)
    {
        worldName = null;
        seed = 0;
        var cfg = new ConfigFile();
        if (cfg.Load(Path) != Error.Ok) return false;
        worldName = cfg.GetValue("world", "name", "").AsString();
        // Ziarno jako tekst: long bez utraty precyzji.
        if (string.IsNullOrEmpty(worldName)
            || !long.TryParse(cfg.GetValue("world", "seed", "").AsString(), out seed))
        {
            worldName = null;
            return false;
        }
        return true;
    }

    public static void Save(string worldName, long seed)
    {
        var cfg = new ConfigFile();
        cfg.SetValue("world", "name", worldName ?? "");
        cfg.SetValue("world", "seed", seed.ToString());
        cfg.Save(Path);
    }
}
