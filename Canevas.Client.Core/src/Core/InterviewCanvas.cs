using System.Text.Json;
using System.Text.Json.Serialization;

namespace Canevas.Core;

/// <summary>
/// L'évaluation d'une compétence pour un candidat : une cote de 1 à 5 (ou aucune) et des notes.
/// </summary>
public sealed class CompetenceEvaluation
{
    public int? Score { get; set; }
    public string Notes { get; set; } = "";
}

/// <summary>
/// Le canevas d'entrevue : l'en-tête, le logo, les questions retenues (dans l'ordre où elles
/// ont été cochées), l'évaluation de chaque compétence et les informations de fin.
/// </summary>
public sealed class InterviewCanvas
{
    public string CanvasName { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string CandidateName { get; set; } = "";
    public string JobTitle { get; set; } = "";
    public string Evaluators { get; set; } = "";
    public string InterviewDate { get; set; } = "";

    /// <summary>Le logo de l'entreprise, en PNG encodé base64, et sa taille en pixels.</summary>
    public string LogoBase64 { get; set; } = "";
    public int LogoWidth { get; set; }
    public int LogoHeight { get; set; }

    public string GeneralAppreciation { get; set; } = "";
    public string Strengths { get; set; } = "";
    public string Challenges { get; set; } = "";

    [JsonInclude, JsonPropertyName("questions")]
    private List<Question> Questions { get; set; } = new();

    [JsonInclude, JsonPropertyName("evaluations")]
    private Dictionary<string, CompetenceEvaluation> Evaluations { get; set; } = new();

    [JsonIgnore] public int Count => Questions.Count;
    [JsonIgnore] public IReadOnlyList<Question> SelectedQuestions => Questions;

    public IEnumerable<Question> BySection(SectionType section) => Questions.Where(q => q.Section == section);

    public bool IsSelected(Question q) => q != null && Questions.Any(x => x.Id == q.Id);

    public void Add(Question q)
    {
        if (q != null && !IsSelected(q)) Questions.Add(q);
    }

    public void Remove(Question q)
    {
        if (q != null) Questions.RemoveAll(x => x.Id == q.Id);
    }

    public void Toggle(Question q)
    {
        if (IsSelected(q)) Remove(q);
        else Add(q);
    }

    /// <summary>L'évaluation d'une compétence ; une évaluation vierge si elle n'a jamais été saisie.</summary>
    public CompetenceEvaluation EvaluationOf(string key) =>
        Evaluations.TryGetValue(key ?? "", out var e) ? e : new CompetenceEvaluation();

    public void SetScore(string key, int? score) => Edit(key).Score = score;

    public void SetNotes(string key, string notes) => Edit(key).Notes = notes ?? "";

    private CompetenceEvaluation Edit(string key)
    {
        key ??= "";
        if (!Evaluations.TryGetValue(key, out var e)) Evaluations[key] = e = new CompetenceEvaluation();
        return e;
    }

    /// <summary>
    /// La même entrevue pour un autre candidat : questions, nom, entreprise, poste, évaluateurs et
    /// logo repris ; candidat, date, cotes, notes et informations de fin vierges.
    /// </summary>
    public InterviewCanvas CopyForNewCandidate() => new()
    {
        CanvasName = CanvasName,
        CompanyName = CompanyName,
        JobTitle = JobTitle,
        Evaluators = Evaluators,
        LogoBase64 = LogoBase64,
        LogoWidth = LogoWidth,
        LogoHeight = LogoHeight,
        Questions = new List<Question>(Questions),
    };

    private static readonly JsonSerializerOptions Opts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public string ToJson() => JsonSerializer.Serialize(this, Opts);

    /// <summary>Relit un canevas ; un texte illisible donne un canevas vide, que l'appelant peut utiliser aussitôt.</summary>
    public static InterviewCanvas FromJson(string? json)
    {
        InterviewCanvas? c = null;
        try { if (!string.IsNullOrWhiteSpace(json)) c = JsonSerializer.Deserialize<InterviewCanvas>(json, Opts); }
        catch (JsonException) { }
        c ??= new InterviewCanvas();
        // Un champ à null dans le JSON remplace la valeur par défaut : on retombe sur "".
        c.CanvasName ??= ""; c.CompanyName ??= ""; c.CandidateName ??= ""; c.JobTitle ??= "";
        c.Evaluators ??= ""; c.InterviewDate ??= ""; c.LogoBase64 ??= "";
        c.GeneralAppreciation ??= ""; c.Strengths ??= ""; c.Challenges ??= "";
        c.Questions = (c.Questions ?? new()).Where(q => q != null).ToList();
        foreach (var q in c.Questions) { q.Text ??= ""; q.CompetenceName ??= ""; q.Family ??= ""; q.Id ??= Guid.NewGuid().ToString("N"); }
        c.Evaluations = (c.Evaluations ?? new()).Where(p => p.Value != null)
            .ToDictionary(p => p.Key, p => { p.Value.Notes ??= ""; return p.Value; });
        return c;
    }
}
