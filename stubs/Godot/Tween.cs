// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Tweens run in steps (tweeners added with Parallel() share a step), reach their end values over
// their duration with the usual easing curves, run callbacks, loop and can be killed. A tween
// bound to a node stops with the node and waits while the node cannot process (pause).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Tween : RefCounted
{
    public enum TweenPauseMode : long { Bound = 0, Stop = 1, Process = 2 }
    public enum TransitionType : long { Linear = 0, Sine = 1, Quint = 2, Quart = 3, Quad = 4, Expo = 5, Elastic = 6, Cubic = 7, Circ = 8, Bounce = 9, Back = 10, Spring = 11 }
    public enum EaseType : long { In = 0, Out = 1, InOut = 2, OutIn = 3 }

    public delegate void StepFinishedEventHandler(long idx);
    public delegate void LoopFinishedEventHandler(long loopCount);

    public event StepFinishedEventHandler? StepFinished;
    public event LoopFinishedEventHandler? LoopFinished;
    public event Action? Finished;

    private readonly List<List<Tweener>> _steps = new();
    private bool _parallelNext;
    private int _loops = 1;
    private int _loopsDone;
    private int _current;
    private bool _valid = true;
    private bool _running = true;
    private bool _stepStarted;
    private Node? _bound;
    /// <summary>
    /// Speed scale stays 1 and the pause mode stays Bound here, since this stub has neither
    /// SetSpeedScale nor SetPauseMode, while Godot's Tween lets callers change both.
    /// </summary>
    private double _speed = 1;
    private TweenPauseMode _pauseMode = TweenPauseMode.Bound;
    /// <summary>
    /// These defaults are fixed in this stub because its Tween has no SetTrans or SetEase; in Godot
    /// those calls change the transition and easing that later tweeners start with.
    /// </summary>
    internal TransitionType DefaultTrans = TransitionType.Linear;
    internal EaseType DefaultEase = EaseType.InOut;

    private T Append<T>(T tweener) where T : Tweener
    {
        tweener.Trans = DefaultTrans;
        tweener.Ease = DefaultEase;
        if (_parallelNext && _steps.Count > 0) _steps[^1].Add(tweener);
        else _steps.Add(new List<Tweener> { tweener });
        _parallelNext = false;
        return tweener;
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property, finalVal, duration));

    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
        Append(new MethodTweener(method, from, to, duration));

    public Tween SetLoops(int loops = 0)
    {
        _loops = loops;
        return this;
    }

    public Tween Parallel()
    {
        _parallelNext = true;
        return this;
    }

    public Tween BindNode(Node node)
    {
        _bound = node;
        return this;
    }

    public void Kill() => _valid = false;

    public bool IsValid() => _valid;

    internal bool CanStep(bool treePaused)
    {
        if (_bound != null && !IsInstanceValid(_bound)) return true; // Step kills it
        return _pauseMode switch
        {
            TweenPauseMode.Process => true,
            TweenPauseMode.Stop => !treePaused,
            _ => _bound != null ? _bound.CanProcess() : !treePaused,
        };
    }

    // Advances the tween; false once it is finished or killed.
    internal bool Step(double delta)
    {
        if (!_valid) return false;
        if (_bound != null && !IsInstanceValid(_bound))
        {
            _valid = false;
            return false;
        }
        if (!_running) return true;
        if (_steps.Count == 0)
        {
            // A tween with no tweeners just ends here without a message, while Godot also reports
            // an error that the tween started with no tweeners.
            _valid = false;
            return false;
        }

        double rem = delta * _speed;
        bool progressedThisLoop = false;
        // At most 10000 step passes run in one call, and any time still left after that is
        // dropped; Godot's Tween has no such cap.
        for (int guard = 0; guard < 10000; guard++)
        {
            var step = _steps[_current];
            if (!_stepStarted)
            {
                foreach (var t in step) t.Reset();
                _stepStarted = true;
            }
            double leftover = double.MaxValue;
            bool done = true;
            foreach (var t in step.ToArray())
            {
                if (!_valid) return false;
                if (!t.Advance(rem, out double lo)) done = false;
                else leftover = Math.Min(leftover, lo);
                if (t.TotalTime > 0) progressedThisLoop = true;
            }
            if (!_valid) return false;
            if (!done) return true;
            rem = leftover == double.MaxValue ? 0 : leftover;
            StepFinished?.Invoke(_current);
            _current++;
            _stepStarted = false;
            if (_current < _steps.Count) continue;

            _loopsDone++;
            _current = 0;
            if (_loops > 0 && _loopsDone >= _loops)
            {
                _valid = false;
                Finished?.Invoke();
                return false;
            }
            LoopFinished?.Invoke(_loopsDone);
            // An endless loop of zero length would never yield a frame.
            if (!progressedThisLoop)
            {
                GD.PushError("Infinite loop detected. Check set_loops() description for more info.");
                _valid = false;
                return false;
            }
            if (rem <= 0) return true;
            progressedThisLoop = false;
        }
        return true;
    }

}

