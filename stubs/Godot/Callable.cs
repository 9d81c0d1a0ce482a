// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A Callable wraps either a C# delegate or an object + method name; CallDeferred queues the call
// for the end of the current frame of the scene tree (safe from worker threads).
using System;
using System.Linq;

namespace Godot;

public readonly struct Callable
{
    private readonly GodotObject? _target;
    private readonly StringName? _method;
    private readonly Delegate? _delegate;

    private Callable(Delegate d)
    {
        _target = d.Target as GodotObject;
        _method = d.Method.Name;
        _delegate = d;
    }

    public GodotObject Target => _target!;

    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);

    public Variant Call(params Variant[] args)
    {
        if (_delegate != null)
        {
            var pars = _delegate.Method.GetParameters();
            var converted = new object?[pars.Length];
            for (int i = 0; i < pars.Length; i++)
                converted[i] = i < args.Length ? args[i].ConvertTo(pars[i].ParameterType) : pars[i].DefaultValue;
            object? result;
            try
            {
                result = _delegate.DynamicInvoke(converted);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            return _delegate.Method.ReturnType == typeof(void) ? default : Variant.FromObject(result);
        }
        if (_target != null && _method != null)
            return _target.Call(_method, args);
        return default;
    }

    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        var copy = args.ToArray();
        SceneTree.QueueDeferred(_target, () => self.Call(copy));
    }
}
