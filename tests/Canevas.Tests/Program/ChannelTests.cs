/*
 * Builds the published channel configurations once per test class, boots each one in its own
 * assembly load context and checks what every channel shows and does. ChannelBuilds compiles four
 * configurations in parallel into separate output folders. Boot then loads the chosen folder's
 * assembly and calls its static Start.Boot through reflection. The tests reach the returned scene
 * tree through dynamic, because its types come from another load context. The Staging build is
 * compiled with StagingPort baked in, and one test later starts a TestServer on that same port.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace Canevas.Tests.Program;

/// <summary>
/// Published builds made with the MSBuild properties of the README (one configuration each, so they
/// sit beside the dev build), each loaded in a context of its own and started through its start.
/// </summary>
public sealed class ChannelBuilds
{
    /// <summary>
    /// Chosen once, when the fixture is built, so that the Staging build's server address and the
    /// TestServer started later in the update test point at the same loopback port.
    /// </summary>
    public int StagingPort { get; } = Running.FreePort();
    /// <summary>
    /// The repository root, found by climbing from the test output folder until a directory holds
    /// the solution file; the builds run from here and Boot reads their outputs under it.
    /// </summary>
    static readonly string Root = FindRoot();

    /// <summary>
    /// xUnit creates this fixture once for ChannelTests, so all four configurations are compiled
    /// before the first test runs. Because each uses its own configuration name, each lands in its
    /// own bin folder.
    /// </summary>
    public ChannelBuilds()
    {
        // The Broken configuration sets a channel but no server address; the refusal test relies
        // on that.
        var builds = new (string Configuration, string[] Properties)[]
        {
            ("Staging", new[] { "-p:CanevasChannel=staging", $"-p:CanevasServerUrl=http://127.0.0.1:{StagingPort}" }),
            ("Preview", new[] { "-p:CanevasChannel=preview", "-p:CanevasServerUrl=http://127.0.0.1:9", "-p:CanevasLabel=PR #7" }),
            ("Production", new[] { "-p:CanevasChannel=production", "-p:CanevasServerUrl=http://127.0.0.1:9" }),
            ("Broken", new[] { "-p:CanevasChannel=production" }),
        };
        // The four builds run at the same time. An exception from any of them surfaces as an
        // AggregateException from Parallel.ForEach, which makes the fixture fail.
        Parallel.ForEach(builds, build =>
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            // The flags turn off shared build servers and node reuse, so each parallel build runs
            // in processes that end with it. Every build gets the fixed version 1.0.0, which the
            // expected titles and the update test depend on.
            foreach (var arg in new[] { "build", "Canevas/Canevas.csproj", "--no-restore", "-c", build.Configuration, "-p:Version=1.0.0", "--disable-build-servers", "-nodeReuse:false" }.Concat(build.Properties))
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            // Standard output is read asynchronously before WaitForExit. This keeps a full output
            // pipe from stalling the child while the test waits for it to exit.
            var output = process.StandardOutput.ReadToEndAsync();
            process.WaitForExit();
            // On failure the build's standard output becomes the exception message.
            if (process.ExitCode != 0) throw new InvalidOperationException(output.Result);
        });
    }

    /// <summary>
    /// If no ancestor holds the solution file, dir eventually becomes null and the loop throws.
    /// </summary>
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Canevas.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>The build's program, booted in a load context of its own.</summary>
    public object Boot(string configuration, params string[] args)
    {
        // The path follows the configuration name, so Boot("Staging") loads the Staging build's
        // output and not the dev build.
        var main = Path.Combine(Root, "Canevas", "bin", configuration, "net10.0", "Canevas.dll");
        // A new context is made on every call, so repeated boots and the different builds never
        // share their loaded copies of the program's assemblies.
        var assembly = new BuildContext(main).LoadFromAssemblyPath(main);
        // The args array is wrapped in an object[] so that it arrives as the single string[]
        // parameter of Boot instead of being spread out as separate arguments.
        return assembly.GetType("Start").GetMethod("Boot").Invoke(null, new object[] { args });
    }

    /// <summary>
    /// The base constructor receives the path as the context's name.
    /// </summary>
    sealed class BuildContext(string main) : AssemblyLoadContext(main)
    {
        /// <summary>
        /// Resolves dependencies from the build's own dependency manifest, next to the main
        /// assembly.
        /// </summary>
        readonly AssemblyDependencyResolver _resolver = new(main);
        /// <summary>
        /// Returning null leaves the assembly to the default context, which is how anything not
        /// listed for this build is shared with the test process.
        /// </summary>
        protected override Assembly Load(AssemblyName name) => _resolver.ResolveAssemblyToPath(name) is { } path ? LoadFromAssemblyPath(path) : null;
        /// <summary>
        /// IntPtr.Zero likewise falls back to the runtime's default native library probing.
        /// </summary>
        protected override IntPtr LoadUnmanagedDll(string name) => _resolver.ResolveUnmanagedDllToPath(name) is { } path ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
    }
}

/// <summary>
/// The fixture arrives through constructor injection and is shared by every test in the class.
/// </summary>
public class ChannelTests(ChannelBuilds builds) : IClassFixture<ChannelBuilds>
{
    /// <summary>
    /// The tree's node types belong to the booted build's load context, not to the Godot types this
    /// project compiles against, so the lookup goes through dynamic. It searches recursively, does
    /// not require owned nodes, and filters by class name.
    /// </summary>
    static IEnumerable<dynamic> Nodes(object tree, string type) =>
        ((System.Collections.IEnumerable)((dynamic)tree).Root.FindChildren("*", type, true, false)).Cast<object>();

    static string Text(dynamic node) => (string)node.Text;

    /// <summary>
    /// Steps the booted build's own tree for up to 15 seconds until the condition holds.
    /// </summary>
    static void Until(object tree, Func<bool> condition, string what) => Assert.True((bool)((dynamic)tree).StepUntil(condition, 15.0), "never happened: " + what);

    /// <summary>
    /// Production uses the folder name "prod" and expects no badge and no subtitle. Both null
    /// values send the test into its negative branch.
    /// </summary>
    [Theory]
    [InlineData("Staging", "staging", "Canevas — TEST (1.0.0)", "TEST — 1.0.0", "ENVIRONNEMENT DE TEST — données fictives")]
    [InlineData("Preview", "preview", "Canevas — APERÇU PR #7 (1.0.0)", "APERÇU — PR #7", "APERÇU PR #7 — copie des données du TEST ; mêmes identifiants que le TEST")]
    [InlineData("Production", "prod", "Canevas", null, null)]
    public void Published_builds_show_their_identity_and_hide_the_server_field(string configuration, string folder, string title, string badge, string subtitle)
    {
        // Running points XDG_DATA_HOME at a fresh folder. The variable is process-wide, so the
        // booted build writes its user data there.
        using var user = new Running();
        var tree = builds.Boot(configuration);
        // The server field's presence marks the login page as built, even though the field is
        // hidden.
        Until(tree, () => Nodes(tree, "LineEdit").Any(e => (string)e.Name.ToString() == "ServerEdit"), "login page");
        Assert.Equal(title, (string)((dynamic)tree).Root.Title);
        Assert.False((bool)Nodes(tree, "LineEdit").First(e => (string)e.Name.ToString() == "ServerEdit").Visible);
        // Each channel keeps its user data in a folder of its own under the user directory.
        Assert.True(Directory.Exists(Path.Combine(user.UserDir, "Canevas", folder)));
        var labels = Nodes(tree, "Label").Select(l => Text(l)).ToList();
        if (badge != null)
        {
            // The badge text is expected on exactly two labels.
            Assert.Equal(2, labels.Count(l => l == badge));
            Assert.Contains(subtitle, labels);
        }
        else Assert.DoesNotContain(labels, l => l.StartsWith("TEST") || l.StartsWith("APERÇU"));
        ((dynamic)tree).Finish();
    }

    [Fact]
    public void A_published_build_without_server_address_refuses_to_start()
    {
        using var user = new Running();
        var errors = new StringWriter();
        var previous = Console.Error;
        // Error output is captured for the whole boot and restored in finally, so a failed
        // assertion cannot leave later tests writing into this StringWriter.
        Console.SetError(errors);
        try
        {
            dynamic tree = builds.Boot("Broken");
            // No stepping is needed: Boot itself returns a tree that has already asked to quit.
            Assert.True((bool)tree.QuitRequested);
            Assert.Equal(1, (int)tree.ExitCode);
            tree.Finish();
        }
        finally { Console.SetError(previous); }
        Assert.Contains("CANEVAS_BUILD_ERROR Adresse du serveur manquante ou invalide pour un build publié.", errors.ToString());
    }

    [Fact]
    public void Staging_auto_update_checks_the_signed_release_downloads_verifies_and_reaches_the_launch()
    {
        // The server demands 1.3.0 while only 1.2.0 is published, so the Staging build's first
        // update attempt finds the required release not yet available.
        using var server = new TestServer("--urls", $"http://127.0.0.1:{builds.StagingPort}", "--minimum-client-version", "1.3.0", "--release-version", "1.2.0");
        using var user = new Running();
        using var output = new ConsoleCapture();
        var pending = builds.Boot("Staging", "--auto-update");
        // Splitting on the check message gives more than two parts only once the message has
        // appeared at least twice, which shows the program retried after the pending result.
        Until(pending, () => output.Text.Split("CANEVAS_UPDATE Vérification de la mise à jour").Length > 2, "pending release checked again");
        Assert.Contains("CANEVAS_UPDATE La version 1.3.0 est en cours de publication. Nouvel essai dans quelques secondes", output.Text);
        ((dynamic)pending).Finish();

        // Lowering the minimum to the published 1.2.0 lets the second boot get past the check to
        // the download.
        server.Store.MinimumClientVersion = "1.2.0";
        var tree = builds.Boot("Staging", "--auto-update");
        Until(tree, () => (bool)((dynamic)tree).QuitRequested, "update ended");
        Assert.Equal(4, (int)((dynamic)tree).ExitCode);
        var text = output.Text;
        // Both the launch marker and the launch failure are expected, which shows the installer
        // was downloaded and verified before the attempt to start it.
        foreach (var line in new[] { "CANEVAS_UPDATE Téléchargement… Canevas-TEST-Setup-1.2.0.exe", "CANEVAS_UPDATE Vérification de l'installateur…", "CANEVAS_UPDATE_LAUNCHED", "CANEVAS_UPDATE_FAILED Impossible de lancer l'installateur : " })
            Assert.Contains(line, text);
        ((dynamic)tree).Finish();
    }
}
