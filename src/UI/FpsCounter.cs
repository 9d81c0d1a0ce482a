/*
 * Labels the screen with the engine's current FPS plus rolling 60-second statistics. Each frame
 * adds a timestamped sample of 1/delta to a queue, keeps a running sum for the average, and evicts
 * samples older than the window. The text is rebuilt only about four times a second. ProcessMode
 * Always keeps it sampling while the tree is paused.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace QubeQraft.UI;

/// <summary>Licznik FPS z wynikiem z okna 60 s: 1% (99. percentyl ramki) · min · avg · max.</summary>
public partial class FpsCounter : Label
{
    private const double Window = 60.0;
    private readonly Queue<(double t, double fps)> _samples = new();
    private double _sum;
    private double _refresh;

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeColorOverride("font_color", new Color(0.65f, 1f, 0.65f, 1f));
        AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.8f));
        AddThemeConstantOverride("outline_size", 4);
        AddThemeFontSizeOverride("font_size", 14);
        OffsetLeft = 8f;
        OffsetTop = 6f;
        Text = "FPS …";
    }

    public override void _Process(double delta)
    {
        // This guard prevents a division by zero in 1/delta.
        if (delta <= 0) return;
        double now = Time.GetTicksMsec() / 1000.0;
        double fps = 1.0 / delta;
        _samples.Enqueue((now, fps));
        _sum += fps;
        // Eviction goes by timestamp, and subtracting each removed value keeps _sum equal to the
        // sum over the queue.
        while (_samples.Count > 0 && _samples.Peek().t < now - Window)
            _sum -= _samples.Dequeue().fps;

        _refresh += delta;
        // At 60 FPS, this rebuilds the text roughly every 15 frames.
        if (_refresh < 0.25) return;
        _refresh = 0;

        double min = double.MaxValue, max = 0;
        foreach (var s in _samples)
        {
            if (s.fps < min) min = s.fps;
            if (s.fps > max) max = s.fps;
        }
        int n = _samples.Count;
        double avg = n > 0 ? _sum / n : fps;
        // 1% — 99. percentyl czasu ramki (najgorszy 1% próbek)
        double low = min;
        if (n > 0)
        {
            var frames = _samples.Select(s => s.fps).OrderBy(f => f).ToList();
            // The index is floor(1% of n) into FPS values sorted ascending. For example, 3600
            // samples give index 36, the 37th-lowest FPS.
            int idx = System.Math.Max(0, (int)System.Math.Floor(frames.Count * 0.01));
            low = frames[idx];
        }
        // The displayed current value comes from the engine, not from this frame's 1/delta sample.
        double current = Engine.GetFramesPerSecond();
        Text = $"FPS {current:0}   60s: 1% {low:0} · min {min:0} · avg {avg:0} · max {max:0}";
    }
}
