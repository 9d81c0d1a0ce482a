using System.Collections.Generic;
using Godot;
using QubeQraft.Core;

namespace QubeQraft.Player;

/// <summary>
/// Keyboard and pad bindings of the game actions. The bindings live in Settings.Binds/PadBinds;
/// EnsureActions mirrors them into the InputMap under the same action names, and Rebind/RebindPad
/// change both at once.
/// </summary>
public static class InputSetup
{
    /// <summary>Registers every bound action in the InputMap (added when missing, events replaced
    /// by the current bindings).</summary>
    public static void EnsureActions()
    {
        var actions = new HashSet<string>(Settings.Binds.Keys);
        actions.UnionWith(Settings.PadBinds.Keys);
        foreach (var action in actions) Register(action);
    }

    /// <summary>Display name of the key bound to an action, e.g. "E" or "Shift"; "?" when unbound.</summary>
    public static string KeyName(string action)
    {
        if (!Settings.Binds.TryGetValue(action, out var key) || key == Key.None) return "?";
        string name = OS.GetKeycodeString(key);
        return string.IsNullOrEmpty(name) ? key.ToString() : name;
    }

    /// <summary>True when the key event is the action's bound key, by position (physical) or by
    /// the logical keycode.</summary>
    public static bool Matches(InputEventKey e, string action)
    {
        if (e == null || !Settings.Binds.TryGetValue(action, out var key) || key == Key.None) return false;
        return e.PhysicalKeycode == key || e.Keycode == key;
    }

    public static void Rebind(string action, Key key)
    {
        if (string.IsNullOrEmpty(action)) return;
        Settings.Binds[action] = key;
        Register(action);
        Settings.Save();
    }

    public static void RebindPad(string action, JoyButton button)
    {
        if (string.IsNullOrEmpty(action)) return;
        Settings.PadBinds[action] = button;
        Register(action);
        Settings.Save();
    }

    private static void Register(string action)
    {
        if (!InputMap.HasAction(action)) InputMap.AddAction(action);
        InputMap.ActionEraseEvents(action);
        if (Settings.Binds.TryGetValue(action, out var key) && key != Key.None)
            InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
        if (Settings.PadBinds.TryGetValue(action, out var button))
            InputMap.ActionAddEvent(action, new InputEventJoypadButton { ButtonIndex = button });
    }
}
