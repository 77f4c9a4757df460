// Stand-in for the Godot engine (GodotSharp 4.x names, only the members the project calls), headless.
// The platform: real files (user:// is $XDG_DATA_HOME/Canevas, res:// the project folder), the command
// line, an in-memory clipboard; ShellOpen and Alert print what they would open or show.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Godot;

public static partial class ProjectSettings
{
    /// <summary>Stand-in only: the project folder that res:// stands for (set by the start).</summary>
    public static string ResourcePath { get; set; } = AppContext.BaseDirectory;

    public static string GlobalizePath(string path)
    {
        path ??= "";
        if (path.StartsWith("res://", StringComparison.Ordinal))
            return Path.Combine(ResourcePath, path["res://".Length..]);
        if (path.StartsWith("user://", StringComparison.Ordinal))
        {
            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(data, "Canevas", path["user://".Length..]);
        }
        return path;
    }
}

public static partial class OS
{
    public enum SystemDir { Desktop, Dcim, Documents, Downloads, Movies, Music, Pictures, Ringtones }

    private static string[] _userArgs = System.Array.Empty<string>();

    /// <summary>Stand-in only: the arguments given to the start.</summary>
    public static void SetCmdlineUserArgs(string[] args) => _userArgs = args ?? System.Array.Empty<string>();

    public static string[] GetCmdlineUserArgs() => _userArgs.ToArray();

    /// <summary>
    /// This stub always gives the same fixed answer, true only for these three tags. In Godot the
    /// tags depend on the platform and build that actually run.
    /// </summary>
    public static bool HasFeature(string tagName) => tagName is "pc" or "linuxbsd" or "template";

    public static Error ShellOpen(string uri)
    {
        GD.Print("OS.ShellOpen: " + uri);
        return Error.Ok;
    }

    public static void Alert(string text, string title = "Alert!") => GD.PrintErr($"OS.Alert [{title}] {text}");

    /// <summary>
    /// Only Documents, Pictures and Desktop give a folder in this stub, and every other directory
    /// gives an empty string, while Godot also answers for Downloads, Music, Movies and the rest.
    /// The sharedStorage argument is ignored.
    /// </summary>
    public static string GetSystemDir(SystemDir dir, bool sharedStorage = true) => dir switch
    {
        SystemDir.Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        SystemDir.Pictures => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        SystemDir.Desktop => Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        _ => "",
    };
}

public static partial class DisplayServer
{
    private static string _clipboard = "";

    public static string GetName() => "headless";
    public static void WindowSetMinSize(Vector2I size, int windowId = 0) { }
    public static bool IsDarkModeSupported() => false;
    public static bool IsDarkMode() => false;
    public static void SetSystemThemeChangeCallback(Callable callable) { }
    public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
    public static string ClipboardGet() => _clipboard;
}

public static partial class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}

public static partial class Input
{
    public static bool IsMouseButtonPressed(MouseButton button) => false;
}

public static partial class RenderingServer
{
    public static class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }

    /// <summary>Emits frame_post_draw at the end of every frame.</summary>
    public static GodotObject Singleton { get; } = new();

    public static void SetDefaultClearColor(Color color) { }
}

public partial class FileAccess : RefCounted
{
    [Flags] public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    private FileStream _stream;

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    public static byte[] GetFileAsBytes(string path)
    {
        try { return File.ReadAllBytes(ProjectSettings.GlobalizePath(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return System.Array.Empty<byte>(); }
    }

    /// <summary>The opened file, or null when it cannot be opened (Write creates or truncates it).</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        var full = ProjectSettings.GlobalizePath(path);
        try
        {
            var mode = flags switch
            {
                ModeFlags.Read => FileMode.Open,
                ModeFlags.ReadWrite => FileMode.Open,
                _ => FileMode.Create,
            };
            var access = flags == ModeFlags.Read ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
            return new FileAccess { _stream = new FileStream(full, mode, access) };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    public void StoreString(string @string)
    {
        var bytes = Encoding.UTF8.GetBytes(@string ?? "");
        _stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// skipCr is ignored in this stub, so carriage returns stay in the text. In Godot, passing true
    /// drops them.
    /// </summary>
    public string GetAsText(bool skipCr = false)
    {
        _stream.Position = 0;
        using var reader = new StreamReader(_stream, Encoding.UTF8, true, 4096, leaveOpen: true);
        return reader.ReadToEnd();
    }

    public void Close()
    {
        _stream?.Dispose();
        _stream = null;
    }

    public override void Dispose() => Close();
}

public partial class DirAccess : RefCounted
{
    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try { Directory.CreateDirectory(ProjectSettings.GlobalizePath(path)); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.CantCreate; }
    }

    public static Error RemoveAbsolute(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        try
        {
            if (File.Exists(full)) File.Delete(full);
            else if (Directory.Exists(full)) Directory.Delete(full);
            else return Error.DoesNotExist;
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.Failed; }
    }
}

/// <summary>Sections of key = value, values written as the engine writes them (strings quoted).</summary>
public partial class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

    public void SetValue(string section, string key, Variant value)
    {
        if (!_sections.TryGetValue(section, out var values)) _sections[section] = values = new();
        values[key] = value;
    }

    /// <summary>
    /// A missing section or key quietly gives the default here, even when no default was passed.
    /// Godot prints an error in that case.
    /// </summary>
    public Variant GetValue(string section, string key, Variant @default = default) =>
        _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var v) ? v : @default;

    public Error Load(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(full)) return Error.FileNotFound;
        _sections.Clear();
        string section = "";
        foreach (var raw in File.ReadAllLines(full))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
            var eq = line.IndexOf('=');
            if (eq <= 0) return Error.ParseError;
            var text = line[(eq + 1)..].Trim();
            // Only quoted strings, true/false, integers and reals are read back in this stub, and
            // any other value (a vector, an array, a dictionary) loads as null. Godot parses every
            // value type it writes.
            Variant value = text.StartsWith('"') ? Json.ParseString(text)
                : text is "true" or "false" ? text == "true"
                : long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
                : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
                : default;
            SetValue(section, line[..eq].Trim(), value);
        }
        return Error.Ok;
    }

    public Error Save(string path)
    {
        var sb = new StringBuilder();
        foreach (var (section, values) in _sections)
        {
            sb.Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in values)
                sb.Append(key).Append('=').Append(value.VariantType == Variant.Type.String ? Json.Stringify(value) : value.AsString()).Append('\n');
            sb.Append('\n');
        }
        try { File.WriteAllText(ProjectSettings.GlobalizePath(path), sb.ToString()); return Error.Ok; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantWrite; }
    }
}
