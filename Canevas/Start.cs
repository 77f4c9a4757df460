using System.Linq;
using System.Reflection;
using Godot;

/// <summary>
/// The start: what the Godot engine does with this project. It registers the scenes (their root's
/// script), adds the autoloads AppState then ApiClient to the root, then the main scene App, and runs
/// the main loop until a quit, whose code is the exit code. The arguments are the user arguments
/// (<c>dotnet run --project Canevas -- --build-info</c>).
/// </summary>
public static class Start
{
    public static int Main(string[] args)
    {
        var tree = Boot(args);
        return tree.QuitRequested ? Stop(tree) : tree.Run();
    }

    private static int Stop(SceneTree tree)
    {
        tree.Iteration();
        tree.Finish();
        return tree.ExitCode;
    }

    /// <summary>The tree with the autoloads and the main scene in it, before its first frame.</summary>
    public static SceneTree Boot(string[] args)
    {
        ProjectSettings.ResourcePath = typeof(Start).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "GodotProjectPath")?.Value ?? System.AppContext.BaseDirectory;
        OS.SetCmdlineUserArgs(args);

        // What the scenes declare that the scripts rely on: the register dialog stays open for its errors.
        ResourceLoader.RegisterScene(App.LoginScene, () => new Login(),
            scene => scene.GetNode<AcceptDialog>("RegisterDialog").DialogHideOnOk = false);
        ResourceLoader.RegisterScene(App.HomeScene, () => new Home());
        ResourceLoader.RegisterScene(App.ConseilsScene, () => new Conseils());
        // The bank's tabs, in the order the scene declares them (TabIndexFor relies on it), and the
        // preview card in the left column, which the builder turns into tabs.
        ResourceLoader.RegisterScene(App.CanevasScene, () => new CanevasBuilder(), scene =>
        {
            scene.GetNode<TabContainer>("%BankTabs");
            foreach (var tab in new[] { "Introduction", "Compétences", "Conclusion", "Personnalisées" })
                scene.GetNode<VBoxContainer>("%BankTabs/" + tab);
            scene.GetNode<PanelContainer>("%Left/PreviewCard").UniqueNameInOwner = true;
        });
        ResourceLoader.RegisterScene(App.PlanificationScene, () => new Planification());
        ResourceLoader.RegisterScene("res://Scenes/App.tscn", () => new App());

        var tree = new SceneTree();
        tree.Root.AddChild(new AppState { Name = "AppState" });
        tree.Root.AddChild(new ApiClient { Name = "ApiClient" });
        tree.Root.AddChild(ResourceLoader.Load<PackedScene>("res://Scenes/App.tscn").Instantiate());
        return tree;
    }
}
