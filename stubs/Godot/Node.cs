// Stand-in for the Godot engine (GodotSharp 4.x names, only the members the project calls), headless.
// The node tree: entering and leaving the tree, _Ready, names and paths, freeing at the end of the frame.
// Scene nodes are not read from .tscn files: GetNode on a scene instance creates the asked node (see Scenes.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot.Collections;

namespace Godot;

public partial class Node : GodotObject
{
    public new class MethodName : GodotObject.MethodName
    {
        public static readonly StringName AddChild = "add_child";
        public static readonly StringName QueueFree = "queue_free";
    }

    public enum InternalMode { Disabled, Front, Back }

    public const long NotificationEnterTree = 10;
    public const long NotificationExitTree = 11;
    public const long NotificationReady = 13;
    public const long NotificationWMCloseRequest = 1006;

    private static long _nameCounter;
    private readonly List<Node> _children = new();
    private Node _parent;
    private SceneTree _tree;
    private bool _readyDone;
    private bool _queuedForDeletion;
    private StringName _name = "";

    /// <summary>The scene this node was declared in (the instance root), as the engine's owner.</summary>
    public Node Owner { get; set; }
    public bool UniqueNameInOwner { get; set; }

    public StringName Name
    {
        get => _name;
        set => _name = _parent != null ? _parent.FreeName(this, value) : value;
    }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }

    public SceneTree GetTree() => _tree;
    public bool IsInsideTree() => _tree != null;
    public Node GetParent() => _parent;
    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    /// <summary>
    /// An index out of range throws here, even after a negative index is counted from the end;
    /// Godot prints an error and returns null.
    /// </summary>
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? _children.Count + idx : idx];
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx);
    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public bool IsQueuedForDeletion() => _queuedForDeletion;

    public bool IsAncestorOf(Node node)
    {
        for (var n = node?._parent; n != null; n = n._parent)
            if (n == this) return true;
        return false;
    }

    /// <summary>The nearest enclosing viewport (a window, or the root).</summary>
    public Viewport GetViewport()
    {
        for (var n = _parent; n != null; n = n._parent)
            if (n is Viewport v) return v;
        return this as Viewport;
    }

    public Window GetWindow() => GetViewport() as Window;

    private string FreeName(Node child, string wanted)
    {
        var name = wanted;
        for (int i = 2; _children.Any(c => c != child && c._name == name); i++) name = wanted + i;
        return name;
    }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null || node._parent != null || node.Freed)
        {
            GD.PrintErr("ERROR: Can't add child: it is null, freed or already has a parent.");
            return;
        }
        if (node._name.IsEmpty)
            node._name = "@" + node.GetType().Name + "@" + ++_nameCounter;
        node._parent = this;
        node._name = FreeName(node, node._name);
        _children.Add(node);
        OnChildAdded(node);
        if (_tree != null)
        {
            node.PropagateEnterTree(_tree);
            node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this) return;
        if (_tree != null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (!_children.Remove(childNode)) return;
        _children.Insert(Math.Clamp(toIndex < 0 ? _children.Count + 1 + toIndex : toIndex, 0, _children.Count), childNode);
        OnChildAdded(childNode);
    }

    /// <summary>Built-in behaviour when a child is added or moved (the tabs of a tab container).</summary>
    internal virtual void OnChildAdded(Node child) { }

    public void Reparent(Node newParent, bool keepGlobalTransform = true)
    {
        _parent?.RemoveChild(this);
        newParent.AddChild(this);
    }

    public void QueueFree()
    {
        if (Freed || _queuedForDeletion) return;
        _queuedForDeletion = true;
        if (Engine.Tree != null) Engine.Tree.QueueDelete(this);
    }

    public override void Free()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        foreach (var child in _children.ToList()) child.Free();
        _children.Clear();
        base.Free();
    }

    internal void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        // Only the virtual method runs here: _Notification is not called with
        // NotificationEnterTree, as Godot does when a node enters the tree.
        Engine.Guard(_EnterTree);
        tree.NodeEntered(this);
        foreach (var child in _children.ToList()) if (child._parent == this) child.PropagateEnterTree(tree);
    }

    internal void PropagateReady()
    {
        foreach (var child in _children.ToList()) if (child._parent == this && child._tree != null) child.PropagateReady();
        if (_readyDone || _tree == null) return;
        _readyDone = true;
        // _Notification does not receive NotificationReady here, and this code emits no ready
        // signal, while Godot sends both once the children are ready.
        Engine.Guard(_Ready);
        OnReady();
    }

    /// <summary>Built-in behaviour run once the node is ready (timers that start themselves).</summary>
    internal virtual void OnReady() { }

    internal void PropagateExitTree()
    {
        foreach (var child in _children.ToList()) child.PropagateExitTree();
        Engine.Guard(_ExitTree);
        OnExitTree();
        _tree = null;
    }

    internal virtual void OnExitTree() { }

    /// <summary>Sends a notification to this node and every node under it (the window close request).</summary>
    internal void PropagateNotification(int what)
    {
        Engine.Guard(() => _Notification(what));
        foreach (var child in _children.ToList()) child.PropagateNotification(what);
    }

    /// <summary>Every node under this one, depth first.</summary>
    internal IEnumerable<Node> Descendants()
    {
        foreach (var child in _children.ToList())
        {
            yield return child;
            foreach (var d in child.Descendants()) yield return d;
        }
    }

    public Node FindChild(string pattern, bool recursive = true, bool owned = true) =>
        FindChildren(pattern, "", recursive, owned).FirstOrDefault();

    /// <summary>Children whose name matches the pattern (* and ?), of the given engine class or a subclass.</summary>
    public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var regex = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        var nodes = recursive ? Descendants() : _children.ToList();
        // The owned argument is ignored, so nodes without an Owner match too; in Godot, owned set
        // to true limits the search to nodes that have an owner.
        return new(nodes.Where(n => regex.IsMatch(n._name) && (string.IsNullOrEmpty(type) || n.IsClass(type))));
    }

    /// <summary>Whether this node is of the given engine class (script classes count as their engine base).</summary>
    public bool IsClass(string @class)
    {
        for (var t = GetType(); t != null; t = t.BaseType)
            if (t.Namespace == "Godot" && t.Name == @class) return true;
        return false;
    }

    public T GetNode<T>(NodePath path) where T : class
    {
        var node = Scenes.Resolve(this, path, typeof(T));
        if (node == null) GD.PrintErr($"ERROR: Node not found: \"{path}\" (relative to \"{_name}\").");
        // A node of another type comes back as null in this stub, while Godot's GetNode<T> casts
        // and throws an InvalidCastException.
        return node as T;
    }

    internal Node ChildNamed(string name) => _children.FirstOrDefault(c => c._name == name);

    /// <summary>Puts another node in this one's place (same parent, index, name and children).</summary>
    internal void ReplaceBy(Node other)
    {
        var parent = _parent;
        var index = GetIndex();
        other._name = _name;
        other.Owner = Owner;
        other.UniqueNameInOwner = UniqueNameInOwner;
        foreach (var child in _children.ToList())
        {
            RemoveChild(child);
            other.AddChild(child);
        }
        parent.RemoveChild(this);
        parent.AddChild(other);
        parent.MoveChild(other, index);
        Free();
    }
}

