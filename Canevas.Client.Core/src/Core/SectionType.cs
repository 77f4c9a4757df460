namespace Canevas.Core;

/// <summary>
/// Le bloc du canevas auquel appartient une question.
/// </summary>
public enum SectionType
{
    /// <summary>
    /// Introduction comes first, matching the default set by Question().
    /// </summary>
    Introduction,
    Competence,
    Conclusion,
    Personnalisee,
}
