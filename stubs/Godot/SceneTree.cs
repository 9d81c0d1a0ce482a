// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// One SceneTree per running game (tests may create several): it owns the root window, the
// groups, timers, tweens, deferred calls and the queue of nodes to free at the end of a frame.
// EngineLoop (stand-in only) drives it frame by frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class MainLoop : GodotObject
{
}

public partial class SceneTree : MainLoop
{
    public delegate void NodeAddedEventHandler(Node node);
    public delegate void NodeRemovedEventHandler(Node node);

    public event NodeAddedEventHandler? NodeAdded;
    public event NodeRemovedEventHandler? NodeRemoved;
    public event Action? ProcessFrame;
    public event Action? PhysicsFrame;

    [ThreadStatic] private static SceneTree? _running;
    private static volatile SceneTree? _default;
    private static readonly ConcurrentQueue<Action> OrphanDeferred = new();

    // The tree of the frame being run on this thread, else the last tree started.
    internal static SceneTree? Current => _running ?? _default;

    internal static void SetDefault(SceneTree tree) => _default = tree;

    private readonly Window _root;
    private readonly ConcurrentQueue<Action> _deferred = new();
    private readonly List<GodotObject> _deleteQueue = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private readonly Dictionary<StringName, List<Node>> _groups = new();
    /// <summary>
    /// A single MultiplayerApi serves the whole tree. GetMultiplayer ignores its path argument,
    /// whereas Godot returns the API assigned to that path with SetMultiplayer and falls back to
    /// the tree's default.
    /// </summary>
    private MultiplayerApi _multiplayer = new();
    private bool _paused;
    private bool _reloadRequested;

    internal string[] CmdlineArgs { get; set; } = System.Array.Empty<string>();
    internal string[] CmdlineUserArgs { get; set; } = System.Array.Empty<string>();
    internal bool QuitRequested { get; private set; }
    internal int ExitCode { get; private set; }
    internal double LastProcessDelta { get; private set; }
    internal double LastPhysicsDelta { get; private set; }
    internal long FrameCount { get; private set; }

    public SceneTree()
    {
        _default = this;
        _root = new Window();
        _root.Name = "root";
        _root.Size = new Vector2I(1152, 648);
        _root.PropagateEnterTree(this);
        _root.PropagateReady();
    }

    public Window Root => _root;

    public Node CurrentScene { get; set; } = null!;

    public bool QuitOnGoBack { get; set; } = true;

    public bool Paused
    {
        get => _paused;
        set => _paused = value;
    }

    public void Quit(int exitCode = 0)
    {
        QuitRequested = true;
        ExitCode = exitCode;
    }

    public int GetNodeCount() => TreeOrder().Count;

    // ---- groups ----

    internal void AddToGroupIndex(StringName group, Node node)
    {
        if (!_groups.TryGetValue(group, out var list)) _groups[group] = list = new List<Node>();
        if (!list.Contains(node)) list.Add(node);
    }

    internal void RemoveFromGroupIndex(StringName group, Node node)
    {
        if (_groups.TryGetValue(group, out var list)) list.Remove(node);
    }

    public Collections.Array<Node> GetNodesInGroup(StringName group) =>
        new(_groups.TryGetValue(group, out var list) ? list.ToArray() : System.Array.Empty<Node>());

    internal void OnNodeAdded(Node node) => NodeAdded?.Invoke(node);
    internal void OnNodeRemoved(Node node) => NodeRemoved?.Invoke(node);