public partial class Node3D : Node { }

public partial class Timer : Node
{
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    public double WaitTime { get; set; } = 1.0;
    public bool OneShot { get; set; }
    public bool Autostart { get; set; }
    private double TimeLeft { get; set; }
    private bool _running;

    public event Action Timeout { add => ConnectHandler(SignalName.Timeout, value); remove => DisconnectHandler(SignalName.Timeout, value); }

    public void Start(double timeSec = -1)
    {
        if (timeSec > 0) WaitTime = timeSec;
        if (!IsInsideTree()) { GD.PrintErr("ERROR: Timer was not added to the SceneTree."); return; }
        TimeLeft = WaitTime;
        _running = true;
    }

    public void Stop() { _running = false; TimeLeft = 0; }

    internal override void OnReady() { if (Autostart) Start(); }
    internal override void OnExitTree() => _running = false;

    internal void Tick(double delta)
    {
        if (!_running) return;
        TimeLeft -= delta;
        if (TimeLeft > 0) return;
        if (OneShot) Stop();
        else TimeLeft += WaitTime;
        Emit(SignalName.Timeout);
    }
}

public partial class SceneTreeTimer : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    public double TimeLeft { get; set; }
    public event Action Timeout { add => ConnectHandler(SignalName.Timeout, value); remove => DisconnectHandler(SignalName.Timeout, value); }
}
