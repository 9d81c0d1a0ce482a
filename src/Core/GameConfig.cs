using Godot;

namespace QubeQraft.Core;

/// <summary>
/// Ustawienia bieżącej sesji (świat, postać, sieć, budowniczy). Statyczne, więc przetrwają
/// przeładowanie sceny (menu → gra, otwarcie dla LAN).
/// </summary>
public static class GameConfig
{
    public static SessionKind Kind;
    /// <summary>Po przeładowaniu sceny od razu startuje sesję zamiast menu.</summary>
    public static bool AutoStart;
    public static bool BuilderMode;

    public static string WorldName = "world";
    public static string CharacterName = "hero";
    public static string ClassKey = "knight";
    public static string OutfitKey = "default";
    public static string RulesetKey;
    public static long Seed = 1337;

    public static string Address = "127.0.0.1";
    /// <summary>Port gry (ENet UDP); wykrywanie LAN nasłuchuje na Port + 1.</summary>
    public static int Port = 7777;
    /// <summary>1..64.</summary>
    public static int MaxPlayers = 16;
    /// <summary>Komunikat dla menu po nieudanym dołączeniu; null = brak błędu.</summary>
    public static string JoinError;

    public static string PendingImportTemplateKey;
    public static string WorldTemplateKey;

    /// <summary>Rozmiar pędzla budowniczego, 1..16.</summary>
    public static int BuilderBrushW = 1;
    public static int BuilderBrushH = 1;
    public static Vector3I? BuilderSelA;
    public static Vector3I? BuilderSelB;
}
