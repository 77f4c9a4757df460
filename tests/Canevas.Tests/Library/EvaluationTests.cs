/*
 * Checks how competence scores are summarised, laid out as an evaluation sheet, compared across
 * candidates and sorted into the families of the competence referential. The sample canvas holds
 * two competences from two families, one scored 4, which the expected texts and averages build on.
 */
using Canevas.Core;
using Canevas.Data;
using Canevas.Export;
using Xunit;

namespace Canevas.Tests.Library;

public class EvaluationTests
{
    [Fact]
    public void Summary_averages_scored_competences_only()
    {
        var c = Samples.Full();
        var keys = CanvasEvaluation.Competences(c).Select(e => e.Key).ToList();
        // Only the scored competence counts: 4 out of one scored gives 4,0, written with a comma
        // as decimal separator.
        Assert.Equal("4,0 / 5 (1 compétence cotée sur 2)", CanvasEvaluation.Summary(c).Text);
        // Scoring the second competence 3 gives (4 + 3) / 2 = 3.5.
        c.SetScore(keys[1], 3);
        Assert.Equal(3.5, CanvasEvaluation.Summary(c).Average);
        // Setting both scores to null clears them, which changes the message, and a canvas with no
        // competence at all gets another one.
        c.SetScore(keys[0], null);
        c.SetScore(keys[1], null);
        Assert.Equal("Aucune compétence cotée", CanvasEvaluation.Summary(c).Text);
        Assert.Equal("Aucune compétence à évaluer", CanvasEvaluation.Summary(new InterviewCanvas()).Text);
    }

    [Fact]
    public void Sheet_lists_scale_families_boxes_observations_and_average()
    {
        var sheet = EvaluationSheet.Build(Samples.Full());
        Assert.Equal(new SheetItem(SheetItemKind.Heading1, EvaluationSheet.Title), sheet[0]);
        // The rating scale comes right after the title, starting at 1.
        Assert.StartsWith("Échelle : 1 — Insatisfaisant", sheet[1].Text);
        // One second-level heading per family of the selected competences, in referential order.
        Assert.Equal(new[] { "Communication", "Gestion d'équipe" },
            sheet.Where(i => i.Kind == SheetItemKind.Heading2).Select(i => i.Text));
        // A score of 4 is drawn as boxes followed by its scale label.
        Assert.Contains(sheet, i => i.Text == EvaluationSheet.Boxes(4) + "   (Très bien)");
        Assert.Contains(sheet, i => i.Text == "Observations : " + EvaluationSheet.BlankLine);
        // The sheet ends with the same average text as the summary; an empty canvas yields no
        // sheet at all.
        Assert.Equal("Moyenne : 4,0 / 5 (1 compétence cotée sur 2)", sheet[^1].Text);
        Assert.Empty(EvaluationSheet.Build(new InterviewCanvas()));
    }

    [Fact]
    public void Comparison_orders_rows_by_referential_and_keeps_nulls_per_candidate()
    {
        var bank = new QuestionBank();
        var a = new InterviewCanvas { CandidateName = "A" };
        // Candidate A has competences from families 14 and 02, B shares the 02 one and adds a
        // custom competence filed under "autres".
        a.Add(bank.ByFamily("14").First());
        a.Add(bank.ByFamily("02").First());
        var b = new InterviewCanvas { CanvasName = "B canevas" };
        b.Add(bank.ByFamily("02").First());
        b.Add(new Question("Maison", SectionType.Competence, CompetenceType.SavoirFaire, "Soudure", true) { Family = "autres" });
        var keyA = CanvasEvaluation.Competences(a).Select(e => e.Key).ToList();
        // The shared competence is scored 2 for A and 5 for B; the Leadership competence stays
        // unscored for A and is absent from B.
        a.SetScore(keyA[0], 2);
        b.SetScore(keyA[0], 5);

        var cmp = CandidateComparison.Build(new[] { new ComparedCandidate("a", "A", a), new ComparedCandidate("b", "B", b) });
        // Rows follow the referential (02 before 14) with the custom competence last, regardless
        // of the order questions were added.
        Assert.Equal(new[] { "Collaboration", "Leadership", "Soudure" }, cmp.Rows.Select(r => r.Name));
        Assert.Equal(new int?[] { 2, 5 }, cmp.Rows[0].Scores);
        // A competence missing or unscored for a candidate shows null in that candidate's column.
        Assert.Equal(new int?[] { null, null }, cmp.Rows[1].Scores);
        Assert.Equal("Autres compétences", cmp.Rows[2].FamilyName);
        Assert.Equal(new double?[] { 2, 5 }, cmp.Summaries.Select(s => s.Average));
        // With no candidate name the canvas name is used as the label.
        Assert.Equal("B canevas", CandidateComparison.LabelFor(b, "x"));
        Assert.Empty(CandidateComparison.Build(null).Rows);
    }

    [Fact]
    public void Referential_families_keys_and_grouping()
    {
        var r = Referentiel.Current;
        Assert.Equal(15, r.Families.Count);
        Assert.False(r.QuestionsValidated);
        // Every competence of every family in the referential carries exactly three questions.
        Assert.All(r.Families, f => Assert.All(f.Competences, c => Assert.Equal(3, c.Questions.All().Count())));
        var byName = new Question("q", SectionType.Competence, competenceName: "  LEADERSHIP ");
        // A competence name matches ignoring case and surrounding spaces, so an unfiled question
        // lands in family 14.
        Assert.Equal("14", r.FamilyOf(byName));
        // An explicit family on the question wins over its competence name, and an unknown family
        // with an unknown name falls into "autres".
        Assert.Equal("03", r.FamilyOf(new Question { Family = "03", CompetenceName = "Leadership" }));
        Assert.Equal("autres", r.FamilyOf(new Question { Family = "zz", CompetenceName = "Inconnue" }));
        Assert.Equal(Referentiel.Key("14", "Leadership"), r.KeyOf(byName));
        // Normalising lowercases, removes accents and collapses runs of spaces.
        Assert.Equal("ecoute active", Referentiel.Normalize(" Écoute   Active"));
        Assert.Equal("", r.ScaleLabel(null));
        var groups = r.Group(new[] { new Question("x", SectionType.Competence, competenceName: "Inconnue"), byName });
        // Groups come out in referential order with "autres" last, whatever order the questions
        // were given in.
        Assert.Equal(new[] { "14", "autres" }, groups.Select(g => g.FamilyId));
    }
}
