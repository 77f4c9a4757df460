using System;
using System.Collections.Generic;
using System.Linq;
using Canevas.Data;
using Canevas.Ui;
using Godot;

/// <summary>
/// Fenêtre de paramétrage modale des compétences : vous y gérez vos catégories
/// (création, renommage, suppression) puis vous assignez chaque compétence du
/// référentiel à une ou plusieurs d'entre elles, via un tableau croisé
/// dynamique — compétences en lignes, catégories en colonnes, une case à
/// cocher à l'intersection.
///
/// Rien n'est écrit sur le disque : l'événement <see cref="Saved"/> rend le
/// paramétrage à l'appelant, qui décide ensuite de l'enregistrer ou non.
/// </summary>
public partial class JobCategoriesDialog : AcceptDialog
{
  /// <summary>
  /// À l'enregistrement : le paramétrage retenu, ainsi que le filtre de la
  /// grille tel qu'il doit rester — renommage d'une catégorie en cours de
  /// filtrage oblige.
  /// </summary>
  public event Action<JobCategorySettings, string> Saved;

  /// <summary>
  /// Edits go to this clone, so closing without saving leaves the caller's settings untouched.
  /// </summary>
  private JobCategorySettings _working;
  private IReadOnlyList<CompetenceRef> _competences;
  private string _filter;
  private VBoxContainer _content;
  private Label _status;
  // un seul rafraîchissement à la fois
  private bool _rebuildPending;

  // les champs de nom des catégories et leur nom au moment de leur création
  private readonly List<(LineEdit edit, string original)> _nameEdits = [];

  public static JobCategoriesDialog Open(Node parent, JobCategorySettings current,
    IEnumerable<CompetenceRef> competences, string filter)
  {
    var dlg = new JobCategoriesDialog
    {
      _working = current.Clone(),
      _competences = competences.ToList(),
      _filter = filter ?? ""
    };
    parent.AddChild(dlg);
    dlg.PopupCentered(new Vector2I(720, 640));
    return dlg;
  }

  public override void _Ready()
  {
    Title = "Catégories d'emploi";
    OkButtonText = "Enregistrer";
    // With this off, OnSave decides when to hide, which lets a refused rename keep the window
    // open.
    DialogHideOnOk = false; // c'est notre confirmation, pas celle de la fenêtre
    Unresizable = false;
    MinSize = new Vector2I(560, 420);

    var root = new VBoxContainer();
    root.AddThemeConstantOverride("separation", 8);
    AddChild(root);

    root.AddChild(new Label
    {
      Text = "Gérez vos catégories, puis cochez celles qui s'appliquent à chaque compétence. Rien n'est enregistré avant « Enregistrer » ; fermer la fenêtre annule.",
      AutowrapMode = TextServer.AutowrapMode.WordSmart,
      CustomMinimumSize = new Vector2(520, 0),
      ThemeTypeVariation = "MutedLabel"
    });

    _status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(520, 0) };
    _status.AddThemeColorOverride("font_color", ThemeFactory.Danger);
    root.AddChild(_status);

    var scroll = new ScrollContainer
    {
      SizeFlagsVertical = Control.SizeFlags.ExpandFill,
      HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
    };
    root.AddChild(scroll);
    _content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
    _content.AddThemeConstantOverride("separation", 6);
    scroll.AddChild(_content);

