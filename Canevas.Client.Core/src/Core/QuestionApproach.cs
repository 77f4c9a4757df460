namespace Canevas.Core;

/// <summary>
/// L'approche d'une question de compétence.
/// </summary>
public enum QuestionApproach
{
    /// <summary>
    /// Aucune comes first, so it is the default for Question.Approach.
    /// </summary>
    Aucune,
    Conversationnelle,
    Comportementale,
    Situationnelle,
}
