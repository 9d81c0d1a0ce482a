// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// A Variant holds a plain .NET value tagged with its Godot type; conversions follow the
// numeric/string rules the game relies on (numbers convert into each other, Nil gives defaults).
using System;
using System.Globalization;
using Godot.Collections;

namespace Godot;

public partial struct Variant : IDisposable, IEquatable<Variant>
{
    public enum Type : long
    {
        Nil = 0,
        Bool = 1,
        Int = 2,
        Float = 3,
        String = 4,
        Vector2 = 5,
        Vector2I = 6,
        Rect2 = 7,
        Rect2I = 8,
        Vector3 = 9,
        Vector3I = 10,
        Transform2D = 11,
        Vector4 = 12,
        Vector4I = 13,
        Plane = 14,
        Quaternion = 15,
        Aabb = 16,
        Basis = 17,
        Transform3D = 18,
        Projection = 19,
        Color = 20,
        StringName = 21,
        NodePath = 22,
        Rid = 23,
        Object = 24,
        Callable = 25,
        Signal = 26,
        Dictionary = 27,
        Array = 28,
        PackedByteArray = 29,
        PackedInt32Array = 30,
        PackedInt64Array = 31,
        PackedFloat32Array = 32,
        PackedFloat64Array = 33,
        PackedStringArray = 34,
        PackedVector2Array = 35,
        PackedVector3Array = 36,
        PackedColorArray = 37,
        PackedVector4Array = 38,
        Max = 39,
    }

    private readonly object? _obj;
    private readonly Type _type;

    private Variant(Type type, object? obj)
    {
        _type = type;
        _obj = obj;
    }

    public Type VariantType => _type;

    public object? Obj => _obj;

    /// <summary>
    /// Nothing is released here, while the real Variant frees the native value it owns.
    /// </summary>
    public void Dispose() { }

    // ---- generic conversion (used by the typed collections, Callable and RPC arguments) ----

    public static Variant From<T>(in T from) => FromObject(from);

    public T As<T>() => (T)ConvertTo(typeof(T))!;

    internal static Variant FromObject(object? o)
    {
        switch (o)
        {
            case null: return default;
            case Variant v: return v;
            case bool b: return new Variant(Type.Bool, b);
            case Enum e: return new Variant(Type.Int, Convert.ToInt64(e, CultureInfo.InvariantCulture));
            case char c: return new Variant(Type.Int, (long)c);
            case sbyte or short or int or long or byte or ushort or uint:
                return new Variant(Type.Int, Convert.ToInt64(o, CultureInfo.InvariantCulture));
            case ulong ul: return new Variant(Type.Int, unchecked((long)ul));
            case float f: return new Variant(Type.Float, (double)f);
            case double d: return new Variant(Type.Float, d);
            case string s: return new Variant(Type.String, s);
            case StringName sn: return new Variant(Type.StringName, sn);
            case NodePath np: return new Variant(Type.NodePath, np);
            case GodotObject go: return new Variant(Type.Object, go);
            case Callable cb: return new Variant(Type.Callable, cb);
            case Collections.Dictionary dict: return new Variant(Type.Dictionary, dict);
            case Collections.Array arr: return new Variant(Type.Array, arr);
            case IGenericGodotDictionary gd: return new Variant(Type.Dictionary, gd.Underlying);
            case IGenericGodotArray ga: return new Variant(Type.Array, ga.Underlying);
            case Vector2 v2: return new Variant(Type.Vector2, v2);
            case Vector2I v2i: return new Variant(Type.Vector2I, v2i);
            case Vector3 v3: return new Variant(Type.Vector3, v3);
            case Vector3I v3i: return new Variant(Type.Vector3I, v3i);
            case Rect2 r2: return new Variant(Type.Rect2, r2);
            case Rect2I r2i: return new Variant(Type.Rect2I, r2i);
            case Transform3D t3: return new Variant(Type.Transform3D, t3);
            case Basis bs: return new Variant(Type.Basis, bs);
            case Quaternion q: return new Variant(Type.Quaternion, q);
            case Aabb ab: return new Variant(Type.Aabb, ab);
            case Color col: return new Variant(Type.Color, col);
            case byte[] ba: return new Variant(Type.PackedByteArray, ba);
            case int[] ia: return new Variant(Type.PackedInt32Array, ia);
            case long[] la: return new Variant(Type.PackedInt64Array, la);
            case float[] fa: return new Variant(Type.PackedFloat32Array, fa);
            case double[] da: return new Variant(Type.PackedFloat64Array, da);
            case string[] sa: return new Variant(Type.PackedStringArray, sa);
            case Vector2[] v2a: return new Variant(Type.PackedVector2Array, v2a);
            case Vector3[] v3a: return new Variant(Type.PackedVector3Array, v3a);
            case Color[] ca: return new Variant(Type.PackedColorArray, ca);
            case StringName[] sna: return new Variant(Type.Array, new Collections.Array(System.Array.ConvertAll(sna, x => (Variant)x)));
            case NodePath[] npa: return new Variant(Type.Array, new Collections.Array(System.Array.ConvertAll(npa, x => (Variant)x)));
            case GodotObject[] goa: return new Variant(Type.Array, new Collections.Array(System.Array.ConvertAll(goa, x => (Variant)x)));
        }
        // Only the types listed above can be held; for example Vector4, Plane, Transform2D,
        // Projection, Rid and Signal values throw here, while a Godot Variant can hold them.
        throw new ArgumentException("Stand-in Variant cannot hold a " + o.GetType().FullName);
    }

