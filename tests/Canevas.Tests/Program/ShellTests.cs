/*
 * Runs a dev build against a TestServer to check the home screen and its cards, the theme menu,
 * the version gate and the command-line modes. Each test drives a Running on a fresh user folder.
 * Restart reuses that folder, which is how saved sessions, preferences and drafts are checked. The
 * command-line modes go through Check, which boots with the given arguments, waits for the program
 * to ask to quit and returns its exit code together with the captured console text.
 */
using Canevas.Core;
using Canevas.Ui;
using Godot;
using Xunit;

namespace Canevas.Tests.Program;

/// <summary>Home, theme, the version gate and the command-line checks, on a dev build.</summary>
public class ShellTests
{
    static void Pressed(Button button) => button.EmitSignal(BaseButton.SignalName.Pressed);

    [Fact]
    public void Home_greets_offers_the_resume_card_and_navigates()
    {
        using var server = new TestServer();
        server.Register("alice", displayName: "Alice Roy");
        using var run = Running.Dev(server.Url).SignIn("alice");
        // The greeting and date are computed with the same UiText helpers and the current time, so
        // the expected strings match whatever the day is.
        Assert.NotNull(run.One<Label>(l => l.Text == UiText.Welcome("Alice Roy", DateTime.Now)));
        Assert.NotNull(run.One<Label>(l => l.Text == UiText.LongDate(DateTime.Now)));
        // The resume card is absent because the user has no work in progress yet.
        Assert.Null(run.One<Label>(l => l.Text == "Reprendre où vous en étiez"));

        run.Press("Ouvrir   \uE76C");
        run.Until(() => run.One<CanevasBuilder>() != null, "canevas page");
        // Toggling the first bank question creates unsaved work, which the home card then reports
        // as not saved with one question.
        AppState.Instance.ToggleQuestion(AppState.Instance.Bank.All[0]);
        run.Press("Accueil");
        run.Until(() => run.One<Home>() != null, "home");
        Assert.NotNull(run.One<Label>(l => l.Text == "Non enregistré"));
        Assert.NotNull(run.One<Label>(l => l.Text == "1 question"));
        run.Press("Continuer   \uE76C");
        run.Until(() => run.One<CanevasBuilder>() != null, "resumed");

        run.Press("Main-d'œuvre");
        run.Until(() => run.One<Planification>() != null, "planification");
        run.Press("Retour à l'accueil");
        run.Until(() => run.One<Home>() != null, "back home");
        run.Press("Consulter   \uE76C");
        run.Until(() => run.One<Conseils>() != null, "guides page");
        run.Press("Accueil");
        run.Until(() => run.One<Home>() != null, "home again");
        run.Press("En savoir plus");
        run.Until(() => run.One<Planification>() != null, "planification from its card");
    }

    [Fact]
    public void Theme_menu_switches_the_palette_rebuilds_the_screens_and_is_remembered()
    {
        using var server = new TestServer();
        server.Register("alice");
        using var run = Running.Dev(server.Url).SignIn("alice");
        var home = run.One<Home>();
        var popup = run.One<MenuButton>().GetPopup();
        // Menu id 100 is checked at start. Emitting id 102 switches to the dark palette and id 101
        // to the light one, as the assertions show.
        Assert.True(popup.IsItemChecked(popup.GetItemIndex(100)));
        popup.EmitSignal("id_pressed", 102);
        run.Frames();
        Assert.True(ThemeFactory.IsDark);
        // Switching theme frees the old Home and builds a new one, and the menu popup is replaced
        // as well.
        Assert.False(GodotObject.IsInstanceValid(home));
        Assert.NotNull(run.One<Home>());
        Assert.NotSame(popup, run.One<MenuButton>().GetPopup());
        // The index is looked up in the old popup, which assumes the rebuilt menu lists its ids in
        // the same order.
        Assert.True(run.One<MenuButton>().GetPopup().IsItemChecked(popup.GetItemIndex(102)));
        Assert.Contains("theme=\"dark\"", File.ReadAllText(run.UserFile("preferences.cfg")));

        // Restart keeps the user folder, so the saved session and the dark preference must both
        // come back without signing in.
        run.Restart();
        run.Until(() => run.One<Home>() != null, "session restored");
        Assert.Equal(ThemeMode.Dark, AppState.Instance.ThemeMode);
        Assert.True(ThemeFactory.IsDark);
        run.One<MenuButton>().GetPopup().EmitSignal("id_pressed", 101);
        run.Frames();
        Assert.False(ThemeFactory.IsDark);
    }

