/*
 * A Godot page lists shared HR guides fetched from the server, shows the selected one read-only
 * and lets editors create, edit, reorder, delete and illustrate them. _Ready builds every control
 * first, then LoadGuides replaces the list from the server, selects a guide, reopens any pending
 * draft and finally calls ApplyRights to show or hide editor-only controls. Editing works on the
 * static Draft, which also records the version the edit started from. Save sends that version with
 * updates, and a 409 reply sends control to OnConflict, which fetches the list again and lets the
 * user decide. The image bar and the text editor update each other, and the _syncingImageBar flag
 * keeps those updates from looping.
 */
using System;
using System.Linq;
using Canevas.Guides;
using Canevas.Ui;
using Godot;

public partial class Conseils : Control
{
    // Dernier guide sélectionné, retrouvé au retour sur la page (en mémoire seulement).
    private static string _lastSelectedId;

    /// <summary>
    /// Starts as a fresh instance so that ApplyRights, which BuildLayout calls before any server
    /// reply, has a list to read. Each successful load replaces it as a whole.
    /// </summary>
    private GuideList _guides = new();
    /// <summary>
    /// Points to an entry of the current _guides.Guides list. After a reload, LoadGuides finds the
    /// guide again by Id, so this field then points into the new list.
    /// </summary>
    private GuideInfo _selected;
    /// <summary>
    /// True from OpenEditor until CloseEditor. While it is set, ApplyRights dims the list and hides
    /// the editor actions, and the reader skips re-rendering when resized.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// SetBusy sets this during a save or image upload, and Move sets it directly while a reorder
    /// request is pending. Move and Save return at once while it is true.
    /// </summary>
    private bool _busy;

    // Vue
    private ItemList _list;
    private HBoxContainer _listActions;
    private Button _newBtn;
    private Button _deletedBtn;
    private Button _upBtn;
    private Button _downBtn;
    private Label _status;
    private VBoxContainer _reader;
    private Label _title;
    private Label _meta;
    private HBoxContainer _readerActions;
    private RichTextLabel _content;
    private Button _retryBtn;

    // Édition
    private VBoxContainer _editor;
    private LineEdit _titleEdit;
    private TextEdit _textEdit;
    private RichTextLabel _preview;
    private Timer _previewTimer;
    private Button _saveBtn;
    private Button _cancelBtn;
    private Button _imageBtn;
    private Label _editorStatus;
    private FileDialog _imageDialog;

    // Réglage d'une image (voir GuideImageMarkup). _imageLine = -1 : aucune image à régler,
    // le panneau de la barre est masqué.
    private HFlowContainer _imageBar;
    private PanelContainer _imagePanel;
    /// <summary>
    /// Holds the TextEdit line index that RefreshImageBar found; EditImage and MoveImage act on
    /// that line.
    /// </summary>
    private int _imageLine = -1;
    /// <summary>
    /// BuildImageBar adds one toggle button for each of the three alignments. RefreshImageBar uses
    /// the map to press the button that matches the parsed image without firing its handler.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<ImageAlign, Button> _alignButtons = new();
    /// <summary>
    /// True while RefreshImageBar writes values into the bar controls, or while EditImage rewrites
    /// the line. The control handlers then skip EditImage, and text or caret signals skip
    /// RefreshImageBar, so neither side feeds back into the other.
    /// </summary>
    private bool _syncingImageBar;

    // Ramener l'image attrapée au clic dans la zone visible n'est possible qu'après le relâchement de la souris.
    private bool _revealCaretAfterClick;
    private SpinBox _imageWidth;
    private Button _naturalSize;
    private CheckBox _captionBox;
    private CheckBox _besideBox;
    private LineEdit _imageAlt;

    // Même instance d'un onglet à l'autre : le brouillon en cours survit à un changement d'onglet.
    // Il garde l'état vu au moment d'éditer (version incluse) pour repartir d'une base connue.
    private static Draft _draft;

    /// <summary>
    /// A snapshot of what the user is editing. KeepDraft updates Title and Content on every
    /// keystroke, so RestoreDraftIfAny can reopen the editor with the latest text.
    /// </summary>
    private sealed class Draft
    {
        public string UserId;
        public string GuideId; // null = nouveau guide
        /// <summary>
        /// Sent with every update so the server can refuse to overwrite a newer version with a 409.
        /// It is 0 for a new guide. When the user keeps their version after a conflict, it is
        /// replaced by the server's current version.
        /// </summary>
        public int BaseVersion;
        public string Title;
        public string Content;
    }

    /// <summary>
    /// BuildLayout must come first: the LoadGuides callback writes into the list, labels and
    /// buttons that BuildLayout creates.
    /// </summary>
    public override void _Ready()
    {
        BuildLayout();
        LoadGuides(_lastSelectedId);
    }

    /// <summary>
    /// The mouse button state is checked every frame while _revealCaretAfterClick is set, so the
    /// caret scroll waits until the click has ended.
    /// </summary>
    public override void _Process(double delta)
    {
        // Au relâché du bouton de la souris, ramène le caret dans la vue.
        if (_revealCaretAfterClick && !Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _revealCaretAfterClick = false;
            _textEdit.AdjustViewportToCaret();
        }
    }

    // ---------------------------------------------------------------------
    // Maquette
    // ---------------------------------------------------------------------

    private void BuildLayout()
    {
        // The root container fills the whole control. It stacks the page header above the split
        // between the guide list and the main area.
        var root = new VBoxContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 16);
        AddChild(root);

        // Passing null starts a new guide: StartEditing creates a draft with no GuideId and base
        // version 0.
        _newBtn = UiKit.Button(Icons.Add, "Nouveau guide", "PrimaryButton", () => StartEditing(null));
        _newBtn.TooltipText = "Créer un guide, visible par tous les utilisateurs.";
        // The dialog calls back with the id of the restored guide. The page then reloads and
        // selects that guide.
        _deletedBtn = UiKit.Button(Icons.History, "Guides supprimés…", "GhostButton",
            () => DeletedGuidesDialog.Open(this, id => LoadGuides(id, "Guide restauré.")));
        root.AddChild(UiKit.PageHeader(
            "Conseils et astuces",
            "Guides RH : conduite d'entrevue, aspects juridiques et bonnes pratiques.",
            _deletedBtn, _newBtn));

