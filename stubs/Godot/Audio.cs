// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// There is no sound device: a player "plays" its stream for the stream's length (scaled by the
// pitch), counted in process frames, then raises Finished; a stream of unknown length finishes
// on the next frame. The audio server only remembers the bus settings.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class AudioStream : Resource
{
    public AudioStream() { }

    // Length in seconds; 0 when unknown.
    public double GetLength() => LengthCore();

    internal virtual double LengthCore() => 0.0;
}

public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long
    {
        Format8Bits = 0,
        Format16Bits = 1,
        ImaAdpcm = 2,
        Qoa = 3,
    }

    public AudioStreamWav() { }

    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public FormatEnum Format { get; set; } = FormatEnum.Format8Bits;
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }

    internal override double LengthCore()
    {
        int bytesPerFrame = (Format == FormatEnum.Format16Bits ? 2 : 1) * (Stereo ? 2 : 1);
        if (MixRate <= 0 || Format is not (FormatEnum.Format8Bits or FormatEnum.Format16Bits)) return 0.0;
        return (double)(Data.Length / bytesPerFrame) / MixRate;
    }
}

public partial class AudioStreamPlayer : Node
{
    public event Action? Finished;

    private SceneTree? _tree;
    private bool _playing;
    private double _position;

    public AudioStreamPlayer() { }

    public AudioStream? Stream { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;

    public void Play(float fromPosition = 0f)
    {
        if (Stream == null) return;
        _position = fromPosition;
        _playing = true;
    }

    public void Stop() => _playing = false;

    internal override void EnteredTree()
    {
        base.EnteredTree();
        _tree = TreeInternal;
        if (_tree != null) _tree.ProcessFrame += Advance;
    }

    internal override void ExitingTree()
    {
        if (_tree != null) _tree.ProcessFrame -= Advance;
        _tree = null;
        base.ExitingTree();
    }

    private void Advance()
    {
        if (!_playing || _tree == null || !CanProcess()) return;
        _position += _tree.LastProcessDelta * Math.Max(PitchScale, 0.01f);
        if (_position < (Stream?.GetLength() ?? 0.0)) return;
        _playing = false;
        Guard(() => Finished?.Invoke());
    }
}

public static partial class AudioServer
{
    private static readonly List<string> BusNames = new() { "Master" };
    private static readonly Dictionary<int, float> BusVolumes = new();
    private static readonly Dictionary<int, bool> BusMutes = new();

    public static int GetBusIndex(StringName busName) => BusNames.IndexOf(busName.ToString());

    public static void SetBusVolumeDb(int busIdx, float volumeDb) => BusVolumes[busIdx] = volumeDb;

    public static void SetBusMute(int busIdx, bool enable) => BusMutes[busIdx] = enable;
}