    [Fact]
    public void Version_gate_shows_at_start_on_a_426_and_at_the_periodic_check()
    {
        // The server requires client 1.2.0, which the dev build does not satisfy, so the gate
        // appears before the login page.
        using var server = new TestServer("--minimum-client-version", "1.2.0", "--download-url", "https://exemple.org/canevas");
        server.Register("alice");
        using var run = Running.Dev(server.Url);
        run.Until(() => run.One<Label>(l => l.Text == "Mise à jour requise") != null, "gate at start");
        Assert.False(run.Named<PanelContainer>("Sidebar").Visible);
        Assert.Null(run.One<Login>());
        // The download button's ShellOpen call appears in the captured console output together
        // with the configured address.
        using (var output = new ConsoleCapture())
        {
            run.Press("Télécharger l'installateur");
            Assert.Contains("OS.ShellOpen: https://exemple.org/canevas", output.Text);
        }
        // A dev build cannot update itself, so the status explains this and leaves an enabled
        // retry button.
        run.Press("Mettre à jour maintenant");
        var status = run.One<Label>(l => l.Text.Contains("Vous pouvez réessayer"));
        Assert.StartsWith("Un build de développement ne se met pas à jour automatiquement.", status.Text);
        Assert.NotNull(run.One<Button>(b => b.Text == "Réessayer" && !b.Disabled));
        run.Press("Quitter Canevas");
        Assert.True(run.Tree.QuitRequested);

        // Clearing the minimum lets the restarted run reach sign-in. Raising it again afterwards
        // makes the next server call fail with the 426 named in the test.
        server.Store.MinimumClientVersion = "";
        run.Restart();
        run.SignIn("alice");
        AppState.Instance.ToggleQuestion(AppState.Instance.Bank.All[0]);
        server.Store.MinimumClientVersion = "1.2.0";
        run.Press("Conseils et astuces");
        run.Until(() => run.One<Label>(l => l.Text == "Mise à jour requise") != null, "gate on a 426");
        Assert.NotNull(run.One<Label>(l => l.Text.EndsWith("elles seront restaurées après la mise à jour.")));
        // The unsaved question is written to the current user's draft file when the gate appears
        // mid-session.
        Assert.True(File.Exists(run.UserFile(Canevas.Data.CanvasDraft.FileNameFor(AppState.Instance.CurrentUserId))));

        server.Store.MinimumClientVersion = "";
        run.Restart();
        // Either page counts as signed in, since the saved draft may reopen the builder instead of
        // Home.
        run.Until(() => run.One<Home>() != null || run.One<CanevasBuilder>() != null, "signed in again");
        server.Store.MinimumClientVersion = "1.2.0";
        // The periodic check timer is the one with WaitTime 1800. Its timeout is emitted directly
        // instead of waiting for it.
        AppState.Instance.FindChildren("*", "Timer", false, false).OfType<Godot.Timer>().Single(t => t.WaitTime == 1800).EmitSignal("timeout");
        run.Until(() => run.One<Label>(l => l.Text == "Mise à jour requise") != null, "gate at the periodic check");
    }

    /// <summary>
    /// The 120-second limit covers the network checks these modes make before quitting.
    /// </summary>
    static (int Code, string Output) Check(TestServer server, params string[] args)
    {
        using var output = new ConsoleCapture();
        using var run = Running.Dev(server.Url, args);
        run.Until(() => run.Tree.QuitRequested, "quit", 120);
        return (run.Tree.ExitCode, output.Text);
    }