    Confirmed += OnSave;
    // Cancelling frees the dialog without raising Saved, so every edit made here is discarded.
    Canceled += QueueFree;
    Rebuild();
  }

  // --- construction

  /// <summary>
  /// Reporte la reconstruction au prochain passage libre ; une demande déjà en
  /// attente suffit.
  /// </summary>
  private void RequestRebuild()
  {
    if (_rebuildPending)
      return;
    _rebuildPending = true;
    // Deferred so the tree is not freed while a LineEdit or button signal from that same tree is
    // still being handled; the flag then folds several requests into one rebuild.
    CallDeferred(MethodName.Rebuild);
  }

  private void Rebuild()
  {
    _rebuildPending = false;
    foreach (var child in _content.GetChildren())
      child.QueueFree();
    // The list is cleared here and not by the freed controls, so RefreshCounts and OnSave only
    // ever see the fields of the current rebuild.
    _nameEdits.Clear();

    BuildCategoryList();
    _content.AddChild(new HSeparator());
    BuildMatrix();
  }

  private void BuildCategoryList()
  {
    _content.AddChild(Heading("Catégories"));
    foreach (var name in _working.Categories)
    {
      var row = new HBoxContainer();

      var edit = new LineEdit
      {
        Text = name,
        MaxLength = JobCategorySettings.MaxNameLength,
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        TooltipText = "Modifiez le nom puis appuyez sur Entrée pour renommer."
      };
      // The name at build time is kept as the rename key, since the field text changes while the
      // user types.
      edit.TextSubmitted += _ => CommitRename(edit, name);
      // quitter le champ sans avoir appuyé sur Entrée renomme aussi
      edit.FocusExited += () => CommitRename(edit, name);
      _nameEdits.Add((edit, name));
      row.AddChild(edit);

      row.AddChild(new Label
      {
        Text = CountText(_working.CountUsing(name)),
        CustomMinimumSize = new Vector2(140, 0),
        HorizontalAlignment = HorizontalAlignment.Right,
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        ThemeTypeVariation = "MutedLabel"
      });

      var del = UiKit.IconButton(Icons.Delete, $"Supprimer la catégorie « {name} »", () => ConfirmRemove(name));
      del.AddThemeColorOverride("font_color", ThemeFactory.Danger);
      del.AddThemeColorOverride("font_hover_color", ThemeFactory.Danger);
      row.AddChild(del);

      _content.AddChild(row);
    }

    var add = new HBoxContainer();
    var newEdit = new LineEdit
    {
      PlaceholderText = "Nouvelle catégorie (ex. Stagiaire)",
      MaxLength = JobCategorySettings.MaxNameLength,
      SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
    };
    var addButton = UiKit.Button(Icons.Add, "Ajouter", null);

    void AddCategory()
    {
      var problem = _working.Add(newEdit.Text);
      if (problem != null)
      {
        _status.Text = problem;
        return;
      }
      _status.Text = "";
      RequestRebuild();
    }

    addButton.Pressed += AddCategory;
    newEdit.TextSubmitted += _ => AddCategory();

    add.AddChild(newEdit);
    add.AddChild(addButton);
    _content.AddChild(add);
  }

  private void BuildMatrix()
  {
    _content.AddChild(Heading("Compétences par catégorie"));

    var categories = _working.Categories;
    if (categories.Count == 0)
    {
      _content.AddChild(new Label { Text = "Aucune catégorie : ajoutez-en une ci-dessus." });
      return;
    }

    // One label column plus one column per category; each family header row adds as many empty
    // Controls so the following rows stay aligned, e.g. 3 categories give 4 columns and a header
    // row of 1 label and 3 fillers.
    var grid = new GridContainer { Columns = 1 + categories.Count };
    grid.AddThemeConstantOverride("h_separation", 14);
    grid.AddThemeConstantOverride("v_separation", 4);

    grid.AddChild(new Label()); // coin libellés
    foreach (var category in categories)
    {
      var head = new Label { Text = category, HorizontalAlignment = HorizontalAlignment.Center };
      head.AddThemeFontOverride("font", ThemeFactory.Semibold);
      grid.AddChild(head);
    }

    // A new family header is added each time FamilyId changes, so competences of one family are
    // grouped only if they arrive next to each other in the list.
    string family = null;
    foreach (var c in _competences)
    {
      if (c.FamilyId != family)
      {
        family = c.FamilyId;
        var label = new Label { Text = Referentiel.Current.Family(c.FamilyId)?.Label ?? Referentiel.OtherFamilyName };
        label.Text = label.Text.ToUpperInvariant();
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeFontOverride("font", ThemeFactory.Semibold);
        label.AddThemeColorOverride("font_color", ThemeFactory.Muted);
        grid.AddChild(label);
        for (var i = 0; i < categories.Count; i++)
          grid.AddChild(new Control());
      }

      grid.AddChild(new Label { Text = "   " + c.Name, CustomMinimumSize = new Vector2(260, 0) });
      var assigned = _working.CategoriesOf(c.Key);
      foreach (var category in categories)
      {
        var box = new CheckBox
        {
          ButtonPressed = assigned.Contains(category),
          SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
          TooltipText = $"{c.Name} — {category}"
        };
        box.Toggled += on =>
        {
          // The set is read again at toggle time rather than using assigned, so earlier toggles on
          // the same row are kept.
          var set = _working.CategoriesOf(c.Key);
          if (on)
            set.Add(category);
          else
            set.Remove(category);
          _working.SetCategories(c.Key, set);
          // Counts are updated in place because a full rebuild would lose the scroll position.
          RefreshCounts();
        };
        grid.AddChild(box);
      }
    }

    _content.AddChild(grid);
  }

  /// <summary>
  /// Recalcule les décomptes de rangées après une case cochée, sans
  /// reconstruire le tableau (ce qui ferait perdre le défilement).
  /// </summary>
  private void RefreshCounts()
  {
    // Only rows in _nameEdits are visited, so a row without an entry there keeps its old count.
    foreach (var (edit, original) in _nameEdits)
    {
      // le décompte est un enfant frère du champ dans sa rangée
      if (edit.GetParent()?.GetChild(1) is Label count)
        count.Text = CountText(_working.CountUsing(original));
    }
  }

  /// <summary>
  /// Le nombre de compétences rangées sous une catégorie, en français lisible.
  /// </summary>
  private static string CountText(int n) => n > 1 ? $"{n} compétences" : $"{n} compétence";

  private static Label Heading(string text) =>
    new() { Text = text, ThemeTypeVariation = "SubheadingLabel" };

  // --- actions

  private bool CommitRename(LineEdit edit, string original)
  {
    // Returning true for a freed field lets OnSave go on: after a rebuild the old field may
    // already be gone, and an unchanged name needs no rename.
    if (!IsInstanceValid(edit) || edit.Text == original)
      return true;

    var problem = _working.Rename(original, edit.Text);
    if (problem != null)
    {
      _status.Text = problem;
      // The field is reset to the old name so that a later FocusExited or OnSave does not retry
      // the same refused rename.
      edit.Text = original;
      return false;
    }
    // The filter is compared with the name before this rename, and takes the cleaned new name so
    // it still matches the category it pointed to.
    if (_filter == original)
      _filter = JobCategorySettings.Clean(edit.Text); // le filtre suit le renommage
    _status.Text = "";
    RequestRebuild();
    return true;
  }

  private void ConfirmRemove(string name)
  {
    var uses = _working.CountUsing(name);
    var dialog = new ConfirmationDialog
    {
      Title = "Supprimer la catégorie",
      DialogText = $"Supprimer « {name} » ?" +
        (uses > 0 ? $"\nElle sera retirée de {uses} compétence{(uses > 1 ? "s" : "")}." : "") +
        "\n(Rien n'est enregistré avant « Enregistrer ».)",
      OkButtonText = "Supprimer",
      CancelButtonText = "Annuler"
    };
    AddChild(dialog);
    dialog.Confirmed += () =>
    {
      _working.Remove(name);
      // Compared by exact name, so a filter differing only by spacing or case from the removed
      // category is kept as it is.
      if (_filter == name)
        _filter = ""; // un filtre sur une catégorie disparue ne filtre plus rien
      RequestRebuild();
    };
    // Subscribed after the removal handler so the removal has run before the dialog is queued for
    // freeing.
    dialog.Confirmed += dialog.QueueFree;
    dialog.Canceled += dialog.QueueFree;
    dialog.PopupCentered();
  }

  private void OnSave()
  {
    // l'utilisateur valide sans avoir quitté le champ en cours : il renomme
    foreach (var (edit, original) in _nameEdits.ToList())
    {
      if (!CommitRename(edit, original))
        return; // renommage refusé : on reste ouvert pour corriger
    }
    Saved?.Invoke(_working, _filter);
    Hide();
    QueueFree();
  }
}
