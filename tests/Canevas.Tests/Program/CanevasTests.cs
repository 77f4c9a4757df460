/*
 * Drives the interview canvas page of the client. xUnit builds a new instance for each test, so
 * each one gets a fresh TestServer with one registered account, a client signed in as that account
 * and the canvas page already open, and Dispose shuts down the client and then the server. Tests
 * find controls by node name, text or tooltip, emit the signals a user action would, and check
 * three places: the shared AppState (canvas, bank, current ids, unsaved flag), the status label,
 * and the server's data read back with the account's token. Server replies are awaited with
 * _run.Until, and restarts check what is reloaded at login or from a local draft.
 */
using System.Text.Json;
using Canevas.Core;
using Canevas.Data;
using DocumentFormat.OpenXml.Packaging;
using Godot;
using Xunit;

namespace Canevas.Tests.Program;

/// <summary>The Canevas page (CanevasBuilder and its dialogs), signed in against the server replacement.</summary>
public class CanevasTests : IDisposable
{
    /// <summary>
    /// Owned by the test instance and disposed after the client in Dispose.
    /// </summary>
    readonly TestServer _server = new();
    /// <summary>
    /// Token from registration, used to read and write the account's data on the server directly.
    /// </summary>
    readonly string _token;
    readonly Running _run;

    public CanevasTests()
    {
        // Register returns the account's token, kept for direct server calls.
        _token = _server.Register("alice");
        _run = Running.Dev(_server.Url).SignIn("alice");
        OpenPage();
    }

