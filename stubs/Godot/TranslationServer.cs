// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Loads the .po files project.godot registers ([internationalization] locale/translations), each
// under its "Language:" header (default "en"). Translate looks in the current locale, then its
// language ("en_US" -> "en"), then the fallback locale (locale/fallback, default "en"), and gives
// the key back when none has it.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Godot;

public static partial class TranslationServer
{
    private static string _locale = "en";
    private static string _fallback = "en";
    private static Dictionary<string, Dictionary<string, string>>? _catalogs;

    public static void SetLocale(string locale) => _locale = locale ?? "en";

    public static StringName Translate(StringName message, StringName? context = null)
    {
        var catalogs = _catalogs ??= LoadRegistered();
        foreach (var locale in new[] { _locale, _locale.Split('_', '-')[0], _fallback })
            if (catalogs.TryGetValue(locale, out var messages) && messages.TryGetValue(message, out var text))
                return text;
        return message;
    }

    private static Dictionary<string, Dictionary<string, string>> LoadRegistered()
    {
        var catalogs = new Dictionary<string, Dictionary<string, string>>();
        var project = new ConfigFile();
        if (project.Load("res://project.godot") != Error.Ok) return catalogs;
        _fallback = project.GetValue("internationalization", "locale/fallback", "en").AsString();
        var paths = project.GetValue("internationalization", "locale/translations", System.Array.Empty<string>()).AsStringArray();
        foreach (var path in paths)
        {
            var messages = ReadPo(File.ReadAllLines(FileAccess.OsPath(path)), out string locale);
            if (!catalogs.TryGetValue(locale, out var all)) catalogs[locale] = messages;
            else foreach (var kv in messages) all[kv.Key] = kv.Value;
        }
        return catalogs;
    }

    // msgid/msgstr pairs; a string may go on over following "..." lines. The header (empty msgid)
    // gives the locale; an empty msgstr is an untranslated message.
    private static Dictionary<string, string> ReadPo(string[] lines, out string locale)
    {
        var messages = new Dictionary<string, string>();
        string language = "en";
        StringBuilder? id = null, str = null, current = null;
        void Flush()
        {
            if (id == null || str == null) return;
            if (id.Length == 0)
            {
                foreach (var header in str.ToString().Split('\n'))
                    if (header.StartsWith("Language:")) language = header.Substring(9).Trim();
            }
            else if (str.Length > 0) messages[id.ToString()] = str.ToString();
            id = str = current = null;
        }
        foreach (var raw in lines)
        {
            string line = raw.Trim();
            if (line.StartsWith("msgid "))
            {
                Flush();
                current = id = new StringBuilder(Unquote(line.Substring(6)));
            }
            else if (line.StartsWith("msgstr "))
                current = str = new StringBuilder(Unquote(line.Substring(7)));
            else if (line.StartsWith('"'))
                current?.Append(Unquote(line));
            else if (line.StartsWith("msg"))
                current = null;   // msgctxt, plural forms: not read
        }
        Flush();
        locale = language;
        return messages;
    }

    private static string Unquote(string quoted)
    {
        var sb = new StringBuilder();
        string s = quoted.Trim();
        for (int i = 1; i < s.Length - 1; i++)
        {
            if (s[i] != '\\' || i + 1 >= s.Length - 1) { sb.Append(s[i]); continue; }
            char e = s[++i];
            sb.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => e });
        }
        return sb.ToString();
    }
}
