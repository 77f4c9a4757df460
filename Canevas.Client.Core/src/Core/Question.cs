namespace Canevas.Core;

/// <summary>
/// Une question de canevas, avec le bloc auquel elle appartient.
/// </summary>
public class Question
{
    /// <summary>Identifiant interne stable, généré à la création de la question.</summary>
    public string Id { get; set; }

    public string Text { get; set; }
    public SectionType Section { get; set; }

    /// <summary>Le savoir-être/savoir-faire/savoir, pour les questions de compétences.
    /// Aucune pour les questions personnalisées.</summary>
    public CompetenceType Competence { get; set; }

    /// <summary>Le nom de la compétence (ex. "Orientation client"), pour les questions
    /// de compétences standard. Vide pour les questions personnalisées.</summary>
    public string CompetenceName { get; set; }

    /// <summary>La « famille » de contenu de la question — ex. « leadership ».
    /// Chaîne vide = pas de famille.</summary>
    public string Family { get; set; } = string.Empty;

    /// <summary>L'approche de la question (conversationnelle/comportementale/
    /// situationnelle). Aucune par défaut.</summary>
    public QuestionApproach Approach { get; set; }

    /// <summary>Le nom lisible de l'approche (« Conversationnelle »…) — vide pour Aucune.</summary>
    public static string ApproachLabel(QuestionApproach approach) => approach switch
    {
        QuestionApproach.Conversationnelle => "Conversationnelle",
        QuestionApproach.Comportementale => "Comportementale",
        QuestionApproach.Situationnelle => "Situationnelle",
        _ => ""
    };

    public bool IsCustom { get; set; }

    public Question()
    {
        // Format "N" gives 32 hex digits with no hyphens; each new question gets its own Id.
        Id = System.Guid.NewGuid().ToString("N");
        Text = string.Empty;
        Section = SectionType.Introduction;
        Competence = CompetenceType.Aucune;
        CompetenceName = string.Empty;
        IsCustom = false;
    }

    /// <summary>
    /// Null text or competence name becomes an empty string, so readers never see null.
    /// </summary>
    public Question(string text, SectionType section,
                    CompetenceType competence = CompetenceType.Aucune,
                    string competenceName = "", bool isCustom = false)
    {
        Id = System.Guid.NewGuid().ToString("N");
        Text = text ?? string.Empty;
        Section = section;
        Competence = competence;
        CompetenceName = competenceName ?? string.Empty;
        IsCustom = isCustom;
    }

    /// <summary>
    /// Any value outside the four sections falls back to the generic "Questions" label.
    /// </summary>
    public static string SectionLabel(SectionType type) => type switch
    {
        SectionType.Introduction => "Questions d'introduction",
        SectionType.Competence => "Questions par compétences",
        SectionType.Conclusion => "Questions de conclusion",
        SectionType.Personnalisee => "Questions personnalisées",
        _ => "Questions"
    };
}
