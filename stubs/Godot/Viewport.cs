// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A viewport owns the GUI focus and delivers input events to its nodes in the engine's order:
// _Input (reverse tree order), the GUI (focused control, or the control under the pointer),
// _ShortcutInput, _UnhandledKeyInput, _UnhandledInput — stopping once the event is handled.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Viewport : Node
{
    public enum Msaa : long { Disabled = 0, Msaa2X = 1, Msaa4X = 2, Msaa8X = 3, Max = 4 }
    public enum ScreenSpaceAAEnum : long { Disabled = 0, Fxaa = 1, Max = 2 }

    public delegate void GuiFocusChangedEventHandler(Control node);

    public event Action? SizeChanged;
    public event GuiFocusChangedEventHandler? GuiFocusChanged;

    private bool _inputHandled;
    private Control? _focusOwner;
    private Control? _mouseFocus;
    private readonly Dictionary<int, Control> _touchFocus = new();

    public bool OwnWorld3D { get; set; }
    public Msaa Msaa3D { get; set; }
    public ScreenSpaceAAEnum ScreenSpaceAA { get; set; }
    public bool UseTaa { get; set; }
    public float Scaling3DScale { get; set; } = 1f;
    public bool GuiDisableInput { get; set; }

    // The size both Window and SubViewport publish as their Size.
    internal Vector2I ViewportSize { get; private set; }

    internal void SetViewportSize(Vector2I size)
    {
        if (size == ViewportSize) return;
        ViewportSize = size;
        SizeChanged?.Invoke();
    }

    public Rect2 GetVisibleRect() => new(Vector2.Zero, new Vector2(ViewportSize.X, ViewportSize.Y));

    // ---- focus ----

    public Control GuiGetFocusOwner() => (_focusOwner != null && IsInstanceValid(_focusOwner) ? _focusOwner : null)!;

    public void GuiReleaseFocus()
    {
        var old = _focusOwner;
        _focusOwner = null;
        if (old != null && IsInstanceValid(old)) old.OnFocusLost();
    }

    internal void SetFocusOwner(Control control)
    {
        if (_focusOwner == control) return;
        var old = _focusOwner;
        _focusOwner = control;
        if (old != null && IsInstanceValid(old)) old.OnFocusLost();
        control.OnFocusGained();
        GuiFocusChanged?.Invoke(control);
    }

    internal void ForgetControl(Control control)
    {
        if (_focusOwner == control)
        {
            _focusOwner = null;
            control.OnFocusLost();
        }
        if (_mouseFocus == control) _mouseFocus = null;
        _hovered.Remove(control);
        foreach (var k in _touchFocus.Where(kv => kv.Value == control).Select(kv => kv.Key).ToList())
            _touchFocus.Remove(k);
    }

    // ---- input ----

    public void SetInputAsHandled() => _inputHandled = true;

    public bool IsInputHandled() => _inputHandled;

    /// <summary>
    /// The inLocalCoords argument is ignored and positions are used as given. In Godot, false means
    /// the position is in the embedder's coordinates and is converted to viewport coordinates
    /// first.
    /// </summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        _inputHandled = false;
        var nodes = NodesInOrder();
        nodes.Reverse();

        foreach (var n in nodes)
        {
            if (_inputHandled) return;
            if (Callable(n) && n.Overrides(nameof(_Input))) n._Input(@event);
        }
        if (_inputHandled) return;

        if (!GuiDisableInput) GuiInputEvent(@event);
        if (_inputHandled) return;

        foreach (var n in nodes)
        {
            if (_inputHandled) return;
            if (Callable(n) && n.Overrides(nameof(_ShortcutInput))) n._ShortcutInput(@event);
        }
        if (@event is InputEventKey)
        {
            foreach (var n in nodes)
            {
                if (_inputHandled) return;
                if (Callable(n) && n.Overrides(nameof(_UnhandledKeyInput))) n._UnhandledKeyInput(@event);
            }
        }
        PushUnhandledInputCore(@event, nodes);
    }

    private void PushUnhandledInputCore(InputEvent @event, List<Node> nodes)
    {
        foreach (var n in nodes)
        {
            if (_inputHandled) return;
            if (Callable(n) && n.Overrides(nameof(_UnhandledInput))) n._UnhandledInput(@event);
        }
    }

    private static bool Callable(Node n) => !n.IsFreed && n.IsInsideTree() && n.CanProcess();

    // This viewport's nodes in tree order; nested viewports get input from their own owners.
    private List<Node> NodesInOrder()
    {
        var list = new List<Node>();
        void Walk(Node n)
        {
            list.Add(n);
            foreach (var c in n.ChildrenInternal.ToArray())
                if (c is not Viewport) Walk(c);
        }
        Walk(this);
        return list;
    }

    private void GuiInputEvent(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseButton mb:
            {
                if (mb.ButtonIndex == MouseButton.Left && DragButton(mb)) return;
                Control? target = mb.Pressed ? ControlAt(mb.Position) : _mouseFocus ?? ControlAt(mb.Position);
                if (mb.Pressed) _mouseFocus = target;
                else if (!Input.AnyMouseButtonPressed()) _mouseFocus = null;
                if (target != null) GuiCallInput(target, e, true);
                return;
            }
            case InputEventMouseMotion mm:
            {
                UpdateHover(ControlAt(mm.Position));
                if (DragMotion(mm)) return;
                var target = _mouseFocus ?? ControlAt(mm.Position);
                if (target != null) GuiCallInput(target, e, true);
                return;
            }
            case InputEventScreenTouch st:
            {
                Control? target;
                if (st.Pressed)
                {
                    target = ControlAt(st.Position);
                    if (target != null) _touchFocus[st.Index] = target;
                }
                else
                {
                    _touchFocus.Remove(st.Index, out target);
                }
                if (target != null) GuiCallInput(target, e, true);
                return;
            }
            case InputEventScreenDrag sd:
            {
                if (_touchFocus.TryGetValue(sd.Index, out var target)) GuiCallInput(target, e, true);
                return;
            }
        }
        // Unlike Godot, an event the focus owner leaves unhandled does not move focus. Godot moves
        // focus to a neighbour on ui_focus_next, ui_focus_prev and the ui_up, ui_down, ui_left and
        // ui_right actions.
        var focus = GuiGetFocusOwner();
        if (focus != null && !focus.IsVisibleInTree())
        {
            focus.ReleaseFocus();
            focus = null;
        }
        if (focus != null && focus.CanProcess()) focus.CallGuiInput(e);
    }

    // ---- drag and drop ----

    private const float DragThreshold = 10f;
    private Control? _dragSource;
    private Vector2 _dragStart;
    private Variant? _dragData;
    private Control? _dragPreview;

    internal void SetDragPreview(Control control)
    {
        _dragPreview?.QueueFree();
        _dragPreview = control;
    }

    // Left button: a press remembers where a drag could start; a release during a drag drops.
    private bool DragButton(InputEventMouseButton mb)
    {
        if (mb.Pressed)
        {
            _dragSource = ControlAt(mb.Position);
            _dragStart = mb.Position;
            return false;
        }
        _dragSource = null;
        if (_dragData is not { } data) return false;
        _dragData = null;
        var target = ControlAt(mb.Position);
        for (Node? n = target; n is Control c; n = n.ParentInternal)
        {
            var local = mb.Position - c.GetGlobalPosition();
            if (c._CanDropData(local, data))
            {
                c._DropData(local, data);
                break;
            }
            if (c.MouseFilter == Control.MouseFilterEnum.Stop) break;
        }
        _dragPreview?.QueueFree();
        _dragPreview = null;
        _mouseFocus = null;
        SetInputAsHandled();
        return true;
    }

    private bool DragMotion(InputEventMouseMotion mm)
    {
        if (_dragData != null) return true;
        if (_dragSource == null || !Input.IsMouseButtonPressed(MouseButton.Left)) return false;
        if ((mm.Position - _dragStart).Length() < DragThreshold) return false;
        for (Node? n = _dragSource; n is Control c; n = n.ParentInternal)
        {
            var data = c._GetDragData(_dragStart - c.GetGlobalPosition());
            if (data.VariantType != Variant.Type.Nil)
            {
                _dragData = data;
                _dragSource = null;
                return true;
            }
            if (c.MouseFilter == Control.MouseFilterEnum.Stop) break;
        }
        _dragSource = null;
        return false;
    }

    // Controls under the pointer (the hit one and its parent controls) get MouseEntered when the
    // pointer comes in and MouseExited when it leaves.
    private readonly List<Control> _hovered = new();

    private void UpdateHover(Control? hit)
    {
        var chain = new List<Control>();
        for (Node? n = hit; n is Control c; n = n.ParentInternal)
            if (c.MouseFilter != Control.MouseFilterEnum.Ignore) chain.Add(c);
        foreach (var old in _hovered.ToArray())
            if (!chain.Contains(old))
            {
                _hovered.Remove(old);
                if (IsInstanceValid(old)) old.OnMouseExited();
            }
        for (int i = chain.Count - 1; i >= 0; i--)
            if (!_hovered.Contains(chain[i]))
            {
                _hovered.Add(chain[i]);
                chain[i].OnMouseEntered();
            }
    }

    // Sends a pointer event to the control and up its parents until one accepts or stops it;
    // each gets the pointer's position in its own coordinates.
    private void GuiCallInput(Control control, InputEvent e, bool pointer)
    {
        for (Node? n = control; n is Control c; n = n.ParentInternal)
        {
            if (!IsInstanceValid(c) || !c.IsInsideTree()) return;
            if (c.MouseFilter != Control.MouseFilterEnum.Ignore && c.CanProcess())
            {
                c.CallGuiInput(e.LocalTo(c.GetGlobalPosition()));
                if (_inputHandled) return;
                if (c.MouseFilter == Control.MouseFilterEnum.Stop)
                {
                    SetInputAsHandled();
                    return;
                }
            }
            if (c.TopLevelInternal) return;
        }
    }

    // The top-most visible control under the point that takes mouse input (higher canvas
    // layers first, later siblings drawn on top of earlier ones).
    internal Control? ControlAt(Vector2 point)
    {
        var candidates = new List<(int layer, int order, Control c)>();
        int order = 0;
        void Walk(Node n, int layer)
        {
            if (n is CanvasLayer cl)
            {
                if (!cl.Visible) return;
                layer = cl.Layer;
            }
            if (n is CanvasItem ci && !ci.Visible) return;
            if (n is Control c && c.MouseFilter != Control.MouseFilterEnum.Ignore && c._HasPoint(point - c.GetGlobalPosition()))
                candidates.Add((layer, order, c));
            order++;
            foreach (var ch in n.ChildrenInternal.ToArray())
                if (ch is not Viewport) Walk(ch, layer);
        }
        Walk(this, 0);
        if (candidates.Count == 0) return null;
        return candidates.OrderByDescending(x => x.layer).ThenByDescending(x => x.order).First().c;
    }

    // A blank image of the viewport's size: nothing is rendered here.
    public ViewportTexture GetTexture() => new(this);
}