    public void Dispose()
    {
        // The client goes first so it is not left talking to a server that has already stopped.
        _run.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// Waits because the page is built only after the navigation button is handled.
    /// </summary>
    void OpenPage()
    {
        _run.Press("Canevas d'entrevue");
        _run.Until(() => _run.One<CanevasBuilder>() != null, "canevas page");
    }

    static AppState State => AppState.Instance;
    /// <summary>
    /// Shorthand for finding a node of type T by its name in the running client.
    /// </summary>
    T N<T>(string name) where T : Node => _run.Named<T>(name);
    /// <summary>
    /// The page's status label, where most outcomes are reported.
    /// </summary>
    string Status => N<Label>("StatusLabel").Text;

    /// <summary>
    /// Setting Text from code does not emit text_changed in Godot, so the signal is emitted by hand
    /// to run the page's handlers.
    /// </summary>
    static void Type(LineEdit edit, string text)
    {
        edit.Text = text;
        edit.EmitSignal("text_changed", text);
    }

    /// <summary>
    /// Presses a button found by node name by emitting its Pressed signal.
    /// </summary>
    void Press(string name) => N<Button>(name).EmitSignal(BaseButton.SignalName.Pressed);

    /// <summary>The bank row's check box for a question text.</summary>
    CheckBox Row(string text) =>
        _run.One<Label>(l => l.Text == text && l.GetParent()?.GetParent() is HBoxContainer)?.GetParent().GetParent().GetChild<CheckBox>(0);

    /// <summary>
    /// The row's buttons are direct children of the row container and are told apart by tooltip.
    /// </summary>
    Button RowButton(string text, string tooltip) =>
        Row(text).GetParent().FindChildren("*", "Button", false, false).OfType<Button>().First(b => b.TooltipText == tooltip);

    /// <summary>
    /// The first question of a family with the given approach, conversational by default.
    /// </summary>
    static Question Bank(string family, QuestionApproach approach = QuestionApproach.Conversationnelle) =>
        State.Bank.ByFamily(family).First(q => q.Approach == approach);

    /// <summary>
    /// The family "01" question for the "Écoute active" competence, which the search test expects
    /// to find.
    /// </summary>
    static Question Listening => State.Bank.ByFamily("01").First(q => q.CompetenceName == "Écoute active");

    /// <summary>
    /// GET as the signed-in account, returning the root of the JSON reply.
    /// </summary>
    JsonElement ServerGet(string path) => _server.Call(HttpMethod.Get, path, token: _token).RootElement;

    [Fact]
    public void Builder_fills_the_header_filters_the_bank_and_previews_the_selection()
    {
        // Typing in the header fields updates the canvas in AppState immediately, without a save.
        Type(N<LineEdit>("NameEdit"), "Entrevue analyste");
        Type(N<LineEdit>("CompanyEdit"), "Groupe Exemple");
        Assert.Equal(("Entrevue analyste", "Groupe Exemple"), (State.Canvas.CanvasName, State.Canvas.CompanyName));
        // Four bank tabs; the Introduction tab's list shows five questions.
        Assert.Equal(4, N<TabContainer>("BankTabs").GetTabCount());
        Assert.Equal(5, N<VBoxContainer>("Introduction").GetChild(0).GetChildCount());

        var family = _run.One<OptionButton>(o => o.TooltipText.StartsWith("Famille"));
        var approach = _run.One<OptionButton>(o => o.TooltipText.StartsWith("Approche"));
        Assert.NotNull(_run.One<Label>(l => l.Text == "Communication orale"));
        // Selecting item 13 of the family filter hides family "01" ("Communication orale") and
        // leaves family "14" listed.
        family.EmitSignal("item_selected", 13);
        Assert.Null(_run.One<Label>(l => l.Text == "Communication orale"));
        Assert.NotNull(Row(Bank("14").Text));
        // Approach item 2 replaces the conversational question of family "14" with its behavioural
        // one.
        approach.EmitSignal("item_selected", 2);
        Assert.Null(Row(Bank("14").Text));
        Assert.NotNull(Row(Bank("14", QuestionApproach.Comportementale).Text));
        var categories = N<OptionButton>("CategoryFilter");
        // Category item 2 matches no question and shows the empty-filter label; both filters are
        // then set back to item 0 before the search.
        categories.EmitSignal("item_selected", 2);
        Assert.NotNull(_run.One<Label>(l => l.Text.StartsWith("Aucune question pour ce filtre")));
        categories.EmitSignal("item_selected", 0);
        approach.EmitSignal("item_selected", 0);

        // The search "ecoute" is typed without the accent and must still match "Écoute active"
        // while hiding other competences.
        Type(_run.One<LineEdit>(e => e.PlaceholderText.StartsWith("Rechercher")), "ecoute");
        _run.Frames(20);
        // While a search is active, the family filter is disabled.
        Assert.True(family.Disabled);
        Assert.NotNull(_run.One<Label>(l => l.Text == "Écoute active"));
        Assert.Null(_run.One<Label>(l => l.Text == "Leadership"));

        // Setting ButtonPressed on a CheckBox emits toggled in Godot, so this selects the question
        // as a click would.
        Row(Listening.Text).ButtonPressed = true;
        Row(State.Bank.BySection(SectionType.Introduction).First().Text).ButtonPressed = true;
        var conclusion = State.Bank.BySection(SectionType.Conclusion).First().Text;
        // A left click on a question's label also selects it, giving three selected questions in
        // all.
        _run.One<Label>(l => l.Text == conclusion).EmitSignal("gui_input", new InputEventMouseButton { Pressed = true, ButtonIndex = MouseButton.Left });
        Assert.Equal(3, State.Canvas.Count);
        var preview = N<RichTextLabel>("Preview").Text;
        // The preview shows the company name in capitals, the three section titles, the family
        // heading in capitals and the competence name.
        foreach (var part in new[] { "GROUPE EXEMPLE", "Questions d'introduction", "Questions par compétences", "COMMUNICATION", "Écoute active", "Questions de conclusion" })
            Assert.Contains(part, preview);
    }

    /// <summary>
    /// Setting Selected on an OptionButton does not emit item_selected in Godot, so both are done;
    /// only section 1 (competences) shows the family and competence fields, hence the early return.
    /// </summary>
    void FillCustomDialog(string text, int section, int familyIndex = 0, string competence = "")
    {
        N<TextEdit>("QText").Text = text;
        var sections = N<OptionButton>("SectionOpt");
        sections.Selected = section;
        sections.EmitSignal("item_selected", section);
        if (section != 1) return;
        var families = N<OptionButton>("FamilyOpt");
        families.Selected = familyIndex;
        families.EmitSignal("item_selected", familyIndex);
        N<LineEdit>("CompName").Text = competence;
    }

    [Fact]
    public void Custom_questions_are_created_edited_deleted_and_merged_at_login()
    {
        Press("CustomBtn");
        var dialog = N<AcceptDialog>("CustomDialog");
        Assert.True(dialog.Visible);
        // Family item 2 ends up as family "03", as the assertion on the selected question shows.
        FillCustomDialog("Comment négociez-vous un contrat ?", 1, 2, "Négociation");
        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        _run.Until(() => Status == "Question ajoutée et enregistrée — Questions par compétences", "competence question created");
        // A created question is also added to the canvas selection.
        Assert.Equal("03", Referentiel.Current.FamilyOf(State.Canvas.SelectedQuestions.Single()));

        Press("CustomBtn");
        FillCustomDialog("Question maison", 3);
        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        _run.Until(() => Status == "Question ajoutée et enregistrée — Questions personnalisées", "second question stored");

        // The edit button reopens the same custom dialog filled with the question's current text.
        RowButton("Question maison", "Modifier cette question").EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal("Question maison", N<TextEdit>("QText").Text);
        N<TextEdit>("QText").Text = "Question maison modifiée";
        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        _run.Until(() => Status.StartsWith("Question modifiée"), "edited");
        Assert.Contains(ServerGet("/api/questions").EnumerateArray(), q => q.GetProperty("text").GetString() == "Question maison modifiée");

        RowButton("Comment négociez-vous un contrat ?", "Supprimer cette question personnalisée").EmitSignal(BaseButton.SignalName.Pressed);
        _run.Until(() => Status == "Question personnalisée supprimée.", "deleted");
        // After the delete, only the edited question remains on the server.
        Assert.Equal(1, ServerGet("/api/questions").GetArrayLength());

        _run.Restart();
        // After restart, the remaining custom question is merged into the bank with IsCustom set,
        // and the deleted one stays gone.
        _run.Until(() => State.IsLoggedIn && State.Bank.All.Any(q => q.Text == "Question maison modifiée" && q.IsCustom), "merged at login");
        Assert.DoesNotContain(State.Bank.All, q => q.Text.StartsWith("Comment négociez"));
    }

    [Fact]
    public void Job_categories_dialog_adds_renames_removes_assigns_and_saves()
    {
        _run.Press("Catégories…");
        var dialog = _run.One<JobCategoriesDialog>();
        // Only valid instances are matched, so a freed row is never returned; null when no field
        // holds that name.
        LineEdit Category(string name) => dialog.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().FirstOrDefault(e => e.Text == name && GodotObject.IsInstanceValid(e));

        dialog.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().Single(e => e.PlaceholderText.StartsWith("Nouvelle")).Text = "Stagiaire";
        dialog.FindChildren("*", "Button", true, false).OfType<Button>().Single(b => b.Text.EndsWith("Ajouter")).EmitSignal(BaseButton.SignalName.Pressed);
        // One frame is run after each change before rows are looked up again.
        _run.Frames();
        Category("Stagiaire").Text = "Apprenti";
        // A rename is committed on focus loss here and on Enter for the next category, so both
        // paths are covered.
        Category("Apprenti").EmitSignal("focus_exited");
        _run.Frames();
        Category("Gestionnaire").Text = "Cadre";
        Category("Cadre").EmitSignal("text_submitted", "Cadre");
        _run.Frames();
        Assert.Null(Category("Stagiaire"));

        // Deleting a category asks for confirmation, and the text says where the category will be
        // removed from.
        dialog.FindChildren("*", "Button", true, false).OfType<Button>().Single(b => b.TooltipText == "Supprimer la catégorie « Employé »").EmitSignal(BaseButton.SignalName.Pressed);
        var confirm = dialog.FindChildren("*", "ConfirmationDialog", true, false).OfType<ConfirmationDialog>().Single();
        Assert.Contains("Elle sera retirée de", confirm.DialogText);
        confirm.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        _run.Frames();
        Assert.Null(Category("Employé"));
        // The assignment check boxes are named by tooltip as "competence — category"; this assigns
        // "Collaboration" to the renamed category.
        dialog.FindChildren("*", "CheckBox", true, false).OfType<CheckBox>().Single(c => c.TooltipText == "Collaboration — Apprenti").ButtonPressed = true;

        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        _run.Until(() => Status == "Catégories enregistrées.", "saved");
        // Expected list after the edits: "Gestionnaire" renamed "Cadre", "Employé" removed,
        // "Stagiaire" added and renamed "Apprenti".
        Assert.Equal(new[] { "Cadre", "Apprenti" }, State.Bank.Categories.Categories);
        Assert.Equal("Apprenti", N<OptionButton>("CategoryFilter").GetItemText(2));
        // The server keeps the categories as one JSON string under "data".
        Assert.Contains("Apprenti", ServerGet("/api/competence-categories").GetProperty("data").GetString());

        _run.Restart();
        _run.Until(() => State.Bank.Categories.Categories.Contains("Apprenti"), "categories reloaded at login");
        // The assignment survives the restart, looked up by the key built from family "02" and the
        // competence name.
        Assert.True(State.Bank.Categories.Applies(Referentiel.Key("02", "Collaboration"), "Apprenti"));
    }

    [Fact]
    public void Save_creates_then_overwrites_and_the_load_dialog_lists_loads_renames_deletes()
    {
        Row(Bank("01").Text).ButtonPressed = true;
        Type(N<LineEdit>("CandidateEdit"), "Julie");
        Press("SaveBtn");
        // The first save creates the canvas; its title is the candidate name alone.
        _run.Until(() => Status == "Canevas enregistré : Julie", "first save");
        var id = State.CurrentCanvasId;
        Type(N<LineEdit>("JobEdit"), "Analyste");
        Press("SaveBtn");
        // The second save overwrites the same id, and the title becomes candidate and job joined
        // by an en dash.
        _run.Until(() => Status == "Canevas enregistré : Julie – Analyste", "overwrite");
        Assert.Equal(id, State.CurrentCanvasId);
        Assert.False(State.HasUnsavedChanges);
        Assert.Equal("Julie – Analyste", Assert.Single(ServerGet("/api/canvas").EnumerateArray()).GetProperty("title").GetString());

        // With no unsaved changes the reset applies at once; later resets with pending changes go
        // through a confirmation dialog.
        Press("ResetBtn");
        Assert.Equal(0, State.Canvas.Count);
        Press("LoadBtn");
        var list = N<ItemList>("LoadList");
        _run.Until(() => N<AcceptDialog>("LoadDialog").Visible, "load dialog");
        Assert.Equal(1, list.ItemCount);
        // ItemList.Select does not emit a selection signal in Godot, so OK acts on the selection
        // as set.
        list.Select(0);
        N<AcceptDialog>("LoadDialog").GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        _run.Until(() => State.CurrentCanvasId == id, "loaded");
        // Loading restores the canvas content and refills the header fields.
        Assert.Equal(("Julie", 1, "Julie"), (State.Canvas.CandidateName, State.Canvas.Count, N<LineEdit>("CandidateEdit").Text));

        Press("RenameBtn");
        N<LineEdit>("RenameField").Text = "Renommé";
        N<AcceptDialog>("RenameDialog").GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        _run.Until(() => Status == "Canevas renommé.", "renamed");
        Assert.Equal("Renommé", list.GetItemText(0));
        Assert.Equal("Renommé", ServerGet("/api/canvas/" + id).GetProperty("title").GetString());

        Press("DeleteBtn");
        _run.Until(() => Status == "Canevas supprimé.", "deleted");
        Assert.Equal(0, ServerGet("/api/canvas").GetArrayLength());
        // After deleting the open canvas, its id is cleared and the canvas counts as unsaved.
        Assert.Equal(("", true), (State.CurrentCanvasId, State.HasUnsavedChanges));

        // A save answered after a reset does not give its id to the new blank canvas.
        Press("SaveBtn");
        // The save request is still pending when the reset is confirmed.
        Press("ResetBtn");
        _run.One<ConfirmationDialog>(d => d.Title == "Nouveau canevas" && d.Visible).GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        _run.Until(() => Status.StartsWith("Canevas enregistré"), "save answered after the reset");
        Assert.Equal(("", 0), (State.CurrentCanvasId, State.Canvas.Count));

        // Two deletes in flight at once each remove their own row.
        SaveOnServer("Ana", "Analyste", 4);
        Press("LoadBtn");
        _run.Until(() => list.ItemCount == 2, "two saved canvases listed");
        list.Select(0);
        // The second delete is pressed before the first one's reply arrives.
        Press("DeleteBtn");
        list.Select(1);
        Press("DeleteBtn");
        _run.Until(() => list.ItemCount == 0 && ServerGet("/api/canvas").GetArrayLength() == 0, "both rows and canvases deleted");
    }

    [Fact]
    public void Export_writes_rtf_and_docx_with_the_logo_chosen_resized_and_removed()
    {
        Row(Bank("01").Text).ButtonPressed = true;
        Type(N<LineEdit>("CompanyEdit"), "Groupe Exemple");
        var dir = Directory.CreateTempSubdirectory("export-").FullName;
        var logo = Path.Combine(dir, "logo.png");
        // A text file with a .png name must be refused without setting a logo.
        File.WriteAllText(logo, "pas une image");
        N<FileDialog>("LogoDialog").EmitSignal("file_selected", logo);
        Assert.Equal(("", "Image illisible ou format non supporté."), (State.Canvas.LogoBase64, Status));
        // A 1200×300 image is stored as 600×150: both sides halved, so the 4:1 ratio is kept.
        Running.Png(1200, 300, logo);
        N<FileDialog>("LogoDialog").EmitSignal("file_selected", logo);
        Assert.Equal((600, 150, "Logo ajouté."), (State.Canvas.LogoWidth, State.Canvas.LogoHeight, Status));
        Assert.NotNull(N<TextureRect>("LogoPreview").Texture);

        var save = N<FileDialog>("SaveDialog");
        // A path with no extension is exported as .docx; the uppercase ".RTF" below still gives
        // RTF, so the extension check ignores case.
        save.EmitSignal("file_selected", Path.Combine(dir, "entrevue"));
        Assert.Equal("Canevas exporté : entrevue.docx", Status);
        using (var doc = WordprocessingDocument.Open(Path.Combine(dir, "entrevue.docx"), false))
        {
            Assert.Single(doc.MainDocumentPart!.ImageParts);
            Assert.Contains("GROUPE EXEMPLE", doc.MainDocumentPart.Document.Body!.InnerText);
        }
        save.EmitSignal("file_selected", Path.Combine(dir, "entrevue.RTF"));
        Assert.StartsWith(@"{\rtf1", File.ReadAllText(Path.Combine(dir, "entrevue.RTF")));

        Press("RemoveLogoBtn");
        Assert.Equal(("", 0, "Logo retiré."), (State.Canvas.LogoBase64, State.Canvas.LogoWidth, Status));
        Assert.Null(N<TextureRect>("LogoPreview").Texture);

        // The resource path points at the temporary directory only for this export and is restored
        // in finally so later tests see the real one.
        var resources = ProjectSettings.ResourcePath;
        ProjectSettings.ResourcePath = dir;
        try { save.EmitSignal("file_selected", Path.Combine(dir, "sans-gabarit.docx")); }
        finally { ProjectSettings.ResourcePath = resources; }
        using var blank = WordprocessingDocument.Open(Path.Combine(dir, "sans-gabarit.docx"), false);
        // With the logo removed, the document has no image part but still has the canvas sections.
        Assert.Empty(blank.MainDocumentPart!.ImageParts);
        Assert.Contains("Questions par compétences", blank.MainDocumentPart.Document.Body!.InnerText);
    }

    [Fact]
    public void Evaluation_scores_notes_average_new_candidate_and_reset()
    {
        Row(Bank("01").Text).ButtonPressed = true;
        Row(Listening.Text).ButtonPressed = true;
        Type(N<LineEdit>("CandidateEdit"), "Julie");
        // The page's tab container is the one with exactly two tabs; tab 1 holds the evaluation
        // panel.
        var tabs = _run.One<TabContainer>(t => t.GetTabCount() == 2);
        tabs.CurrentTab = 1;
        _run.Frames();
        var panel = _run.One<EvaluationPanel>();
        Assert.True(panel.IsVisibleInTree());
        // Returns the button with that score text on the given competence card, counting only
        // valid instances.
        Button Score(int card, string value) => panel.FindChildren("*", "Button", true, false).OfType<Button>().Where(b => b.Text == value && GodotObject.IsInstanceValid(b)).ElementAt(card);
        var key = CanvasEvaluation.Competences(State.Canvas)[0].Key;

        Score(0, "4").EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal(4, State.Canvas.EvaluationOf(key).Score);
        // Pressing the current score again clears it.
        Score(0, "4").EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Null(State.Canvas.EvaluationOf(key).Score);
        Score(0, "3").EmitSignal(BaseButton.SignalName.Pressed);
        var notes = panel.FindChildren("*", "TextEdit", true, false).OfType<TextEdit>().ToList();
        notes[0].Text = "Claire";
        // TextEdit.text_changed is not emitted when Text is set from code, so it is emitted by
        // hand.
        notes[0].EmitSignal("text_changed");
        notes[2].Text = "Très bonne impression";
        notes[2].EmitSignal("text_changed");
        Assert.Equal(("Claire", "Très bonne impression"), (State.Canvas.EvaluationOf(key).Notes, State.Canvas.GeneralAppreciation));
        // The average counts only rated competences: one score of 3 out of two competences gives
        // 3,0, written with a decimal comma.
        Assert.NotNull(panel.FindChildren("*", "Label", true, false).OfType<Label>().SingleOrDefault(l => l.Text == "Moyenne : 3,0 / 5 (1 compétence cotée sur 2)"));

        _run.Press("Nouveau candidat");
        var confirm = _run.One<ConfirmationDialog>(d => d.Title == "Nouveau candidat");
        confirm.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        // A new candidate keeps the questions (still 2) but clears the name, scores and name
        // field.
        Assert.Equal((2, "", null, ""), (State.Canvas.Count, State.Canvas.CandidateName, State.Canvas.EvaluationOf(key).Score, N<LineEdit>("CandidateEdit").Text));
        Assert.Equal("Nouveau candidat : inscrivez son nom, puis enregistrez.", Status);

        Press("ResetBtn");
        var reset = _run.One<ConfirmationDialog>(d => d.Title == "Nouveau canevas" && d.Visible);
        // Cancelling the confirmation leaves the canvas as it was.
        reset.GetCancelButton().EmitSignal(BaseButton.SignalName.Pressed);
        Assert.Equal(2, State.Canvas.Count);
        Press("ResetBtn");
        _run.One<ConfirmationDialog>(d => d.Title == "Nouveau canevas" && d.Visible).GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        // A confirmed reset empties the canvas and clears the unsaved flag.
        Assert.Equal((0, false), (State.Canvas.Count, State.HasUnsavedChanges));
    }

    void SaveOnServer(string candidate, string job, int score)
    {
        // A canvas with one family "01" question whose first competence gets the given score,
        // posted with the candidate as title.
        var canvas = new InterviewCanvas { CandidateName = candidate, JobTitle = job };
        canvas.Add(Bank("01"));
        canvas.SetScore(CanvasEvaluation.Competences(canvas)[0].Key, score);
        _server.Send(HttpMethod.Post, "/api/canvas", new { title = candidate, data = canvas.ToJson() }, _token);
    }

    [Fact]
    public void Comparison_lists_open_and_saved_canvases_preselects_the_job_and_marks_the_best_score()
    {
        SaveOnServer("Ana", "Analyste", 4);
        // Job " analyste ", with spaces and lowercase, must still be preselected against
        // "Analyste"; "Comptable" must not.
        SaveOnServer("Ben", " analyste ", 5);
        SaveOnServer("Chloé", "Comptable", 2);
        Row(Bank("01").Text).ButtonPressed = true;
        Type(N<LineEdit>("JobEdit"), "Analyste");
        // The open, unsaved canvas is scored 3 so it takes part in the comparison.
        State.Canvas.SetScore(CanvasEvaluation.Competences(State.Canvas)[0].Key, 3);

        _run.One<TabContainer>(t => t.GetTabCount() == 2).CurrentTab = 1;
        _run.Press("Comparer les candidats…");
        var dialog = _run.One<ComparisonDialog>();
        // Maps each candidate's label, found in the row's second child, to whether its box is
        // checked.
        Dictionary<string, bool> Checks() => dialog.FindChildren("*", "CheckBox", true, false).OfType<CheckBox>().Where(GodotObject.IsInstanceValid)
            .ToDictionary(c => c.GetParent().GetChild(1).GetChild<Label>(0).Text, c => c.ButtonPressed);
        var expected = new Dictionary<string, bool> { ["Canevas ouvert (ouvert)"] = true, ["Ana"] = true, ["Ben"] = true, ["Chloé"] = false };
        _run.Until(() => Checks().Count == 4, "candidates listed");
        Assert.Equal(expected, Checks());

        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        _run.Frames();
        var grid = dialog.FindChildren("*", "GridContainer", true, false).OfType<GridContainer>().Single(GodotObject.IsInstanceValid);
        // Three checked candidates give a four-column grid.
        Assert.Equal(4, grid.Columns);
        var cells = grid.GetChildren().OfType<Label>().ToList();
        // Only the best score, 5, is drawn in the success colour.
        Assert.Equal(ThemeFactory.Success, cells.Single(c => c.Text == "5").GetThemeColor("font_color"));
        Assert.NotEqual(ThemeFactory.Success, cells.Single(c => c.Text == "3").GetThemeColor("font_color"));

        // The "back" custom action returns to the list with the same boxes checked.
        dialog.EmitSignal(AcceptDialog.SignalName.CustomAction, "back");
        _run.Frames();
        Assert.Equal(expected, Checks());
    }

    [Fact]
    public void Draft_is_kept_per_user_restored_after_a_restart_and_dropped_on_save()
    {
        Row(Bank("01").Text).ButtonPressed = true;
        Type(N<LineEdit>("NameEdit"), "Brouillon");
        // The draft file name depends on the signed-in user's id.
        var draft = _run.UserFile(CanvasDraft.FileNameFor(State.CurrentUserId));
        _run.Until(() => File.Exists(draft), "draft written");

        _run.Restart();
        _run.Until(() => _run.One<CanevasBuilder>() != null, "back on the canevas page");
        // After restart, the draft is restored and the status asks the user to save it.
        Assert.Equal("Travail non enregistré restauré : pensez à l'enregistrer.", Status);
        Assert.Equal(("Brouillon", 1), (N<LineEdit>("NameEdit").Text, State.Canvas.Count));

        Press("SaveBtn");
        _run.Until(() => Status == "Canevas enregistré : Brouillon", "saved");
        // Saving deletes the draft; editing writes it again, and a confirmed reset deletes it once
        // more.
        Assert.False(File.Exists(draft));
        Type(N<LineEdit>("NameEdit"), "Encore");
        _run.Until(() => File.Exists(draft), "draft written again");
        Press("ResetBtn");
        _run.One<ConfirmationDialog>(d => d.Title == "Nouveau canevas" && d.Visible).GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        Assert.False(File.Exists(draft));
    }
}
