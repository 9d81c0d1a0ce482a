// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// INI-style text: "[section]" lines, then key=value with the value written as null, true/false,
// an integer, a float, a quoted string or PackedStringArray("a", "b").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Godot;

public class ConfigFile : RefCounted
{
    private readonly List<(string Name, List<(string Key, Variant Value)> Keys)> _sections = new();

    public ConfigFile() { }

    private List<(string Key, Variant Value)>? Section(string section, bool create)
    {
        foreach (var s in _sections)
            if (s.Name == section) return s.Keys;
        if (!create) return null;
        var keys = new List<(string, Variant)>();
        _sections.Add((section, keys));
        return keys;
    }

    // A Nil value removes the key.
    public void SetValue(string section, string key, Variant value)
    {
        // Removing a key never drops its section, so a section whose last key is set to null stays
        // and is still saved as an empty header. Godot erases a section once its last key is
        // removed.
        var keys = Section(section, value.VariantType != Variant.Type.Nil);
        if (keys == null) return;
        int i = keys.FindIndex(k => k.Key == key);
        if (value.VariantType == Variant.Type.Nil)
        {
            if (i >= 0) keys.RemoveAt(i);
            return;
        }
        if (i >= 0) keys[i] = (key, value);
        else keys.Add((key, value));
    }

    /// <summary>
    /// A missing section or key returns the default silently. Godot also reports an error when no
    /// default is passed.
    /// </summary>
    public Variant GetValue(string section, string key, Variant @default = default)
    {
        var keys = Section(section, false);
        if (keys == null) return @default;
        foreach (var k in keys)
            if (k.Key == key) return k.Value;
        return @default;
    }

    public bool HasSection(string section) => Section(section, false) != null;

    public string[] GetSectionKeys(string section)
    {
        var keys = Section(section, false);
        if (keys == null) return System.Array.Empty<string>();
        var names = new string[keys.Count];
        for (int i = 0; i < names.Length; i++) names[i] = keys[i].Key;
        return names;
    }

    public Error Save(string path)
    {
        var sb = new StringBuilder();
        foreach (var (name, keys) in _sections)
        {
            if (sb.Length > 0) sb.Append('\n');
            sb.Append('[').Append(name).Append("]\n\n");
            foreach (var (key, value) in keys)
                sb.Append(key).Append('=').Append(Encode(value)).Append('\n');
        }
        try
        {
            File.WriteAllText(FileAccess.OsPath(path), sb.ToString(), new UTF8Encoding(false));
            return Error.Ok;
        }
        catch (Exception) { return Error.FileCantOpen; }
    }

    public Error Load(string path)
    {
        string os = FileAccess.OsPath(path);
        if (!File.Exists(os)) return Error.FileNotFound;
        string[] lines;
        try { lines = File.ReadAllLines(os); }
        catch (Exception) { return Error.FileCantOpen; }
        _sections.Clear();
        List<(string Key, Variant Value)>? current = null;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            if (line[0] == '[' && line[^1] == ']')
            {
                current = Section(line.Substring(1, line.Length - 2), true);
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq <= 0) return Error.ParseError;
            current ??= Section("", true);
            var value = Decode(line.Substring(eq + 1).Trim());
            if (value == null) return Error.ParseError;
            current!.Add((line.Substring(0, eq).Trim(), value.Value));
        }
        return Error.Ok;
    }

    private static string Encode(Variant v)
    {
        switch (v.VariantType)
        {
            case Variant.Type.Nil: return "null";
            case Variant.Type.Bool: return v.AsBool() ? "true" : "false";
            case Variant.Type.Int: return v.AsInt64().ToString(CultureInfo.InvariantCulture);
            case Variant.Type.Float:
                double d = v.AsDouble();
                string s = d.ToString("R", CultureInfo.InvariantCulture);
                return s.Contains('.') || s.Contains('E') || s.Contains('N') || s.Contains('I') ? s : s + ".0";
            case Variant.Type.String:
            case Variant.Type.StringName:
                return Quote(v.AsString());
            case Variant.Type.PackedStringArray:
                var items = v.AsStringArray();
                var parts = new string[items.Length];
                for (int i = 0; i < items.Length; i++) parts[i] = Quote(items[i]);
                return "PackedStringArray(" + string.Join(", ", parts) + ")";
            default:
                // Only null, bool, int, float, strings and string arrays can be written here.
                // Godot's ConfigFile writes any Variant type, such as vectors and colours, in its
                // text form.
                throw new NotSupportedException("The stand-in does not store ConfigFile values of type " + v.VariantType);
        }
    }

    private static string Quote(string text)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in text)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.Append('"').ToString();
    }

    // Reads a quoted string starting at s[i] == '"'; i ends after the closing quote.
    private static string? Unquote(string s, ref int i)
    {
        var sb = new StringBuilder();
        for (i++; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"') { i++; return sb.ToString(); }
            if (c == '\\' && i + 1 < s.Length)
            {
                char e = s[++i];
                sb.Append(e switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => e });
            }
            else sb.Append(c);
        }
        return null;
    }

    private static Variant? Decode(string s)
    {
        if (s == "null") return default(Variant);
        if (s == "true") return true;
        if (s == "false") return false;
        if (s.StartsWith('"'))
        {
            int i = 0;
            string? text = Unquote(s, ref i);
            return text == null || i != s.Length ? null : text;
        }
        if (s.StartsWith("PackedStringArray(", StringComparison.Ordinal) && s.EndsWith(')'))
        {
            var items = new List<string>();
            int i = "PackedStringArray(".Length;
            while (i < s.Length - 1)
            {
                char c = s[i];
                if (c == ' ' || c == ',') { i++; continue; }
                if (c != '"') return null;
                string? item = Unquote(s, ref i);
                if (item == null) return null;
                items.Add(item);
            }
            return items.ToArray();
        }
        if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l)) return l;
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
        // Any other value text, such as a Vector2(...) constructor, is a parse error here, whereas
        // Godot reads back every Variant type it writes.
        return null;
    }
}
