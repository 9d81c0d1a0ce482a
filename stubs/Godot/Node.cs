// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// The node tree: parent/children with unique names, paths, groups, enter/ready/exit order
// (ready children first, once), processing flags and pause rules, deferred frees.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Godot;

public partial class Node : GodotObject
{
    public const long NotificationEnterTree = 10;
    public const long NotificationExitTree = 11;
    public const long NotificationReady = 13;
    public const long NotificationPaused = 14;
    public const long NotificationUnpaused = 15;
    public const long NotificationParented = 18;
    public const long NotificationUnparented = 19;
    public const long NotificationWMCloseRequest = 1006;
    public const long NotificationWMGoBackRequest = 1007;
    public const long NotificationWMSizeChanged = 1008;

    public enum ProcessModeEnum : long
    {
        Inherit = 0,
        Pausable = 1,
        WhenPaused = 2,
        Always = 3,
        Disabled = 4,
    }

    public enum InternalMode : long
    {
        Disabled = 0,
        Front = 1,
        Back = 2,
    }

    public event Action? Ready;
    public event Action? TreeEntered;
    public event Action? TreeExiting;
    public event Action? TreeExited;

    private Node? _parent;
    private readonly List<Node> _children = new();
    private readonly Dictionary<string, Node> _childByName = new();
    private int _frontInternalCount;
    private int _backInternalCount;
    private StringName _name = new("");
    private SceneTree? _tree;
    private bool _readyDone;
    private HashSet<StringName>? _groups;
    private ProcessModeEnum _processMode = ProcessModeEnum.Inherit;
    private bool? _processEnabled;
    private InternalMode _internalMode;
    private bool _queuedForDeletion;

    private static long _autoNameCounter;

    public Node() { }

    // ---- name ----

    public StringName Name
    {
        get => _name;
        set
        {
            string n = value ?? "";
            n = ValidName(n);
            if (_parent != null)
            {
                if (n.Length == 0) n = "@" + GetClass() + "@" + ++_autoNameCounter;
                n = _parent.UniqueChildName(n, this, true);
                _parent._childByName.Remove(_name);
                _parent._childByName[n] = this;
            }
            _name = n;
        }
    }

    private static string ValidName(string n)
    {
        foreach (var bad in new[] { ".", ":", "@", "/", "\"", "%" })
            n = n.Replace(bad, "_");
        return n;
    }

    private string UniqueChildName(string name, Node self, bool readable)
    {
        bool Taken(string s) => _childByName.TryGetValue(s, out var c) && c != self;
        if (!Taken(name)) return name;
        if (!readable) return "@" + name + "@" + ++_autoNameCounter;
        var m = Regex.Match(name, @"^(.*?)(\d+)$");
        string stem = m.Success ? m.Groups[1].Value : name;
        int i = m.Success ? int.Parse(m.Groups[2].Value) + 1 : 2;
        while (Taken(stem + i)) i++;
        return stem + i;
    }