        // The split starts with the list column 250 pixels wide.
        var split = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill, SplitOffsets = new[] { 250 } };
        root.AddChild(split);

        // Colonne des titres, dans l'ordre choisi par les éditeurs.
        var listColumn = new VBoxContainer { CustomMinimumSize = new Vector2(220, 0) };
        listColumn.AddThemeConstantOverride("separation", 8);
        _list = new ItemList { SizeFlagsVertical = SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("v_separation", 10);
        // The list index is used directly as an index into _guides.Guides. This works because
        // LoadGuides adds the items in the same order as that list.
        _list.ItemSelected += index => Select(_guides.Guides[(int)index]);
        listColumn.AddChild(_list);

        _listActions = new HBoxContainer();
        _listActions.AddThemeConstantOverride("separation", 4);
        _listActions.AddChild(new Label { Text = "Ordre", ThemeTypeVariation = "CaptionLabel", SizeFlagsHorizontal = SizeFlags.ExpandFill });
        _upBtn = UiKit.IconButton(Icons.Up, "Monter le guide choisi", () => Move(-1));
        _downBtn = UiKit.IconButton(Icons.Down, "Descendre le guide choisi", () => Move(1));
        _listActions.AddChild(_upBtn);
        _listActions.AddChild(_downBtn);
        listColumn.AddChild(_listActions);

        _status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, ThemeTypeVariation = "CaptionLabel" };
        listColumn.AddChild(_status);
        // Retrying keeps the current selection when there is one. With _selected null, the reload
        // falls back to the first guide.
        _retryBtn = UiKit.Button(Icons.Refresh, "Réessayer", null, () => LoadGuides(_selected?.Id));
        _retryBtn.Visible = false;
        listColumn.AddChild(_retryBtn);
        split.AddChild(listColumn);

        // Zone principale : lecture ou édition du guide choisi.
        var main = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var pad = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            pad.AddThemeConstantOverride("margin_" + side, 12);
        main.AddChild(pad);
        split.AddChild(main);

        // The reader and the editor share one padded area, and only one is visible at a time.
        // OpenEditor and CloseEditor switch between them.
        _reader = BuildReader();
        _editor = BuildEditor();
        _editor.Visible = false;
        pad.AddChild(_reader);
        pad.AddChild(_editor);

        // At this point _guides is still the empty initial instance. The real rights are applied
        // again after every load.
        ApplyRights();
    }

    private VBoxContainer BuildReader()
    {
        var reader = new VBoxContainer();
        reader.AddThemeConstantOverride("separation", 6);

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 8);
        var titleColumn = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        titleColumn.AddThemeConstantOverride("separation", 2);
        _title = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, ThemeTypeVariation = "HeadingLabel" };
        _title.AddThemeFontSizeOverride("font_size", 22);
        titleColumn.AddChild(_title);
        _meta = new Label { ThemeTypeVariation = "CaptionLabel" };
        titleColumn.AddChild(_meta);
        head.AddChild(titleColumn);

        _readerActions = new HBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkBegin };
        _readerActions.AddThemeConstantOverride("separation", 6);
        // The button exists before anything is selected, so the handler checks for a selected
        // guide itself.
        var edit = UiKit.Button(Icons.Edit, "Modifier", null, () => { if (_selected != null) StartEditing(_selected); });
        var history = UiKit.Button(Icons.History, "Historique…", "GhostButton",
            () => { if (_selected != null) GuideHistoryDialog.Open(this, _selected, () => LoadGuides(_selected.Id, "Version restaurée.")); });
        var delete = UiKit.IconButton(Icons.Delete, "Supprimer ce guide (restaurable)", ConfirmDelete);
        delete.AddThemeColorOverride("font_color", ThemeFactory.Danger);
        delete.AddThemeColorOverride("font_hover_color", ThemeFactory.Danger);
        _readerActions.AddChild(history);
        _readerActions.AddChild(edit);
        _readerActions.AddChild(delete);
        head.AddChild(_readerActions);
        reader.AddChild(head);

        reader.AddChild(new HSeparator());
        _content = GuideView.Create();
        // Re-renders the selected guide whenever the reader changes size. This is skipped while
        // editing, since the reader is hidden then.
        _content.Resized += () => { if (_selected != null && !_editing) GuideView.Render(_content, _selected.Content); };
        reader.AddChild(_content);
        return reader;
    }

    private VBoxContainer BuildEditor()
    {
        var editor = new VBoxContainer();
        editor.AddThemeConstantOverride("separation", 8);

        var banner = new PanelContainer();
        banner.AddThemeStyleboxOverride("panel",
            ThemeFactory.Flat(ThemeFactory.Editor, ThemeFactory.Editor, 8, 0, 14, 10));
        var bannerText = new Label
        {
            Text = Icons.Edit + "   Mode édition : l'enregistrement modifie ce guide pour tous les utilisateurs. "
                 + "Chaque version reste dans l'historique.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        bannerText.AddThemeColorOverride("font_color", ThemeFactory.White);
        banner.AddChild(bannerText);
        editor.AddChild(banner);

        var titleColumn = new VBoxContainer();
        titleColumn.AddThemeConstantOverride("separation", 4);
        titleColumn.AddChild(new Label { Text = "Titre du guide", ThemeTypeVariation = "CaptionLabel" });
        _titleEdit = new LineEdit { SizeFlagsHorizontal = SizeFlags.ExpandFill, MaxLength = 120, PlaceholderText = "Ex. : Accueil d'un nouvel employé" };
        // Every change to the title is copied into the draft at once, so switching tabs does not
        // lose it.
        _titleEdit.TextChanged += _ => KeepDraft();
        titleColumn.AddChild(_titleEdit);
        editor.AddChild(titleColumn);

        var toolbarFrame = new PanelContainer { ThemeTypeVariation = "SubtlePanel" };
        toolbarFrame.AddThemeStyleboxOverride("panel",
            ThemeFactory.Flat(ThemeFactory.SurfaceAlt, ThemeFactory.SurfaceAlt, 8, 0, 6, 4));
        toolbarFrame.AddChild(BuildToolbar());
        editor.AddChild(toolbarFrame);

        var panes = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };

        var textColumn = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        textColumn.AddChild(Small("Texte (mise en forme simple, voir les boutons)"));
        _textEdit = new TextEdit
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            WrapMode = TextEdit.LineWrappingMode.Boundary,
            PlaceholderText = "## Un titre de section\n\nUn paragraphe. **Gras**, *italique*.\n\n- Un point\n- Un autre point",
        };
        // Each change to the text updates the draft and restarts the preview timer.
        _textEdit.TextChanged += () =>
        {
            KeepDraft();
            _previewTimer.Start(-1); // relance le minuteur : l'aperçu suit la frappe, sans à-coups
        };
        _textEdit.TextChanged += RefreshImageBar; // texte remplacé par la barre d'outils
        _textEdit.CaretChanged += RefreshImageBar; // déplacement, glisser-déposer de l'image…
        textColumn.AddChild(_textEdit);
        panes.AddChild(textColumn);

        var previewColumn = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        previewColumn.AddChild(Small("Aperçu (tel que les utilisateurs le verront)"));
        _preview = GuideView.Create();
        previewColumn.AddChild(_preview);
        panes.AddChild(previewColumn);
        editor.AddChild(panes);

        _imageBar = BuildImageBar();
        // The panel stays hidden until RefreshImageBar finds the caret on a line that parses as an
        // image.
        _imagePanel = new PanelContainer { Visible = false };
        _imagePanel.AddThemeStyleboxOverride("panel",
            ThemeFactory.Flat(ThemeFactory.AccentSoft, ThemeFactory.AccentSoft, 8, 0, 10, 8));
        _imageBar.Visible = true; // visibilité portée par le panneau
        _imagePanel.AddChild(_imageBar);
        editor.AddChild(_imagePanel);

        // A one-shot 0.3-second debounce: each change restarts the countdown, so the preview
        // renders only after a 0.3-second pause. For example, typing a key every 0.1 s renders
        // nothing until the typing stops.
        _previewTimer = new Timer { WaitTime = 0.3, OneShot = true };
        _previewTimer.Timeout += () => GuideView.Render(_preview, _textEdit.Text);
        AddChild(_previewTimer);

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        // Save creates or updates the guide. Cancel asks for confirmation only when HasChanges
        // reports edits.
        _saveBtn = UiKit.Button(Icons.Save, "Enregistrer pour tous", "PrimaryButton", Save);
        _cancelBtn = UiKit.Button(null, "Annuler", "GhostButton", ConfirmCancel);
        _editorStatus = new Label
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ThemeTypeVariation = "MutedLabel",
        };
        actions.AddChild(_saveBtn);
        actions.AddChild(_cancelBtn);
        actions.AddChild(_editorStatus);
        editor.AddChild(actions);

        // Opens the system's native file picker on the real filesystem, limited to PNG, JPEG and
        // WebP. The chosen path goes to OnImageChosen.
        _imageDialog = new FileDialog
        {
            Title = "Choisir une image",
            Access = FileDialog.AccessEnum.Filesystem,
            FileMode = FileDialog.FileModeEnum.OpenFile,
            Filters = new[] { "*.png, *.jpg, *.jpeg, *.webp ; Images (PNG, JPEG, WebP)" },
            UseNativeDialog = true,
        };
        _imageDialog.FileSelected += OnImageChosen;
        AddChild(_imageDialog);

        return editor;
    }

    private HFlowContainer BuildToolbar()
    {
        // These toolbar buttons each apply a markup change to the text being edited.
        var bar = new HFlowContainer();
        bar.AddThemeConstantOverride("h_separation", 4);

        // Boutons en ghost : leur mise en forme est visible dès l'aperçu, inutile d'enfermer
        // chaque action dans un bouton au remplissage plein.
        Button Tool(string text, string tooltip, System.Action action)
        {
            // FocusMode None keeps a click from taking focus away from the TextEdit, so its
            // selection is still there when the action reads it.
            var b = new Button
            {
                Text = text, TooltipText = tooltip, FocusMode = FocusModeEnum.None,
                ThemeTypeVariation = "GhostButton", MouseDefaultCursorShape = CursorShape.PointingHand,
            };
            // After each action, focus returns to the TextEdit so typing can continue.
            b.Pressed += () => { action(); _textEdit.GrabFocus(); };
            bar.AddChild(b);
            return b;
        }

        Tool("Titre", "Titre de section (## au début de la ligne)",
            () => StyleLines(LineStyle.Heading2));
        Tool("Sous-titre", "Sous-titre (### au début de la ligne)",
            () => StyleLines(LineStyle.Heading3));
        bar.AddChild(new VSeparator());
        Tool(Icons.Bold + "  Gras", "**texte en gras**", () => WrapSelection("**", "texte en gras"));
        Tool(Icons.Italic + "  Italique", "*texte en italique*", () => WrapSelection("*", "texte en italique"));
        bar.AddChild(new VSeparator());
        Tool(Icons.List + "  Liste", "Liste à puces (- au début de chaque ligne)",
            () => StyleLines(LineStyle.Bullet));
        Tool("1.  Liste", "Liste numérotée (1. au début de chaque ligne)",
            () => StyleLines(LineStyle.Numbered));
        Tool(Icons.Info + "  Encadré", "Encadré, astuce ou citation (> au début de la ligne)",
            () => StyleLines(LineStyle.Quote));
        bar.AddChild(new VSeparator());
        Tool(Icons.Link + "  Lien…", "Lien vers un site web ou une adresse courriel",
            () => GuideLinkDialog.Open(this, _textEdit.GetSelectedText(),
                markup => ReplaceSelection(markup)));

        _imageBtn = new Button
        {
            Text = Icons.Image + "  Image…",
            TooltipText = "Insérer une image (PNG, JPEG ou WebP)",
            FocusMode = FocusModeEnum.None,
            ThemeTypeVariation = "GhostButton",
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        // The image button only opens the file dialog; the upload starts in OnImageChosen once a
        // file is picked.
        _imageBtn.Pressed += () => _imageDialog.PopupCentered(new Vector2I(800, 520));
        bar.AddChild(_imageBtn);

        return bar;
    }

    // Barre de réglage de l'image dont le caret est sur une ligne ![](…).

    private HFlowContainer BuildImageBar()
    {
        // The bar is built hidden, but BuildEditor then makes it visible and controls visibility
        // through the surrounding panel.
        var bar = new HFlowContainer { Visible = false };
        bar.AddThemeConstantOverride("h_separation", 4);
        bar.AddThemeConstantOverride("v_separation", 4);

        var label = new Label { Text = Icons.Image + "  Image", SizeFlagsVertical = SizeFlags.ShrinkCenter };
        label.AddThemeFontOverride("font", ThemeFactory.Semibold);
        label.AddThemeColorOverride("font_color", ThemeFactory.AccentText);
        bar.AddChild(label);

        // Taille : largeur visée en pourcentage de la page.
        Button Tool(string text, string tooltip, System.Action action, bool toggle = false)
        {
            // Unlike the toolbar's helper, these buttons do not give focus back to the TextEdit
            // after they act.
            var b = new Button { Text = text, TooltipText = tooltip, FocusMode = FocusModeEnum.None };
            b.ToggleMode = toggle;
            b.Pressed += action;
            bar.AddChild(b);
            return b;
        }
        // Adds one button for each preset pair of label and percentage; each button sets that
        // width on the image.
        foreach (var (text, percent) in GuideImageMarkup.PresetSizes)
            Tool(text, $"{percent} % de la largeur de la page",
                () => EditImage(i => i.WidthPercent = percent));
        _naturalSize = Tool("Taille d'origine", "Taille réelle de l'image (au plus la largeur de la page)",
            () => EditImage(i => i.WidthPercent = null));
        _imageWidth = new SpinBox
        {
            MinValue = GuideImageMarkup.MinWidthPercent, MaxValue = GuideImageMarkup.MaxWidthPercent, Step = 5, Suffix = "%",
            TooltipText = "Largeur précise, en pourcentage de la page",
            CustomMinimumSize = new Vector2(90, 0),
        };
        // The SpinBox applies its value right away. RefreshImageBar sets it with SetValueNoSignal,
        // so loading a line does not rewrite it.
        _imageWidth.ValueChanged += v => EditImage(i => i.WidthPercent = (int)v);
        bar.AddChild(_imageWidth);
        bar.AddChild(new VSeparator());

        // The shared ButtonGroup makes the three alignment toggles exclusive.
        var group = new ButtonGroup();
        foreach (var (align, text) in new[] { (ImageAlign.Left, "Gauche"), (ImageAlign.Center, "Centre"), (ImageAlign.Right, "Droite") })
        {
            var b = Tool(text, "Alignement de l'image (avec « Texte à côté » : côté de l'image)",
                () => EditImage(i => i.Align = align), toggle: true);
            b.ButtonGroup = group;
            // The same style is used for the pressed and hovered-while-pressed states, so the
            // chosen alignment stays highlighted under the mouse.
            var selected = ThemeFactory.Flat(ThemeFactory.AccentSoft, ThemeFactory.Accent, 8, 1, 14, 8);
            b.AddThemeStyleboxOverride("pressed", selected);
            b.AddThemeStyleboxOverride("hover_pressed", selected);
            b.AddThemeColorOverride("font_pressed_color", ThemeFactory.AccentText);
            b.AddThemeColorOverride("font_hover_pressed_color", ThemeFactory.AccentText);
            _alignButtons[align] = b;
        }
        bar.AddChild(new VSeparator());

        _captionBox = new CheckBox { Text = "Légende", TooltipText = "La description s'affiche en italique sous l'image", FocusMode = FocusModeEnum.None };
        _captionBox.Toggled += on => EditImage(i => i.Caption = on);
        bar.AddChild(_captionBox);
        _besideBox = new CheckBox { Text = "Texte à côté", TooltipText = "Le paragraphe qui suit l'image s'affiche à côté d'elle", FocusMode = FocusModeEnum.None };
        _besideBox.Toggled += on => EditImage(i => i.Beside = on);
        bar.AddChild(_besideBox);
        _imageAlt = new LineEdit { PlaceholderText = "Description (infobulle, légende)",
            CustomMinimumSize = new Vector2(220, 0) };
        // Every keystroke in the description rewrites the image line. RefreshImageBar leaves this
        // field alone while it has focus, so the cursor in it does not jump.
        _imageAlt.TextChanged += text => EditImage(i => i.Alt = text);
        bar.AddChild(_imageAlt);
        bar.AddChild(new VSeparator());

        // Moves the image line past the neighbouring block through MoveImage.
        Tool(Icons.Up + "  Monter", "Placer l'image avant le bloc précédent (paragraphe, liste, titre…)",
            () => MoveImage(-1));
        Tool(Icons.Down + "  Descendre", "Placer l'image après le bloc suivant", () => MoveImage(1));
        return bar;
    }

    // Réaffiche la barre quand le caret se pose sur (ou quitte) une ligne d'image.
    private void RefreshImageBar()
    {
        // The null check matters because the TextEdit handlers are connected before _imagePanel is
        // created. The _syncingImageBar check stops re-entry while the line is rewritten.
        if (_imagePanel == null || _syncingImageBar)
            return;
        var line = _textEdit.GetCaretLine();
        // Only the caret's own line is parsed. A selection spanning several lines is judged by the
        // line the caret is on.
        var markup = GuideImageMarkup.TryParse(_textEdit.GetLine(line));
        _imageLine = markup == null ? -1 : line;
        // True only when the panel goes from hidden to visible, so the caret is scrolled back only
        // when the bar appears.
        var opening = markup != null && !_imagePanel.Visible;
        _imagePanel.Visible = markup != null;
        // L'ouverture de la barre décale le texte : le caret est ramené dans la vue une fois la souris relâchée.
        if (opening)
            _revealCaretAfterClick = true;
        if (markup == null)
            return;

        _syncingImageBar = true;
        // An image without a width shows 100 in the SpinBox at half opacity. The natural-size
        // button is disabled because that setting is already in effect.
        _imageWidth.SetValueNoSignal(markup.WidthPercent ?? 100);
        _imageWidth.Modulate = markup.WidthPercent == null ? new Color(1, 1, 1, 0.5f) : Colors.White;
        _naturalSize.Disabled = markup.WidthPercent == null;
        foreach (var (align, button) in _alignButtons)
            button.SetPressedNoSignal(markup.Align == align);
        _captionBox.SetPressedNoSignal(markup.Caption);
        _besideBox.SetPressedNoSignal(markup.Beside);
        // The description is not overwritten while the user is typing in that field.
        if (!_imageAlt.HasFocus())
            _imageAlt.Text = markup.Alt;
        _syncingImageBar = false;
    }

    private void EditImage(System.Action<GuideImageMarkup> change)
    {
        // The stored line can be out of date after edits elsewhere, so its range is checked and
        // the line is parsed again before any change.
        if (_syncingImageBar || _imageLine < 0 || _imageLine >= _textEdit.GetLineCount())
            return;
        var markup = GuideImageMarkup.TryParse(_textEdit.GetLine(_imageLine));
        if (markup == null)
            return;
        // The caller's change is applied to a freshly parsed copy, then the line is rewritten from
        // it with ToMarkdown.
        change(markup);
        // With the flag set, the TextChanged fired by SetLine does not refresh the bar halfway
        // through. The bar is refreshed once at the end instead.
        _syncingImageBar = true;
        _textEdit.BeginComplexOperation(); // un seul Ctrl+Z annule le réglage
        _textEdit.SetLine(_imageLine, markup.ToMarkdown());
        _textEdit.EndComplexOperation();
        _syncingImageBar = false;
        RefreshImageBar();
    }

    private void MoveImage(int direction)
    {
        if (_imageLine < 0)
            return;
        // GuideEditing.MoveImage returns the rewritten text and the image's new line. The text
        // comes back unchanged when the image is already at the start or end of the page.
        var (text, line) = GuideEditing.MoveImage(_textEdit.Text, _imageLine, direction);
        if (text == _textEdit.Text)
            return; // bout de page : rien à déplacer

        // Réécriture en un seul Ctrl+Z, et le caret suit l'image jusqu'à sa nouvelle place.
        _textEdit.BeginComplexOperation();
        // Replacing the whole text by selecting all and inserting inside one complex operation
        // makes the move a single undo step.
        _textEdit.SelectAll();
        _textEdit.InsertTextAtCaret(text);
        _textEdit.EndComplexOperation();
        _textEdit.SetCaretLine(line);
        _textEdit.SetCaretColumn(0);
        _textEdit.CenterViewportToCaret();
        RefreshImageBar();
    }

    /// <summary>
    /// A caption label that trims long text with an ellipsis. The tooltip shows the full text, and
    /// MouseFilter Pass lets the label receive the hover that the tooltip needs.
    /// </summary>
    private static Label Small(string text)
    {
        return new Label
        {
            Text = text,
            TooltipText = text,
            ThemeTypeVariation = "CaptionLabel",
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = MouseFilterEnum.Pass,
        };
    }

    // ---------------------------------------------------------------------
    // Chargement
    // ---------------------------------------------------------------------

    private void ApplyRights()
    {
        // Editor controls show only when the user has the right and no edit is in progress. The
        // new, deleted, reorder and reader buttons all hide during an edit.
        var canEdit = _guides.CanEdit && !_editing;
        _newBtn.Visible = canEdit;
        _deletedBtn.Visible = canEdit;
        _listActions.Visible = canEdit;
        _readerActions.Visible = canEdit && _selected != null;
        // Pendant l'édition, la liste reste visible, estompée, mais ne réagit plus au clic.
        _list.MouseFilter = _editing ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
        _list.Modulate = _editing ? new Color(1, 1, 1, 0.5f) : Colors.White;

        if (canEdit && _selected != null)
        {
            // Up is disabled on the first guide and Down on the last; a guide not found in the
            // list (index -1) disables both. For example, with three guides and index 2, Up is
            // enabled and Down is disabled.
            var index = _guides.Guides.IndexOf(_selected);
            _upBtn.Disabled = index <= 0;
            _downBtn.Disabled = index < 0 || index >= _guides.Guides.Count - 1;
        }
    }

    /// <summary>
    /// Asynchronous: the list and the selection change only when the server replies. The message
    /// argument is shown in the status line after a successful load.
    /// </summary>
    private void LoadGuides(string selectId, string message = "")
    {
        _status.Text = "Chargement des guides…";
        _retryBtn.Visible = false;
        ApiClient.Instance.ListGuides((code, body) =>
        {
            // The page may have been freed, for instance by a tab change, before the reply
            // arrives. In that case the reply is ignored.
            if (!IsInstanceValid(this))
                return;
            // A non-200 code or a body that does not parse takes the error path. The guides
            // already shown stay on screen.
            var list = code == 200 ? GuideList.FromJson(body) : null;
            if (list == null)
            {
                // A negative code is treated as the server being unreachable. Any other failure
                // shows the server's message, or a default text.
                _status.Text = code < 0
                    ? "Serveur injoignable : les guides n'ont pas pu être chargés."
                    : ApiClient.MessageFrom(body, "Les guides n'ont pas pu être chargés.");
                _retryBtn.Visible = true;
                return;
            }
            _guides = list;
            // Le droit d'édition arrive avec la liste.
            AppState.Instance.SetCanEditGuides(list.CanEdit);

            // The items are rebuilt in the order of list.Guides, which keeps item index and guide
            // index equal for the ItemSelected handler.
            _list.Clear();
            foreach (var guide in list.Guides)
                _list.AddItem(Icons.Guides + "   " + guide.Title);

            _status.Text = message;
            // Falls back to the first guide when selectId is null or no longer exists. An empty
            // list shows the empty state.
            var selected = list.Guides.FirstOrDefault(g => g.Id == selectId) ?? list.Guides.FirstOrDefault();
            if (selected != null)
                Select(selected);
            else
                ShowEmpty();
            // The draft is restored after the selection so an edited existing guide can be
            // selected first. ApplyRights runs last so it sees the final value of _editing.
            RestoreDraftIfAny();
            ApplyRights();
        });
    }

    /// <summary>
    /// Shows the guide in the reader and remembers its id in the static field for the next visit.
    /// </summary>
    private void Select(GuideInfo guide)
    {
        _selected = guide;
        _lastSelectedId = guide.Id;
        var index = _guides.Guides.IndexOf(guide);
        // The list highlight changes only when it differs, which covers selections made from code,
        // such as after a reload.
        if (index >= 0 && (_list.GetSelectedItems().Length == 0 || _list.GetSelectedItems()[0] != index))
            _list.Select(index);
        _title.Text = guide.Title;
        _meta.Text = guide.UpdatedText;
        GuideView.Render(_content, guide.Content);
        ApplyRights();
    }

    /// <summary>
    /// Clears the selection and the reader. _lastSelectedId is left unchanged.
    /// </summary>
    private void ShowEmpty()
    {
        _selected = null;
        _title.Text = "Aucun guide pour l'instant";
        _meta.Text = _guides.CanEdit ? "Cliquez sur « Nouveau guide » pour en créer un." : "";
        _content.Clear();
    }

    /// <summary>
    /// Sends the complete new order of ids. For example, with ids [a, b, c], b selected and delta
    /// -1, the server receives [b, a, c].
    /// </summary>
    private void Move(int delta)
    {
        if (_selected == null || _busy)
            return;
        var ids = _guides.Guides.Select(g => g.Id).ToList();
        var from = ids.IndexOf(_selected.Id);
        var to = from + delta;
        // Moving past either end, or a selection not in the list, changes nothing.
        if (from < 0 || to < 0 || to >= ids.Count)
            return;
        (ids[from], ids[to]) = (ids[to], ids[from]);
        _busy = true;
        ApiClient.Instance.ReorderGuides(ids, (code, body) =>
        {
            if (!IsInstanceValid(this))
                return;
            _busy = false;
            // The reload happens on success and on failure alike, so the list shows whatever order
            // the server kept. A 204 shows no message.
            LoadGuides(_selected.Id, code == 204 ? "" : ApiClient.MessageFrom(body, "Ordre non enregistré (serveur injoignable)."));
        });
    }

    private void ConfirmDelete()
    {
        if (_selected == null)
            return;
        // The guide is captured here so the confirm callback deletes the guide that was clicked,
        // even if the selection changes in the meantime.
        var guide = _selected;
        Confirm(this, "Supprimer le guide",
            "Supprimer « " + guide.Title + " » ? Il disparaîtra pour tous les utilisateurs.\n"
            + "Un éditeur pourra le restaurer, avec son historique (« Guides supprimés… »).",
            "Supprimer", () => ApiClient.Instance.DeleteGuide(guide.Id, (code, body) =>
            {
                if (!IsInstanceValid(this))
                    return;
                // After a delete the reload passes no id, so the first remaining guide is
                // selected.
                LoadGuides(null, code == 204 ? "« " + guide.Title + " » supprimé." : ApiClient.MessageFrom(body, "Suppression impossible (serveur injoignable)."));
            }));
    }

    // ---------------------------------------------------------------------
    // Édition : sauvegarde manuelle, aperçu instantané (aucun appel serveur pendant la saisie)
    // ---------------------------------------------------------------------

    // guide == null : création.
    private void StartEditing(GuideInfo guide)
    {
        // Any earlier draft is replaced. The snapshot stores the current user and the version that
        // Save will send.
        _draft = new Draft
        {
            UserId = AppState.Instance.CurrentUserId,
            GuideId = guide?.Id,
            BaseVersion = guide?.Version ?? 0,
            Title = guide?.Title ?? "",
            Content = guide?.Content ?? "",
        };
        // Opens the editor with an empty status message.
        OpenEditor("");
    }

    private void OpenEditor(string message)
    {
        _editing = true;
        _titleEdit.Text = _draft.Title;
        _textEdit.Text = _draft.Content;
        // Clearing the undo history keeps Ctrl+Z from going back to text that was in the editor
        // before this guide was loaded.
        _textEdit.ClearUndoHistory();
        GuideView.Render(_preview, _draft.Content);
        _editorStatus.Text = message;
        _reader.Visible = false;
        _editor.Visible = true;
        SetBusy(false);
        ApplyRights();
        (_draft.GuideId == null ? (Control)_titleEdit : _textEdit).GrabFocus();
    }

    private void CloseEditor()
    {
        // Dropping the draft here means a later visit will not reopen an edit that was saved,
        // cancelled or abandoned.
        _draft = null;
        _editing = false;
        _busy = false;
        _editor.Visible = false;
        _reader.Visible = true;
        ApplyRights();
    }

    // Changement d'onglet (ou retour sur la page) : le brouillon encore en cours est repris, non enregistré.
    // Le brouillon ne survit pas à une session d'un autre utilisateur ni à un droit retiré.
    private void RestoreDraftIfAny()
    {
        // Does nothing without a draft or while the editor is already open.
        if (_draft == null || _editing)
            return;
        // A draft made by another user, or made while the editing right has since been lost, is
        // discarded without being shown.
        if (_draft.UserId != AppState.Instance.CurrentUserId || !_guides.CanEdit)
        {
            _draft = null;
            return;
        }
        if (_draft.GuideId != null)
        {
            var guide = _guides.Guides.FirstOrDefault(g => g.Id == _draft.GuideId);
            if (guide == null)
            {
                _draft = null; // le guide a été supprimé pendant l'absence
                return;
            }
            // An existing guide is selected first, so the reader shows it again once the editor
            // closes.
            Select(guide);
        }
        OpenEditor("Modification non enregistrée reprise.");
    }

    private void KeepDraft()
    {
        // Only records changes while an edit is in progress.
        if (_draft == null || !_editing)
            return;
        _draft.Title = _titleEdit.Text;
        _draft.Content = _textEdit.Text;
    }

    /// <summary>
    /// For a guide found in the list, it compares the trimmed title and the raw body with the
    /// server copy. When no guide matches the draft's id, any non-blank title or body counts as a
    /// change.
    /// </summary>
    private bool HasChanges()
    {
        if (_draft == null)
            return false;
        var original = _guides.Guides.FirstOrDefault(g => g.Id == _draft.GuideId);
        return original != null
            ? original.Title != _titleEdit.Text.Trim() || original.Content != _textEdit.Text
            : _titleEdit.Text.Trim().Length > 0 || _textEdit.Text.Trim().Length > 0;
    }

    private void ConfirmCancel()
    {
        // Without changes the editor closes at once; otherwise the user must confirm losing them.
        if (!HasChanges())
            CloseEditor();
        else
            Confirm(this, "Annuler les modifications",
                "Vos modifications non enregistrées seront perdues.",
                "Abandonner les modifications", CloseEditor);
    }

    /// <summary>
    /// While busy, Save, Cancel and the image button are disabled, so a second request cannot start
    /// in parallel.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        _saveBtn.Disabled = busy;
        _cancelBtn.Disabled = busy;
        _imageBtn.Disabled = busy;
    }

    /// <summary>
    /// Does nothing while a request is pending or when there is no draft.
    /// </summary>
    private void Save()
    {
        if (_busy || _draft == null)
            return;
        // The title is trimmed and required. The body is sent exactly as typed, empty or not.
        var title = _titleEdit.Text.Trim();
        var content = _textEdit.Text;
        if (title.Length == 0)
        {
            _editorStatus.Text = "Donnez un titre au guide.";
            _titleEdit.GrabFocus();
            return;
        }
        SetBusy(true);
        _editorStatus.Text = "Enregistrement…";
        // A draft without a guide id is a creation; otherwise it is an update checked against
        // BaseVersion.
        if (_draft.GuideId == null)
        {
            ApiClient.Instance.CreateGuide(title, content, (code, body) =>
            {
                if (!IsInstanceValid(this))
                    return;
                if (code == 201)
                {
                    CloseEditor();
                    // IdFrom returns null when the reply has no id, and the reload then selects
                    // the first guide.
                    LoadGuides(IdFrom(body), "Guide créé : il est visible par tous les utilisateurs.");
                }
                else
                    OnSaveFailed(code, body);
            });
            return;
        }

        var guideId = _draft.GuideId;
        // The guide id is copied first because CloseEditor clears the draft before the reload uses
        // it.
        ApiClient.Instance.UpdateGuide(guideId, title, content, _draft.BaseVersion, (code, body) =>
        {
            if (!IsInstanceValid(this))
                return;
            if (code == 200)
            {
                CloseEditor();
                LoadGuides(guideId, "Guide enregistré : il est à jour pour tous les utilisateurs.");
            }
            else if (code == 409)
                OnConflict(guideId, title, content, ApiClient.MessageFrom(body, ""));
            else
                OnSaveFailed(code, body);
        });
    }

    // 403 : le droit d'édition a été retiré entre-temps. Rien n'a été enregistré ;
    // le texte est copié dans le presse-papiers pour ne pas être perdu.
    private void OnSaveFailed(long code, string body)
    {
        // On failure the editor stays open with the text intact, except for a 404, which closes
        // it.
        SetBusy(false);
        if (code == 403)
        {
            // With the right withdrawn, the shared state is updated and the text is saved to the
            // clipboard, but the editor stays open.
            AppState.Instance.SetCanEditGuides(false);
            CopyDraftToClipboard();
            _editorStatus.Text = "Vous n'êtes plus éditeur des guides : rien n'a été enregistré. "
                + "Votre texte a été copié dans le presse-papiers.";
        }
        else if (code == 404)
        {
            // The guide has disappeared, so the text is copied and the page reloads to the first
            // guide.
            CopyDraftToClipboard();
            Inform(this, "Guide supprimé",
                "Ce guide a été supprimé par un autre éditeur pendant que vous travailliez.\n"
                + "Votre texte a été copié dans le presse-papiers ; le guide peut être restauré (« Guides supprimés… »).");
            CloseEditor();
            LoadGuides(null);
        }
        else
            _editorStatus.Text = code < 0
                ? "Serveur injoignable : rien n'a été enregistré. Vos modifications sont conservées ; réessayez."
                : ApiClient.MessageFrom(body, "Enregistrement impossible.");
    }

    /// <summary>
    /// Fetches the list again to compare with the server's current copy before asking the user what
    /// to do.
    /// </summary>
    private void OnConflict(string id, string title, string content, string serverMessage)
    {
        // Le serveur a refusé d'écraser la version d'un autre éditeur. On va la chercher.
        ApiClient.Instance.ListGuides((code, body) =>
        {
            if (!IsInstanceValid(this))
                return;
            // When the list cannot be fetched or the guide is absent, current is null and the case
            // is handled like a 404.
            var current = (code == 200 ? GuideList.FromJson(body) : null)?.Guides.FirstOrDefault(g => g.Id == id);
            // A server copy with the same title and body as ours means our save has already been
            // applied, so the editor closes as if it had succeeded.
            if (current != null && current.Title == title && current.Content == content)
            {
                // Enregistrement identique entre-temps (on vient sans doute de le retenter et le premier
                // a abouti, mais la réponse a été perdue).
                CloseEditor();
                LoadGuides(id, "Guide enregistré : il est à jour pour tous les utilisateurs.");
                return;
            }
            SetBusy(false);
            if (current == null)
            {
                OnSaveFailed(404, "");
                return;
            }
            var dialog = new ConfirmationDialog
            {
                Title = "Guide modifié entre-temps",
                DialogText = (serverMessage.Length > 0 ? serverMessage
                    : "Ce guide a été modifié par " + current.UpdatedBy + " pendant que vous travailliez.")
                    + "\n\n« Garder ma version » enregistre votre texte ; "
                    + "la version de " + current.UpdatedBy + " reste dans l'historique.\n"
                    + "« Voir la nouvelle version » copie votre texte dans le presse-papiers, puis affiche le guide à jour.",
                OkButtonText = "Garder ma version",
                CancelButtonText = "Continuer à modifier",
            };
            // Adds a third button that triggers CustomAction with "reload", next to OK and Cancel.
            dialog.AddButton("Voir la nouvelle version", false, "reload");
            // Keeping our version moves BaseVersion to the server's current version and saves
            // again, so the update is no longer refused as out of date.
            dialog.Confirmed += () => { _draft.BaseVersion = current.Version; Save(); };
            // Choosing the new version copies our text to the clipboard, closes the editor and
            // reloads the same guide.
            dialog.CustomAction += action =>
            {
                if (action != (StringName)"reload")
                    return;
                dialog.Hide();
                CopyDraftToClipboard();
                CloseEditor();
                LoadGuides(id, "Votre texte a été copié dans le presse-papiers.");
            };
            // The dialog is freed as soon as it is hidden, whichever button closed it. Cancel
            // leaves the editor open with the text intact.
            dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
            AddChild(dialog);
            dialog.PopupCentered(new Vector2I(560, 0));
            _editorStatus.Text = "Rien n'a été enregistré : le guide a été modifié par " + current.UpdatedBy + ".";
        });
    }

    private void CopyDraftToClipboard()
    {
        // Copies the title, a blank line and the body, then trims the whole. With an empty title,
        // only the body is copied.
        DisplayServer.ClipboardSet((_titleEdit.Text.Trim() + "\n\n" + _textEdit.Text).Trim());
    }

    /// <summary>
    /// Returns the "id" value of a JSON object reply, or null when the reply is not an object or
    /// has no id. A null body is parsed as an empty string.
    /// </summary>
    private static string IdFrom(string body)
    {
        var json = Json.ParseString(body ?? "");
        return json.VariantType == Variant.Type.Dictionary && json.AsGodotDictionary().ContainsKey("id")
            ? json.AsGodotDictionary()["id"].AsString() : null;
    }

    // ---------------------------------------------------------------------
    // Édition de texte brut, en direct dans le TextEdit
    // ---------------------------------------------------------------------

    private void WrapSelection(string marker, string placeholder)
    {
        // With a selection, the selected text is wrapped. Without one, the placeholder text is
        // inserted between the markers.
        var selected = _textEdit.HasSelection() ? _textEdit.GetSelectedText() : "";
        var inserted = GuideEditing.Wrap(selected, marker, placeholder);
        ReplaceSelection(inserted);
        if (selected.Length == 0) // sans sélection : le texte d'exemple inséré est sélectionné, prêt à être remplacé
        {
            var line = _textEdit.GetCaretLine();
            // After insertion the caret sits after the closing marker, so stepping back by the
            // marker gives the end of the placeholder. This relies on the closing marker following
            // the placeholder directly. For example, inserting "**" with a 13-character
            // placeholder at column 10 puts the caret at 27; the selection then runs from column
            // 12 to 25.
            var caret = _textEdit.GetCaretColumn() - marker.Length;
            _textEdit.Select(line, caret - placeholder.Length, line, caret);
        }
    }

    private void ReplaceSelection(string text)
    {
        // A selection is deleted first, so the inserted text replaces it.
        _textEdit.BeginComplexOperation(); // un Ctrl+Z annule l'insertion entière, pas lettre après lettre
        if (_textEdit.HasSelection())
            _textEdit.DeleteSelection();
        _textEdit.InsertTextAtCaret(text);
        _textEdit.EndComplexOperation();
    }

    private void StyleLines(LineStyle style)
    {
        // The range covers every line touched by the selection, or only the caret line when
        // nothing is selected.
        var start = _textEdit.HasSelection() ? _textEdit.GetSelectionFromLine() : _textEdit.GetCaretLine();
        var end = _textEdit.HasSelection() ? _textEdit.GetSelectionToLine() : start;
        var lines = GuideEditing.ToggleLineStyle(Enumerable.Range(start, end - start + 1).Select(_textEdit.GetLine).ToList(), style);
        _textEdit.BeginComplexOperation();
        for (var i = 0; i < lines.Length; i++)
            _textEdit.SetLine(start + i, lines[i]);
        _textEdit.EndComplexOperation();
        // The selection is removed and the caret moves to the end of the last styled line.
        _textEdit.Deselect();
        _textEdit.SetCaretLine(end);
        _textEdit.SetCaretColumn(_textEdit.GetLine(end).Length);
    }

    // ---------------------------------------------------------------------
    // Images : le lien vit dans le guide (syntaxe Markdown), l'image elle-même est envoyée au serveur.
    // ---------------------------------------------------------------------

    private const int MaxImageWidth = 1600;
    /// <summary>
    /// The limit is 2 MiB, that is 2 × 1024 × 1024 bytes.
    /// </summary>
    private const int MaxImageBytes = 2_097_152;

    private void OnImageChosen(string path)
    {
        var bytes = FileAccess.GetFileAsBytes(path);
        // A file the image cache cannot decode is refused with a message and is never uploaded.
        var image = GuideImageCache.Decode(bytes);
        if (image == null)
        {
            _editorStatus.Text = "Image illisible : choisissez un fichier PNG, JPEG ou WebP.";
            return;
        }
        // The image is re-encoded only when it is too wide or too heavy; otherwise the original
        // bytes are sent unchanged.
        if (image.GetWidth() > MaxImageWidth || bytes.Length > MaxImageBytes)
        {
            if (image.GetWidth() > MaxImageWidth)
                image.Resize(MaxImageWidth, (int)Math.Round(image.GetHeight() * (double)MaxImageWidth / image.GetWidth()), Image.Interpolation.Lanczos);
            // Images without alpha become JPEG at quality 0.85. Images with transparency stay PNG
            // so the transparency is kept.
            bytes = image.DetectAlpha() == Image.AlphaMode.None ? image.SaveJpgToBuffer(0.85f) : image.SavePngToBuffer();
            // If the re-encoded image still exceeds the limit, the upload is abandoned.
            if (bytes.Length > MaxImageBytes)
            {
                _editorStatus.Text = "Image trop lourde, même réduite : 2 Mo au maximum.";
                return;
            }
        }

        // Le nom du fichier sert de description : les utilisateurs y voient un texte, pas un ID.
        var description = System.IO.Path.GetFileNameWithoutExtension(path)
            .Replace('_', ' ').Replace('-', ' ');
        // The editor buttons are disabled until the upload replies.
        SetBusy(true);
        _editorStatus.Text = "Envoi de l'image…";
        ApiClient.Instance.UploadGuideImage(bytes, (code, body) =>
        {
            if (!IsInstanceValid(this))
                return;
            SetBusy(false);
            // Success requires a 201 status and an id in the reply; anything else shows an error.
            var id = code == 201 ? IdFrom(body) : null;
            if (id == null)
            {
                _editorStatus.Text = code < 0
                    ? "Serveur injoignable : image non envoyée."
                    : ApiClient.MessageFrom(body, "Image refusée.");
                return;
            }
            // The decoded, possibly resized image is stored under the id the server returned.
            GuideImageCache.Put(id, image);

            // L'image seule sur sa ligne : légendable et alignable par la suite.
            var caretLine = _textEdit.GetCaretLine();
            var line = _textEdit.GetLine(caretLine);
            // When the caret line already has text, the caret moves to the end of that line and a
            // line break is inserted first, so the image gets a line of its own.
            var newBlock = line.Trim().Length > 0;
            if (newBlock)
                _textEdit.SetCaretColumn(line.Length); // Fin de ligne avant le saut
            ReplaceSelection((newBlock ? "\n" : "") + GuideEditing.Image(id, description) + "\n");
            // The inserted text ends with a line break, which leaves the caret on the next line.
            // Stepping back one line puts it on the image line.
            _textEdit.SetCaretLine(_textEdit.GetCaretLine() - 1); // revient sur la ligne de l'image insérée
            RefreshImageBar(); // l'image est toute fraîche : sa barre de réglage s'affiche aussitôt
            _editorStatus.Text = "Image ajoutée (sa description, entre crochets, s'affiche au survol).";
        });
    }

    // Confirmation modale avant une action irréversible.
    public static void Confirm(Node parent, string title, string text, string yes, System.Action onYes)
    {
        // A reusable confirmation dialog: onYes runs only when the OK button is pressed.
        var dialog = new ConfirmationDialog
        {
            Title = title,
            DialogText = text,
            OkButtonText = yes,
            CancelButtonText = "Annuler",
        };
        dialog.Confirmed += onYes;
        // The dialog frees itself once it is hidden, so each call creates and removes its own
        // dialog.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        parent.AddChild(dialog);
        dialog.PopupCentered(new Vector2I(520, 0));
    }

    // Information après une action échouée : un OK, et c'est fini.
    private static void Inform(Node parent, string title, string text)
    {
        // A one-button notice, freed when it closes like the confirmation dialog.
        var dialog = new AcceptDialog
        {
            Title = title,
            DialogText = text,
            OkButtonText = "OK",
        };
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        parent.AddChild(dialog);
        dialog.PopupCentered(new Vector2I(520, 0));
    }
}
