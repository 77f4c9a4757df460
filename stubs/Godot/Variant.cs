// Stand-in for the Godot engine (GodotSharp 4.x names, only the members the project calls), headless.
// Variant: any engine value. Integers are held as long and reals as double, as the engine does.
using System;
using System.Globalization;
using System.Linq;
using Godot.Collections;
using Array = Godot.Collections.Array;

namespace Godot;

public readonly struct Variant : IEquatable<Variant>
{
    public enum Type
    {
        Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Color = 20, StringName = 21, NodePath = 22,
        Object = 24, Callable = 25, Dictionary = 27, Array = 28, PackedByteArray = 29, PackedStringArray = 34,
    }

    private readonly object _obj;
    private Variant(object obj) { _obj = obj; }

    public object Obj => _obj;

    public Type VariantType => _obj switch
    {
        null => Type.Nil,
        bool => Type.Bool,
        long => Type.Int,
        double => Type.Float,
        string => Type.String,
        Color => Type.Color,
        StringName => Type.StringName,
        NodePath => Type.NodePath,
        GodotObject => Type.Object,
        Callable => Type.Callable,
        Dictionary => Type.Dictionary,
        Array => Type.Array,
        byte[] => Type.PackedByteArray,
        string[] => Type.PackedStringArray,
        _ => Type.Object,
    };

    /// <summary>Wraps a value, turning integers into long and reals into double.</summary>
    public static Variant From(object value) => value switch
    {
        Variant v => v,
        int or short or sbyte or byte or ushort or uint => new Variant(Convert.ToInt64(value)),
        ulong u => new Variant((long)u),
        float f => new Variant((double)f),
        Enum e => new Variant(Convert.ToInt64(e)),
        _ => new Variant(value),
    };

    public static Variant From<T>(T from) => From((object)from);

    public bool AsBool() => _obj switch
    {
        bool b => b,
        long l => l != 0,
        double d => d != 0,
        string s => s.Length > 0,
        null => false,
        _ => true,
    };

    /// <summary>
    /// A string that is not wholly an integer or a real gives 0 here. Godot's text conversion keeps
    /// the digits it finds, so "12xy3" reads as 123 for an integer and 12 for a real.
    /// </summary>
    public long AsInt64() => _obj switch
    {
        long l => l,
        double d => (long)d,
        bool b => b ? 1 : 0,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 0,
        _ => 0,
    };

    public double AsDouble() => _obj switch
    {
        double d => d,
        long l => l,
        bool b => b ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
        _ => 0,
    };

    public string AsString() => _obj switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => _obj.ToString(),
    };

    public StringName AsStringName() => _obj as StringName ?? new StringName(AsString());
    public Dictionary AsGodotDictionary() => _obj as Dictionary ?? new Dictionary();
    public Array AsGodotArray() => _obj as Array ?? new Array();

    /// <summary>The value as a parameter of the given type (signal handlers, deferred calls).</summary>
    internal object ConvertTo(System.Type t)
    {
        if (t == typeof(Variant)) return this;
        if (t == typeof(string)) return _obj is null ? null : AsString();
        if (t == typeof(StringName)) return _obj is null ? null : AsStringName();
        if (t == typeof(long)) return AsInt64();
        if (t == typeof(int)) return (int)AsInt64();
        if (t == typeof(double)) return AsDouble();
        if (t == typeof(float)) return (float)AsDouble();
        if (t == typeof(bool)) return AsBool();
        if (t.IsEnum) return Enum.ToObject(t, AsInt64());
        if (_obj == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
        return _obj;
    }

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new((long)from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(float from) => new((double)from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(StringName from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);
    public static implicit operator Variant(Dictionary from) => new(from);
    public static implicit operator Variant(Array from) => new(from);
    public static implicit operator Variant(byte[] from) => new(from);
    public static implicit operator Variant(string[] from) => new(from);
    public static implicit operator Variant(Color from) => new(from);

    public static explicit operator string(Variant from) => from.AsString();

    public bool Equals(Variant other) => Equals(_obj, other._obj)
        || (_obj is long or double && other._obj is long or double && AsDouble() == other.AsDouble());
    public override bool Equals(object obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => _obj switch { null => 0, long l => ((double)l).GetHashCode(), _ => _obj.GetHashCode() };
    public override string ToString() => AsString();
}
