// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Methods are called by name through reflection; built-in signals are C# events, and
// EmitSignal raises the event of that name (so a test can press a button).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Godot;

public partial class GodotObject : IDisposable
{
    public class MethodName { }
    public class SignalName { }

    public const long NotificationPostinitialize = 0;
    public const long NotificationPredelete = 1;

    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private Dictionary<StringName, Variant>? _meta;
    private Dictionary<StringName, List<Callable>>? _connections;
    internal bool IsFreed;

    public GodotObject() { }

    // Resource.Duplicate copies the object memberwise; the copy gets its own meta and connections.
    internal virtual void ResetObjectState()
    {
        _meta = _meta == null ? null : new Dictionary<StringName, Variant>(_meta);
        _connections = null;
        IsFreed = false;
    }

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.IsFreed;

    public virtual void _Notification(int what) { }

    public void Free()
    {
        if (IsFreed) return;
        _Notification((int)NotificationPredelete);
        FreeCore();
    }

    internal virtual void FreeCore() => IsFreed = true;

    /// <summary>
    /// Does nothing in this stub, whereas Godot's Dispose releases the object's native handle, and
    /// for a RefCounted drops its reference.
    /// </summary>
    public void Dispose() { }

    /// <summary>
    /// The number here is the .NET hash code, not the instance ID that Godot's text shows.
    /// </summary>
    public override string ToString() => "<" + GetType().Name + "#" + GetHashCode() + ">";

    public string GetClass()
    {
        var t = GetType();
        while (t.Assembly != typeof(GodotObject).Assembly && t.BaseType != null) t = t.BaseType;
        return t.Name;
    }

    public bool IsClass(string @class)
    {
        for (var t = GetType(); t != null; t = t.BaseType)
            if (t.Name == @class) return true;
        return false;
    }

    // ---- meta ----

    public void SetMeta(StringName name, Variant value)
    {
        if (value.VariantType == Variant.Type.Nil) { RemoveMeta(name); return; }
        (_meta ??= new())[name] = value;
    }

    public void RemoveMeta(StringName name) => _meta?.Remove(name);

    public Variant GetMeta(StringName name, Variant @default = default)
    {
        if (_meta != null && _meta.TryGetValue(name, out var v)) return v;
        if (@default.VariantType == Variant.Type.Nil)
            GD.PushError($"The object does not have any 'meta' values with the key '{name}'.");
        return @default;
    }

