using System.Globalization;
using Canevas.Core;

namespace Canevas.Data;

// ---------------------------------------------------------------------------
//  Comparaison multi-candidats.
//
//  Chaque candidat garde son score ET ses commentaires : il forme donc un
//  « canvas » complet, qu'on peut afficher exactement comme un canvas unique.
// ---------------------------------------------------------------------------

/// <summary>Sommaire d'évaluation d'un canvas (compétences notées / total, moyenne).</summary>
public sealed record EvaluationSummary(int ScoredCount, int TotalCount, double? Average)
{
    /// <summary>« 3.8 / 5 (4 compétences cotées sur 5) » ou « Aucune compétence cotée ».</summary>
    public string Text => Average is { } avg
        ? $"{avg.ToString("0.0", CultureInfo.GetCultureInfo("fr-CA"))} / 5 " +
          $"({ScoredCount} compétence{(ScoredCount > 1 ? "s" : "")} cotée{(ScoredCount > 1 ? "s" : "")} sur {TotalCount})"
        : TotalCount == 0 ? "Aucune compétence à évaluer" : "Aucune compétence cotée";
}

/// <summary>Une compétence rencontrée dans un canvas, avec son évaluation.</summary>
public sealed record EvaluatedCompetence(
    string Key, string FamilyId, string FamilyName, string Name, CompetenceEvaluation Evaluation);

/// <summary>Calcul du score d'un canvas (note moyenne des compétences cotées).</summary>
public static class CanvasEvaluation
{
    /// <summary>
    ///  Toutes les compétences d'un canvas, avec leur famille et leur évaluation.
    /// </summary>
    public static List<EvaluatedCompetence> Competences(InterviewCanvas canvas)
    {
        var referentiel = Referentiel.Current;
        return referentiel
            .Group(canvas.BySection(SectionType.Competence))
            .SelectMany(f => f.Competences.Select(c =>
            {
                var key = Referentiel.Key(f.FamilyId, c.Name);
                return new EvaluatedCompetence(key, f.FamilyId, f.FamilyName, c.Name, canvas.EvaluationOf(key));
            }))
            .ToList();
    }

    /// <summary>Sommaire : combien de compétences sont cotées et la note moyenne.</summary>
    public static EvaluationSummary Summary(InterviewCanvas canvas)
    {
        var all = Competences(canvas);
        // Only rated skills count toward the average; unrated ones still count in the total.
        // Example: scores 4, 3, 5, 3 out of five skills give 15 / 4 = 3.75, shown as 3.8 with 4 of
        // 5 rated.
        var scored = all.Where(c => c.Evaluation.Score is not null).Select(c => c.Evaluation.Score!.Value).ToList();
        // With nothing rated, Average is null rather than zero, so Text shows a message instead of
        // a 0.0 score.
        return new EvaluationSummary(
            scored.Count,
            all.Count,
            scored.Count == 0 ? null : Math.Round(scored.Average(), 1));
    }
}

/// <summary>
///  Un candidat de la comparaison : l'identifiant du canvas source + le canvas
///  lui-même, ce qui permet d'afficher ses commentaires, et pas seulement sa note.
/// </summary>
public sealed record ComparedCandidate(string Id, string Label, InterviewCanvas Canvas);

/// <summary>Une ligne de comparaison : une compétence et les scores de chaque candidat.</summary>
public sealed record ComparisonRow(
    string Key,
    string FamilyName,
    string Name,
    /// <summary>
    ///  Un score par candidat (dans l'ordre des colonnes), ou <c>null</c> si la
    ///  compétence n'a pas été cotée pour ce candidat.
    /// </summary>
    IReadOnlyList<int?> Scores);

/// <summary>
///  Confrontation de plusieurs canvas : les mêmes compétences, scorées
///  candidat par candidat, pour les situer et les comparer les unes aux autres.
/// </summary>
public sealed class CandidateComparison
{
    /// <summary>Les candidats comparés, dans l'ordre des colonnes.</summary>
    public IReadOnlyList<ComparedCandidate> Candidates { get; }

