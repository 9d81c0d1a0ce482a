// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Input state (keys, mouse buttons, joypads, actions) follows the events given to
// ParseInputEvent, which then hands each event to the scene tree's root viewport. Events parsed
// while one is being delivered are delivered after it. Joypads count as connected once they sent
// an event (or the host connects them through EngineLoop).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public static partial class Input
{
    public enum MouseModeEnum : long
    {
        Visible = 0,
        Hidden = 1,
        Captured = 2,
        Confined = 3,
        ConfinedHidden = 4,
        Max = 5,
    }

    public delegate void JoyConnectionChangedEventHandler(long device, bool connected);

    public static event JoyConnectionChangedEventHandler? JoyConnectionChanged;

    private static readonly object Lock = new();
    private static readonly HashSet<Key> KeysPressed = new();
    private static readonly HashSet<Key> PhysicalKeysPressed = new();
    private static readonly HashSet<MouseButton> MouseButtonsPressed = new();
    private static readonly Dictionary<int, HashSet<JoyButton>> JoyButtonsPressed = new();
    private static readonly Dictionary<(int, JoyAxis), float> JoyAxes = new();
    private static readonly SortedDictionary<int, string> Joypads = new();
    private static readonly Dictionary<string, (bool pressed, float strength, long frame)> ActionStates = new();
    private static readonly Queue<InputEvent> Pending = new();
    private static bool _delivering;

    public static MouseModeEnum MouseMode { get; set; }

    internal static Vector2 MousePosition { get; set; }

    private static long Frame => SceneTree.Current?.FrameCount ?? 0;

    public static bool IsKeyPressed(Key keycode)
    {
        lock (Lock) return KeysPressed.Contains(keycode);
    }

    public static bool IsPhysicalKeyPressed(Key keycode)
    {
        lock (Lock) return PhysicalKeysPressed.Contains(keycode);
    }

    public static bool IsMouseButtonPressed(MouseButton button)
    {
        lock (Lock) return MouseButtonsPressed.Contains(button);
    }

    internal static bool AnyMouseButtonPressed()
    {
        lock (Lock) return MouseButtonsPressed.Count > 0;
    }

    public static bool IsJoyButtonPressed(int device, JoyButton button)
    {
        lock (Lock) return JoyButtonsPressed.TryGetValue(device, out var s) && s.Contains(button);
    }

    public static float GetJoyAxis(int device, JoyAxis axis)
    {
        lock (Lock) return JoyAxes.TryGetValue((device, axis), out var v) ? v : 0f;
    }

    public static Collections.Array<int> GetConnectedJoypads()
    {
        lock (Lock) return new(Joypads.Keys.ToArray());
    }

    public static string GetJoyName(int device)
    {
        lock (Lock) return Joypads.TryGetValue(device, out var n) ? n : "";
    }

    public static bool IsJoyKnown(int device)
    {
        lock (Lock) return Joypads.ContainsKey(device);
    }

    internal static void SetJoypadConnected(int device, string name, bool connected)
    {
        bool changed;
        lock (Lock)
        {
            changed = connected ? !Joypads.ContainsKey(device) : Joypads.ContainsKey(device);
            if (connected) Joypads[device] = name;
            else
            {
                Joypads.Remove(device);
                JoyButtonsPressed.Remove(device);
                foreach (var k in JoyAxes.Keys.Where(k => k.Item1 == device).ToList()) JoyAxes.Remove(k);
            }
        }
        if (changed) JoyConnectionChanged?.Invoke(device, connected);
    }

    // Releases everything (tests start from a clean state).
    internal static void ResetState()
    {
        lock (Lock)
        {
            KeysPressed.Clear();
            PhysicalKeysPressed.Clear();
            MouseButtonsPressed.Clear();
            JoyButtonsPressed.Clear();
            JoyAxes.Clear();
            ActionStates.Clear();
            Pending.Clear();
        }
        MouseMode = MouseModeEnum.Visible;
    }

    // ---- events ----

    public static void ParseInputEvent(InputEvent @event)
    {
        if (@event == null) return;
        UpdateState(@event);
        var tree = SceneTree.Current;
        if (tree == null) return;
        lock (Lock)
        {
            Pending.Enqueue(@event);
            if (_delivering) return;
            _delivering = true;
        }
        try
        {
            while (true)
            {
                InputEvent next;
                lock (Lock)
                {
                    if (Pending.Count == 0) break;
                    next = Pending.Dequeue();
                }
                try
                {
                    tree.Root.PushInput(next);
                }
                catch (Exception e)
                {
                    EngineLoop.ReportException(e);
                }
            }
        }
        finally
        {
            lock (Lock) _delivering = false;
        }
    }

    private static void UpdateState(InputEvent e)
    {
        bool joyEvent = e is InputEventJoypadButton or InputEventJoypadMotion;
        if (joyEvent && !IsJoyKnown(e.Device)) SetJoypadConnected(e.Device, "Joypad " + e.Device, true);
        lock (Lock)
        {
            switch (e)
            {
                case InputEventKey k:
                    if (k.Pressed)
                    {
                        if (k.Keycode != Key.None) KeysPressed.Add(k.Keycode);
                        if (k.PhysicalKeycode != Key.None) PhysicalKeysPressed.Add(k.PhysicalKeycode);
                    }
                    else
                    {
                        KeysPressed.Remove(k.Keycode);
                        PhysicalKeysPressed.Remove(k.PhysicalKeycode);
                    }
                    break;
                case InputEventMouseButton mb:
                    if (mb.Pressed) MouseButtonsPressed.Add(mb.ButtonIndex);
                    else MouseButtonsPressed.Remove(mb.ButtonIndex);
                    MousePosition = mb.Position;
                    break;
                case InputEventMouseMotion mm:
                    MousePosition = mm.Position;
                    break;
                case InputEventJoypadButton jb:
                    if (!JoyButtonsPressed.TryGetValue(jb.Device, out var set)) JoyButtonsPressed[jb.Device] = set = new HashSet<JoyButton>();
                    if (jb.Pressed) set.Add(jb.ButtonIndex);
                    else set.Remove(jb.ButtonIndex);
                    break;
                case InputEventJoypadMotion jm:
                    JoyAxes[(jm.Device, jm.Axis)] = jm.AxisValue;
                    break;
            }
        }
        if (e.IsEcho()) return;
        foreach (var action in InputMap.ActionsMatching(e))
        {
            bool pressed = InputMap.EventPressedFor(e, action);
            lock (Lock)
            {
                bool was = ActionStates.TryGetValue(action, out var a) && a.pressed;
                ActionStates[action] = (pressed, pressed ? e.GetActionStrength(action) : 0f, was == pressed ? a.frame : Frame);
            }
        }
    }
}