    public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);

    // ---- calls by name ----

    private static MethodInfo? FindMethod(Type type, string name, int argCount)
    {
        MethodInfo? fallback = null;
        for (var t = type; t != null; t = t.BaseType)
        {
            foreach (var m in t.GetMethods(AnyInstance | BindingFlags.DeclaredOnly))
            {
                if (m.Name != name || m.IsGenericMethodDefinition) continue;
                var ps = m.GetParameters();
                int required = ps.Count(p => !p.IsOptional && !IsParams(p));
                if (argCount == ps.Length && !(ps.Length > 0 && IsParams(ps[^1]) && ps[^1].ParameterType != typeof(Variant[]))) return m;
                if (argCount >= required && (argCount <= ps.Length || (ps.Length > 0 && IsParams(ps[^1])))) fallback ??= m;
            }
        }
        return fallback;
    }

    private static bool IsParams(ParameterInfo p) => p.IsDefined(typeof(ParamArrayAttribute), false);

    internal static object?[] ConvertArguments(ParameterInfo[] ps, Variant[] args)
    {
        var result = new object?[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            var p = ps[i];
            if (IsParams(p) && !(i == args.Length - 1 && args.Length == ps.Length && args[i].Obj != null && p.ParameterType.IsInstanceOfType(args[i].Obj)))
            {
                var elem = p.ParameterType.GetElementType()!;
                int n = Math.Max(0, args.Length - i);
                var arr = Array.CreateInstance(elem, n);
                for (int k = 0; k < n; k++) arr.SetValue(args[i + k].ConvertTo(elem), k);
                result[i] = arr;
            }
            else if (i < args.Length) result[i] = args[i].ConvertTo(p.ParameterType);
            else result[i] = p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null);
        }
        return result;
    }

    internal static object? Invoke(MethodInfo m, object target, object?[] args)
    {
        try
        {
            return m.Invoke(target, args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    public Variant Call(StringName method, params Variant[] args)
    {
        // Methods are matched by their C# name only, so an engine name such as "queue_free" is not
        // found here and the call errors and returns Nil, while Godot accepts it. HasMethod uses
        // the same exact-name rule.
        var m = FindMethod(GetType(), method, args.Length);
        if (m == null)
        {
            GD.PushError($"Invalid call. Nonexistent function '{method}' in base '{GetClass()}'.");
            return default;
        }
        var result = Invoke(m, this, ConvertArguments(m.GetParameters(), args));
        return m.ReturnType == typeof(void) ? default : Variant.FromObject(result);
    }

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        var copy = args.ToArray();
        SceneTree.QueueDeferred(this, () =>
        {
            if (IsInstanceValid(this)) Call(method, copy);
        });
        return default;
    }

    public Variant Callv(StringName method, Collections.Array argArray) => Call(method, argArray.ToVariantArray());

    public bool HasMethod(StringName method)
    {
        string name = method;
        for (var t = GetType(); t != null; t = t.BaseType)
            if (t.GetMethods(AnyInstance | BindingFlags.DeclaredOnly).Any(m => m.Name == name)) return true;
        return false;
    }

    // Engine property names (snake_case, as tweens use them) map to the C# member names.
    private static string PascalCase(string name)
    {
        if (name.Length == 0 || !(name.Contains('_') || char.IsLower(name[0]))) return name;
        return string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
    }

    private static MemberInfo? FindMember(Type type, string name)
    {
        foreach (var n in new[] { name, PascalCase(name) })
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(n, AnyInstance | BindingFlags.DeclaredOnly);
                if (p != null && p.GetIndexParameters().Length == 0) return p;
                var f = t.GetField(n, AnyInstance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
        }
        return null;
    }

    private static object? GetMemberValue(object target, string name)
    {
        var m = FindMember(target.GetType(), name);
        return m switch
        {
            PropertyInfo p when p.CanRead => p.GetValue(target),
            FieldInfo f => f.GetValue(target),
            _ => null,
        };
    }

    // Sets a member on a (possibly boxed) object; false when the member does not exist.
    private static bool SetMemberValue(object target, string name, Variant value)
    {
        var m = FindMember(target.GetType(), name);
        switch (m)
        {
            case PropertyInfo p when p.CanWrite:
                p.SetValue(target, value.ConvertTo(p.PropertyType));
                return true;
            case FieldInfo f:
                f.SetValue(target, value.ConvertTo(f.FieldType));
                return true;
        }
        return false;
    }

    public void Set(StringName property, Variant value) => SetMemberValue(this, property, value);

    public void SetIndexed(NodePath propertyPath, Variant value)
    {
        var parts = ((string)propertyPath).Split(':');
        if (parts.Length == 1) { Set(parts[0], value); return; }
        // Read the chain of values, set the last member, then write the (boxed) values back up.
        var chain = new object?[parts.Length];
        chain[0] = this;
        for (int i = 1; i < parts.Length; i++)
        {
            chain[i] = chain[i - 1] == null ? null : GetMemberValue(chain[i - 1]!, parts[i - 1]);
            if (chain[i] == null) return;
        }
        SetMemberValue(chain[^1]!, parts[^1], value);
        for (int i = parts.Length - 2; i >= 0; i--)
            SetMemberValue(chain[i]!, parts[i], Variant.FromObject(chain[i + 1]));
    }

    public Variant GetIndexed(NodePath propertyPath)
    {
        object? cur = this;
        foreach (var part in ((string)propertyPath).Split(':'))
        {
            if (cur == null) return default;
            cur = GetMemberValue(cur, part);
        }
        return Variant.FromObject(cur);
    }

    internal static PropertyInfo? FindProperty(Type type, string name) => FindMember(type, name) as PropertyInfo;

    // ---- signals ----

    // Signal names are the engine's (snake_case, e.g. "pressed"); the events are their C# names.
    private static EventInfo? FindEvent(Type type, string name)
    {
        foreach (var n in new[] { name, PascalCase(name) })
            for (var t = type; t != null; t = t.BaseType)
            {
                var e = t.GetEvent(n, AnyInstance | BindingFlags.DeclaredOnly);
                if (e != null) return e;
            }
        return null;
    }

    private Delegate? EventDelegate(string name)
    {
        var ev = FindEvent(GetType(), name);
        if (ev == null) return null;
        for (var t = GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(ev.Name, AnyInstance | BindingFlags.DeclaredOnly);
            if (f != null && typeof(Delegate).IsAssignableFrom(f.FieldType)) return (Delegate?)f.GetValue(this);
        }
        return null;
    }

    public bool HasSignal(StringName signal) =>
        FindEvent(GetType(), signal) != null || (_connections != null && _connections.ContainsKey(signal));

    /// <summary>
    /// The flags are ignored here, so a one-shot or deferred connection acts as a plain one. A name
    /// that is not an event is accepted as a new signal, and HasSignal then reports it. The same
    /// callable can also be added twice. Godot refuses both with an error.
    /// </summary>
    public Error Connect(StringName signal, Callable callable, uint flags = 0)
    {
        var ev = FindEvent(GetType(), signal);
        if (ev != null)
        {
            ev.AddEventHandler(this, MakeHandler(ev.EventHandlerType!, callable));
            return Error.Ok;
        }
        (_connections ??= new()).TryAdd(signal, new List<Callable>());
        _connections[signal].Add(callable);
        return Error.Ok;
    }

    // Builds a delegate of the event's type that forwards its arguments to the Callable.
    private static Delegate MakeHandler(Type delegateType, Callable callable)
    {
        var invoke = delegateType.GetMethod("Invoke")!;
        var pars = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        var args = Expression.NewArrayInit(typeof(object),
            pars.Select(p => (Expression)Expression.Convert(p, typeof(object))));
        var call = Expression.Call(typeof(GodotObject).GetMethod(nameof(ForwardToCallable), BindingFlags.NonPublic | BindingFlags.Static)!,
            Expression.Constant(callable), args);
        return Expression.Lambda(delegateType, call, pars).Compile();
    }

    private static void ForwardToCallable(Callable callable, object?[] args) =>
        callable.Call(args.Select(Variant.FromObject).ToArray());

    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        bool found = false;
        var d = EventDelegate(signal);
        if (d != null)
        {
            found = true;
            var invoke = d.GetType().GetMethod("Invoke")!;
            var converted = ConvertArguments(invoke.GetParameters(), args);
            try
            {
                d.DynamicInvoke(converted);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
        else if (FindEvent(GetType(), signal) != null) found = true;
        if (_connections != null && _connections.TryGetValue(signal, out var list))
        {
            found = true;
            foreach (var c in list.ToArray()) c.Call(args);
        }
        if (!found)
        {
            GD.PushError($"Can't emit non-existing signal \"{signal}\".");
            return Error.Unavailable;
        }
        return Error.Ok;
    }
}