    /// <summary>Les lignes de la grille : compétence + score par candidat, ordre du référentiel.</summary>
    public IReadOnlyList<ComparisonRow> Rows { get; }

    /// <summary>Le résumé (cotées / moyenne) par candidat, dans l'ordre des colonnes.</summary>
    public IReadOnlyList<EvaluationSummary> Summaries { get; }

    private CandidateComparison(
        IReadOnlyList<ComparedCandidate> candidates,
        IReadOnlyList<ComparisonRow> rows,
        IReadOnlyList<EvaluationSummary> summaries)
    {
        Candidates = candidates;
        Rows = rows;
        Summaries = summaries;
    }

    /// <summary>Construit la comparaison à partir des candidats choisis (dans l'ordre voulu).</summary>
    public static CandidateComparison Build(IEnumerable<ComparedCandidate> candidates)
    {
        // A null sequence is treated as no candidates, giving empty rows and summaries rather than
        // an exception.
        var list = (candidates ?? Enumerable.Empty<ComparedCandidate>()).ToList();
        var referentiel = Referentiel.Current;

        // Évaluation des compétences de chaque canvas.
        var perCandidate = list.Select(c => CanvasEvaluation.Competences(c.Canvas)).ToList();

        // Toutes les compétences rencontrées, dans l'ordre du référentiel.
        var all = new List<EvaluatedCompetence>();
        // Union of keys across candidates, first occurrence kept: when two canvases share a key,
        // the family and skill names shown in the row come from the earliest candidate in column
        // order. The lookup is linear per skill, so cost grows with the square of the skill count.
        foreach (var comps in perCandidate)
            foreach (var c in comps)
                if (all.All(o => o.Key != c.Key)) all.Add(c);

        // Sorts by the family's position in the reference, then by the skill's position in that
        // family, then by first-seen order. A skill missing from its family, or whose family is
        // unknown, gets int.MaxValue and so comes after every listed skill of that group, keeping
        // the order in which candidates were given. The captured index makes ties stable and
        // repeatable.
        all = all
            .Select((c, i) => (c, i))
            .OrderBy(x => referentiel.FamilyOrder(x.c.FamilyId))
            .ThenBy(x =>
            {
                // Names are compared after Referentiel.Normalize, so a canvas spelling that
                // differs only in what Normalize removes still finds its reference position.
                var idx = referentiel.Family(x.c.FamilyId)?.Competences
                    .FindIndex(d => Referentiel.Normalize(d.Name) == Referentiel.Normalize(x.c.Name)) ?? -1;
                return idx < 0 ? int.MaxValue : idx;
            })
            .ThenBy(x => x.i)
            .Select(x => x.c)
            .ToList();

        // Each row holds exactly one score per candidate, in column order; a candidate without
        // this skill, or with it unscored, gets null.
        var rows = all
            .Select(c => new ComparisonRow(
                c.Key,
                c.FamilyName,
                c.Name,
                perCandidate.Select(comps => comps.FirstOrDefault(x => x.Key == c.Key)?.Evaluation.Score).ToList()))
            .ToList();

        // Summaries are recomputed per canvas and line up with Candidates by index.
        var summaries = list.Select(c => CanvasEvaluation.Summary(c.Canvas)).ToList();

        return new CandidateComparison(list, rows, summaries);
    }

    /// <summary>Le nom d'un candidat : son nom s'il est renseigné, sinon celui du canvas, sinon le libellé fourni.</summary>
    public static string LabelFor(InterviewCanvas canvas, string fallback) =>
        !string.IsNullOrWhiteSpace(canvas?.CandidateName) ? canvas.CandidateName.Trim()
        : !string.IsNullOrWhiteSpace(canvas?.CanvasName) ? canvas.CanvasName.Trim()
        : fallback;
}
