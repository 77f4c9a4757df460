using Canevas.Core;
using Canevas.Data;

namespace Canevas.Export;

/// <summary>A line in the evaluation sheet.</summary>
public sealed record SheetItem(SheetItemKind Kind, string Text);

/// <summary>
/// Builds the candidate evaluation sheet: the rating scale, then per competence family
/// each competence with its score boxes, scale label and observations, then the average.
/// Empty when the canvas has no competences.
/// </summary>
public static class EvaluationSheet
{
    public const string Title = "Grille d'évaluation";
    public const string Checked = "☒";
    public const string Unchecked = "☐";
    public const string BlankLine = "______________________________________________________________________";

    public static List<SheetItem> Build(InterviewCanvas canvas)
    {
        var items = new List<SheetItem>();
        List<EvaluatedCompetence> all = CanvasEvaluation.Competences(canvas);
        // No evaluated competences means no sheet at all, not even the title, which both exporters
        // rely on.
        if (all.Count == 0) return items;

        Referentiel referentiel = Referentiel.Current;
        items.Add(new SheetItem(SheetItemKind.Heading1, Title));
        // Scale levels are listed by ascending score regardless of their stored order, joined with
        // a middle dot.
        items.Add(new SheetItem(SheetItemKind.Text, "Échelle : " + string.Join(" · ",
            referentiel.Scale.OrderBy(l => l.Score).Select(l => $"{l.Score} — {l.Label}"))));

        // GroupBy keeps families in the order of their first competence in the list, and each
        // group's competences in list order; the family name is taken from the first member.
        foreach (IGrouping<string, EvaluatedCompetence> family in all.GroupBy(c => c.FamilyId))
        {
            items.Add(new SheetItem(SheetItemKind.Heading2, family.First().FamilyName));
            foreach (EvaluatedCompetence c in family)
            {
                items.Add(new SheetItem(SheetItemKind.Bold, c.Name));
                string level = referentiel.ScaleLabel(c.Evaluation.Score);
                items.Add(new SheetItem(SheetItemKind.Text,
                    Boxes(c.Evaluation.Score) + (level.Length > 0 ? "   (" + level + ")" : "")));
                items.Add(new SheetItem(SheetItemKind.Text, "Observations : "
                    + (string.IsNullOrWhiteSpace(c.Evaluation.Notes) ? BlankLine : c.Evaluation.Notes.Trim())));
            }
        }

        EvaluationSummary summary = CanvasEvaluation.Summary(canvas);
        // The average line appears only when the summary has a value, so competences without any
        // score give no average.
        if (summary.Average.HasValue) items.Add(new SheetItem(SheetItemKind.Bold, "Moyenne : " + summary.Text));
        return items;
    }

    /// <summary>Five check boxes numbered 1 to 5, the one matching <paramref name="score"/> checked.</summary>
    public static string Boxes(int? score) =>
        string.Join("   ", Enumerable.Range(1, 5).Select(i => (i == score ? Checked : Unchecked) + " " + i));
}
