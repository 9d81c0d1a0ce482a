// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Value is rounded to Step (counted from MinValue) and kept within MinValue..MaxValue; a
// change raises ValueChanged unless made by SetValueNoSignal. Slider input is not simulated:
// a drag is Value = v (or EmitSignal(SignalName.ValueChanged, v)).
using System;

namespace Godot;

public partial class Range : Control
{

    public delegate void ValueChangedEventHandler(double value);

    public event ValueChangedEventHandler? ValueChanged;

    private double _min;
    private double _max = 100;
    private double _step = 1;
    private double _value;

    public Range() { }

    public double MinValue
    {
        get => _min;
        set { _min = value; if (_max < _min) _max = _min; Value = _value; }
    }

    public double MaxValue
    {
        get => _max;
        set { _max = Math.Max(value, _min); Value = _value; }
    }

    public double Step
    {
        get => _step;
        set => _step = value;
    }

    public double Value
    {
        get => _value;
        set
        {
            double v = Valid(value);
            if (v == _value) return;
            _value = v;
            QueueRedraw();
            ValueChanged?.Invoke(v);
        }
    }

    public void SetValueNoSignal(double value)
    {
        _value = Valid(value);
        QueueRedraw();
    }

    private double Valid(double v)
    {
        if (_step > 0) v = Math.Round((v - _min) / _step) * _step + _min;
        return Math.Clamp(v, _min, _max);
    }
}

public partial class Slider : Range
{
    internal Slider()
    {
        FocusMode = FocusModeEnum.All;
    }

    public bool Scrollable { get; set; } = true;
}

public partial class HSlider : Slider
{
    public HSlider() { }
}

public partial class ProgressBar : Range
{
    public ProgressBar()
    {
        Step = 0.01;
    }

    public bool ShowPercentage { get; set; } = true;
}
