/*
 * Static helpers that let menus be driven by keyboard or gamepad. EnsureUiActions adds accept and
 * cancel bindings only where they are absent. HandleMenuInput, called from a control's input
 * handler, sends accept to TryAccept, which activates the focused button, and sends cancel to the
 * caller's callback. FocusFirst gives deferred focus to the first usable Button found depth-first.
 */
using System;
using Godot;

namespace QubeQraft.UI;

public static class UiNav
{
	/// <summary>
	/// Focus is grabbed at idle time, not during this call.
	/// </summary>
	public static void FocusFirst(Node root) => FindButton(root)?.CallDeferred(Control.MethodName.GrabFocus);

	public static void Focus(Control c) => c?.CallDeferred(Control.MethodName.GrabFocus);

	public static void EnsureUiActions()
	{
		AddIfMissing("ui_accept", Key(Godot.Key.Space), Key(Godot.Key.Enter), Key(Godot.Key.KpEnter), Pad(JoyButton.A));
		AddIfMissing("ui_cancel", Key(Godot.Key.Escape), Pad(JoyButton.B));
	}

	#region A 按钮语义：所有菜单共享

	public static bool TryAccept(Viewport vp, InputEvent e = null)
	{
		// Held-key echoes are rejected so one press activates once; a null event skips this check.
		if (vp == null || (e != null && e.IsEcho()))
			return false;

		if (vp.GuiGetFocusOwner() is not BaseButton b || b.Disabled || b.FocusMode == Control.FocusModeEnum.None)
			return false;
		if (!b.IsVisibleInTree())
			return false;

		// Toggle buttons flip state instead of emitting Pressed.
		if (b.ToggleMode)
			b.ButtonPressed = !b.ButtonPressed;
		else
			b.EmitSignal(BaseButton.SignalName.Pressed);
		return true;
	}

	public static void HandleMenuInput(Control owner, InputEvent e, Action onCancel = null)
	{
		if (owner == null || !owner.IsVisibleInTree())
			return;
		if (e.IsActionPressed("ui_accept"))
		{
			// Input is consumed only when a button took it.
			if (TryAccept(owner.GetViewport(), e))
				owner.GetViewport().SetInputAsHandled();
		}
		else if (onCancel != null && e.IsActionPressed("ui_cancel"))
		{
			onCancel();
			owner.GetViewport().SetInputAsHandled();
		}
	}

	#endregion

	#region UI 输入绑定补全

	private static Button FindButton(Node n)
	{
		if (n is Button b && b.Visible && b.FocusMode != Control.FocusModeEnum.None && !b.Disabled)
			return b;

		foreach (Node c in n.GetChildren())
		{
			// A hidden CanvasItem prunes its whole subtree; non-CanvasItem nodes are still
			// searched.
			var r = c is CanvasItem ci && !ci.Visible ? null : FindButton(c);
			if (r != null)
				return r;
		}

		return null;
	}

	private static void AddIfMissing(string action, params InputEvent[] events)
	{
		if (!InputMap.HasAction(action))
			InputMap.AddAction(action, 0.5f);
		foreach (InputEvent e in events)
			if (!HasEvent(action, e))
				InputMap.ActionAddEvent(action, e);
	}

	private static bool HasEvent(string action, InputEvent template)
	{
		foreach (InputEvent e in InputMap.ActionGetEvents(action))
		{
			// Duplicates match only on button index or physical keycode; modifiers and device are
			// ignored.
			if (template is InputEventJoypadButton a && e is InputEventJoypadButton b && a.ButtonIndex == b.ButtonIndex)
				return true;
			if (template is InputEventKey ka && e is InputEventKey kb && ka.PhysicalKeycode == kb.PhysicalKeycode)
				return true;
		}

		return false;
	}

	/// <summary>
	/// Both keycodes are set so HasEvent's physical comparison matches.
	/// </summary>
	private static InputEventKey Key(Key keycode) => new() { Keycode = keycode, PhysicalKeycode = keycode };

	private static InputEventJoypadButton Pad(JoyButton button) => new() { ButtonIndex = button };

	#endregion
}
