// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// No translations are loaded: Translate gives the key back.
namespace Godot;

public static partial class TranslationServer
{
    private static string _locale = "en";

    public static void SetLocale(string locale) => _locale = locale ?? "en";

    public static StringName Translate(StringName message, StringName? context = null) => message;
}