    // ---- children ----

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null) { GD.PushError("Parameter \"p_child\" is null."); return; }
        if (node == this) { GD.PushError("Can't add child '" + node.Name + "' to itself."); return; }
        if (node._parent != null)
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }
        if (node.IsFreed) { GD.PushError("Can't add a freed node."); return; }

        string n = node._name;
        if (n.Length == 0) n = forceReadableName ? node.GetClass() : "@" + node.GetClass() + "@" + ++_autoNameCounter;
        node._name = UniqueChildName(n, node, forceReadableName);
        node._internalMode = @internal;
        node._parent = this;

        int index = @internal switch
        {
            InternalMode.Front => _frontInternalCount++,
            InternalMode.Back => _children.Count,
            _ => _children.Count - _backInternalCount,
        };
        if (@internal == InternalMode.Back) _backInternalCount++;
        _children.Insert(index, node);
        _childByName[node._name] = node;
        Control.InvalidateLayout();
        node._Notification((int)NotificationParented);

        if (_tree != null)
        {
            node.PropagateEnterTree(_tree);
            node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this)
        {
            GD.PushError($"Cannot remove child '{node?.Name}' as it is not a child of this node.");
            return;
        }
        if (node._tree != null && !node._exiting) node.PropagateExitTree();
        if (node._parent != this) return;
        _children.Remove(node);
        _childByName.Remove(node._name);
        Control.InvalidateLayout();
        if (node._internalMode == InternalMode.Front) _frontInternalCount--;
        else if (node._internalMode == InternalMode.Back) _backInternalCount--;
        node._parent = null;
        node._Notification((int)NotificationUnparented);
    }

    public void Reparent(Node newParent, bool keepGlobalTransform = true)
    {
        if (_parent == null) { GD.PushError("Node needs a parent to be reparented."); return; }
        if (newParent == _parent) return;
        var prop = keepGlobalTransform ? FindProperty(GetType(), "GlobalTransform") : null;
        object? saved = prop != null && prop.CanRead && prop.CanWrite && IsInsideTree() ? prop.GetValue(this) : null;
        _parent.RemoveChild(this);
        newParent.AddChild(this);
        if (saved != null) prop!.SetValue(this, saved);
    }

    public int GetChildCount(bool includeInternal = false) =>
        includeInternal ? _children.Count : _children.Count(c => c._internalMode == InternalMode.Disabled);

    private List<Node> ChildList(bool includeInternal) =>
        includeInternal ? _children.ToList() : _children.Where(c => c._internalMode == InternalMode.Disabled).ToList();

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(ChildList(includeInternal));

    public Node GetChild(int idx, bool includeInternal = false)
    {
        var list = ChildList(includeInternal);
        if (idx < 0) idx += list.Count;
        if (idx < 0 || idx >= list.Count)
        {
            GD.PushError($"Index p_index = {idx} is out of bounds ({list.Count}).");
            return null!;
        }
        return list[idx];
    }

    public int GetIndex(bool includeInternal = false) =>
        _parent == null ? -1 : _parent.ChildList(includeInternal || _internalMode != InternalMode.Disabled).IndexOf(this);

    public void MoveChild(Node childNode, int toIndex)
    {
        // A node that is not a child is ignored silently in this stub, whereas Godot reports an
        // error.
        if (childNode._parent != this) return;
        _children.Remove(childNode);
        if (toIndex < 0) toIndex += _children.Count + 1;
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
    }

    public Node GetParent() => _parent!;

    public bool IsAncestorOf(Node node)
    {
        for (var p = node?._parent; p != null; p = p._parent)
            if (p == this) return true;
        return false;
    }

    // ---- paths ----

    public NodePath GetPath()
    {
        if (_tree == null)
        {
            GD.PushError("Cannot get path of node as it is not in a scene tree.");
            return new NodePath();
        }
        var parts = new List<string>();
        for (var n = this; n != null; n = n._parent) parts.Add(n._name);
        parts.Reverse();
        return new NodePath("/" + string.Join("/", parts));
    }

    public Node GetNode(NodePath path)
    {
        var n = Resolve(path);
        if (n == null)
            GD.PushError($"Node not found: \"{path}\" (relative to \"{(_tree != null ? GetPath() : Name)}\").");
        return n!;
    }

    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

    public Node GetNodeOrNull(NodePath path) => Resolve(path)!;

    public T GetNodeOrNull<T>(NodePath path) where T : class => (Resolve(path) as T)!;

    private Node? Resolve(NodePath? path)
    {
        if (path == null) return null;
        string p = path;
        int colon = p.IndexOf(':');
        if (colon >= 0) p = p.Substring(0, colon);
        if (p.Length == 0) return null;
        Node? cur = this;
        if (p.StartsWith('/'))
        {
            if (_tree == null) return null;
            cur = null;
            var parts = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0] != _tree.Root.Name.ToString()) return null;
            cur = _tree.Root;
            foreach (var part in parts.Skip(1))
            {
                cur = Step(cur, part);
                if (cur == null) return null;
            }
            return cur;
        }
        foreach (var part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            cur = Step(cur, part);
            if (cur == null) return null;
        }
        return cur;
    }

    /// <summary>
    /// A part starting with % is looked up here as a plain child name, and since a name can never
    /// contain %, scene-unique names never resolve, unlike Godot, which finds them through the
    /// owner.
    /// </summary>
    private static Node? Step(Node cur, string part) => part switch
    {
        "." => cur,
        ".." => cur._parent,
        _ => cur._childByName.TryGetValue(part, out var c) ? c : null,
    };

    // ---- find ----

    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (var c in _children)
        {
            if (Matches(c._name, pattern) && (!owned || c.Owner != null)) return c;
            if (recursive)
            {
                var r = c.FindChild(pattern, true, owned);
                if (r != null) return r;
            }
        }
        return null!;
    }

    public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var result = new Collections.Array<Node>();
        void Walk(Node n)
        {
            foreach (var c in n._children.ToList())
            {
                if (Matches(c._name, pattern) && (type.Length == 0 || c.IsClass(type)) && (!owned || c.Owner != null))
                    result.Add(c);
                if (recursive) Walk(c);
            }
        }
        Walk(this);
        return result;
    }

    private static bool Matches(string name, string pattern) =>
        Regex.IsMatch(name, "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");

    /// <summary>
    /// Owner is a plain property in this stub and takes any node, unlike Godot, which refuses an
    /// owner that is not an ancestor of the node and reports an error.
    /// </summary>
    public Node Owner { get; set; } = null!;

    // ---- groups ----

    public void AddToGroup(StringName group, bool persistent = false)
    {
        // The persistent argument is ignored in this stub; Godot keeps it so the group is saved
        // when the scene is packed.
        _groups ??= new HashSet<StringName>();
        if (_groups.Add(group)) _tree?.AddToGroupIndex(group, this);
    }

    public void RemoveFromGroup(StringName group)
    {
        if (_groups != null && _groups.Remove(group)) _tree?.RemoveFromGroupIndex(group, this);
    }

    public bool IsInGroup(StringName group) => _groups != null && _groups.Contains(group);

    // ---- tree membership ----

    public bool IsInsideTree() => _tree != null;

    public SceneTree GetTree()
    {
        if (_tree == null) GD.PushError("Parameter \"data.tree\" is null.");
        return _tree!;
    }

    /// <summary>
    /// This stub returns the nearest Viewport ancestor even when the node is outside the tree,
    /// unlike Godot, which returns null there.
    /// </summary>
    public Viewport GetViewport()
    {
        for (var n = this; n != null; n = n._parent)
            if (n is Viewport v) return v;
        return null!;
    }

    public Window GetWindow()
    {
        for (var n = this; n != null; n = n._parent)
            if (n is Window w) return w;
        return null!;
    }

    public MultiplayerApi Multiplayer => (_tree ?? SceneTree.Current)?.GetMultiplayer()!;

    internal IReadOnlyList<Node> ChildrenInternal => _children;
    internal bool IsInsideTreeInternal => _tree != null;
    internal SceneTree? TreeInternal => _tree;
    internal Node? ParentInternal => _parent;

    // Hooks for the stand-in's own subclasses (run before the script's callbacks).
    internal virtual void EnteredTree() { }
    internal virtual void ExitingTree() { }

    internal void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        if (_groups != null)
            foreach (var g in _groups) tree.AddToGroupIndex(g, this);
        EnteredTree();
        Guard(() =>
        {
            _Notification((int)NotificationEnterTree);
            _EnterTree();
            TreeEntered?.Invoke();
        });
        Guard(() => tree.OnNodeAdded(this));
        foreach (var c in _children.ToList())
            if (c._parent == this && c._tree == null) c.PropagateEnterTree(tree);
    }

    internal void PropagateReady()
    {
        foreach (var c in _children.ToList())
            if (c._parent == this && c._tree != null) c.PropagateReady();
        if (_readyDone || _tree == null) return;
        _readyDone = true;
        Guard(() =>
        {
            _Notification((int)NotificationReady);
            _Ready();
            Ready?.Invoke();
        });
    }

    private bool _exiting;
    private bool _freeing;

    internal void PropagateExitTree()
    {
        _exiting = true;
        for (int i = _children.Count - 1; i >= 0; i--)
        {
            if (i >= _children.Count) continue;
            var c = _children[i];
            if (c._tree != null) c.PropagateExitTree();
        }
        var tree = _tree;
        ExitingTree();
        Guard(() =>
        {
            _Notification((int)NotificationExitTree);
            _ExitTree();
            TreeExiting?.Invoke();
        });
        if (tree != null)
        {
            if (_groups != null)
                foreach (var g in _groups) tree.RemoveFromGroupIndex(g, this);
            tree.OnNodeRemoved(this);
        }
        _tree = null;
        _exiting = false;
        Guard(() => TreeExited?.Invoke());
    }

    // Like the engine, an exception from a game callback is reported and the caller goes on.
    internal static void Guard(Action callback)
    {
        try
        {
            callback();
        }
        catch (Exception e)
        {
            EngineLoop.ReportException(e);
        }
    }

    // ---- freeing ----

    public void QueueFree()
    {
        if (IsFreed || _queuedForDeletion) return;
        var tree = _tree ?? SceneTree.Current;
        if (tree == null) { Free(); return; }
        _queuedForDeletion = true;
        tree.QueueDelete(this);
    }

    internal override void FreeCore()
    {
        if (_freeing) return;
        _freeing = true;
        _parent?.RemoveChild(this);
        foreach (var c in _children.ToList())
        {
            c._parent = null;
            c.Free();
        }
        _children.Clear();
        _childByName.Clear();
        _frontInternalCount = _backInternalCount = 0;
        base.FreeCore();
    }

    // ---- processing ----

    public ProcessModeEnum ProcessMode
    {
        get => _processMode;
        set => _processMode = value;
    }

    public void SetProcess(bool enable) => _processEnabled = enable;
    public bool IsProcessing() => _processEnabled ?? Overrides(nameof(_Process));
    public bool IsPhysicsProcessing() => Overrides(nameof(_PhysicsProcess));

    internal ProcessModeEnum EffectiveProcessMode()
    {
        for (var n = this; n != null; n = n._parent)
            if (n._processMode != ProcessModeEnum.Inherit) return n._processMode;
        return ProcessModeEnum.Pausable;
    }

    public bool CanProcess()
    {
        if (_tree == null) return false;
        var mode = EffectiveProcessMode();
        return mode switch
        {
            ProcessModeEnum.Disabled => false,
            ProcessModeEnum.Always => true,
            ProcessModeEnum.WhenPaused => _tree.Paused,
            _ => !_tree.Paused,
        };
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), bool> _overrides = new();

    // Like the engine, a script's _Process/_PhysicsProcess/_Input… run only when the script defines them.
    internal bool Overrides(string method) => _overrides.GetOrAdd((GetType(), method), static key =>
    {
        var m = key.Item1.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return m != null && m.DeclaringType != null && m.DeclaringType.Assembly != typeof(Node).Assembly;
    });

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _ShortcutInput(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }

    // ---- tweens ----

    public Tween CreateTween()
    {
        var tree = _tree ?? SceneTree.Current;
        var tween = new Tween();
        tween.BindNode(this);
        tree?.AddTween(tween);
        return tween;
    }

    // ---- RPC (the networking part of the stand-in hooks in through MultiplayerApi) ----

    public Error Rpc(StringName method, params Variant[] args) =>
        Multiplayer?.SendRpc(this, 0, method, args) ?? Error.Unconfigured;

    public Error RpcId(long peerId, StringName method, params Variant[] args) =>
        Multiplayer?.SendRpc(this, peerId, method, args) ?? Error.Unconfigured;

    public override string ToString() => _name.ToString().Length > 0 ? _name + ":<" + GetClass() + "#" + GetHashCode() + ">" : base.ToString();
}
