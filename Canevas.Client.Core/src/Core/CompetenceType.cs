namespace Canevas.Core;

/// <summary>
/// Le type de compétence visé par une question.
/// </summary>
public enum CompetenceType
{
    /// <summary>
    /// Aucune comes first, so it is the default value for a new Question.
    /// </summary>
    Aucune,
    SavoirEtre,
    SavoirFaire,
    Savoir,
}
