using System.Text.Json.Serialization;
using Canevas.Core;

namespace Canevas.Data;

// Référentiel des compétences : chaque famille détient ses compétences, et
// chaque compétence ses questions : la banque en dérive (QuestionBank.ByFamily).
public sealed class CompetenceFamily
{
    /// <summary>
    /// The "autres" family has no code to show. For example, Id "14" with Name "Gestion" gives "14
    /// Gestion".
    /// </summary>
    [JsonIgnore] public string Label => Id == Referentiel.OtherFamilyId ? Name : Id + " " + Name;

    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("nom")] public string Name { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("competences")] public List<CompetenceDefinition> Competences { get; set; } = new();
}

/// <summary>
/// Groups the bank's questions by family, then by competence, for display.
/// </summary>
public sealed record FamilyGroup(string FamilyId, string FamilyName, IReadOnlyList<CompetenceGroup> Competences);
public sealed record CompetenceGroup(string Name, IReadOnlyList<Question> Questions);

/// <summary>Une compétence du référentiel : son nom, sa description et une question par approche.</summary>
public sealed class CompetenceDefinition
{
    [JsonPropertyName("nom")] public string Name { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("questions")] public ApproachQuestions Questions { get; set; } = new();
}

/// <summary>Les questions d'une compétence, une par approche.</summary>
public sealed class ApproachQuestions
{
    /// <summary>L'ordre des approches, dans les filtres comme dans la banque.</summary>
    public static readonly IReadOnlyList<QuestionApproach> Order =
        [QuestionApproach.Conversationnelle, QuestionApproach.Comportementale, QuestionApproach.Situationnelle];

    [JsonPropertyName("conversationnelle")] public string Conversationnelle { get; set; } = "";
    [JsonPropertyName("comportementale")] public string Comportementale { get; set; } = "";
    [JsonPropertyName("situationnelle")] public string Situationnelle { get; set; } = "";

    /// <summary>Les questions renseignées, dans l'ordre des approches.</summary>
    public IEnumerable<(QuestionApproach Approach, string Text)> All()
    {
        foreach (var approach in Order)
        {
            var text = approach switch
            {
                QuestionApproach.Conversationnelle => Conversationnelle,
                QuestionApproach.Comportementale => Comportementale,
                _ => Situationnelle,
            };
            if (!string.IsNullOrWhiteSpace(text)) yield return (approach, text.Trim());
        }
    }
}

/// <summary>Un échelon de l'échelle d'évaluation (1 à 5).</summary>
public sealed class ScaleLevel
{
    [JsonPropertyName("score")] public int Score { get; set; }
    [JsonPropertyName("label")] public string Label { get; set; } = "";
}

/// <summary>Une compétence utilisée dans la banque : sa clé, sa famille et son nom.</summary>
public sealed record CompetenceRef(string Key, string FamilyId, string Name);

/// <summary>
/// Le référentiel des compétences, lu une fois depuis la ressource JSON embarquée : familles,
/// compétences, questions par approche et échelle d'évaluation.
/// </summary>
public sealed class Referentiel
{
    public const string OtherFamilyId = "autres";
    public const string OtherFamilyName = "Autres compétences";
    public const string ResourceName = "Canevas.Client.Core.Data.referentiel.json";

    [JsonPropertyName("questionsValidated")] public bool QuestionsValidated { get; set; }
    [JsonPropertyName("scale")] public List<ScaleLevel> Scale { get; set; } = new();
    [JsonPropertyName("families")] public List<CompetenceFamily> Families { get; set; } = new();

    private static readonly Lazy<Referentiel> _current = new(() =>
    {
        using var stream = typeof(Referentiel).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Référentiel des compétences absent du client.");
        return System.Text.Json.JsonSerializer.Deserialize<Referentiel>(stream)
            ?? throw new InvalidOperationException("Référentiel des compétences illisible.");
    });

    public static Referentiel Current => _current.Value;

    public CompetenceFamily? Family(string familyId) => Families.FirstOrDefault(f => f.Id == familyId);

    /// <summary>La place d'une famille dans la fiche ; « autres » et les inconnues viennent après toutes.</summary>
    public int FamilyOrder(string familyId)
    {
        var index = Families.FindIndex(f => f.Id == familyId);
        return index < 0 ? Families.Count : index;
    }

    /// <summary>La famille d'une question : la sienne si elle est connue, sinon celle de sa compétence, sinon « autres ».</summary>
    public string FamilyOf(Question q)
    {
        if (!string.IsNullOrEmpty(q.Family) && Family(q.Family) != null) return q.Family;
        var name = Normalize(q.CompetenceName);
        return Families.FirstOrDefault(f => f.Competences.Any(c => Normalize(c.Name) == name))?.Id ?? OtherFamilyId;
    }

    public static string Key(string familyId, string competenceName) => familyId + "/" + Normalize(competenceName);

    public string KeyOf(Question q) => Key(FamilyOf(q), q.CompetenceName);

    /// <summary>Un nom comparable : sans accents, sans casse, espaces resserrés.</summary>
    public static string Normalize(string? name)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                     .ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Les questions de compétence regroupées par famille (ordre du référentiel) puis par compétence
    /// (ordre du référentiel, puis ordre d'apparition) ; les questions gardent l'ordre reçu.
    /// </summary>
    public IReadOnlyList<FamilyGroup> Group(IEnumerable<Question> questions)
    {
        var families = new List<(string Id, List<(string Key, string Name, List<Question> Questions)> Competences)>();
        foreach (var q in questions)
        {
            var familyId = FamilyOf(q);
            var family = families.FirstOrDefault(f => f.Id == familyId);
            if (family.Id == null) families.Add(family = (familyId, new()));
            var key = KeyOf(q);
            var competence = family.Competences.FirstOrDefault(c => c.Key == key);
            if (competence.Key == null)
            {
                var definition = Family(familyId)?.Competences.FirstOrDefault(c => Normalize(c.Name) == Normalize(q.CompetenceName));
                family.Competences.Add(competence = (key, definition?.Name ?? q.CompetenceName, new()));
            }
            competence.Questions.Add(q);
        }
        return families
            .OrderBy(f => FamilyOrder(f.Id))
            .Select(f =>
            {
                var definitions = Family(f.Id)?.Competences ?? new();
                var competences = f.Competences
                    .Select((c, i) => (c, i))
                    .OrderBy(x => definitions.FindIndex(d => Normalize(d.Name) == Normalize(x.c.Name)) is var at && at >= 0 ? at : int.MaxValue)
                    .ThenBy(x => x.i)
                    .Select(x => new CompetenceGroup(x.c.Name, x.c.Questions))
                    .ToList();
                return new FamilyGroup(f.Id, Family(f.Id)?.Name ?? OtherFamilyName, competences);
            })
            .ToList();
    }

    /// <summary>Le libellé d'une cote (« 4 » → son échelon) ; vide sans cote ou pour une cote inconnue.</summary>
    public string ScaleLabel(int? score) =>
        score is null ? "" : Scale.FirstOrDefault(l => l.Score == score)?.Label ?? "";

    /// <summary>Chaque compétence du référentiel avec sa famille, dans l'ordre de la fiche.</summary>
    public IEnumerable<(CompetenceFamily Family, CompetenceDefinition Definition)> AllCompetences() =>
        Families.SelectMany(f => f.Competences.Select(c => (f, c)));
}
