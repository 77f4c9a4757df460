/*
 * Placeholder page for a module that is not yet available: a header and an empty state whose
 * button returns to the home scene.
 */
using Godot;
using Canevas.Ui;

public partial class Planification : Control
{
    public override void _Ready()
    {
        var content = new VBoxContainer();
        content.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        content.AddThemeConstantOverride("separation", 24);
        AddChild(content);

        content.AddChild(UiKit.PageHeader("Planification de main d'œuvre", "Module à venir"));
        // The button action calls App navigation with HomeScene, passing null as its third
        // argument.
        content.AddChild(UiKit.EmptyState(Icons.People,
            "Bientôt dans Canevas",
            "Cette section permettra d'anticiper les besoins en personnel : départs prévus, postes à pourvoir, relève. En attendant, les canevas d'entrevue et les guides RH sont prêts à l'emploi.",
            UiKit.Button(Icons.Home, "Retour à l'accueil", null, () =>
                App.Instance.Navigate(App.HomeScene))));
    }
}
