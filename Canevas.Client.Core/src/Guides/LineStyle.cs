namespace Canevas.Guides;

/// <summary>
/// Le style d'une ligne de guide.
/// </summary>
public enum LineStyle
{
    /// <summary>
    /// Heading2 is the zero value, so it is the style a line gets when none is set.
    /// </summary>
    Heading2,
    Heading3,
    Bullet,
    Numbered,
    Quote,
}
