/*
 * Looks up translated strings by key and switches the active language, storing and saving the
 * choice before notifying LanguageChanged subscribers.
 */
using Godot;

namespace QubeQraft.Core;

// Small helper over Godot's TranslationServer.
public static class Loc
{
    public static string T(string key) => TranslationServer.Translate(key);

    public static event System.Action LanguageChanged;

    public static void SetLanguage(string locale)
    {
        // Only pl and en are accepted; anything else, such as "de", falls back to pl.
        if (locale != "pl" && locale != "en") locale = "pl";
        Settings.Language = locale;
        TranslationServer.SetLocale(locale);
        Settings.Save();
        LanguageChanged?.Invoke();
    }
}
