// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// res:// is the folder holding project.godot (searched upwards from the program's folder, then
// from the current directory); user:// is the folder named by the environment variable
// QQ_USER_DIR (default ~/.local/share/QubeQraft), created when first used.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public static partial class ProjectSettings
{
    internal const string UserDirVariable = "QQ_USER_DIR";

    private static readonly Dictionary<string, Variant> Settings = new();
    private static string? _resRoot;
    private static string? _userDir;

    internal static string ResRoot
    {
        get => _resRoot ??= FindProjectRoot();
        set => _resRoot = value;
    }

    internal static string UserDir
    {
        get
        {
            if (_userDir == null)
            {
                var env = System.Environment.GetEnvironmentVariable(UserDirVariable);
                _userDir = !string.IsNullOrEmpty(env)
                    ? Path.GetFullPath(env)
                    : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share", "QubeQraft");
                Directory.CreateDirectory(_userDir);
            }
            return _userDir;
        }
        set => _userDir = value;
    }

    private static string FindProjectRoot()
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "project.godot"))) return dir.FullName;
        }
        return Directory.GetCurrentDirectory();
    }

    public static string GlobalizePath(string path)
    {
        if (path == null) return "";
        if (path.StartsWith("res://", StringComparison.Ordinal)) return Join(ResRoot, path.Substring(6));
        if (path.StartsWith("user://", StringComparison.Ordinal)) return Join(UserDir, path.Substring(7));
        return path;
    }

    private static string Join(string root, string rest) =>
        rest.Length == 0 ? root : Path.Combine(root, rest.TrimStart('/'));

    public static void SetSetting(string name, Variant value)
    {
        lock (Settings) Settings[name] = value;
    }

}
