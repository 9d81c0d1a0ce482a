// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
namespace Godot;

public static class StringExtensions
{
    // Adds "/" between the two parts unless the first already ends with one (or is empty).
    public static string PathJoin(this string instance, string file)
    {
        if (instance.Length == 0) return file;
        return instance.EndsWith('/') ? instance + file : instance + "/" + file;
    }

    // The folder part: "res://a/b.png" -> "res://a", "/x/y" -> "/x", "/y" -> "/", "user://f" -> "user://".
    public static string GetBaseDir(this string instance)
    {
        int start = 0;
        int scheme = instance.IndexOf("://", System.StringComparison.Ordinal);
        if (scheme >= 0) start = scheme + 3;
        else if (instance.StartsWith('/')) start = 1;
        int slash = instance.LastIndexOf('/');
        if (slash < start) return instance.Substring(0, start);
        return instance.Substring(0, slash);
    }

    // The file name after the last "/": "user://a/w.qqworld" -> "w.qqworld".
    public static string GetFile(this string instance)
    {
        int slash = instance.LastIndexOf('/');
        return slash < 0 ? instance : instance.Substring(slash + 1);
    }

    // Everything before the extension's dot: "a/w.qqworld" -> "a/w" (a dot inside a folder name is kept).
    public static string GetBaseName(this string instance)
    {
        int dot = instance.LastIndexOf('.');
        return dot < 0 || dot < instance.LastIndexOf('/') ? instance : instance.Substring(0, dot);
    }
}
