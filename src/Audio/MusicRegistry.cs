/*
 * Loads the music category. A JSON array becomes MusicTrack objects, and each one is passed to
 * MusicDb.Register. On reload, Clear empties MusicDb first.
 */
using System.Collections.Generic;
using System.Text.Json;
using QubeQraft.Data;

namespace QubeQraft.Audio;

/// <summary>
/// One JSON array of tracks, references flattened into plain fields.
/// </summary>
public sealed class MusicRegistry : IContentRegistry
{
    public string Category => "music";

    public void Clear() => MusicDb.Clear();

    /// <summary>
    /// IncludeFields matters because MusicTrack uses public fields; without it Key stays null and
    /// Register drops every track.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public void LoadFromJson(string json, string sourcePath)
    {
        var tracks = JsonSerializer.Deserialize<List<MusicTrack>>(json, Options);
        if (tracks == null) return;
        foreach (var t in tracks) MusicDb.Register(t);
    }
}
