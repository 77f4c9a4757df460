/*
 * Two tests run the program's start: one points the dev build at a server that is not listening
 * and checks the offline login screen, and the other captures the console output of the build-info
 * flag.
 */
using Godot;
using Xunit;

namespace Canevas.Tests.Program;

public class StartTests
{
    [Fact]
    public void Start_shows_the_login_page_with_the_server_offline()
    {
        // A free port has no listener, so the status label should switch to offline.
        using var run = Running.Dev("http://127.0.0.1:" + Running.FreePort());
        run.Until(() => run.One<Label>(l => l.Text.StartsWith("● Serveur hors ligne")) != null, "offline status");
        Assert.NotNull(run.One<Login>());
        Assert.False(run.One<PanelContainer>(p => p.Name == "Sidebar").Visible);
        Assert.Equal("Canevas — développement", run.Tree.Root.Title);
    }

    [Fact]
    public void Build_info_prints_the_build_line_and_exits()
    {
        new Running();
        var output = new StringWriter();
        var console = Console.Out;
        // The real console writer is restored in finally, so a failing assertion cannot leave
        // later output captured.
        Console.SetOut(output);
        try { Assert.Equal(0, Start.Main(new[] { "--build-info" })); }
        finally { Console.SetOut(console); }
        Assert.Matches(@"CANEVAS_BUILD version=0\.0\.0-dev channel=Dev server=http://localhost:5080", output.ToString());
    }
}
