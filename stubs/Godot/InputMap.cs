// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Actions and their bound events (process-wide, like the engine's singleton). No actions are
// predefined: the game adds the ones it uses.
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public static partial class InputMap
{
    private sealed class ActionData
    {
        public float Deadzone;
        public readonly List<InputEvent> Events = new();
    }

    private static readonly Dictionary<string, ActionData> Actions = new();
    private static readonly object Lock = new();

    public static bool HasAction(StringName action)
    {
        lock (Lock) return Actions.ContainsKey(action);
    }

    public static void AddAction(StringName action, float deadzone = 0.2f)
    {
        lock (Lock)
        {
            if (Actions.ContainsKey(action))
            {
                GD.PushError($"InputMap already has action \"{action}\".");
                return;
            }
            Actions[action] = new ActionData { Deadzone = deadzone };
        }
    }

    public static void ActionAddEvent(StringName action, InputEvent @event)
    {
        lock (Lock)
        {
            if (!Actions.TryGetValue(action, out var a))
            {
                GD.PushError($"Request for nonexistent InputMap action '{action}'.");
                return;
            }
            if (!a.Events.Any(e => @event.SameInput(e, true))) a.Events.Add(@event);
        }
    }

    public static void ActionEraseEvents(StringName action)
    {
        // An action that does not exist is passed over silently here, while Godot reports an error
        // for it.
        lock (Lock) if (Actions.TryGetValue(action, out var a)) a.Events.Clear();
    }

    public static Collections.Array<InputEvent> ActionGetEvents(StringName action)
    {
        lock (Lock) return new(Actions.TryGetValue(action, out var a) ? a.Events.ToArray() : System.Array.Empty<InputEvent>());
    }

    public static bool EventIsAction(InputEvent @event, StringName action, bool exactMatch = false)
    {
        if (@event is InputEventAction ia) return ia.Action == action;
        // For events other than InputEventAction, an action that does not exist gives false here
        // with no error, while Godot reports one.
        lock (Lock) return Actions.TryGetValue(action, out var a) && a.Events.Any(e => @event.SameInput(e, exactMatch));
    }

    // Pressed as seen by this action (axis motion counts once past the action's deadzone).
    internal static bool EventPressedFor(InputEvent @event, StringName action)
    {
        if (@event is InputEventJoypadMotion m)
        {
            float dz;
            lock (Lock) dz = Actions.TryGetValue(action, out var a) ? a.Deadzone : 0.5f;
            return System.Math.Abs(m.AxisValue) >= dz;
        }
        return @event.IsPressed();
    }

    internal static List<string> ActionsMatching(InputEvent @event)
    {
        if (@event is InputEventAction ia) return new List<string> { ia.Action };
        lock (Lock) return Actions.Where(kv => kv.Value.Events.Any(e => @event.SameInput(e, false))).Select(kv => kv.Key).ToList();
    }
}