    [Fact]
    public void Self_test_and_auto_update_exit_codes()
    {
        using var server = new TestServer();
        var (code, text) = Check(server, "--self-test");
        Assert.Equal(0, code);
        Assert.Contains("CANEVAS_SELFTEST reachable=true serverVersion=1.0.0 minimumClientVersion=- updateRequired=false", text);
        // With no minimum version set, auto-update exits with code 5. After the minimum is raised,
        // self-test gives 3 and auto-update gives 4.
        Assert.Equal(5, Check(server, "--auto-update").Code);

        server.Store.MinimumClientVersion = "1.2.0";
        Assert.Equal(3, Check(server, "--self-test").Code);
        (code, text) = Check(server, "--auto-update");
        Assert.Equal(4, code);
        Assert.Contains("CANEVAS_UPDATE_FAILED Un build de développement ne se met pas à jour automatiquement.", text);

        var dead = new Running();
        // FreePort releases the port it finds, so the run is pointed at an address where nothing
        // listens.
        dead.SetServer("http://127.0.0.1:" + Running.FreePort());
        // Boot returns the same Running, so the using block disposes it after the wait, and
        // ExitCode is read afterwards.
        using (dead.Boot("--self-test")) dead.Until(() => dead.Tree.QuitRequested, "unreachable", 120);
        Assert.Equal(2, dead.Tree.ExitCode);
    }

    [Fact]
    public void Screenshot_writes_a_png_and_the_visual_tour_goes_through_every_screen()
    {
        using var server = new TestServer();
        server.Register("alice");
        var png = Path.Combine(Directory.CreateTempSubdirectory("shot-").FullName, "ecran.png");
        Assert.Equal(0, Check(server, "--screenshot=" + png).Code);
        // The first four bytes must be the PNG file signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png)[..4]);

        var tour = Path.Combine(Path.GetDirectoryName(png), "tour");
        // Without the tour credentials in the environment, the tour stops with exit code 1 after
        // writing the system theme preference.
        using (var refused = Running.Dev(server.Url, "--visual-tour=" + tour))
        {
            refused.Until(() => refused.Tree.QuitRequested, "tour stopped without credentials", 60);
            Assert.Equal(1, refused.Tree.ExitCode);
            Assert.Contains("theme=\"system\"", File.ReadAllText(refused.UserFile("preferences.cfg")));
        }
        Environment.SetEnvironmentVariable("CANEVAS_TOUR_USER", "alice");
        Environment.SetEnvironmentVariable("CANEVAS_TOUR_PASSWORD", "motdepasse1");
        Environment.SetEnvironmentVariable("CANEVAS_TOUR_SAMPLE", "1");
        try
        {
            var (code, text) = Check(server, "--visual-tour=" + tour);
            Assert.Equal(0, code);
            Assert.Matches(@"CANEVAS_TOUR_DONE \d+", text);
            // Only a sample of the tour's screenshots is checked, covering both themes.
            foreach (var shot in new[] { "0-connexion-dark", "0-inscription-light", "1-accueil-light", "3b-evaluation-dark", "3c-comparaison-light", "3e-categories-dark", "5-menu-compte-light", "6-dialogue-dark" })
                Assert.True(File.Exists(Path.Combine(tour, shot + ".png")), shot);
        }
        finally
        {
            // The variables are process-wide, so they are cleared even when an assertion fails, to
            // keep them out of later tests.
            foreach (var name in new[] { "CANEVAS_TOUR_USER", "CANEVAS_TOUR_PASSWORD", "CANEVAS_TOUR_SAMPLE" })
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    [Fact]
    public void Installed_copy_hand_over_is_windows_only()
    {
        // The command-line user arguments are cleared first. Hand-over is then expected to return
        // false for a staging build description.
        OS.SetCmdlineUserArgs(Array.Empty<string>());
        Assert.False(InstalledCopyLauncher.TryHandOver(new BuildInfo("1.0.0", "https://canevas.example", ReleaseChannel.Staging)));
    }
}
