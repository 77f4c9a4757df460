// Stand-in for the Godot engine (GodotSharp 4.x names, only the members the project calls), headless.
// Core types: objects and their signals, names, Variant, Callable, awaiting a signal, math values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

/// <summary>Marks a delegate of a script class as a signal (events come from the source generator).</summary>
[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

public enum Error
{
    Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, FileNotFound = 7, FileCantOpen = 12,
    FileCantWrite = 13, FileCantRead = 14, FileCorrupt = 16, CantCreate = 20, InvalidData = 30,
    InvalidParameter = 31, AlreadyExists = 32, DoesNotExist = 33, ParseError = 43, Busy = 44,
}

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _value;
    public StringName() : this("") { }
    public StringName(string name) { _value = name ?? ""; }
    public bool IsEmpty => _value.Length == 0;
    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName from) => from?._value;
    public static bool operator ==(StringName left, StringName right) => left?._value == right?._value;
    public static bool operator !=(StringName left, StringName right) => !(left == right);
    public bool Equals(StringName other) => other is not null && other._value == _value;
    public override bool Equals(object obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _value.GetHashCode();
    public override string ToString() => _value;
}

public sealed class NodePath
{
    private readonly string _path;
    public NodePath(string path) { _path = path ?? ""; }
    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from?._path;
    public override string ToString() => _path;
}

/// <summary>The base of every engine object: signals by name, metadata, deferred calls, freeing.</summary>
public partial class GodotObject : IDisposable
{
    public class MethodName { }
    public class SignalName { }

    public const long NotificationPredelete = 1;

    private sealed class Connection
    {
        public Delegate Handler;
        public Action<Variant[]> Once;
    }

    private readonly Dictionary<string, List<Connection>> _connections = new();
    private readonly Dictionary<string, Variant> _meta = new();
    internal bool Freed;

    public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance.Freed;

    public virtual void _Notification(int what) { }

    /// <summary>Frees the object now (the predelete notification first).</summary>
    public virtual void Free()
    {
        if (Freed) return;
        Engine.Guard(() => _Notification((int)NotificationPredelete));
        Freed = true;
    }

    public virtual void Dispose() { }

    public void SetMeta(StringName name, Variant value) => _meta[name] = value;
    public Variant GetMeta(StringName name, Variant @default = default) => _meta.TryGetValue(name, out var v) ? v : @default;

    /// <summary>Connects a C# delegate to a signal (what the generated and built-in events do).</summary>
    protected internal void ConnectHandler(StringName signal, Delegate handler)
    {
        if (handler == null) return;
        if (!_connections.TryGetValue(signal, out var list)) _connections[signal] = list = new();
        list.Add(new Connection { Handler = handler });
    }

    protected internal void DisconnectHandler(StringName signal, Delegate handler)
    {
        if (handler != null && _connections.TryGetValue(signal, out var list))
        {
            var i = list.FindIndex(c => Equals(c.Handler, handler));
            if (i >= 0) list.RemoveAt(i);
        }
    }

    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        // A signal with no connections gives Ok here even when the object never declares it, since
        // no list of signals is kept; Godot returns Unavailable when emitting a signal the object
        // does not have.
        if (!_connections.TryGetValue(signal, out var list)) return Error.Ok;
        foreach (var c in list.ToList())
        {
            if (c.Once != null)
            {
                list.Remove(c);
                c.Once(args);
                continue;
            }
            var parameters = c.Handler.Method.GetParameters();
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
                values[i] = i < args.Length ? args[i].ConvertTo(parameters[i].ParameterType) : null;
            Engine.Guard(() => c.Handler.DynamicInvoke(values));
        }
        return Error.Ok;
    }

    /// <summary>Emits a built-in signal from the stand-in's own code.</summary>
    internal void Emit(StringName signal, params object[] args) =>
        EmitSignal(signal, args.Select(Variant.From).ToArray());

    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        if (!source._connections.TryGetValue(signal, out var list)) source._connections[signal] = list = new();
        list.Add(new Connection { Once = awaiter.Complete });
        return awaiter;
    }

    /// <summary>Calls a method by name at the end of the frame (engine names such as add_child included).</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        Engine.Tree?.Defer(() => { if (!Freed) Call(method, args); });
        return default;
    }

    public Variant Call(StringName method, params Variant[] args)
    {
        string name = method;
        if (name.Contains('_') || name.All(char.IsLower))
            name = string.Concat(name.Split('_').Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
        for (var t = GetType(); t != null; t = t.BaseType)
        {
            var candidate = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length >= args.Length
                    && m.GetParameters().Skip(args.Length).All(p => p.HasDefaultValue));
            if (candidate == null) continue;
            var ps = candidate.GetParameters();
            var values = ps.Select((p, i) => i < args.Length ? args[i].ConvertTo(p.ParameterType) : p.DefaultValue).ToArray();
            return Variant.From(candidate.Invoke(this, values));
        }
        // A method that is not found throws here, while Godot's Call prints an error and returns a
        // nil Variant.
        throw new MissingMethodException(GetType().Name, name);
    }
}

