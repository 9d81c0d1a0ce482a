using System;
using Godot;
using QubeQraft.Core;

namespace QubeQraft.Audio;

/// <summary>
/// Background music. The game names the situation (SetContext: "menu", "overworld", "explore" or
/// a dimension key) and the manager picks a track of that context from MusicDb, the next one when
/// it ends. CombatPing switches to a fight track (&lt;context&gt;_combat, else "combat") until the
/// fighting has been quiet for a while. A track whose audio file is missing stays silent but
/// still counts as playing, so the game does not hunt for another one every frame.
/// </summary>
public partial class MusicManager : Node
{
    public static MusicManager? Instance { get; private set; }

    public event Action? NowPlayingChanged;

    /// <summary>Key of the current track; null while nothing is chosen.</summary>
    public string? NowPlayingKey { get; private set; }

    /// <summary>Seconds a fight track keeps playing after the last CombatPing.</summary>
    private const float CombatHold = 20f;
    /// <summary>Level drop while the pause menu is open.</summary>
    private const float DuckDb = -12f;

    private readonly Random _rng = new();
    private AudioStreamPlayer _player = null!;
    private MusicTrack? _current;
    private string? _context;
    private bool _manual;
    private bool _combat;
    private bool _ducked;
    private double _combatLeft;

    public override void _Ready()
    {
        Instance = this;
        // Music keeps playing (ducked) while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        _player = new AudioStreamPlayer { Name = "Player" };
        AddChild(_player);
        _player.Finished += OnFinished;
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }

    public override void _Process(double delta)
    {
        if (!_combat) return;
        _combatLeft -= delta;
        if (_combatLeft > 0) return;
        _combat = false;
        PlayFromContext();
    }

    /// <summary>Sets the situation; the same context again changes nothing. A manual pick or a
    /// fight track keeps playing and the context takes over after it.</summary>
    public void SetContext(string? context)
    {
        if (string.Equals(_context, context, StringComparison.OrdinalIgnoreCase)) return;
        _context = context;
        if (_manual || _combat) return;
        PlayFromContext();
    }

    /// <summary>Plays one track now (music box, editor preview); afterwards the context resumes.</summary>
    public void PlayManual(string key)
    {
        var track = MusicDb.Get(key);
        if (track == null) return;
        _manual = true;
        _combat = false;
        Start(track, 0f);
    }

    /// <summary>A fight is going on: start or extend the fight music.</summary>
    public void CombatPing()
    {
        _combatLeft = CombatHold;
        if (_combat || _manual) return;
        var track = CombatTrack();
        if (track == null) return;
        _combat = true;
        Start(track, CombatStart(track));
    }

    public void SetDucked(bool ducked)
    {
        _ducked = ducked;
        ApplyVolume();
    }

    /// <summary>Track level + music volume setting (+ duck); the master volume is on the bus.</summary>
    public void ApplyVolume()
    {
        if (_player == null) return;
        _player.VolumeDb = (_current?.VolumeDb ?? 0f) + Settings.ToDb(Settings.MusicVolume) + (_ducked ? DuckDb : 0f);
    }

    private void OnFinished()
    {
        // A fight loop rejoins at one of its body offsets; anything else moves on.
        if (_combat && _current != null)
        {
            Start(_current, CombatStart(_current));
            return;
        }
        _manual = false;
        PlayFromContext();
    }

    private void PlayFromContext()
    {
        var track = ContextTrack(_context);
        if (track == null)
        {
            _current = null;
            _player.Stop();
            SetNowPlaying(null);
            return;
        }
        Start(track, 0f);
    }

    /// <summary>A track of the context; a dimension without its own tracks plays "explore".</summary>
    private MusicTrack? ContextTrack(string? context)
    {
        if (string.IsNullOrEmpty(context)) return null;
        return MusicDb.ForContext(context, NowPlayingKey, Settings.MusicFavorites)
            ?? (context is "menu" or "explore" ? null : MusicDb.ForContext("explore", NowPlayingKey, Settings.MusicFavorites));
    }

    private MusicTrack? CombatTrack()
    {
        MusicTrack? track = null;
        if (!string.IsNullOrEmpty(_context))
            track = MusicDb.ForContext(_context + "_combat", NowPlayingKey, Settings.MusicFavorites);
        return track ?? MusicDb.ForContext("combat", NowPlayingKey, Settings.MusicFavorites);
    }

    private float CombatStart(MusicTrack track)
        => track.CombatStarts is { Count: > 0 } starts ? Mathf.Max(0f, starts[_rng.Next(starts.Count)]) : 0f;

    private void Start(MusicTrack track, float fromSeconds)
    {
        _current = track;
        var stream = LoadStream(track.File);
        _player.Stop();
        _player.Stream = stream;
        ApplyVolume();
        if (stream != null) _player.Play(fromSeconds);
        SetNowPlaying(track.Key);
    }

    private void SetNowPlaying(string? key)
    {
        if (NowPlayingKey == key) return;
        NowPlayingKey = key;
        NowPlayingChanged?.Invoke();
    }

    /// <summary>"res://…" or "user://…" as given, a bare name under res://assets/music/; null when
    /// the file does not exist.</summary>
    private static AudioStream? LoadStream(string? file)
    {
        if (string.IsNullOrEmpty(file)) return null;
        string path = file.Contains("://") ? file : "res://assets/music/" + file;
        if (!ResourceLoader.Exists(path)) return null;
        try
        {
            return ResourceLoader.Load<AudioStream>(path, null, ResourceLoader.CacheMode.Reuse);
        }
        catch (Exception e)
        {
            GD.PushWarning($"MusicManager: {path} failed to load ({e.Message})");
            return null;
        }
    }
}