public partial class Tweener : RefCounted
{
    public event Action? Finished;

    internal Tween.TransitionType Trans;
    internal Tween.EaseType Ease;
    internal double Delay;
    internal double Elapsed;
    internal bool Done;

    internal virtual double TotalTime => Delay;

    internal virtual void Reset()
    {
        Elapsed = 0;
        Done = false;
    }

    // Advances by delta; true when finished, with the time left over after the finish.
    internal bool Advance(double delta, out double leftover)
    {
        leftover = 0;
        if (Done) { leftover = delta; return true; }
        Elapsed += delta;
        Update();
        if (Elapsed >= TotalTime)
        {
            leftover = Elapsed - TotalTime;
            Done = true;
            Finished?.Invoke();
            return true;
        }
        return false;
    }

    internal virtual void Update() { }

    internal static double EaseCurve(Tween.TransitionType trans, Tween.EaseType ease, double t)
    {
        // Spring reuses the Back curve in this stub, while Godot gives Spring a curve of its own.
        double In(double x) => trans switch
        {
            Tween.TransitionType.Sine => 1 - Math.Cos(x * Math.PI / 2),
            Tween.TransitionType.Quad => x * x,
            Tween.TransitionType.Cubic => x * x * x,
            Tween.TransitionType.Quart => x * x * x * x,
            Tween.TransitionType.Quint => x * x * x * x * x,
            Tween.TransitionType.Expo => x <= 0 ? 0 : Math.Pow(2, 10 * (x - 1)),
            Tween.TransitionType.Circ => 1 - Math.Sqrt(Math.Max(0, 1 - x * x)),
            Tween.TransitionType.Back or Tween.TransitionType.Spring => x * x * (2.70158 * x - 1.70158),
            Tween.TransitionType.Elastic => x <= 0 || x >= 1 ? x : -Math.Pow(2, 10 * (x - 1)) * Math.Sin((x - 1.075) * 2 * Math.PI / 0.3),
            Tween.TransitionType.Bounce => 1 - BounceOut(1 - x),
            _ => x,
        };
        if (t >= 1) return 1;
        if (t <= 0) return 0;
        return ease switch
        {
            Tween.EaseType.In => In(t),
            Tween.EaseType.Out => 1 - In(1 - t),
            Tween.EaseType.InOut => t < 0.5 ? In(2 * t) / 2 : 1 - In(2 - 2 * t) / 2,
            _ => t < 0.5 ? (1 - In(1 - 2 * t)) / 2 : 0.5 + In(2 * t - 1) / 2,
        };
    }

    private static double BounceOut(double x)
    {
        if (x < 1 / 2.75) return 7.5625 * x * x;
        if (x < 2 / 2.75) { x -= 1.5 / 2.75; return 7.5625 * x * x + 0.75; }
        if (x < 2.5 / 2.75) { x -= 2.25 / 2.75; return 7.5625 * x * x + 0.9375; }
        x -= 2.625 / 2.75;
        return 7.5625 * x * x + 0.984375;
    }

    // from + (to - from) * w for the value types tweens move.
    internal static Variant Lerp(Variant from, Variant to, double w)
    {
        // A weight of 1 or more returns the end value at once, so an Out or InOut Back curve that
        // overshoots past the end is clipped here, while Godot lets the value pass the end. Types
        // that Sub and Add do not list, such as Quaternion, Basis or Transform3D, keep the start
        // value until the weight reaches 1 and then jump to the end value; Godot interpolates
        // those types.
        if (w >= 1) return to;
        return Add(from, Sub(to, from), w);
    }

    internal static Variant Sub(Variant a, Variant b) => (a.Obj, b.Obj) switch
    {
        (double x, double y) => x - y,
        (double x, long y) => x - y,
        (long x, double y) => x - y,
        (long x, long y) => (double)(x - y),
        (Vector2 x, Vector2 y) => x - y,
        (Vector3 x, Vector3 y) => x - y,
        (Vector2I x, Vector2I y) => new Vector2(x.X - y.X, x.Y - y.Y),
        (Vector3I x, Vector3I y) => new Vector3(x.X - y.X, x.Y - y.Y, x.Z - y.Z),
        (Color x, Color y) => new Color(x.R - y.R, x.G - y.G, x.B - y.B, x.A - y.A),
        _ => b,
    };

