using System.Net;
using System.Net.Sockets;
using Godot;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Canevas.Tests.Program;

/// <summary>
/// The program started through its own start (<see cref="Start.Boot"/>) in a fresh user folder,
/// stepped frame by frame on the Godot stand-in.
/// </summary>
sealed class Running : IDisposable
{
    public SceneTree Tree { get; private set; }
    public string UserDir { get; }

    public Running(string userDir = null)
    {
        UserDir = userDir ?? Directory.CreateTempSubdirectory("canevas-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", UserDir);
    }

    /// <summary>A dev build pointed at <paramref name="serverUrl"/> through its server setting.</summary>
    public static Running Dev(string serverUrl, params string[] args)
    {
        var run = new Running();
        run.SetServer(serverUrl);
        return run.Boot(args);
    }

    public void SetServer(string url)
    {
        Directory.CreateDirectory(Path.Combine(UserDir, "Canevas", "dev"));
        File.WriteAllText(Path.Combine(UserDir, "Canevas", "dev", "server.cfg"), url);
    }

    public Running Boot(params string[] args)
    {
        Tree = Start.Boot(args);
        return this;
    }

    /// <summary>Stops this run and starts the program again on the same user folder.</summary>
    public Running Restart(params string[] args)
    {
        Tree.Finish();
        return Boot(args);
    }

    public void Until(Func<bool> condition, string what, double seconds = 15) =>
        Xunit.Assert.True(Tree.StepUntil(condition, seconds), "never happened: " + what);

    public void Frames(int count = 2)
    {
        for (int i = 0; i < count; i++) Tree.Iteration();
    }

    public IEnumerable<T> All<T>() where T : Node =>
        Tree.Root.FindChildren("*", "", true, false).OfType<T>().Where(n => GodotObject.IsInstanceValid(n));

    public T One<T>(Func<T, bool> match = null) where T : Node => All<T>().FirstOrDefault(n => match == null || match(n));

    /// <summary>The first visible button whose text ends with <paramref name="text"/>, pressed.</summary>
    public void Press(string text)
    {
        var button = All<Button>().FirstOrDefault(b => b.IsVisibleInTree() && !b.Disabled && b.Text.EndsWith(text, StringComparison.Ordinal));
        Xunit.Assert.True(button != null, "no button " + text);
        button.EmitSignal(BaseButton.SignalName.Pressed);
    }

    public T Named<T>(string name) where T : Node => One<T>(n => n.Name == name);

    /// <summary>Fills the Login page and presses its button.</summary>
    public void Login(string user, string password)
    {
        Until(() => Named<Button>("LoginBtn") != null, "login page");
        Named<LineEdit>("UserEdit").Text = user;
        Named<LineEdit>("PassEdit").Text = password;
        Named<Button>("LoginBtn").EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>Signs in from the Login page and waits for Home.</summary>
    public Running SignIn(string user, string password = "motdepasse1")
    {
        Login(user, password);
        Until(() => One<Home>() != null, "home after sign-in");
        return this;
    }

    public string UserFile(string name) => Path.Combine(UserDir, "Canevas", "dev", name);

    /// <summary>A PNG image of that size, written to a temporary file when a name is given.</summary>
    public static byte[] Png(int width, int height, string file = null)
    {
        using var bitmap = new SkiaSharp.SKBitmap(width, height);
        bitmap.Erase(SkiaSharp.SKColors.SteelBlue);
        using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        if (file != null) File.WriteAllBytes(file, data.ToArray());
        return data.ToArray();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        if (Tree != null && Engine.GetMainLoop() == Tree) Tree.Finish();
    }
}