    internal object? ConvertTo(System.Type t)
    {
        if (t == typeof(Variant)) return this;
        if (t == typeof(object)) return _obj;
        if (_obj != null && t.IsInstanceOfType(_obj)) return _obj;
        if (t.IsEnum) return Enum.ToObject(t, AsInt64());
        if (t == typeof(bool)) return AsBool();
        if (t == typeof(int)) return AsInt32();
        if (t == typeof(long)) return AsInt64();
        if (t == typeof(uint)) return AsUInt32();
        if (t == typeof(ulong)) return AsUInt64();
        if (t == typeof(short)) return AsInt16();
        if (t == typeof(ushort)) return AsUInt16();
        if (t == typeof(byte)) return AsByte();
        if (t == typeof(sbyte)) return AsSByte();
        if (t == typeof(char)) return AsChar();
        if (t == typeof(float)) return AsSingle();
        if (t == typeof(double)) return AsDouble();
        if (t == typeof(string)) return AsString();
        if (t == typeof(StringName)) return AsStringName();
        if (t == typeof(NodePath)) return AsNodePath();
        if (t == typeof(Collections.Dictionary)) return AsGodotDictionary();
        if (t == typeof(Collections.Array)) return AsGodotArray();
        if (typeof(GodotObject).IsAssignableFrom(t)) return t.IsInstanceOfType(_obj) ? _obj : null;
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Array<>))
            return Activator.CreateInstance(t, AsGodotArray());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            return Activator.CreateInstance(t, AsGodotDictionary());
        if (t.IsInstanceOfType(_obj)) return _obj;
        if (t.IsArray)
        {
            var elem = t.GetElementType()!;
            var source = ElementsOf(_obj);
            if (source == null) return System.Array.CreateInstance(elem, 0);
            var result = System.Array.CreateInstance(elem, source.Length);
            for (int i = 0; i < source.Length; i++)
                result.SetValue(FromObject(source.GetValue(i)).ConvertTo(elem), i);
            return result;
        }
        return t.IsValueType ? Activator.CreateInstance(t) : null;
    }

    private static System.Array? ElementsOf(object? o) => o switch
    {
        System.Array a => a,
        Collections.Array ga => ga.ToVariantArray(),
        _ => null,
    };

    // ---- As* ----

    public bool AsBool() => _obj switch
    {
        bool b => b,
        long l => l != 0,
        double d => d != 0,
        string s => s.Length > 0,
        null => false,
        _ => true,
    };

    public long AsInt64() => _obj switch
    {
        long l => l,
        double d => double.IsNaN(d) ? 0 : (long)d,
        bool b => b ? 1 : 0,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r
            : double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var dr) ? (long)dr : 0,
        _ => 0,
    };

    public double AsDouble() => _obj switch
    {
        double d => d,
        long l => l,
        bool b => b ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 0,
        _ => 0,
    };

    public char AsChar() => (char)AsInt64();
    public sbyte AsSByte() => unchecked((sbyte)AsInt64());
    public short AsInt16() => unchecked((short)AsInt64());
    public int AsInt32() => unchecked((int)AsInt64());
    public byte AsByte() => unchecked((byte)AsInt64());
    public ushort AsUInt16() => unchecked((ushort)AsInt64());
    public uint AsUInt32() => unchecked((uint)AsInt64());
    public ulong AsUInt64() => unchecked((ulong)AsInt64());
    public float AsSingle() => (float)AsDouble();

    public string AsString() => _obj switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        double d => FormatFloat(d),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => _obj.ToString() ?? "",
    };

    private static string FormatFloat(double d)
    {
        if (double.IsPositiveInfinity(d)) return "inf";
        if (double.IsNegativeInfinity(d)) return "-inf";
        if (double.IsNaN(d)) return "nan";
        if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return d.ToString("0.0", CultureInfo.InvariantCulture);
        return d.ToString("R", CultureInfo.InvariantCulture);
    }

    public StringName AsStringName() => _obj as StringName ?? new StringName(AsString());
    public NodePath AsNodePath() => _obj as NodePath ?? new NodePath(_obj is string s ? s : "");
    public GodotObject AsGodotObject() => (_obj as GodotObject)!;

    public Collections.Dictionary AsGodotDictionary() => _obj as Collections.Dictionary ?? new Collections.Dictionary();
    public Collections.Array AsGodotArray() => _obj as Collections.Array ?? new Collections.Array();

    public Vector2 AsVector2() => _obj is Vector2 v ? v : _obj is Vector2I vi ? new Vector2(vi.X, vi.Y) : default;
    public Vector2I AsVector2I() => _obj is Vector2I v ? v : _obj is Vector2 vf ? new Vector2I((int)vf.X, (int)vf.Y) : default;
    public Vector3 AsVector3() => _obj is Vector3 v ? v : _obj is Vector3I vi ? new Vector3(vi.X, vi.Y, vi.Z) : default;
    public Vector3I AsVector3I() => _obj is Vector3I v ? v : _obj is Vector3 vf ? new Vector3I((int)vf.X, (int)vf.Y, (int)vf.Z) : default;
    /// <summary>
    /// Only a stored Color converts; anything else gives the all-zero default color, while Godot
    /// also turns an HTML color string or an integer hex value into a Color.
    /// </summary>
    public Color AsColor() => _obj is Color v ? v : default;

    public byte[] AsByteArray() => (byte[])ConvertTo(typeof(byte[]))!;
    public int[] AsInt32Array() => (int[])ConvertTo(typeof(int[]))!;
    public long[] AsInt64Array() => (long[])ConvertTo(typeof(long[]))!;
    public float[] AsFloat32Array() => (float[])ConvertTo(typeof(float[]))!;
    public string[] AsStringArray() => (string[])ConvertTo(typeof(string[]))!;
    public Vector3[] AsVector3Array() => (Vector3[])ConvertTo(typeof(Vector3[]))!;

    public override string ToString() => AsString();

    // ---- equality (dictionary keys, Array.Contains/IndexOf) ----

    public bool Equals(Variant other)
    {
        if (_obj is string or StringName && other._obj is string or StringName)
            return AsString() == other.AsString();
        if (_type != other._type) return false;
        if (_obj is GodotObject || _obj is Collections.Array || _obj is Collections.Dictionary || _obj is System.Array)
            return ReferenceEquals(_obj, other._obj);
        return Equals(_obj, other._obj);
    }

    public override bool Equals(object? obj) => obj is Variant v && Equals(v);

    public override int GetHashCode() => _obj switch
    {
        null => 0,
        StringName sn => sn.ToString().GetHashCode(),
        GodotObject or Collections.Array or Collections.Dictionary or System.Array =>
            System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_obj),
        _ => _obj.GetHashCode(),
    };

    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();

    // ---- implicit conversions in ----

    public static implicit operator Variant(bool from) => new(Type.Bool, from);
    public static implicit operator Variant(int from) => new(Type.Int, (long)from);
    public static implicit operator Variant(long from) => new(Type.Int, from);
    public static implicit operator Variant(uint from) => new(Type.Int, (long)from);
    public static implicit operator Variant(float from) => new(Type.Float, (double)from);
    public static implicit operator Variant(double from) => new(Type.Float, from);
    public static implicit operator Variant(string from) => from == null ? default : new(Type.String, from);
    public static implicit operator Variant(Vector2 from) => new(Type.Vector2, from);
    public static implicit operator Variant(Vector2I from) => new(Type.Vector2I, from);
    public static implicit operator Variant(Vector3 from) => new(Type.Vector3, from);
    public static implicit operator Variant(Vector3I from) => new(Type.Vector3I, from);
    public static implicit operator Variant(Color from) => new(Type.Color, from);
    public static implicit operator Variant(byte[] from) => FromObject(from);
    public static implicit operator Variant(int[] from) => FromObject(from);
    public static implicit operator Variant(long[] from) => FromObject(from);
    public static implicit operator Variant(float[] from) => FromObject(from);
    public static implicit operator Variant(string[] from) => FromObject(from);
    public static implicit operator Variant(Vector2[] from) => FromObject(from);
    public static implicit operator Variant(Vector3[] from) => FromObject(from);
    public static implicit operator Variant(Color[] from) => FromObject(from);
    public static implicit operator Variant(GodotObject from) => FromObject(from);
    public static implicit operator Variant(StringName from) => FromObject(from);
    public static implicit operator Variant(NodePath from) => FromObject(from);
    public static implicit operator Variant(Collections.Dictionary from) => FromObject(from);
    public static implicit operator Variant(Collections.Array from) => FromObject(from);
}
