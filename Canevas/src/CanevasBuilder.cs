/*
 * Builds an interview canvas in a Godot Control from a shared question bank and keeps a live
 * BBCode preview of it. The canvas model is AppState.Instance.Canvas. Checkbox rows, header fields
 * and the logo picker edit that model and then call AppState.Instance.NotifyCanvasChanged, and the
 * CanvasChanged event redraws the preview. The bank tabs are rebuilt from AppState.Instance.Bank
 * whenever filters, categories or the canvas itself change. Custom questions, saved canvases and
 * job categories go through ApiClient callbacks, which check GodotObject.IsInstanceValid before
 * touching any UI. _Ready must run first because it fetches every node and wires every signal, and
 * _ExitTree unhooks the AppState events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Canevas.Core;
using Canevas.Data;
using Canevas.Export;
using Canevas.Ui;
using Godot;
using Godot.Collections;

/// <summary>
/// Générateur de canevas d'entrevues structurées : banque de questions par section
/// et par compétence, aperçu en direct, évaluation des candidats, enregistrement
/// sur le serveur et export Word ou RTF.
/// </summary>
public partial class CanevasBuilder : Control
{
    /// <summary>
    /// Receives the full BBCode text built by UpdatePreview on every canvas change.
    /// </summary>
    private RichTextLabel _preview;
    private Label _status;
    private AcceptDialog _customDialog;
    private FileDialog _saveDialog;
    private AcceptDialog _loadDialog;
    private ItemList _loadList;
    /// <summary>
    /// Parallel to the rows of _loadList, so row i is the canvas with id _loadedIds[i]. Every fill
    /// and every delete keeps the two lists in step.
    /// </summary>
    private readonly List<string> _loadedIds = new();

    /// <summary>
    /// Created at run time by ConfigureEvaluation. Tab 0 is the preview and tab 1 is the evaluation
    /// panel.
    /// </summary>
    private TabContainer _leftTabs;
    private EvaluationPanel _evaluation;

    private AcceptDialog _renameDialog;
    private LineEdit _renameField;
    /// <summary>
    /// -1 means no rename has been opened yet, and OnRenameConfirm does nothing while it stays
    /// negative.
    /// </summary>
    private int _renameIndex = -1;
    /// <summary>
    /// Canvas id taken when the rename dialog opens, so the rename targets that canvas even if the
    /// list changes afterwards.
    /// </summary>
    private string _renameId = "";

    private FileDialog _logoDialog;

    /// <summary>
    /// Mirror the header properties of Model. Each TextChanged handler writes its value back and
    /// notifies.
    /// </summary>
    private LineEdit _name, _company, _candidate, _job, _eval, _date;
    /// <summary>
    /// Empty means the custom-question dialog creates a new question. Any other value is the id of
    /// the question being edited.
    /// </summary>
    private string _editingId = "";

    /// <summary>
    /// Empty means all job categories. Otherwise it holds a name taken from
    /// Bank.Categories.Categories.
    /// </summary>
    private string _categoryFilter = "";

    private OptionButton _familyOpt;
    private OptionButton _approachOpt;
    private LineEdit _search;
    private Timer _searchDelay;
    private VBoxContainer _compList;
    /// <summary>
    /// Family ids in the same order as the items of _familyOpt, so an item index maps straight to
    /// an id.
    /// </summary>
    private readonly List<string> _familyIds = new();
    /// <summary>
    /// Starting family. If it is not among the current ids, RefreshFamilyOptions replaces it with
    /// the first one.
    /// </summary>
    private string _familyFilter = "01";
    /// <summary>
    /// Aucune means no filtering by approach.
    /// </summary>
    private QuestionApproach _approachFilter = QuestionApproach.Aucune;

    /// <summary>
    /// Read again on every access, so after ResetCanvas, ReplaceCanvas or StartNewCandidate it
    /// points to the new canvas object.
    /// </summary>
    private InterviewCanvas Model => AppState.Instance.Canvas;

    /// <summary>Gabarit Word officiel du canevas.</summary>
    public const string DocxTemplatePath = "res://Assets/Templates/canevas_entrevue_modele.docx";

    /// <summary>
    /// The order of these calls matters. The nodes are fetched first, the competence tab widgets
    /// exist before BuildBank fills them, and _evaluation exists before the first UpdatePreview.
    /// </summary>
    public override void _Ready()
    {
        _preview = GetNode<RichTextLabel>("%Preview");
        _status = GetNode<Label>("%StatusLabel");
        _customDialog = GetNode<AcceptDialog>("CustomDialog");
        _saveDialog = GetNode<FileDialog>("SaveDialog");
        _loadDialog = GetNode<AcceptDialog>("LoadDialog");
        _loadList = GetNode<ItemList>("LoadDialog/LoadBox/LoadList");
        _renameDialog = GetNode<AcceptDialog>("RenameDialog");
        _renameField = GetNode<LineEdit>("RenameDialog/RenameBox/RenameField");
        // Modales (non exclusives) : leur état caché convertit la saisie en
        // actions UI.navigate_back, qui fermeraient le générateur.
        _renameDialog.Exclusive = false;

        BindHeaderFields();
        ConfigureCompetenceTab();
        ConfigureCategoryFilter();
        BuildBank();
        ConfigureCustomDialog();
        ConfigureSaveDialog();
        StyleActions();

        GetNode<Button>("%CustomBtn").Pressed += OnOpenCreate;
        GetNode<Button>("%ResetBtn").Pressed += OnReset;
        // Only opens the dialog. The export itself runs in OnSavePathSelected once a path is
        // chosen.
        GetNode<Button>("%ExportBtn").Pressed += () => _saveDialog.PopupCentered();
        GetNode<Button>("%SaveBtn").Pressed += OnSave;
        GetNode<Button>("%LoadBtn").Pressed += OnOpenLoad;

        // Moves the preview card into a new tab container, so it must run before UpdatePreview
        // refreshes _evaluation.
        ConfigureEvaluation();

        _loadDialog.Confirmed += OnLoadConfirmed;
        GetNode<Button>("LoadDialog/LoadBox/DeleteBtn").Pressed += OnDeleteSelectedCanvas;
        GetNode<Button>("LoadDialog/LoadBox/RenameBtn").Pressed += OnOpenRename;
        _renameDialog.Confirmed += OnRenameConfirm;

        _logoDialog = GetNode<FileDialog>("LogoDialog");
        ConfigureLogoDialog();
        GetNode<Button>("%ChooseLogoBtn").Pressed += () => _logoDialog.PopupCentered();
        GetNode<Button>("%RemoveLogoBtn").Pressed += OnRemoveLogo;
        RefreshLogoDisplay();

        // These subscriptions are removed in _ExitTree. Without that, AppState would keep calling
        // into a freed node.
        AppState.Instance.CanvasChanged += UpdatePreview;
        AppState.Instance.BankChanged += OnBankChanged;

        // Draws the preview once for the canvas already held by AppState, such as a restored
        // draft.
        UpdatePreview();

        // The status message appears only when AppState reports that a draft was restored.
        if (AppState.Instance.ConsumeDraftRestoredNotice())
            _status.Text = "Travail non enregistré restauré : pensez à l'enregistrer.";

        // Questions personnalisées enregistrées sur le serveur.
        AppState.Instance.LoadCustomQuestionsFromServer();
    }

    /// <summary>La banque partagée a changé (catégories modifiées) : tout se rafraîchit.</summary>
    private void OnBankChanged()
    {
        // The category list is rebuilt before the bank, so a category that was removed or renamed
        // is cleared from _categoryFilter before the rows are filtered with it.
        RefreshCategoryFilter();
        BuildBank();
    }

    private void ConfigureCategoryFilter()
    {
        var filter = GetNode<OptionButton>("%CategoryFilter");
        // Item 0 is "Toutes les catégories", so item idx maps to categories[idx - 1]. For example,
        // idx 2 selects categories[1], and 0 or an out-of-range index clears the filter.
        filter.ItemSelected += idx =>
        {
            var categories = AppState.Instance.Bank.Categories.Categories;
            _categoryFilter = idx <= 0 || idx > categories.Count ? "" : categories[(int)idx - 1];
            BuildBank();
        };
        // Fills the dropdown with the categories that exist at startup. The selection handler
        // above is already attached.
        RefreshCategoryFilter();

        var manage = GetNode<Button>("%ManageCatBtn");
        manage.Text = "Catégories…";
        manage.TooltipText = "Ajouter, renommer ou supprimer des catégories d'emploi, et choisir leurs compétences.";
        manage.Pressed += OnOpenCategories;
    }

    private void RefreshCategoryFilter()
    {
        var filter = GetNode<OptionButton>("%CategoryFilter");
        // Reads the live category list, so it reflects edits made through the categories dialog.
        var categories = AppState.Instance.Bank.Categories.Categories;
        filter.Clear();
        filter.AddItem("Toutes les catégories");
        foreach (var category in categories)
            filter.AddItem(category);

        // Finds the current filter's position, offset by one for the "all" item. The loop does not
        // stop at the first match, so with duplicate names the last one is selected.
        int index = 0;
        for (int i = 0; i < categories.Count; i++)
            if (categories[i] == _categoryFilter) index = i + 1;
        // The filtered category no longer exists, so filtering falls back to all categories.
        if (index == 0) _categoryFilter = "";
        filter.Selected = index;
    }

    private void OnOpenCategories()
    {
        var bank = AppState.Instance.Bank;
        // The dialog receives the current categories, every competence in the bank and the active
        // filter, and hands back new settings and a filter when saved.
        var dialog = JobCategoriesDialog.Open(this, bank.Categories, bank.AllCompetences(), _categoryFilter);
        dialog.Saved += (settings, filter) =>
        {
            // The new categories are applied locally and shown before the server answers. A failed
            // save leaves them in place for this session only.
            bank.Categories = settings;
            _categoryFilter = filter;
            RefreshCategoryFilter();
            BuildBank();
            _status.Text = "Enregistrement des catégories…";
            ApiClient.Instance.SaveCompetenceCategories(settings.ToJson(), (code, body) =>
            {
                if (!GodotObject.IsInstanceValid(this)) return;
                // 200 or 204 counts as saved, and a negative code means no response from the
                // server. Any other code shows the server's message, or "erreur" followed by the
                // code.
                _status.Text = code == 204 || code == 200
                    ? "Catégories enregistrées."
                    : code < 0
                        ? "Serveur injoignable : catégories modifiées pour cette session seulement."
                        : "Catégories non enregistrées : " + ApiClient.MessageFrom(body, "erreur " + code + ".");
            });
        };
    }

    public override void _ExitTree()
    {
        // AppState may already be gone when the tree is torn down, so its events are unhooked only
        // while it still exists.
        if (AppState.Instance != null)
        {
            AppState.Instance.CanvasChanged -= UpdatePreview;
            AppState.Instance.BankChanged -= OnBankChanged;
        }
    }

    // Creation du canevas et de son contenu

    private void BindHeaderFields()
    {
        _name = GetNode<LineEdit>("%NameEdit");
        _company = GetNode<LineEdit>("%CompanyEdit");
        _candidate = GetNode<LineEdit>("%CandidateEdit");
        _job = GetNode<LineEdit>("%JobEdit");
        _eval = GetNode<LineEdit>("%EvalEdit");
        _date = GetNode<LineEdit>("%DateEdit");

        // Loads the model's values into the fields before the change handlers below are attached.
        RefreshHeaderValues();

        // Every keystroke updates the model and raises CanvasChanged, so the preview redraws
        // character by character.
        _name.TextChanged += t => { Model.CanvasName = t; AppState.Instance.NotifyCanvasChanged(); };
        _company.TextChanged += t => { Model.CompanyName = t; AppState.Instance.NotifyCanvasChanged(); };
        _candidate.TextChanged += t => { Model.CandidateName = t; AppState.Instance.NotifyCanvasChanged(); };
        _job.TextChanged += t => { Model.JobTitle = t; AppState.Instance.NotifyCanvasChanged(); };
        _eval.TextChanged += t => { Model.Evaluators = t; AppState.Instance.NotifyCanvasChanged(); };
        _date.TextChanged += t => { Model.InterviewDate = t; AppState.Instance.NotifyCanvasChanged(); };
    }

    private void RefreshHeaderValues()
    {
        _name.Text = Model.CanvasName;
        _company.Text = Model.CompanyName;
        _candidate.Text = Model.CandidateName;
        _job.Text = Model.JobTitle;
        _eval.Text = Model.Evaluators;
        _date.Text = Model.InterviewDate;
    }

    /// <summary>
    /// Rebuilds all four bank tabs from scratch. Each row reads its checked state from
    /// Model.IsSelected, so this must run again after the canvas is replaced or reset.
    /// </summary>
    private void BuildBank()
    {
        var bank = AppState.Instance.Bank;

        // Passing null as the hint means an empty Introduction or Conclusion tab stays blank.
        FillList("%BankTabs/Introduction/List", bank.BySection(SectionType.Introduction).ToList(), null);
        // The competence tab has its own filters and grouping, so it is filled separately.
        FillCompetences();
        FillList("%BankTabs/Conclusion/List", bank.BySection(SectionType.Conclusion).ToList(), null);
        FillList("%BankTabs/Personnalisées/List", bank.BySection(SectionType.Personnalisee).ToList(),
            "Aucune question personnalisée pour l'instant. Utilisez « + Question personnalisée ».");
    }

    // Onglet Compétences : filtres famille + approche (référentiel propre au métier), compétence puis questions.

    private void ConfigureCompetenceTab()
    {
        // The competence page is built in code, top to bottom: filter row, search box, an optional
        // warning, then a scrolling list filled by FillCompetences.
        var page = GetNode<VBoxContainer>("%BankTabs/Compétences");

        var filters = new HBoxContainer();
        _familyOpt = new OptionButton
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            FitToLongestItem = false,
            TooltipText = "Famille du référentiel des compétences",
        };
        _familyOpt.ItemSelected += idx =>
        {
            // Checked against _familyIds so that an index with no matching id leaves the current
            // filter as it is.
            if (idx >= 0 && idx < _familyIds.Count) _familyFilter = _familyIds[(int)idx];
            FillCompetences();
        };

        _approachOpt = new OptionButton { TooltipText = "Approche des questions" };
        _approachOpt.AddItem("Toutes les approches");
        // Items are added in ApproachQuestions.Order after the "all" item, which is the offset the
        // handler below relies on.
        foreach (var approach in ApproachQuestions.Order) _approachOpt.AddItem(Question.ApproachLabel(approach));
        _approachOpt.ItemSelected += idx =>
        {
            // Index 0 clears the approach filter. Otherwise idx - 1 indexes
            // ApproachQuestions.Order, the same order used to add the items.
            _approachFilter = idx <= 0 ? QuestionApproach.Aucune : ApproachQuestions.Order[(int)idx - 1];
            FillCompetences();
        };
        filters.AddChild(_familyOpt);
        filters.AddChild(_approachOpt);
        page.AddChild(filters);

        _search = new LineEdit { PlaceholderText = "Rechercher une compétence ou une question (toutes les familles)", ClearButtonEnabled = true };
        // Debounces the search. Each keystroke restarts a one-shot 0.25 s timer, so
        // FillCompetences runs once typing pauses.
        _searchDelay = new Timer { OneShot = true, WaitTime = 0.25 };
        // The timer must be in the tree to count down, so it is added to the builder rather than
        // to the page.
        AddChild(_searchDelay);
        _searchDelay.Timeout += FillCompetences;
        _search.TextChanged += _ => _searchDelay.Start();
        page.AddChild(_search);

        // The warning label is added only while the current referentiel reports its questions as
        // not validated.
        if (!Referentiel.Current.QuestionsValidated)
        {
            var notes = new Label
            {
                Text = "Questions proposées à partir du référentiel, en attente de validation par les RH.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            };
            notes.AddThemeColorOverride("font_color", ThemeFactory.Warning);
            notes.AddThemeFontSizeOverride("font_size", 13);
            page.AddChild(notes);
        }

        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _compList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _compList.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_compList);
        page.AddChild(scroll);
    }

    /// <summary>Met la liste des familles à jour selon le référentiel courant.</summary>
    private void RefreshFamilyOptions()
    {
        var referentiel = Referentiel.Current;
        // Family ids in referentiel order. The "other" family is added only when the bank actually
        // holds questions in it.
        var ids = new List<string>(referentiel.Families.Select(f => f.Id));
        if (AppState.Instance.Bank.FamilyIds().Contains(Referentiel.OtherFamilyId)) ids.Add(Referentiel.OtherFamilyId);

        // Falls back to the first family when the chosen one has disappeared.
        if (!ids.Contains(_familyFilter)) _familyFilter = ids[0];
        // The dropdown items are rebuilt only when the id list differs, so repeated refreshes with
        // the same families keep the existing items.
        if (!ids.SequenceEqual(_familyIds))
        {
            _familyIds.Clear();
            _familyIds.AddRange(ids);
            _familyOpt.Clear();
            foreach (var id in ids)
                _familyOpt.AddItem(id == Referentiel.OtherFamilyId ? Referentiel.OtherFamilyName : referentiel.Family(id).Label);
        }

        // Selection is restored by position in _familyIds, which matches the item order built
        // above.
        _familyOpt.Selected = _familyIds.IndexOf(_familyFilter);
    }

    /// <summary>
    /// Remplit l'onglet Compétences : questions de la famille choisie (ou de toutes
    /// les familles pendant une recherche), filtrées par approche et par catégorie
    /// d'emploi, regroupées par compétence.
    /// </summary>
    private void FillCompetences()
    {
        // _compList is still null until ConfigureCompetenceTab has run, and there is nothing to
        // fill yet.
        if (_compList == null) return;
        RefreshFamilyOptions();
        ClearChildren(_compList);
        var bank = AppState.Instance.Bank;
        var r = Referentiel.Current;
        var search = SearchKey(_search.Text);
        // A non-empty search switches to a search across all families and disables the family
        // dropdown while it lasts.
        bool searching = search.Length > 0;
        _familyOpt.Disabled = searching;
        // Applies three filters in turn. The family filter is skipped while searching, the
        // approach filter is skipped when set to Aucune, and the category filter always goes
        // through bank.CompetenceInCategory.
        var competenceQuestions = bank.BySection(SectionType.Competence)
            .Where(q => searching || r.FamilyOf(q) == _familyFilter)
            .Where(q => _approachFilter == QuestionApproach.Aucune || q.Approach == _approachFilter)
            .Where(q => bank.CompetenceInCategory(r.KeyOf(q), _categoryFilter))
            .ToList();

        int displayed = 0;
        // Referentiel.Group puts the filtered questions into families, and within each family into
        // competences, for display.
        foreach (var group in r.Group(competenceQuestions))
        {
            var family = r.Family(group.FamilyId);
            bool shownFamily = false;
            foreach (var competence in group.Competences)
            {
                // The competence's description is found by comparing normalized names within its
                // family. An unknown family or competence leaves the summary empty.
                var definition = family?.Competences.FirstOrDefault(c => Referentiel.Normalize(c.Name) == Referentiel.Normalize(competence.Name));
                var summary = definition?.Description ?? "";
                // If the competence's name or description matches, all its questions are kept.
                // Otherwise only the questions whose text matches are kept. For example, a search
                // for "equipe" matches a competence named "Travail d'équipe" and shows every
                // question under it.
                bool competenceMatches = !searching || SearchKey(competence.Name + " " + summary).Contains(search);
                var questions = competenceMatches
                    ? competence.Questions.ToList()
                    : competence.Questions.Where(q => SearchKey(q.Text).Contains(search)).ToList();
                // Competences with no remaining questions are skipped, so a family heading appears
                // only if at least one of its competences is shown.
                if (questions.Count == 0) continue;

                if (!shownFamily)
                {
                    shownFamily = true;
                    // The family heading is shown only during a search, because results can then
                    // come from several families. Outside a search, only the family's description
                    // is added.
                    if (searching)
                    {
                        var famLabel = Styled(new Label { Text = group.FamilyId == Referentiel.OtherFamilyId ? group.FamilyName : (family?.Label ?? group.FamilyName) }, 16, ThemeFactory.AccentText);
                        famLabel.AddThemeFontOverride("font", ThemeFactory.Semibold);
                        _compList.AddChild(famLabel);
                    }
                    if (!string.IsNullOrEmpty(family?.Description) && !searching) _compList.AddChild(Description(family.Description));
                }
                var compLabel = Styled(new Label { Text = competence.Name }, 15, null);
                compLabel.AddThemeFontOverride("font", ThemeFactory.Semibold);
                // A 4 px spacer separates competence blocks.
                _compList.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });
                _compList.AddChild(compLabel);
                if (summary.Length > 0) _compList.AddChild(Description(summary));
                foreach (var q in questions)
                {
                    _compList.AddChild(MakeRow(q));
                    // Counts rows across every family so the empty message below can be chosen.
                    displayed++;
                }
            }
        }

        // The empty message depends on whether a search or a plain filter produced no rows.
        if (displayed == 0)
            _compList.AddChild(new Label
            {
                Text = searching ? "Aucune compétence ni question ne correspond à la recherche." : "Aucune question pour ce filtre (catégorie d'emploi ou approche).",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            });
    }

    /// <summary>Applique le style lisible des labels de la banque de questions.</summary>
    private static Label Styled(Label label, int size, Color? color)
    {
        // Word-smart wrapping lets long question text fit the width of the scroll container.
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.AddThemeFontSizeOverride("font_size", size);
        if (color.HasValue) label.AddThemeColorOverride("font_color", color.Value);
        return label;
    }

    private static Label Description(string text) =>
        Styled(new Label { Text = text }, 13, ThemeFactory.Muted);

    /// <summary>Forme normalisée pour la recherche dans tous les groupes : sans accent, sans casse, apostrophes unifiées.</summary>
    private static string SearchKey(string text)
    {
        var result = new System.Text.StringBuilder();
        // Trims the text, turns the typographic apostrophe into a plain one, and decomposes
        // accented letters so the marks can be dropped. Null becomes "".
        foreach (var c in (text ?? "").Trim().Replace('’', '\'').Normalize(System.Text.NormalizationForm.FormD))
            if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                result.Append(char.ToLowerInvariant(c));
        return result.ToString();
    }

    private void FillList(string path, List<Question> questions, string emptyHint)
    {
        var box = GetNode<VBoxContainer>(path);
        ClearChildren(box);

        // The hint replaces the list only when the caller supplied one. Otherwise an empty tab
        // stays blank.
        if (questions.Count == 0 && emptyHint != null)
        {
            var hint = new Label { Text = emptyHint };
            hint.AutowrapMode = TextServer.AutowrapMode.Word;
            box.AddChild(hint);
            return;
        }

        foreach (var q in questions)
            box.AddChild(MakeRow(q));
    }

    /// <summary>Une question de la banque : case à cocher + libellé. Toutes sont modifiables ; les questions personnalisées sont aussi supprimables.</summary>
    private Control MakeRow(Question q)
    {
        // Pass lets mouse events reach this panel and also continue on to the controls behind it.
        var panel = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
        // Tints the row with the accent colour while its question is part of the canvas.
        void Highlight(bool on)
        {
            var bg = on ? ThemeFactory.AccentSoft : ThemeFactory.Clear;
            panel.AddThemeStyleboxOverride("panel", ThemeFactory.Flat(bg, bg, 8, 0, 8, 6));
        }

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        panel.AddChild(row);

        var cb = new CheckBox { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        // The initial state comes from the model and is set before Toggled is connected, so
        // building the row does not add the question again.
        cb.ButtonPressed = Model.IsSelected(q);
        Highlight(cb.ButtonPressed);
        // This is the only path that adds or removes bank questions from the canvas. The notify
        // call then redraws the preview.
        cb.Toggled += pressed =>
        {
            Highlight(pressed);
            if (pressed) Model.Add(q);
            else Model.Remove(q);
            AppState.Instance.NotifyCanvasChanged();
        };
        row.AddChild(cb);

        var textBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        textBox.AddThemeConstantOverride("separation", 3);
        var label = new Label
        {
            Text = q.Text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        // A left click on the question text flips the checkbox. Setting ButtonPressed raises
        // Toggled, so the text click goes through the same handler as the box.
        label.GuiInput += e =>
        {
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                cb.ButtonPressed = !cb.ButtonPressed;
        };
        textBox.AddChild(label);
        // The approach tag is shown only for questions that have an approach.
        if (q.Approach != QuestionApproach.Aucune)
        {
            var tag = ThemeFactory.Pill(Question.ApproachLabel(q.Approach), ThemeFactory.SurfaceAlt, ThemeFactory.Muted, 11);
            tag.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
            textBox.AddChild(tag);
        }
        row.AddChild(textBox);

        // Every row can be edited, including questions that came with the bank. Only custom
        // questions also get a delete button.
        var edit = UiKit.IconButton(Icons.Edit, "Modifier cette question", () => OnEditCustom(q));
        edit.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(edit);
        if (q.IsCustom)
        {
            var del = UiKit.IconButton(Icons.Delete, "Supprimer cette question personnalisée", () => OnDeleteCustom(q));
            del.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            del.AddThemeColorOverride("font_color", ThemeFactory.Danger);
            del.AddThemeColorOverride("font_hover_color", ThemeFactory.Danger);
            row.AddChild(del);
        }
        return panel;
    }

    private void OnDeleteCustom(Question q)
    {
        // The question is removed locally whatever the server answers, even if the builder has
        // been freed. Only the status message needs the node.
        ApiClient.Instance.DeleteQuestion(q.Id, ok =>
        {
            AppState.Instance.RemoveQuestionLocal(q);
            if (GodotObject.IsInstanceValid(this))
                _status.Text = ok ? "Question personnalisée supprimée." : "Supprimée localement (serveur ?).";
        });
    }

    // Panel d'evaluation des candidats en deuxieme onglet, a cote de l'apercu.

    private void ConfigureEvaluation()
    {
        // The preview card is moved out of %Left into a new tab container. Tab titles come from
        // the node names, so renaming those nodes changes the visible tab labels.
        var left = GetNode<VBoxContainer>("%Left");
        var previewCard = GetNode<PanelContainer>("%PreviewCard");
        _leftTabs = new TabContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        left.AddChild(_leftTabs);
        left.RemoveChild(previewCard);
        previewCard.Name = "Aperçu";
        _leftTabs.AddChild(previewCard);
        _evaluation = new EvaluationPanel { Name = "Évaluation" };
        _leftTabs.AddChild(_evaluation);
        // Switching tabs asks the evaluation panel to refresh, with false.
        _leftTabs.TabChanged += _ => _evaluation.Refresh(false);
        _evaluation.NewCandidateRequested += OnNewCandidate;
        // The comparison dialog is opened with the builder as its parent.
        _evaluation.CompareRequested += () => ComparisonDialog.Open(this);

        // Le message de statut doit ellipsiser plutôt que déborder.
        _status.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _status.HorizontalAlignment = HorizontalAlignment.Left;
        _status.ClipText = true;
        _status.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
    }

    /// <summary>
    /// "Nouveau candidat" : repart d'une fiche vierge, après confirmation si le
    /// canevas actuel a des modifications non enregistrées.
    /// </summary>
    private void OnNewCandidate()
    {
        // After AppState starts the new candidate, the header fields and bank checkboxes are
        // reloaded from the new model. Then the evaluation tab (index 1) is shown and refreshed
        // with true.
        void Start()
        {
            AppState.Instance.StartNewCandidate();
            RefreshHeaderValues();
            BuildBank();
            _leftTabs.CurrentTab = 1;
            _evaluation.Refresh(true);
            _status.Text = "Nouveau candidat : inscrivez son nom, puis enregistrez.";
        }
        // With nothing unsaved, the new candidate starts immediately and no dialog is shown.
        if (!AppState.Instance.HasUnsavedChanges)
        {
            Start();
            return;
        }
        var confirm = new ConfirmationDialog
        {
            Title = "Nouveau candidat",
            DialogText = "Le canevas actuel a des modifications non enregistrées. Elles seront perdues si vous continuez.",
            OkButtonText = "Continuer",
            CancelButtonText = "Annuler",
        };
        // The confirmation is a temporary child. Start is connected before QueueFree, so it runs
        // first, and the dialog is freed on either answer.
        AddChild(confirm);
        confirm.Confirmed += Start;
        confirm.Confirmed += confirm.QueueFree;
        confirm.Canceled += confirm.QueueFree;
        confirm.PopupCentered();
    }

    // Aperçu live

    private void UpdatePreview()
    {
        // Every canvas change also refreshes the evaluation panel, with false.
        _evaluation?.Refresh(false);

        var c = Model;
        // The muted theme colour is converted to hex text for use inside BBCode color tags.
        string muted = ThemeFactory.Hex(ThemeFactory.Muted);
        var sb = new System.Text.StringBuilder();

        sb.Append($"[font_size=12][color={muted}]CANEVAS D'ENTREVUE[/color][/font_size]\n");
        // The company name is upper-cased and escaped so any brackets in it cannot open BBCode
        // tags.
        sb.Append("[font_size=22][b]").Append(BB(c.CompanyName.ToUpperInvariant())).Append("[/b][/font_size]\n\n");

        sb.Append("[table=2]");
        // A two-column table of label and value. Blank values appear as a dash through Or.
        foreach (var (label, value) in new[]
        {
            ("Candidat(e)", c.CandidateName),
            ("Titre du poste", c.JobTitle),
            ("Évaluateur(s)", c.Evaluators),
            ("Date", c.InterviewDate),
        })
        {
            sb.Append($"[cell padding=0,2,24,2][color={muted}]").Append(label)
              .Append("[/color][/cell][cell padding=0,2,0,2]").Append(BB(Or(value)))
              .Append("[/cell]");
        }
        sb.Append("[/table]\n\n");

        // An empty canvas shows only the header and an instruction, and returns before any section
        // is drawn.
        if (c.Count == 0)
        {
            sb.Append($"[color={muted}][i]Cochez des questions dans la banque à droite pour bâtir votre canevas.[/i][/color]");
            _preview.Text = sb.ToString();
            return;
        }

        // Sections are drawn in a fixed order: introduction, competences grouped by family,
        // conclusion, then custom questions.
        SectionPreview(sb, c, SectionType.Introduction, "Questions d'introduction");

        var competences = c.BySection(SectionType.Competence).ToList();
        if (competences.Count > 0)
        {
            SectionTitle(sb, "Questions par compétences");
            // Uses the same Referentiel.Group as the bank tab, so families and competences appear
            // in the same order in both.
            foreach (var family in Referentiel.Current.Group(competences))
            {
                sb.Append($"[b][color={muted}]").Append(BB(family.FamilyName.ToUpperInvariant())).Append("[/color][/b]\n");
                foreach (var competence in family.Competences)
                {
                    sb.Append("[b]").Append(BB(competence.Name)).Append("[/b]\n");
                    sb.Append("[ul]");
                    // Each question becomes one bulleted item. The items are separated by newlines
                    // inside the ul tag.
                    sb.Append(string.Join("\n", competence.Questions.Select(q => BB(q.Text))));
                    sb.Append("[/ul]\n");
                }
                sb.Append('\n');
            }
        }

        SectionPreview(sb, c, SectionType.Conclusion, "Questions de conclusion");
        SectionPreview(sb, c, SectionType.Personnalisee, "Questions personnalisées");

        _preview.Text = sb.ToString();
    }

    /// <summary>
    /// An empty section is skipped entirely, title included. Otherwise its questions go in a
    /// numbered list.
    /// </summary>
    private void SectionPreview(System.Text.StringBuilder sb, InterviewCanvas c, SectionType type, string title)
    {
        var questions = c.BySection(type).ToList();
        if (questions.Count == 0) return;
        SectionTitle(sb, title);
        sb.Append("[ol type=1]")
          .Append(string.Join("\n", questions.Select(q => BB(q.Text))))
          .Append("[/ol]\n\n");
    }

    private static void SectionTitle(System.Text.StringBuilder sb, string title)
    {
        // The section title uses the accent colour, converted to hex, at size 17.
        sb.Append($"[font_size=17][b][color={ThemeFactory.Hex(ThemeFactory.AccentText)}]").Append(BB(title))
          .Append("[/color][/b][/font_size]\n");
    }

    // Dialog de saisie d'une question personnalisée + liste déroulante de la banque

    private void ConfigureCustomDialog()
    {
        // Builds the dialog's section menu in code. It starts on Personnalisée (index 3).
        var section = GetNode<OptionButton>("CustomDialog/Form/SectionOpt");
        section.Clear();
        section.AddItem("Introduction");
        section.AddItem("Par compétence");
        section.AddItem("Conclusion");
        section.AddItem("Personnalisée");
        // The menu order (Introduction, Competence, Conclusion, Custom) is read back as indices 0
        // to 3 and compared with (int)SectionType.Competence elsewhere. It must stay in step with
        // those values.
        section.Selected = 3;

        var fam = GetNode<OptionButton>("CustomDialog/Form/FamilyOpt");
        fam.Clear();
        // The referentiel families are listed in order, with the "other" family last. Index
        // Families.Count therefore stands for the "other" family, and FamilyFromIndex and
        // FamilyIndex depend on this layout.
        foreach (var f in Referentiel.Current.Families)
            fam.AddItem(f.Label);
        fam.AddItem(Referentiel.OtherFamilyName);
        fam.Selected = 0;

        _customDialog.Confirmed += OnCustomConfirmed;

        // Changing the section shows or hides the competence fields. Changing the family reloads
        // the list of existing competences.
        section.ItemSelected += idx => UpdateCompetenceFieldsVisibility((int)idx);
        fam.ItemSelected += idx => PopulateCompExisting((int)idx);
        GetNode<OptionButton>("CustomDialog/Form/CompExisting").ItemSelected += OnCompExistingSelected;
    }

    /// <summary>Crée une question personnalisée depuis zéro (branché sur le bouton « + Question personnalisée »).</summary>
    private void OnOpenCreate()
    {
        // Clearing the id makes OnCustomConfirmed create a new question instead of updating one.
        _editingId = "";
        _customDialog.Title = "Nouvelle question personnalisée";
        _customDialog.OkButtonText = "Ajouter";
        ResetCustomForm();
        _customDialog.PopupCentered();
    }

    private void OnEditCustom(Question q)
    {
        // Works for any row, including questions that came with the bank, and the id is sent to
        // UpdateQuestion.
        _editingId = q.Id;
        _customDialog.Title = "Modifier la question";
        _customDialog.OkButtonText = "Enregistrer";
        PrefillCustomForm(q);
        _customDialog.PopupCentered();
    }

    private void PrefillCustomForm(Question q)
    {
        GetNode<TextEdit>("CustomDialog/Form/QText").Text = q.Text;
        // Uses the same index order as the SectionOpt menu. Any section not listed maps to
        // Personnalisée (3).
        int sectionIdx = q.Section switch
        {
            SectionType.Introduction => 0,
            SectionType.Competence => 1,
            SectionType.Conclusion => 2,
            _ => 3,
        };
        GetNode<OptionButton>("CustomDialog/Form/SectionOpt").Selected = sectionIdx;

        // A family unknown to the referentiel selects the "other" item.
        GetNode<OptionButton>("CustomDialog/Form/FamilyOpt").Selected = FamilyIndex(Referentiel.Current.FamilyOf(q));
        // This call repopulates the existing-competence list, which clears CompName. The block
        // below therefore runs afterwards to restore the question's competence name.
        UpdateCompetenceFieldsVisibility(sectionIdx);
        // This compares the menu index with the enum value, which holds only while Competence is
        // 1 in both.
        if (sectionIdx == (int)SectionType.Competence)
        {
            // PopulateCompExisting remet la liste sur « Nouvelle compétence… » ; la compétence
            // de la question peut justement exister dans la banque, ce qui la rend non éditable
            // et remplace le texte saisi — on préremplit donc le champ libre.
            GetNode<OptionButton>("CustomDialog/Form/CompExisting").Selected = 0;
            var compName = GetNode<LineEdit>("CustomDialog/Form/CompName");
            compName.Editable = true;
            compName.Text = q.CompetenceName;
        }
    }

    /// <summary>
    /// Empties the text fields and returns to Personnalisée with the first family.
    /// PopulateCompExisting(0) also makes the competence name editable again.
    /// </summary>
    private void ResetCustomForm()
    {
        GetNode<TextEdit>("CustomDialog/Form/QText").Text = "";
        GetNode<LineEdit>("CustomDialog/Form/CompName").Text = "";
        GetNode<OptionButton>("CustomDialog/Form/SectionOpt").Selected = 3;
        GetNode<OptionButton>("CustomDialog/Form/FamilyOpt").Selected = 0;
        PopulateCompExisting(0);
        UpdateCompetenceFieldsVisibility(3);
    }

    private void UpdateCompetenceFieldsVisibility(int sectionIdx)
    {
        // Only the competence section, index 1, shows the family and competence fields.
        bool showComp = sectionIdx == (int)SectionType.Competence;
        GetNode<Label>("CustomDialog/Form/FamilyLabel").Visible = showComp;
        GetNode<OptionButton>("CustomDialog/Form/FamilyOpt").Visible = showComp;
        GetNode<Label>("CustomDialog/Form/CompExistingLabel").Visible = showComp;
        GetNode<OptionButton>("CustomDialog/Form/CompExisting").Visible = showComp;
        GetNode<Label>("CustomDialog/Form/CompNameLabel").Visible = showComp;
        GetNode<LineEdit>("CustomDialog/Form/CompName").Visible = showComp;
        // Showing the fields also reloads the existing competences for whichever family is
        // selected.
        if (showComp) PopulateCompExisting(GetNode<OptionButton>("CustomDialog/Form/FamilyOpt").Selected);
    }

    /// <summary>
    /// Out-of-range indexes map to the "other" family. For example, with 5 families, index 5 (the
    /// "other" item) or -1 returns OtherFamilyId.
    /// </summary>
    private static string FamilyFromIndex(int i)
    {
        var families = Referentiel.Current.Families;
        return i >= 0 && i < families.Count ? families[i].Id : Referentiel.OtherFamilyId;
    }

    /// <summary>
    /// The inverse of FamilyFromIndex. An id not found among the families returns Families.Count,
    /// which is the "other" item.
    /// </summary>
    private static int FamilyIndex(string familyId)
    {
        int index = Referentiel.Current.Families.FindIndex(f => f.Id == familyId);
        return index < 0 ? Referentiel.Current.Families.Count : index;
    }

    /// <summary>
    /// Item 0 stands for a new competence. The rest are the bank's competence names for the chosen
    /// family, and the selection is reset to item 0.
    /// </summary>
    private void PopulateCompExisting(int familyIdx)
    {
        var opt = GetNode<OptionButton>("CustomDialog/Form/CompExisting");
        opt.Clear();
        opt.AddItem("Nouvelle compétence…");
        foreach (var name in AppState.Instance.Bank.CompetenceNames(FamilyFromIndex(familyIdx)))
            opt.AddItem(name);
        opt.Selected = 0;
        OnCompExistingSelected(0);
    }

    private void OnCompExistingSelected(long idx)
    {
        var opt = GetNode<OptionButton>("CustomDialog/Form/CompExisting");
        var compName = GetNode<LineEdit>("CustomDialog/Form/CompName");
        // Item 0, or no selection, unlocks and clears the free-text name field.
        if (idx <= 0)
        {
            compName.Editable = true;
            compName.Text = "";
            return;
        }

        // An existing competence is picked, so its name is copied into the field and locked.
        compName.Text = opt.GetItemText((int)idx);
        compName.Editable = false;
    }

    /// <summary>
    /// These indexes must match the order of the tabs inside %BankTabs.
    /// </summary>
    private static int TabIndexFor(SectionType s) => s switch
    {
        SectionType.Introduction => 0,
        SectionType.Competence => 1,
        SectionType.Conclusion => 2,
        _ => 3,
    };

    /// <summary>Bascule l'onglet banque sur la section donnée et, pour une compétence, sur sa famille — pour retrouver la question qu'on vient de créer ou de modifier.</summary>
    private void ShowInBank(SectionType section, string family)
    {
        // The search is cleared because a search ignores the family filter, and the bank would not
        // show the chosen family while one is active.
        if (section == SectionType.Competence && !string.IsNullOrEmpty(family))
        {
            _familyFilter = family;
            _search.Text = "";
            FillCompetences();
        }
        GetNode<TabContainer>("%BankTabs").CurrentTab = TabIndexFor(section);
    }

    private void OnCustomConfirmed()
    {
        // Blank text (after trimming) creates or updates nothing.
        string qText = GetNode<TextEdit>("CustomDialog/Form/QText").Text.Trim();
        if (string.IsNullOrEmpty(qText)) return;

        int sectionIdx = GetNode<OptionButton>("CustomDialog/Form/SectionOpt").Selected;
        int compFamilyIdx = GetNode<OptionButton>("CustomDialog/Form/FamilyOpt").Selected;

        // The inverse of the mapping in PrefillCustomForm. Index 3, or any other value, gives
        // Personnalisee.
        SectionType section = sectionIdx switch
        {
            0 => SectionType.Introduction,
            1 => SectionType.Competence,
            2 => SectionType.Conclusion,
            _ => SectionType.Personnalisee,
        };

        var comp = CompetenceType.Aucune;
        string compName = "";
        string family = "";
        if (section == SectionType.Competence)
        {
            // Questions added to the competence section are always stored as SavoirFaire.
            comp = CompetenceType.SavoirFaire;
            family = FamilyFromIndex(compFamilyIdx);
            var existing = GetNode<OptionButton>("CustomDialog/Form/CompExisting");
            // A name picked from the existing list takes precedence over free text. A name that is
            // still blank becomes "Autre".
            compName = existing.Selected > 0
                ? existing.GetItemText(existing.Selected)
                : GetNode<LineEdit>("CustomDialog/Form/CompName").Text.Trim();
            if (string.IsNullOrEmpty(compName)) compName = "Autre";
        }

        // In edit mode the id is copied first, so a dialog reopened before the answer arrives
        // cannot redirect the update.
        if (!string.IsNullOrEmpty(_editingId))
        {
            string editId = _editingId;
            ApiClient.Instance.UpdateQuestion(editId, qText, (int)section, (int)comp, compName, family,
                ok =>
                {
                    // The local update runs whatever the server answered and even if the builder
                    // is gone. Only showing the result needs the node.
                    AppState.Instance.UpdateQuestionLocal(editId, qText, section, comp, compName, family);
                    if (!GodotObject.IsInstanceValid(this)) return;
                    ShowInBank(section, family);
                    _status.Text = ok
                        ? "Question modifiée — " + Question.SectionLabel(section)
                        : "Modifiée localement (serveur ?).";
                });
            return;
        }

        // In create mode the question is built inside the callback and marked custom. It receives
        // the server's id only when the call succeeded and returned a non-empty id.
        ApiClient.Instance.CreateQuestion(qText, (int)section, (int)comp, compName, family, (ok, id) =>
        {
            var q = new Question(qText, section, comp, compName, true)
            {
                Family = family,
            };
            if (ok && !string.IsNullOrEmpty(id)) q.Id = id;
            // The question is added locally even when the server failed. BuildBank then shows the
            // new row and ShowInBank switches to its tab.
            AppState.Instance.AddCustomQuestion(q);
            if (!GodotObject.IsInstanceValid(this)) return;
            BuildBank();
            ShowInBank(section, family);
            _status.Text = ok
                ? "Question ajoutée et enregistrée — " + Question.SectionLabel(section)
                : "Question ajoutée (non enregistrée — serveur ?).";
        });
    }

    // Export local + synthèse Word 

    private void ConfigureSaveDialog()
    {
        // A native save dialog on the real filesystem, offering Word or RTF.
        _saveDialog.Access = FileDialog.AccessEnum.Filesystem;
        _saveDialog.FileMode = FileDialog.FileModeEnum.SaveFile;
        _saveDialog.UseNativeDialog = true;
        _saveDialog.Title = "Exporter le canevas";
        _saveDialog.Filters = new[] { "*.docx ; Document Word", "*.rtf ; Document RTF" };

        // « Documents » si le système l'expose.
        string docs = OS.GetSystemDir(OS.SystemDir.Documents, true);
        // Starts in the user's Documents folder when the system provides one.
        if (!string.IsNullOrEmpty(docs)) _saveDialog.CurrentDir = docs;
        _saveDialog.CurrentFile = "Canevas_entrevue.docx";

        _saveDialog.FileSelected += OnSavePathSelected;
    }

    private void OnSavePathSelected(string path)
    {
        // The extension is checked on a lower-cased copy, so the file is still written under the
        // path exactly as chosen.
        var lower = path.ToLower();
        try
        {
            if (lower.EndsWith(".rtf"))
            {
                // RTF is written as text. If the file cannot be opened, the method stops before
                // the success message.
                using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
                if (file == null) { _status.Text = "Échec de l'export."; return; }
                file.StoreString(CanvasExporter.ToRtf(Model));
                file.Close();
            }
            else
            {
                // Any path not ending in .rtf is exported as Word, with .docx appended if it is
                // missing. For example, "bilan.txt" becomes "bilan.txt.docx".
                if (!lower.EndsWith(".docx")) path += ".docx";
                ExportDocx(path);
            }

            // GetFile keeps only the file name for the status message.
            _status.Text = "Canevas exporté : " + path.GetFile();
        }
        catch (Exception err)
        {
            // Exceptions from the exporters or from writing the file end up here as a status
            // message.
            _status.Text = "Échec de l'export : " + err.Message;
        }
    }

    /// <summary>Gabarit officiel rempli ; repli sur une génération autonome s'il est absent ou illisible.</summary>
    private void ExportDocx(string path)
    {
        byte[] bytes = null;
        byte[] template = FileAccess.FileExists(DocxTemplatePath)
            ? FileAccess.GetFileAsBytes(DocxTemplatePath) : null;
        if (template != null && template.Length > 0)
        {
            // A template that fails to merge only triggers a warning, and bytes stays null.
            try { bytes = TemplateDocxExporter.Render(Model, template); }
            catch (Exception err)
            {
                GD.PushWarning("Fusion gabarit impossible, repli sur génération autonome : " + err.Message);
            }
        }
        else GD.PushWarning("Gabarit Word introuvable (" + DocxTemplatePath
            + "), repli sur génération autonome.");

        // If no template output exists, a document is generated from the model alone.
        bytes ??= TemplateDocxExporter.RenderBlank(Model);
        // System.IO is used here because the native dialog returns an operating-system path.
        System.IO.File.WriteAllBytes(path, bytes);
    }

    // Style

    private void StyleActions()
    {
        // An icon glyph and three spaces are prepended to each button's existing text from the
        // scene.
        foreach (var (path, icon) in new (string, string)[]
        {
            ("%ResetBtn", Icons.Add), ("%LoadBtn", Icons.Open), ("%SaveBtn", Icons.Save),
            ("%ExportBtn", Icons.Export), ("%CustomBtn", Icons.Add), ("%RemoveLogoBtn", Icons.Delete),
        })
        {
            var b = GetNode<Button>(path);
            b.Text = icon + "   " + b.Text;
            b.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        }
        // Gives the preview card its flat card background.
        var card = ThemeFactory.Flat(ThemeFactory.Card, ThemeFactory.Card, 0, 0, 18, 12);
        GetNode<PanelContainer>("%PreviewCard").AddThemeStyleboxOverride("panel", card);
    }

    /// <summary>
    /// Uses the same confirmation pattern as OnNewCandidate. The reset runs at once only when
    /// nothing is unsaved.
    /// </summary>
    private void OnReset()
    {
        if (!AppState.Instance.HasUnsavedChanges)
        {
            ResetNow();
            return;
        }
        var confirm = new ConfirmationDialog
        {
            Title = "Nouveau canevas",
            DialogText = "Le canevas actuel a des modifications non enregistrées. Elles seront perdues si vous continuez.",
            OkButtonText = "Continuer",
            CancelButtonText = "Annuler",
        };
        AddChild(confirm);
        confirm.Confirmed += ResetNow;
        confirm.Confirmed += confirm.QueueFree;
        confirm.Canceled += confirm.QueueFree;
        confirm.PopupCentered();
    }

    /// <summary>
    /// Once AppState holds a new canvas, the header, logo and bank checkboxes are reloaded from it.
    /// </summary>
    private void ResetNow()
    {
        AppState.Instance.ResetCanvas();
        RefreshHeaderValues();
        RefreshLogoDisplay();
        BuildBank();
        _status.Text = "Nouveau canevas : choisissez les questions dans la banque.";
    }

    private void ConfigureLogoDialog()
    {
        _logoDialog.Access = FileDialog.AccessEnum.Filesystem;
        _logoDialog.FileMode = FileDialog.FileModeEnum.OpenFile;
        _logoDialog.UseNativeDialog = true;
        // A native open dialog on the real filesystem, filtered to PNG, JPEG and WebP.
        _logoDialog.Filters = new[] { "*.png, *.jpg, *.jpeg, *.webp ; Images" };

        string pictures = OS.GetSystemDir(OS.SystemDir.Pictures, true);
        if (!string.IsNullOrEmpty(pictures))
            _logoDialog.CurrentDir = pictures;
        _logoDialog.FileSelected += OnLogoSelected;
    }

    private void OnLogoSelected(string path)
    {
        // An unreadable file leaves the current logo untouched.
        var img = Image.LoadFromFile(path);
        if (img == null)
        {
            _status.Text = "Image illisible ou format non supporté.";
            return;
        }
        // Images wider than 600 px are scaled down in proportion. For example, 1200×300 becomes
        // 600×150, and a 6000×4 strip would round to height 0, so it is kept at 1.
        if (img.GetWidth() > 600)
        {
            int h = (int)Math.Round(img.GetHeight() * 600.0 / img.GetWidth());
            img.Resize(600, Math.Max(1, h), Image.Interpolation.Bilinear);
        }

        // Whatever the source format, the logo is stored as PNG in base64, with the size after
        // resizing.
        byte[] png = img.SavePngToBuffer();
        Model.LogoBase64 = Convert.ToBase64String(png);
        Model.LogoWidth = img.GetWidth();
        Model.LogoHeight = img.GetHeight();
        RefreshLogoDisplay();
        AppState.Instance.NotifyCanvasChanged();
        _status.Text = "Logo ajouté.";
    }

    private void OnRemoveLogo()
    {
        // An empty string and zero sizes mean "no logo", and RefreshLogoDisplay and the rest of
        // the code treat it that way.
        Model.LogoBase64 = "";
        Model.LogoWidth = 0;
        Model.LogoHeight = 0;
        RefreshLogoDisplay();
        AppState.Instance.NotifyCanvasChanged();
        _status.Text = "Logo retiré.";
    }

    private void RefreshLogoDisplay()
    {
        var rect = GetNode<TextureRect>("%LogoPreview");
        // No logo stored means no texture.
        if (string.IsNullOrEmpty(Model.LogoBase64))
        {
            rect.Texture = null;
            return;
        }

        var img = new Image();
        // The stored logo is decoded as PNG. If decoding fails, no texture is shown.
        if (img.LoadPngFromBuffer(Convert.FromBase64String(Model.LogoBase64)) == Error.Ok)
            rect.Texture = ImageTexture.CreateFromImage(img);
        else
            rect.Texture = null;
    }

    private string DeriveTitle()
    {
        // Picks the first title available: canvas name, then candidate (with the job title after a
        // dash when set), then company, then a default. For example, with no canvas name,
        // candidate "X" and job "Analyste" give "X – Analyste".
        if (!string.IsNullOrWhiteSpace(Model.CanvasName))
            return Model.CanvasName.Trim();
        if (!string.IsNullOrWhiteSpace(Model.CandidateName))
        {
            return !string.IsNullOrWhiteSpace(Model.JobTitle)
                ? Model.CandidateName.Trim() + " – " + Model.JobTitle.Trim()
                : Model.CandidateName.Trim();
        }
        if (!string.IsNullOrWhiteSpace(Model.CompanyName))
            return Model.CompanyName.Trim();
        return "Canevas sans titre";
    }

    private void OnSave()
    {
        _status.Text = "Enregistrement…";
        // The title, the JSON, the revision and the model reference are all taken before the
        // request. Edits made during the request therefore do not change what gets recorded as
        // saved.
        string title = DeriveTitle();
        string data = Model.ToJson();
        int revision = AppState.Instance.CanvasRevision;
        var sent = Model;
        // Sends the current canvas id along with the title and data. The callback receives an id
        // from the server.
        ApiClient.Instance.SaveCanvas(AppState.Instance.CurrentCanvasId, title, data, (ok, id) =>
        {
            // The saved state is recorded even if the builder is gone by the time the callback
            // runs; only the status update depends on the node still being valid. A canvas reset,
            // loaded or replaced meanwhile is another document and keeps its own id and draft.
            if (ok && AppState.Instance.Canvas == sent)
                AppState.Instance.MarkCanvasSaved(id, revision);
            if (!GodotObject.IsInstanceValid(this)) return;
            _status.Text = ok ? "Canevas enregistré : " + title
                              : "Échec de l'enregistrement (serveur ou session ?).";
        });
    }

    /// <summary>
    /// The list is fetched before the dialog opens, and the dialog also opens when the list is
    /// empty.
    /// </summary>
    private void OnOpenLoad()
    {
        _status.Text = "Chargement de la liste…";
        ApiClient.Instance.ListCanvases((ok, items) =>
        {
            if (!GodotObject.IsInstanceValid(this)) return;

            // The rows and the ids are cleared together so they stay aligned, even when the
            // request fails.
            _loadList.Clear();
            _loadedIds.Clear();
            if (!ok)
            {
                _status.Text = "Impossible de récupérer la liste (serveur ou session ?).";
                return;
            }

            foreach (var entry in items)
            {
                var dict = entry.AsGodotDictionary();
                string id = dict.ContainsKey("id") ? dict["id"].AsString() : "";
                string title = dict.ContainsKey("title") ? dict["title"].AsString() : "(sans titre)";
                // Entries without an id are skipped and add neither a row nor an id, which keeps
                // both lists aligned. A missing title is shown as "(sans titre)".
                if (string.IsNullOrEmpty(id)) continue;
                _loadedIds.Add(id);
                _loadList.AddItem(title);
            }

            _status.Text = _loadedIds.Count == 0 ? "Aucun canevas enregistré." : "";
            _loadDialog.PopupCentered();
        });
    }

    private void OnOpenRename()
    {
        var selected = _loadList.GetSelectedItems();
        if (selected.Length == 0) { _status.Text = "Sélectionnez d'abord un canevas."; return; }
        // Only the first selected row is used. It is checked against _loadedIds before the id is
        // read.
        int i = selected[0];
        if (i < 0 || i >= _loadedIds.Count) return;

        _renameIndex = i;
        _renameId = _loadedIds[i];
        // The field is prefilled with the title currently displayed in the list.
        _renameField.Text = _loadList.GetItemText(i);
        _renameDialog.PopupCentered();
    }

    private void OnRenameConfirm()
    {
        string title = _renameField.Text.Trim();
        // A blank title, or a rename that was never opened, sends nothing.
        if (string.IsNullOrEmpty(title) || _renameIndex < 0) return;

        string id = _renameId;
        // The id is copied now because _renameId can change before the server answers.
        ApiClient.Instance.RenameCanvas(id, title, ok =>
        {
            if (!GodotObject.IsInstanceValid(this)) return;
            // The list may have been cleared, refilled or shortened by a delete while the rename
            // was in flight, so the row is looked up again by its id.
            int idx = _loadedIds.IndexOf(id);
            if (ok && idx >= 0 && idx < _loadList.ItemCount)
            {
                // Only the displayed title changes. The canvas content is not reloaded.
                _loadList.SetItemText(idx, title);
                _status.Text = "Canevas renommé.";
                return;
            }
            _status.Text = "Échec du renommage.";
        });
    }

    private void OnDeleteSelectedCanvas()
    {
        var selected = _loadList.GetSelectedItems();
        if (selected.Length == 0) return;

        // There is no confirmation step here. The first selected row is deleted once the server
        // agrees.
        int idx = selected[0];
        if (idx < 0 || idx >= _loadedIds.Count) return;
        string id = _loadedIds[idx];

        // On success AppState forgets the id even if the builder is gone. Only the list update
        // needs the node.
        ApiClient.Instance.DeleteCanvas(id, ok =>
        {
            if (ok)
                AppState.Instance.ForgetCanvasId(id);
            if (!GodotObject.IsInstanceValid(this)) return;

            if (!ok)
            {
                _status.Text = "Échec de la suppression du canevas.";
                return;
            }
            // The row is looked up by id, as other deletes or a reload may have moved it while
            // the request was in flight. The list row and _loadedIds are removed at the same
            // index so that row i keeps matching id i.
            idx = _loadedIds.IndexOf(id);
            if (idx >= 0)
            {
                _loadList.RemoveItem(idx);
                _loadedIds.RemoveAt(idx);
            }
            _status.Text = "Canevas supprimé.";
        });
    }

    private void OnLoadConfirmed()
    {
        var selected = _loadList.GetSelectedItems();
        if (selected.Length == 0) return;
        int i = selected[0];
        if (i < 0 || i >= _loadedIds.Count) return;

        string id = _loadedIds[i];
        _status.Text = "Chargement…";
        ApiClient.Instance.LoadCanvas(id, (ok, dict) =>
        {
            if (!GodotObject.IsInstanceValid(this)) return;
            if (!ok) { _status.Text = "Échec du chargement."; return; }
            // A missing "data" or "title" key is read as an empty string.
            string data = dict.ContainsKey("data") ? dict["data"].AsString() : "";
            string title = dict.ContainsKey("title") ? dict["title"].AsString() : "";
            var loaded = InterviewCanvas.FromJson(data);
            // A non-blank title from the server overrides the canvas name stored inside the data.
            if (!string.IsNullOrWhiteSpace(title)) loaded.CanvasName = title;
            // The loaded canvas becomes the current one under the server id. Then the header, logo
            // and bank are refreshed, because Model now points to it.
            AppState.Instance.ReplaceCanvas(loaded, id);
            RefreshHeaderValues();
            RefreshLogoDisplay();
            BuildBank();
            _status.Text = "Canevas chargé : " + title;
        });
    }

    private static void ClearChildren(Node n)
    {
        // Each child is detached at once so the container can be refilled in the same frame.
        // QueueFree deletes it later.
        foreach (var child in n.GetChildren())
        {
            n.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Blank or whitespace-only values appear as an em dash in the preview table.
    /// </summary>
    private static string Or(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

    /// <summary>Échappe les crochets pour le BBCode (sinon un texte entre crochets serait interprété comme une balise).</summary>
    private static string BB(string s) => string.IsNullOrEmpty(s) ? string.Empty : s.Replace("[", "[lb]");
}