    // ---- timers, tweens ----

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        // The ignoreTimeScale argument is not passed on, so it has no effect in this stub. In
        // Godot it makes the timer count real time regardless of Engine.TimeScale.
        var t = new SceneTreeTimer(timeSec, processAlways, processInPhysics);
        _timers.Add(t);
        return t;
    }

    internal void AddTween(Tween tween) => _tweens.Add(tween);

    // ---- multiplayer ----

    public MultiplayerApi GetMultiplayer(NodePath? forPath = null) => _multiplayer;

    // ---- scene reload ----

    public Error ReloadCurrentScene()
    {
        if (CurrentScene == null) return Error.Unconfigured;
        _reloadRequested = true;
        return Error.Ok;
    }

    /// <summary>
    /// Godot reloads the current scene by instancing its scene file again. This stub instead
    /// constructs a new object of the same type with its parameterless constructor, so only what
    /// that constructor builds is recreated. It then restores the old name and child index under
    /// the same parent.
    /// </summary>
    private void DoReload()
    {
        _reloadRequested = false;
        var old = CurrentScene;
        if (old == null) return;
        var parent = old.ParentInternal ?? _root;
        string name = old.Name;
        int index = old.GetIndex();
        var fresh = (Node)Activator.CreateInstance(old.GetType())!;
        old.Free();
        fresh.Name = name;
        parent.AddChild(fresh);
        if (index >= 0) parent.MoveChild(fresh, index);
        CurrentScene = fresh;
    }

    // ---- deferred calls and frees ----

    internal static void QueueDeferred(GodotObject? target, Action action)
    {
        var tree = target is Node { IsInsideTreeInternal: true } n ? n.TreeInternal : Current;
        if (tree != null) tree._deferred.Enqueue(action);
        else OrphanDeferred.Enqueue(action);
    }

    public void QueueDelete(GodotObject obj)
    {
        if (!_deleteQueue.Contains(obj)) _deleteQueue.Add(obj);
    }

    private void FlushDeferred()
    {
        for (int guard = 0; guard < 1_000_000; guard++)
        {
            if (!_deferred.TryDequeue(out var a) && !OrphanDeferred.TryDequeue(out a)) return;
            try
            {
                a();
            }
            catch (Exception e)
            {
                EngineLoop.ReportException(e);
            }
        }
    }

    private void FlushDeleteQueue()
    {
        while (_deleteQueue.Count > 0)
        {
            var batch = _deleteQueue.ToArray();
            _deleteQueue.Clear();
            foreach (var o in batch)
                if (!o.IsFreed) o.Free();
        }
    }

    private List<Node> TreeOrder()
    {
        var list = new List<Node>();
        void Walk(Node n)
        {
            list.Add(n);
            var kids = n.ChildrenInternal;
            for (int i = 0; i < kids.Count; i++) Walk(kids[i]);
        }
        Walk(_root);
        return list;
    }

    internal bool Iterate(double delta) => Iterate(delta, delta, 1);

    // One frame: physicsSteps fixed physics steps of physicsDelta, then the process step of delta.
    internal bool Iterate(double delta, double physicsDelta, int physicsSteps)
    {
        if (_finished) return false;
        var previous = _running;
        _running = this;
        try
        {
            for (int step = 0; step < physicsSteps; step++)
            {
                LastPhysicsDelta = physicsDelta;
                Node.Guard(() => PhysicsFrame?.Invoke());
                foreach (var n in TreeOrder())
                {
                    if (n.IsFreed || !n.IsInsideTree() || !n.IsPhysicsProcessing() || !n.CanProcess()) continue;
                    try
                    {
                        n._PhysicsProcess(physicsDelta);
                    }
                    catch (Exception e)
                    {
                        EngineLoop.ReportException(e);
                    }
                }
                ProcessTimers(physicsDelta, physics: true);
                FlushDeferred();
            }

            LastProcessDelta = delta;
            Node.Guard(() => ProcessFrame?.Invoke());
            foreach (var n in TreeOrder())
            {
                if (n.IsFreed || !n.IsInsideTree() || !n.IsProcessing() || !n.CanProcess()) continue;
                try
                {
                    n._Process(delta);
                }
                catch (Exception e)
                {
                    EngineLoop.ReportException(e);
                }
            }
            ProcessTimers(delta, physics: false);
            // Tweens are stepped only here, once per frame with the process delta, and never
            // inside the physics steps. Godot steps a tween set to the physics process mode during
            // each physics step instead.
            ProcessTweens(delta);
            FlushDeferred();
            UpdateCanvas();
            // Nodes queued for deletion are freed once per frame, after the process step. Godot
            // also empties its delete queue at the end of every physics step, so here a queued
            // node stays alive through the later physics steps of the same frame.
            FlushDeleteQueue();
            if (_reloadRequested)
            {
                DoReload();
                FlushDeferred();
            }
            FrameCount++;
            if (QuitRequested) Finish();
        }
        finally
        {
            _running = previous;
        }
        return !QuitRequested;
    }

    private bool _finished;

    // After Quit, like the engine shutting down: every node leaves the tree (_ExitTree runs) and is freed.
    private void Finish()
    {
        _finished = true;
        FlushDeleteQueue();
        _root.PropagateExitTree();
        _root.Free();
        // The engine going away closes its connections (the peers see a disconnect).
        _multiplayer.MultiplayerPeer = null!;
        _timers.Clear();
        _tweens.Clear();
        _redraw.Clear();
    }

    // Runs deferred calls and frees without advancing time (tests, host start-up).
    internal void Flush()
    {
        var previous = _running;
        _running = this;
        try
        {
            FlushDeferred();
            FlushDeleteQueue();
        }
        finally
        {
            _running = previous;
        }
    }

    // ---- canvas: size changes and redraws ----

    private readonly HashSet<CanvasItem> _redraw = new();

    internal void QueueRedraw(CanvasItem item) => _redraw.Add(item);

    private void UpdateCanvas()
    {
        Control.InvalidateLayout();
        foreach (var n in TreeOrder())
            if (n is Control { WatchesResize: true } c && !c.IsFreed)
            {
                try
                {
                    c.CheckResized();
                }
                catch (Exception e)
                {
                    EngineLoop.ReportException(e);
                }
            }
        if (_redraw.Count == 0) return;
        var items = _redraw.ToArray();
        _redraw.Clear();
        foreach (var item in items)
        {
            if (item.IsFreed) continue;
            try
            {
                item.RunDraw();
            }
            catch (Exception e)
            {
                EngineLoop.ReportException(e);
            }
        }
    }

    private void ProcessTimers(double delta, bool physics)
    {
        foreach (var t in _timers.ToArray())
        {
            if (t.ProcessInPhysics != physics) continue;
            if (_paused && !t.ProcessAlways) continue;
            t.TimeLeft -= delta;
            if (t.TimeLeft <= 0)
            {
                _timers.Remove(t);
                t.TimeLeft = 0;
                try
                {
                    t.EmitTimeout();
                }
                catch (Exception e)
                {
                    EngineLoop.ReportException(e);
                }
            }
        }
    }

    private void ProcessTweens(double delta)
    {
        foreach (var t in _tweens.ToArray())
        {
            if (!t.IsValid()) { _tweens.Remove(t); continue; }
            if (!t.CanStep(_paused)) continue;
            bool alive;
            try
            {
                alive = t.Step(delta);
            }
            catch (Exception e)
            {
                EngineLoop.ReportException(e);
                alive = t.IsValid();
            }
            if (!alive) _tweens.Remove(t);
        }
    }
}

public partial class SceneTreeTimer : RefCounted
{
    public event Action? Timeout;

    internal SceneTreeTimer(double timeSec, bool processAlways, bool processInPhysics)
    {
        TimeLeft = timeSec;
        ProcessAlways = processAlways;
        ProcessInPhysics = processInPhysics;
    }

    internal bool ProcessAlways { get; }
    internal bool ProcessInPhysics { get; }

    public double TimeLeft { get; set; }

    internal void EmitTimeout() => Timeout?.Invoke();
}
