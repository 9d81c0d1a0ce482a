using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace QubeQraft.Core;

/// <summary>
/// <c>--bench [file.json] [seconds]</c>: measures frame times over a fixed run on the player's
/// hardware, writes them as JSON and quits. Without <c>--walk</c> the player is flown in a straight
/// line 12 m above the start, slowly turning, so chunks keep streaming in; with <c>--walk</c> the
/// player walks by itself (Player.DevAutoWalk) and is left alone.
/// </summary>
public partial class PerfBench : Node
{
    private const float FlySpeed = 10f;       // m/s along the flight line
    private const float FlyHeight = 12f;      // above the start position
    private const float TurnDegPerSec = 6f;   // slow yaw so the view sweeps across new terrain

    private readonly double _seconds;
    private readonly string _outPath;
    private readonly List<double> _frameMs = new();
    private double _elapsed;
    private bool _done;
    private Player.Player? _player;
    private Vector3 _flyPos;
    private float _yawDeg;

    public PerfBench(double seconds, string outJsonPath)
    {
        _seconds = seconds > 0 ? seconds : 30;
        _outPath = string.IsNullOrEmpty(outJsonPath) ? "user://bench.json" : outJsonPath;
        Name = "PerfBench";
    }

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;
        GD.Print($"BENCH: start {_seconds:0.#} s → {_outPath} (walk={Player.Player.DevAutoWalk})");
    }

    public override void _Process(double delta)
    {
        if (_done) return;
        _elapsed += delta;
        _frameMs.Add(delta * 1000.0);
        if (!Player.Player.DevAutoWalk) Fly((float)delta);
        if (_elapsed < _seconds) return;
        _done = true;
        Finish();
    }

    private void Fly(float dt)
    {
        if (_player == null || !IsInstanceValid(_player))
        {
            _player = FindPlayer(GetParent());
            if (_player == null) return;
            _flyPos = _player.GlobalPosition + Vector3.Up * FlyHeight;
            _yawDeg = _player.LookYawDeg;
        }
        _yawDeg += TurnDegPerSec * dt;
        float yaw = Mathf.DegToRad(_yawDeg);
        // Forward of a node turned by yaw about Y is -Z rotated: (-sin, 0, -cos).
        _flyPos += new Vector3(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw)) * FlySpeed * dt;
        _player.CheatTeleport(_flyPos.X, _flyPos.Y, _flyPos.Z);
        _player.SetLook(_yawDeg, -12f);
    }

    private static Player.Player? FindPlayer(Node? root)
    {
        if (root == null) return null;
        foreach (var child in root.GetChildren())
        {
            if (child is Player.Player p) return p;
            var found = FindPlayer(child);
            if (found != null) return found;
        }
        return null;
    }

    private void Finish()
    {
        var sorted = new List<double>(_frameMs);
        sorted.Sort();
        int n = sorted.Count;
        double total = 0;
        foreach (var ms in sorted) total += ms;
        double avgMs = n > 0 ? total / n : 0;
        double Pct(double p) => n > 0 ? sorted[Math.Clamp((int)Math.Ceiling(p * n) - 1, 0, n - 1)] : 0;
        // "1% low": the average frame rate of the slowest 1% of frames.
        int slowCount = Math.Max(1, n / 100);
        double slowSum = 0;
        for (int i = n - slowCount; i >= 0 && i < n; i++) slowSum += sorted[i];
        double low1Ms = n > 0 ? slowSum / slowCount : 0;

        var report = new Dictionary<string, object>
        {
            ["seconds"] = Math.Round(_elapsed, 3),
            ["frames"] = n,
            ["avgFps"] = Math.Round(avgMs > 0 ? 1000.0 / avgMs : 0, 2),
            ["low1Fps"] = Math.Round(low1Ms > 0 ? 1000.0 / low1Ms : 0, 2),
            ["avgFrameMs"] = Math.Round(avgMs, 3),
            ["p50FrameMs"] = Math.Round(Pct(0.50), 3),
            ["p95FrameMs"] = Math.Round(Pct(0.95), 3),
            ["p99FrameMs"] = Math.Round(Pct(0.99), 3),
            ["maxFrameMs"] = Math.Round(n > 0 ? sorted[n - 1] : 0, 3),
            ["mode"] = Player.Player.DevAutoWalk ? "walk" : "fly",
            ["preset"] = Settings.QualityPreset,
            ["viewDistance"] = Settings.ViewDistance,
            ["renderScale"] = Settings.RenderScale3D,
            ["os"] = OS.GetName(),
        };
        string json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
        using (var f = FileAccess.Open(_outPath, FileAccess.ModeFlags.Write))
        {
            if (f != null) f.StoreString(json);
            else GD.PrintErr($"BENCH: nie zapisano {_outPath} ({FileAccess.GetOpenError()})");
        }
        GD.Print($"BENCH DONE: {n} klatek, śr. {report["avgFps"]} FPS, 1% low {report["low1Fps"]} FPS → {_outPath}");
        GetTree().Quit(0);
    }
}
