// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Exists tells whether the file is there. Load reads what the stand-in can read: .gdshader files
// (a Shader with the file's text) and PNG/JPG images (an ImageTexture); anything else is null.
// With CacheMode.Reuse the same path gives the same object.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Godot;

public static partial class ResourceLoader
{
    public enum CacheMode : long
    {
        Ignore = 0,
        Reuse = 1,
        Replace = 2,
        IgnoreDeep = 3,
        ReplaceDeep = 4,
    }

    private static readonly ConcurrentDictionary<string, Resource> Cache = new();

    public static bool Exists(string path, string typeHint = "")
    {
        var full = ProjectSettings.GlobalizePath(path);
        return File.Exists(full);
    }

    public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse)
    {
        var full = ProjectSettings.GlobalizePath(path);
        if (cacheMode is CacheMode.Reuse && Cache.TryGetValue(full, out var cached)) return cached;
        var res = Read(full);
        if (res == null)
        {
            GD.PushError(File.Exists(full)
                ? $"No loader found for resource: {path} (expected type: {typeHint})"
                : $"Resource file not found: {path} (expected type: {typeHint})");
            return null!;
        }
        res.ResourcePath = path;
        if (cacheMode is not (CacheMode.Ignore or CacheMode.IgnoreDeep)) Cache[full] = res;
        return res;
    }

    public static T Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        var res = Load(path, typeHint ?? "", cacheMode);
        return res == null ? null! : (T)(object)res;
    }

    private static Resource? Read(string full)
    {
        if (!File.Exists(full)) return null;
        switch (Path.GetExtension(full).ToLowerInvariant())
        {
            case ".gdshader":
                return new Shader { Code = File.ReadAllText(full) };
            case ".png":
            case ".jpg":
            case ".jpeg":
                var img = Image.LoadFromFile(full);
                return img == null ? null : ImageTexture.CreateFromImage(img);
            default:
                return null;
        }
    }
}
