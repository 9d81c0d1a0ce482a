// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A button is activated by a left click (on release), by ui_accept while focused, or by
// EmitSignal(SignalName.Pressed). In toggle mode a click flips ButtonPressed first, which
// raises Toggled and unpresses the other buttons of its ButtonGroup.
using System;

namespace Godot;

public partial class BaseButton : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
    }

    public delegate void ToggledEventHandler(bool toggledOn);

    public event Action? Pressed;
    public event ToggledEventHandler? Toggled;

    private bool _pressed;
    private bool _held;
    private ButtonGroup? _group;

    public BaseButton()
    {
        FocusMode = FocusModeEnum.All;
    }

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    // Only a toggle button keeps a pressed state; changing it raises Toggled.
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            if (value) _group?.Unpress(this);
            QueueRedraw();
            Toggled?.Invoke(value);
        }
    }

    public ButtonGroup ButtonGroup
    {
        get => _group!;
        set
        {
            _group?.Buttons.Remove(this);
            _group = value;
            _group?.Buttons.Add(this);
        }
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (!ToggleMode) return;
        _pressed = pressed;
        QueueRedraw();
    }

    // A click: flip the state in toggle mode (the pressed button of a group stays pressed),
    // then raise Pressed.
    private void Activate()
    {
        if (ToggleMode && !(_pressed && _group != null))
            ButtonPressed = !_pressed;
        Pressed?.Invoke();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (Disabled) return;
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
        {
            if (mb.Pressed) _held = true;
            else if (_held)
            {
                _held = false;
                Activate();
            }
            AcceptEvent();
        }
        else if (InputMap.HasAction("ui_accept") && @event.IsActionPressed("ui_accept"))
        {
            Activate();
            AcceptEvent();
        }
    }
}
