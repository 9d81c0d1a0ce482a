using System;
using Godot;

namespace QubeQraft.Core;

/// <summary>
/// Developer overlay (dev builds only): frame rate, engine and managed memory and the node count
/// in the top-right corner, refreshed twice a second. Runs while the game is paused.
/// </summary>
public partial class MemoryMonitor : Node
{
    private const double RefreshSeconds = 0.5;

    private Label _label = null!;
    private double _accum = RefreshSeconds;

    public override void _Ready()
    {
        Name = "MemoryMonitor";
        ProcessMode = ProcessModeEnum.Always;
        var layer = new CanvasLayer { Name = "MemoryOverlay", Layer = 20 };
        AddChild(layer);
        _label = new Label
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Right,
            Modulate = new Color(1f, 1f, 1f, 0.75f),
        };
        _label.AddThemeFontSizeOverride("font_size", 13);
        _label.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight);
        _label.GrowHorizontal = Control.GrowDirection.Begin;
        _label.Position += new Vector2(-8f, 4f);
        layer.AddChild(_label);
    }

    public override void _Process(double delta)
    {
        _accum += delta;
        if (_accum < RefreshSeconds) return;
        _accum = 0;
        const double mb = 1024.0 * 1024.0;
        _label.Text = $"FPS {Engine.GetFramesPerSecond():0}   " +
                      $"pamięć {OS.GetStaticMemoryUsage() / mb:0} MB (szczyt {OS.GetStaticMemoryPeakUsage() / mb:0})   " +
                      $"C# {GC.GetTotalMemory(false) / mb:0} MB   węzły {GetTree().GetNodeCount()}";
    }
}
