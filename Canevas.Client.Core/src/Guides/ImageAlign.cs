namespace Canevas.Guides;

/// <summary>
/// L'alignement d'une image dans un guide.
/// </summary>
public enum ImageAlign
{
    /// <summary>
    /// Left is the zero value, so it is the alignment used when none is set.
    /// </summary>
    Left,
    Center,
    Right,
}
