using System;
using Godot;

namespace QubeQraft.Net;

/// <summary>
/// Stały identyfikator tej instalacji (wysyłany w powitaniu; pozwala banować po tożsamości).
/// Tworzony raz, losowo, w `user://client_id.txt`.
/// </summary>
public static class ClientIdentity
{
    private const string Path = "user://client_id.txt";
    private static string _id;

    public static string Get()
    {
        if (_id != null) return _id;
        if (FileAccess.FileExists(Path))
        {
            using var f = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
            string stored = f?.GetAsText().Trim();
            if (!string.IsNullOrEmpty(stored)) return _id = stored;
        }
        _id = Guid.NewGuid().ToString("N");
        using (var w = FileAccess.Open(Path, FileAccess.ModeFlags.Write))
            w?.StoreString(_id);
        return _id;
    }
}
