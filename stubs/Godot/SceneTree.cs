// Stand-in for the Godot engine (GodotSharp 4.x names, only the members the project calls), headless.
// The main loop: about 60 frames a second; each frame delivers HTTP completions, ticks timers, runs
// _Process, then the deferred calls and the frees, then the renderer's frame signal. Tests can step it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Godot;

public partial class MainLoop : GodotObject { }

public partial class SceneTree : MainLoop
{
    public delegate void NodeAddedEventHandler(Node node);

    public const double FrameSeconds = 1.0 / 60;

    private readonly ConcurrentQueue<Action> _posted = new();
    private readonly Queue<Action> _deferred = new();
    private readonly List<Node> _toDelete = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private int _pendingRequests;

    public Window Root { get; }
    public bool QuitRequested { get; private set; }
    public int ExitCode { get; private set; }
    /// <summary>Frames run so far.</summary>
    public long Frames { get; private set; }

    public event NodeAddedEventHandler NodeAdded { add => ConnectHandler("node_added", value); remove => DisconnectHandler("node_added", value); }

    /// <summary>A tree with its root window, which becomes the running main loop.</summary>
    public SceneTree()
    {
        Engine.Tree = this;
        Root = new Window { Name = "root", Size = new Vector2I(1280, 800) };
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
    }

    internal void NodeEntered(Node node) => Emit("node_added", node);

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(timer);
        return timer;
    }

    /// <summary>Ends the loop at the end of the current frame, with this exit code.</summary>
    public void Quit(int exitCode = 0)
    {
        if (QuitRequested) return;
        QuitRequested = true;
        ExitCode = exitCode;
    }

    internal void Defer(Action action) => _deferred.Enqueue(action);
    internal void QueueDelete(Node node) => _toDelete.Add(node);

    /// <summary>Hands work done on another thread (an HTTP answer) to the next frame.</summary>
    internal void Post(Action action) => _posted.Enqueue(action);
    internal void RequestStarted() => Interlocked.Increment(ref _pendingRequests);
    internal void RequestEnded() => Interlocked.Decrement(ref _pendingRequests);

    /// <summary>Runs one frame of <paramref name="delta"/> seconds; true once a quit was asked.</summary>
    public bool Iteration(double delta = FrameSeconds)
    {
        Engine.Tree = this;
        Frames++;
        while (_posted.TryDequeue(out var posted)) Engine.Guard(posted);

        foreach (var timer in _timers.ToList())
        {
            timer.TimeLeft -= delta;
            if (timer.TimeLeft > 0) continue;
            _timers.Remove(timer);
            timer.Emit(SceneTreeTimer.SignalName.Timeout);
        }
        foreach (var node in Root.Descendants().ToList())
        {
            if (!node.IsInsideTree()) continue;
            if (node is Timer t) t.Tick(delta);
            var n = node;
            Engine.Guard(() => n._Process(delta));
        }
        FlushDeferred();
        RenderingServer.Singleton.Emit(RenderingServer.SignalName.FramePostDraw);
        return QuitRequested;
    }

    private void FlushDeferred()
    {
        while (_deferred.Count > 0 || _toDelete.Count > 0)
        {
            while (_deferred.TryDequeue(out var call)) Engine.Guard(call);
            var deletions = _toDelete.ToList();
            _toDelete.Clear();
            foreach (var node in deletions) node.Free();
        }
    }

    /// <summary>Steps frames (without waiting) until the condition holds; false after the time-out.</summary>
    public bool StepUntil(Func<bool> condition, double timeoutSeconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > timeoutSeconds) return false;
            Iteration();
            if (_pendingRequests > 0 && _posted.IsEmpty) Thread.Sleep(1);
        }
        return true;
    }

    /// <summary>Runs the loop at about 60 frames a second until a quit; Ctrl+C closes the window. Returns the exit code.</summary>
    public int Run()
    {
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            e.Cancel = true;
            Post(() => { Root.PropagateNotification((int)Node.NotificationWMCloseRequest); Quit(0); });
        };
        Console.CancelKeyPress += onCancel;
        var clock = Stopwatch.StartNew();
        var last = clock.Elapsed.TotalSeconds;
        while (!QuitRequested)
        {
            var now = clock.Elapsed.TotalSeconds;
            Iteration(now - last);
            last = now;
            var wait = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        Console.CancelKeyPress -= onCancel;
        Finish();
        return ExitCode;
    }

    /// <summary>Frees every node, as the engine does when it quits.</summary>
    public void Finish()
    {
        Root.Free();
        if (Engine.Tree == this) Engine.Tree = null;
    }
}