    internal static Variant Add(Variant a, Variant d, double w)
    {
        float f = (float)w;
        return (a.Obj, d.Obj) switch
        {
            (double x, double y) => x + y * w,
            (long x, double y) => (long)Math.Round(x + y * w),
            (Vector2 x, Vector2 y) => x + y * f,
            (Vector3 x, Vector3 y) => x + y * f,
            (Vector2I x, Vector2 y) => new Vector2I((int)Math.Round(x.X + y.X * f), (int)Math.Round(x.Y + y.Y * f)),
            (Vector3I x, Vector3 y) => new Vector3I((int)Math.Round(x.X + y.X * f), (int)Math.Round(x.Y + y.Y * f), (int)Math.Round(x.Z + y.Z * f)),
            (Color x, Color y) => new Color(x.R + y.R * f, x.G + y.G * f, x.B + y.B * f, x.A + y.A * f),
            _ => w >= 1 ? d : a,
        };
    }
}

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject? _object;
    private readonly NodePath _property;
    private readonly Variant _final;
    private readonly double _duration;
    private Variant _initial;
    private bool _started;

    public PropertyTweener() { _property = new NodePath(); }

    internal PropertyTweener(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        _object = @object;
        _property = property;
        _final = finalVal;
        _duration = duration;
    }

    internal override double TotalTime => Delay + _duration;

    internal override void Reset()
    {
        base.Reset();
        _started = false;
    }

    public PropertyTweener SetTrans(Tween.TransitionType trans)
    {
        Trans = trans;
        return this;
    }

    public PropertyTweener SetEase(Tween.EaseType ease)
    {
        Ease = ease;
        return this;
    }

    public PropertyTweener SetDelay(double delay)
    {
        Delay = delay;
        return this;
    }

    internal override void Update()
    {
        if (Elapsed < Delay || !IsInstanceValid(_object)) return;
        if (!_started)
        {
            _started = true;
            _initial = _object!.GetIndexed(_property);
        }
        var target = _final;
        double t = _duration <= 0 ? 1 : Math.Clamp((Elapsed - Delay) / _duration, 0, 1);
        var value = t >= 1 ? target : Lerp(_initial, target, EaseCurve(Trans, Ease, t));
        _object!.SetIndexed(_property, value);
    }
}

public partial class MethodTweener : Tweener
{
    private readonly Callable _method;
    private readonly Variant _from;
    private readonly Variant _to;
    private readonly double _duration;

    public MethodTweener() { }

    internal MethodTweener(Callable method, Variant from, Variant to, double duration)
    {
        _method = method;
        _from = from;
        _to = to;
        _duration = duration;
    }

    /// <summary>
    /// This stub has no SetDelay for method or callback tweeners, so Delay stays 0 for them, unlike
    /// Godot, where both accept a delay.
    /// </summary>
    internal override double TotalTime => Delay + _duration;

    public MethodTweener SetTrans(Tween.TransitionType trans)
    {
        Trans = trans;
        return this;
    }

    public MethodTweener SetEase(Tween.EaseType ease)
    {
        Ease = ease;
        return this;
    }

    internal override void Update()
    {
        if (Elapsed < Delay) return;
        if (_method.Target is { } target && !IsInstanceValid(target)) return;
        double t = _duration <= 0 ? 1 : Math.Clamp((Elapsed - Delay) / _duration, 0, 1);
        var value = t >= 1 ? _to : Lerp(_from, _to, EaseCurve(Trans, Ease, t));
        _method.Call(value);
    }
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;
    private bool _called;

    public CallbackTweener() { }

    internal CallbackTweener(Callable callback) { _callback = callback; }

    internal override void Reset()
    {
        base.Reset();
        _called = false;
    }

    internal override void Update()
    {
        if (Elapsed < Delay || _called) return;
        _called = true;
        if (_callback.Target is { } target && !IsInstanceValid(target)) return;
        _callback.Call();
    }
}

public partial class IntervalTweener : Tweener
{
    private readonly double _time;

    public IntervalTweener() { }

    internal IntervalTweener(double time) { _time = time; }

    internal override double TotalTime => _time;
}