public partial class RefCounted : GodotObject { }

/// <summary>Awaitable returned by <see cref="GodotObject.ToSignal"/>; resumes when the signal is emitted.</summary>
public sealed class SignalAwaiter : INotifyCompletion
{
    private Action _continuation;
    private Variant[] _result;
    public bool IsCompleted { get; private set; }
    public SignalAwaiter GetAwaiter() => this;
    public Variant[] GetResult() => _result;
    public void OnCompleted(Action continuation) => _continuation = continuation;

    internal void Complete(Variant[] args)
    {
        _result = args;
        IsCompleted = true;
        var c = _continuation;
        _continuation = null;
        if (c != null) Engine.Guard(c);
    }
}

public readonly struct Callable
{
    private readonly Delegate _delegate;
    private Callable(Delegate d) { _delegate = d; }
    public static Callable From(Action action) => new(action);
    public static Callable From<T>(Action<T> action) => new(action);

    public Variant Call(params Variant[] args)
    {
        var ps = _delegate.Method.GetParameters();
        return Variant.From(_delegate.DynamicInvoke(ps.Select((p, i) => args[i].ConvertTo(p.ParameterType)).ToArray()));
    }

    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        Engine.Tree?.Defer(() => self.Call(args));
    }
}

/// <summary>The running main loop, and the engine's habit of logging script errors instead of stopping.</summary>
public static partial class Engine
{
    internal static SceneTree Tree;

    public static MainLoop GetMainLoop() => Tree;

    internal static void Guard(Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            var inner = e is TargetInvocationException { InnerException: { } ie } ? ie : e;
            GD.PrintErr("ERROR: " + inner);
        }
    }
}

public static class GD
{
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what.Select(Str)));
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what.Select(Str)));
    public static void PushWarning(params object[] what) => Console.Error.WriteLine("WARNING: " + string.Concat(what.Select(Str)));
    private static string Str(object o) => o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString() ?? "<null>";
}

public static class Mathf
{
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Round(float s) => MathF.Round(s);
}

public struct Vector2
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
}

public struct Vector2I
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
}

public struct Rect2
{
    public Vector2 Position, Size;
    public Rect2(float x, float y, float width, float height) { Position = new(x, y); Size = new(width, height); }
}

public struct Color : IEquatable<Color>
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

    /// <summary>From an HTML colour « #rrggbb » or « #rrggbbaa ».</summary>
    public Color(string code)
    {
        // Only six or eight hex digits are read, with or without « # ». A three-digit code or a
        // colour name such as « red » throws in this stub, while Godot's constructor also accepts
        // the short HTML forms and named colours.
        var hex = (code ?? "").TrimStart('#');
        float Part(int i) => int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber) / 255f;
        R = Part(0); G = Part(2); B = Part(4); A = hex.Length >= 8 ? Part(6) : 1f;
    }

    public static Color FromHtml(string rgba) => new(rgba);

    public string ToHtml(bool withAlpha = true)
    {
        static string Hex(float v) => ((int)Math.Round(Math.Clamp(v, 0, 1) * 255)).ToString("x2");
        return Hex(R) + Hex(G) + Hex(B) + (withAlpha ? Hex(A) : "");
    }

    /// <summary>
    /// Colours are compared after each channel is rounded to 8 bits, so channels closer than 1/255
    /// count as equal. Godot compares the float components themselves.
    /// </summary>
    public bool Equals(Color other) => ToHtml() == other.ToHtml();
    public override bool Equals(object obj) => obj is Color c && Equals(c);
    public override int GetHashCode() => ToHtml().GetHashCode();
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);
    /// <summary>
    /// Gives « #rrggbbaa » here, while Godot's Color.ToString lists the components in parentheses,
    /// as « (1, 1, 1, 1) ».
    /// </summary>
    public override string ToString() => "#" + ToHtml();
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
    public static Color Black => new(0, 0, 0);
}

public enum HorizontalAlignment { Left, Center, Right, Fill }
public enum VerticalAlignment { Top, Center, Bottom, Fill }
public enum InlineAlignment { TopTo = 0, CenterTo = 1, BaselineTo = 3, BottomTo = 2, Center = 5, Top = 0, Bottom = 14 }
public enum MouseButton { None, Left, Right, Middle }

public static class StringExtensions
{
    /// <summary>The file part of a path (after the last « / » or « \ »).</summary>
    public static string GetFile(this string instance)
    {
        var sep = Math.Max((instance ?? "").LastIndexOf('/'), (instance ?? "").LastIndexOf('\\'));
        return sep < 0 ? instance ?? "" : instance[(sep + 1)..];
    }
}
