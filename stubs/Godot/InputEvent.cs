// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Input events are plain holders; IsAction*/IsMatch compare them with the events of InputMap
// (keys by keycode or else physical keycode, buttons by index, axes by direction).
using System;

namespace Godot;

public partial class InputEvent : Resource
{
    public const long DeviceIdEmulation = -1;

    public int Device { get; set; }

    public bool IsPressed() => PressedCore();
    public bool IsEcho() => EchoCore();

    internal virtual bool PressedCore() => false;
    internal virtual bool EchoCore() => false;
    internal virtual bool IsActionTypeCore() => false;
    internal virtual float StrengthCore() => PressedCore() ? 1f : 0f;

    // Whether this event is the same input as the bound event (ignoring pressed state).
    internal virtual bool SameInput(InputEvent bound, bool exactMatch) => false;

    // The event as a control whose top-left is at origin (viewport coordinates) gets it: a
    // pointer's position is in the control's coordinates.
    internal virtual InputEvent LocalTo(Vector2 origin) => this;

    public bool IsAction(StringName action, bool exactMatch = false) => InputMap.EventIsAction(this, action, exactMatch);

    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsAction(action, exactMatch) && InputMap.EventPressedFor(this, action) && (allowEcho || !IsEcho());

    public float GetActionStrength(StringName action, bool exactMatch = false) =>
        IsAction(action, exactMatch) && InputMap.EventPressedFor(this, action) ? StrengthCore() : 0f;

}

public partial class InputEventFromWindow : InputEvent
{
}

public partial class InputEventWithModifiers : InputEventFromWindow
{
    public bool AltPressed { get; set; }
    public bool ShiftPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool MetaPressed { get; set; }

    internal bool SameModifiers(InputEventWithModifiers o) =>
        AltPressed == o.AltPressed && ShiftPressed == o.ShiftPressed && CtrlPressed == o.CtrlPressed && MetaPressed == o.MetaPressed;
}

public partial class InputEventKey : InputEventWithModifiers
{
    public InputEventKey() { }

    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public Key KeyLabel { get; set; }
    public long Unicode { get; set; }
    public bool Echo { get; set; }

    internal override bool PressedCore() => Pressed;
    internal override bool EchoCore() => Echo;
    internal override bool IsActionTypeCore() => true;

    internal override bool SameInput(InputEvent bound, bool exactMatch)
    {
        if (bound is not InputEventKey k) return false;
        bool same;
        if (k.Keycode != Key.None) same = k.Keycode == Keycode;
        else if (k.PhysicalKeycode != Key.None) same = k.PhysicalKeycode == PhysicalKeycode;
        else same = k.KeyLabel != Key.None && k.KeyLabel == KeyLabel;
        return same && (!exactMatch || SameModifiers(k));
    }

}

public partial class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }

    internal override InputEvent LocalTo(Vector2 origin)
    {
        var e = (InputEventMouse)Duplicate();
        e.Position -= origin;
        return e;
    }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public InputEventMouseButton() { }

    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }

    internal override bool PressedCore() => Pressed;
    internal override bool IsActionTypeCore() => true;

    internal override bool SameInput(InputEvent bound, bool exactMatch) =>
        bound is InputEventMouseButton b && b.ButtonIndex == ButtonIndex && (!exactMatch || SameModifiers(b));
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public InputEventMouseMotion() { }

    public Vector2 Relative { get; set; }
}

public partial class InputEventJoypadButton : InputEvent
{
    public InputEventJoypadButton() { }

    public JoyButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }

    internal override bool PressedCore() => Pressed;
    internal override bool IsActionTypeCore() => true;

    internal override bool SameInput(InputEvent bound, bool exactMatch) =>
        bound is InputEventJoypadButton b && b.ButtonIndex == ButtonIndex;
}

public partial class InputEventJoypadMotion : InputEvent
{
    public InputEventJoypadMotion() { }

    public JoyAxis Axis { get; set; }
    public float AxisValue { get; set; }

    internal override bool PressedCore() => Math.Abs(AxisValue) >= 0.5f;
    internal override bool IsActionTypeCore() => true;
    internal override float StrengthCore() => Math.Abs(AxisValue);

    internal override bool SameInput(InputEvent bound, bool exactMatch) =>
        bound is InputEventJoypadMotion m && m.Axis == Axis && (m.AxisValue == 0 || AxisValue == 0 || Math.Sign(m.AxisValue) == Math.Sign(AxisValue));
}

public partial class InputEventScreenTouch : InputEventFromWindow
{
    public InputEventScreenTouch() { }

    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public bool Pressed { get; set; }

    internal override InputEvent LocalTo(Vector2 origin)
    {
        var e = (InputEventScreenTouch)Duplicate();
        e.Position -= origin;
        return e;
    }

    internal override bool PressedCore() => Pressed;
}

public partial class InputEventScreenDrag : InputEventFromWindow
{
    public InputEventScreenDrag() { }

    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Relative { get; set; }

    internal override InputEvent LocalTo(Vector2 origin)
    {
        var e = (InputEventScreenDrag)Duplicate();
        e.Position -= origin;
        return e;
    }
}

public partial class InputEventAction : InputEvent
{
    public InputEventAction() { }

    public StringName Action { get; set; } = new();
    public bool Pressed { get; set; }
    public float Strength { get; set; } = 1f;

    internal override bool PressedCore() => Pressed;
    internal override bool IsActionTypeCore() => true;
    internal override float StrengthCore() => Strength;

    internal override bool SameInput(InputEvent bound, bool exactMatch) =>
        bound is InputEventAction a && a.Action == Action;
}
