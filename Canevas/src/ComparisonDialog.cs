/*
 * Builds a Godot dialog for comparing interview canvases. It gathers the open canvas and every
 * other saved canvas fetched from the server, then lists them with checkboxes. After the user
 * picks some, it draws a grid of scores with one row per competency, one column per candidate, and
 * each candidate's average. Both views are drawn in the same scroll container, and _showingTable
 * decides what the OK button does. The checkboxes in _entries outlive each view, so Clear detaches
 * them before it frees the cards, and each asynchronous callback first checks that the dialog
 * still exists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Canevas.Core;
using Canevas.Data;
using Canevas.Ui;
using Godot;

/// <summary>
/// Fenêtre de comparaison : choix des candidats, puis grille en
/// double entrée (compétences en lignes, candidats en colonnes) avec la moyenne
/// de chaque candidat. Les candidats du même poste sont présélectionnés.
/// </summary>
public partial class ComparisonDialog : AcceptDialog
{
    private VBoxContainer _content;
    private Label _status;
    private Button _back;
    private bool _showingTable;
    /// <summary>
    /// The same CheckBox instances are reused each time the choice list is redrawn, so ticks
    /// survive a trip to the table and back.
    /// </summary>
    private readonly List<(ComparedCandidate Candidate, CheckBox Check)> _entries = new();

    /// <summary>
    /// The dialog adds itself under parent and frees itself when closed or cancelled.
    /// </summary>
    public static void Open(Node parent)
    {
        var dialog = new ComparisonDialog();
        parent.AddChild(dialog);
        dialog.PopupCentered(new Vector2I(860, 620));
    }

    public override void _Ready()
    {
        Title = "Comparer les candidats";
        OkButtonText = "Comparer";
        // Pressing OK must be able to switch to the table without hiding the dialog, so closing is
        // handled in Confirmed.
        DialogHideOnOk = false;
        Unresizable = false;

        var outer = new VBoxContainer();
        outer.AddThemeConstantOverride("separation", 8);
        AddChild(outer);

        _status = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(780, 0),
        };
        outer.AddChild(_status);

        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _content = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _content.AddThemeConstantOverride("separation", 6);
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        scroll.AddChild(_content);
        outer.AddChild(scroll);

        _back = AddButton(Icons.ChevronLeft + "   Choisir les candidats", false, "back");
        _back.Hide();
        // Going back redraws the list from the existing _entries, so earlier ticks are kept.
        CustomAction += (StringName action) =>
        {
            if (action == "back")
            {
                ShowChoices();
            }
        };

        // OK draws the table from the choice view and closes the dialog from the table view.
        Confirmed += () =>
        {
            if (_showingTable)
            {
                Hide();
                QueueFree();
            }
            else
            {
                ShowTable();
            }
        };
        Canceled += QueueFree;

        LoadCandidates();
    }

    private void LoadCandidates()
    {
        _status.Text = "Chargement des canevas enregistrés…";
        // OK stays disabled until ShowChoices runs, so the user cannot compare before loading
        // ends.
        GetOkButton().Disabled = true;

        var opened = AppState.Instance.Canvas;
        string openId = AppState.Instance.CurrentCanvasId;
        // The open canvas always comes first, with the fixed id "ouvert" that ShowChoices uses to
        // preselect it.
        var loaded = new List<ComparedCandidate>
        {
            new("ouvert", CandidateComparison.LabelFor(opened, "Canevas ouvert") + " (ouvert)", opened),
        };

        ApiClient.Instance.ListCanvases((bool ok, Godot.Collections.Array items) =>
        {
            // A callback can arrive after the dialog has been freed, and touching it then would
            // fail.
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            // Items without an "id" are dropped, and so is the open canvas's id, so it is not
            // listed twice.
            var ids = items.Select(i => i.AsGodotDictionary())
                .Where(d => d.ContainsKey("id") && d["id"].AsString() != openId)
                .Select(d => d["id"].AsString())
                .ToList();
            // pending counts outstanding loads. Each callback lowers it whether or not its load
            // worked, and the callback that reaches zero shows the list. With 3 ids and one failed
            // load, the list appears after the third reply and holds the open canvas plus two
            // others.
            int pending = ids.Count;
            // With nothing else to fetch, the list is shown at once with only the open canvas.
            if (pending == 0)
            {
                ShowChoices(loaded);
                // Set after ShowChoices, which writes its own status, so the notice stays visible.
                if (!ok)
                {
                    _status.Text = "Serveur injoignable : seul le canevas ouvert est disponible.";
                }
                return;
            }

            foreach (string id in ids)
            {
                ApiClient.Instance.LoadCanvas(id, (bool loadedOk, Godot.Collections.Dictionary dict) =>
                {
                    if (!GodotObject.IsInstanceValid(this))
                    {
                        return;
                    }
                    // A failed load, or a reply without "data", adds no candidate but still counts
                    // toward pending.
                    if (loadedOk && dict.ContainsKey("data"))
                    {
                        var canvas = InterviewCanvas.FromJson(dict["data"].AsString());
                        string title = dict.ContainsKey("title") ? dict["title"].AsString() : "";
                        // The server title only fills in a missing canvas name and never replaces
                        // an existing one.
                        if (!string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(canvas.CanvasName))
                        {
                            canvas.CanvasName = title;
                        }
                        loaded.Add(new ComparedCandidate(id,
                            CandidateComparison.LabelFor(canvas, title), canvas));
                    }
                    // Candidates are appended in the order replies arrive, not in the order of
                    // ids.
                    if (--pending == 0)
                    {
                        ShowChoices(loaded);
                    }
                });
            }
        });
    }

    /// <summary>
    /// Rebuilds _entries with fresh checkboxes. A candidate is preselected if it is the open
    /// canvas, or if its normalized job title equals the open canvas's. With " Analyste " open, a
    /// canvas titled "ANALYSTE" is ticked. If the open canvas has no job title, only the open
    /// canvas is ticked.
    /// </summary>
    private void ShowChoices(List<ComparedCandidate> candidates)
    {
        string target = Norm(AppState.Instance.Canvas.JobTitle);
        _entries.Clear();
        foreach (var candidate in candidates)
        {
            bool preselected = candidate.Id == "ouvert"
                || (target.Length > 0 && Norm(candidate.Canvas.JobTitle) == target);
            _entries.Add((candidate, new CheckBox { ButtonPressed = preselected }));
        }
        ShowChoices();
    }

    private void ShowChoices()
    {
        _showingTable = false;
        _back.Hide();
        OkButtonText = "Comparer";
        // The list is complete by this point, so comparing can be enabled.
        GetOkButton().Disabled = false;
        Clear();
        _status.Text = "Cochez les candidats à comparer (ceux du même poste sont présélectionnés).";

        foreach (var (candidate, check) in _entries)
        {
            var card = new PanelContainer { ThemeTypeVariation = "SubtlePanel" };
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);
            card.AddChild(row);

            // A node can have only one parent, so the checkbox is detached from any earlier row
            // before it is reattached.
            check.GetParent()?.RemoveChild(check);
            check.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(check);

            string job = string.IsNullOrWhiteSpace(candidate.Canvas.JobTitle)
                ? "poste non précisé"
                : candidate.Canvas.JobTitle.Trim();
            string interview = string.IsNullOrWhiteSpace(candidate.Canvas.InterviewDate)
                ? ""
                : " · " + candidate.Canvas.InterviewDate.Trim();
            var text = new VBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            text.AddThemeConstantOverride("separation", 0);
            var title = new Label { Text = candidate.Label, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
            title.AddThemeFontOverride("font", ThemeFactory.Semibold);
            text.AddChild(title);
            text.AddChild(new Label
            {
                Text = job + interview + " · moyenne " + CanvasEvaluation.Summary(candidate.Canvas).Text,
                ThemeTypeVariation = "MutedLabel",
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            });
            row.AddChild(text);

            _content.AddChild(card);
        }
    }

    private void ShowTable()
    {
        // Selected candidates keep their order in _entries, and that order sets the column order.
        var selected = _entries.Where(e => e.Check.ButtonPressed).Select(e => e.Candidate).ToList();
        // With nothing ticked, the dialog stays on the choice view and only the status changes.
        if (selected.Count == 0)
        {
            _status.Text = "Cochez au moins un candidat.";
            return;
        }
        var comparison = CandidateComparison.Build(selected);

        _showingTable = true;
        _back.Show();
        OkButtonText = "Fermer";
        Clear();
        _status.Text = comparison.Rows.Count == 0
            ? "Ces canevas ne contiennent aucune question par compétence."
            : "Cotes de 1 à 5 (— = non cotée ou compétence absente du canevas). La meilleure cote de chaque ligne est en vert.";

        // GridContainer fills its cells row by row, so every row below must add exactly 1 +
        // selected.Count children or later cells shift.
        var grid = new GridContainer { Columns = 1 + selected.Count };
        grid.AddThemeConstantOverride("h_separation", 18);
        grid.AddThemeConstantOverride("v_separation", 6);

        // En-tête : libellé de chaque candidat.
        grid.AddChild(new Label());
        foreach (var candidate in selected)
        {
            grid.AddChild(Cell(candidate.Label, true));
        }

        // A family header row is emitted whenever the family name changes from the previous row.
        string lastFamily = null;
        foreach (var row in comparison.Rows)
        {
            if (row.FamilyName != lastFamily)
            {
                lastFamily = row.FamilyName;
                var family = Cell(row.FamilyName.ToUpperInvariant(), true, ThemeFactory.Muted);
                family.AddThemeFontSizeOverride("font_size", 12);
                family.HorizontalAlignment = HorizontalAlignment.Left;
                grid.AddChild(family);
                // Empty controls pad the header row to the full width so the score rows stay
                // aligned.
                for (int i = 0; i < selected.Count; i++)
                {
                    grid.AddChild(new Control());
                }
            }

            grid.AddChild(new Label
            {
                Text = "   " + row.Name,
                CustomMinimumSize = new Vector2(260, 0),
            });
            // Max over nullable ints skips nulls and is null only if every score is null. A cell
            // turns green when it equals the best and at least two candidates were scored, so ties
            // are all green. With [4, null, 4, 2], both 4s are green, while [3, null] highlights
            // nothing.
            int? best = row.Scores.Max();
            foreach (int? score in row.Scores)
            {
                grid.AddChild(Cell(score?.ToString() ?? "—", false,
                    score == best && row.Scores.Count(s => s.HasValue) > 1 ? ThemeFactory.Success : null,
                    Referentiel.Current.ScaleLabel(score)));
            }
        }

        var avgLabel = Cell("Moyenne", true);
        avgLabel.HorizontalAlignment = HorizontalAlignment.Left;
        grid.AddChild(avgLabel);
        foreach (var summary in comparison.Summaries)
        {
            // Averages use one decimal in fr-CA format, so 3.5 shows as "3,5", and a null average
            // shows "—".
            grid.AddChild(Cell(summary.Average?.ToString("0.0", CultureInfo.GetCultureInfo("fr-CA")) ?? "—",
                bold: true, tooltip: summary.Text));
        }

        var card = UiKit.Card(out var box, 20, 10);
        box.AddChild(grid);
        _content.AddChild(card);
    }

    /// <summary>
    /// A coloured cell is also made semibold. MouseFilter Pass lets the label receive hover, so its
    /// tooltip can show.
    /// </summary>
    private static Label Cell(string text, bool bold, Color? color = null, string tooltip = "")
    {
        var label = new Label
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            TooltipText = tooltip,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        if (bold)
        {
            label.AddThemeFontOverride("font", ThemeFactory.Semibold);
        }
        if (color != null)
        {
            label.AddThemeColorOverride("font_color", color.Value);
            label.AddThemeFontOverride("font", ThemeFactory.Semibold);
        }
        return label;
    }

    /// <summary>
    /// QueueFree only frees the cards later, so the reused checkboxes are detached right away to
    /// keep them from being freed with their cards.
    /// </summary>
    private void Clear()
    {
        foreach (var child in _content.GetChildren())
        {
            foreach (var (_, check) in _entries)
            {
                if (child.IsAncestorOf(check))
                {
                    check.GetParent().RemoveChild(check);
                }
            }
            child.QueueFree();
        }
    }

    /// <summary>
    /// Null-safe, so a canvas without a job title normalizes to an empty string and matches no
    /// target.
    /// </summary>
    private static string Norm(string s) => (s ?? "").Trim().ToLowerInvariant();
}
