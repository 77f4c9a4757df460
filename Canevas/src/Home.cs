/*
 * Builds the home dashboard when the node becomes ready: a vertically scrolling column with a
 * greeting header, an optional card for resuming the current canvas, and a three-column grid of
 * module cards. Each card's button calls App.Instance.Navigate with a scene. Nothing is stored in
 * fields, so the page shows AppState only as it was during _Ready. ResumeCard and ModuleCard are
 * static builders that return detached controls, and _Ready adds them to the tree.
 */
using System;
using Godot;
using Canevas.Ui;

/// <summary>Tableau de bord — présenté comme un tableau de bord orienté action (canevas récent, modules).</summary>
public partial class Home : Control
{
    /// <summary>
    /// AppState and the clock are read once here, so later canvas edits or unsaved changes don't
    /// appear until the page is rebuilt.
    /// </summary>
    public override void _Ready()
    {
        // Défilement vertical seulement : la page s'adapte à la largeur disponible.
        ScrollContainer scroll = new() { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        // FullRect anchors stretch the scroll container over the whole Home control, so it follows
        // window resizes.
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(scroll);

        // ExpandFill gives the column the scroll's full width, since horizontal scrolling is
        // disabled.
        VBoxContainer root = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", 24);
        scroll.AddChild(root);

        AppState state = AppState.Instance;
        // The time is taken once, so the greeting and the date come from the same instant.
        DateTime now = DateTime.Now;
        root.AddChild(UiKit.PageHeader(UiText.Welcome(state.CurrentUser, now), UiText.LongDate(now)));

        (string title, string detail)? resume = UiText.CanvasSummary(state.Canvas);
        // The resume card appears only when CanvasSummary yields a value; otherwise the Modules
        // heading follows the header directly.
        if (resume is { } resumed)
            root.AddChild(ResumeCard(resumed.title, resumed.detail, state.HasUnsavedChanges));

        root.AddChild(new Label { Text = "Modules", ThemeTypeVariation = "SubheadingLabel" });

        // With three cards and three columns, the modules fill exactly one row; a fourth card
        // would wrap onto a new row.
        GridContainer grid = new() { Columns = 3, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 16);
        grid.AddThemeConstantOverride("v_separation", 16);
        root.AddChild(grid);

        grid.AddChild(ModuleCard(Icons.Canvas, "Canevas d'entrevue", "Composez un canevas à partir de la banque de questions par compétences, évaluez les candidats et exportez-le en Word.", "Ouvrir",
            () => App.Instance.Navigate(App.CanevasScene)));
        grid.AddChild(ModuleCard(Icons.Guides, "Conseils et astuces", "Guides RH : conduite d'entrevue, aspects juridiques et bonnes pratiques.", "Consulter",
            () => App.Instance.Navigate(App.ConseilsScene)));
        // A null action marks this module as upcoming. ModuleCard then shows a "Bientôt" pill and
        // a ghost "En savoir plus" button, and that button still navigates to the scene.
        grid.AddChild(ModuleCard(Icons.People, "Planification de main d'œuvre", "Anticiper les besoins en personnel. Prochaine grande étape de la plateforme.", null,
            () => App.Instance.Navigate(App.PlanificationScene)));
    }

    /// <summary>Carte de reprise : rouvrir le canevas en cours sans repasser par sa liste.</summary>
    static Control ResumeCard(string title, string detail, bool unsaved)
    {
        PanelContainer panel = UiKit.Card(out VBoxContainer content, padding: 20, gap: 10);
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 16);
        content.AddChild(row);

        row.AddChild(UiKit.IconBadge(Icons.Canvas, 48));
        VBoxContainer text = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        text.AddThemeConstantOverride("separation", 2);
        HBoxContainer head = new();
        head.AddThemeConstantOverride("separation", 8);
        head.AddChild(new Label { Text = "Reprendre où vous en étiez", ThemeTypeVariation = "CaptionLabel" });
        if (unsaved)
            head.AddChild(ThemeFactory.Pill("Non enregistré", ThemeFactory.WarningSoft, ThemeFactory.Warning, fontSize: 11));
        text.AddChild(head);
        text.AddChild(new Label { Text = title, ThemeTypeVariation = "SubheadingLabel", TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis });
        text.AddChild(new Label { Text = detail, ThemeTypeVariation = "MutedLabel", TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis });
        row.AddChild(text);

        // Goes to the same scene as the canvas module card; the card only saves a trip through the
        // list.
        Button resume = UiKit.Button(null, "Continuer   " + Icons.ChevronRight, "PrimaryButton", () => App.Instance.Navigate(App.CanevasScene));
        resume.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(resume);
        return panel;
    }

    /// <summary>
    /// A non-null action becomes the button label followed by a chevron; null switches the card to
    /// its upcoming look.
    /// </summary>
    static Control ModuleCard(string icon, string title, string description, string action, Action open)
    {
        PanelContainer card = UiKit.Card(out VBoxContainer content, padding: 22, gap: 12);
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        card.SizeFlagsVertical = SizeFlags.Fill;

        HBoxContainer head = new();
        head.AddChild(UiKit.IconBadge(icon, 44));
        // This expanding spacer pushes the pill to the right edge, opposite the badge.
        head.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        if (action == null)
        {
            PanelContainer soon = ThemeFactory.Pill("Bientôt", ThemeFactory.SurfaceAlt, ThemeFactory.Muted, fontSize: 11);
            soon.SizeFlagsVertical = SizeFlags.ShrinkBegin;
            head.AddChild(soon);
        }
        content.AddChild(head);

        content.AddChild(new Label { Text = title, ThemeTypeVariation = "SubheadingLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart });
        // The description absorbs spare height, so within a grid row the buttons line up at the
        // bottom. Its 180-pixel minimum width stops the text from wrapping into a thin column.
        content.AddChild(new Label { Text = description, ThemeTypeVariation = "MutedLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(180, 0), SizeFlagsVertical = SizeFlags.ExpandFill });

        Button cta = action == null
            ? UiKit.Button(null, "En savoir plus", "GhostButton", open)
            : UiKit.Button(null, action + "   " + Icons.ChevronRight, null, open);
        cta.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        content.AddChild(cta);

        return card;
    }
}
