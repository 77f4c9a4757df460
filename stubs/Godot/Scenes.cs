// Stand-in for the Godot engine (GodotSharp 4.x names, only the members the project calls), headless.
// Scenes: .tscn files are not read. The start registers, for each scene path, the script class of its
// root (and, where the project relies on them, what the scene declares: node order, a setting). GetNode on a scene
// instance creates the node the scene would have declared: of the asked type, named by the path; a
// placeholder made for an intermediate segment is replaced by the asked type when first asked for.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Resource : RefCounted { }

public partial class PackedScene : Resource
{
    internal Func<Node> Create;
    internal Action<Node> Declare;

    public Node Instantiate()
    {
        var root = Create();
        if (root.Name.IsEmpty) root.Name = root.GetType().Name;
        Scenes.MarkRoot(root);
        Declare?.Invoke(root);
        return root;
    }
}

public static partial class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }

    private static readonly Dictionary<string, PackedScene> Registered = new();

    /// <summary>Stand-in only: what a scene file would hold, its root's script class and what it declares.</summary>
    public static void RegisterScene(string path, Func<Node> root, Action<Node> declare = null) =>
        Registered[path] = new PackedScene { Create = root, Declare = declare };

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        Registered.TryGetValue(path, out var scene) ? scene as T : null;
}

internal static class Scenes
{
    private sealed class Placeholder : Control { }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Node, object> Roots = new();

    internal static void MarkRoot(Node node) => Roots.AddOrUpdate(node, null);

    private static bool IsRoot(Node node) => node != null && Roots.TryGetValue(node, out _);

    /// <summary>The node at the path; on a scene instance a missing node is created as the scene declares it.</summary>
    internal static Node Resolve(Node from, string path, Type asked)
    {
        var scene = IsRoot(from) ? from : IsRoot(from.Owner) ? from.Owner : null;
        var current = from;
        var segments = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            bool last = i == segments.Length - 1;
            Node next;
            if (segment == "..") next = current.GetParent();
            else if (segment.StartsWith('%'))
            {
                var owner = scene ?? from.Owner ?? from;
                next = owner.Descendants().FirstOrDefault(n => n.UniqueNameInOwner && n.Owner == owner && n.Name == segment[1..]);
                if (next == null && scene != null)
                {
                    next = Make(last ? asked : null);
                    next.Name = segment[1..];
                    next.Owner = scene;
                    next.UniqueNameInOwner = true;
                    scene.AddChild(next);
                }
            }
            else
            {
                next = current.ChildNamed(segment);
                if (next == null && scene != null)
                {
                    next = Make(last ? asked : null);
                    next.Name = segment;
                    next.Owner = scene;
                    current.AddChild(next);
                }
            }
            if (next == null) return null;
            if (last && next is Placeholder && asked != null && asked != typeof(Node) && !asked.IsAbstract)
            {
                var replacement = Make(asked);
                next.ReplaceBy(replacement);
                next = replacement;
            }
            current = next;
        }
        return current;
    }

    private static Node Make(Type type) =>
        type == null || type.IsAbstract || type == typeof(Node) || type == typeof(Control) ? new Placeholder() : (Node)Activator.CreateInstance(type);
}
