namespace Canevas.Export;

/// <summary>
/// Le type d'un élément de feuille exportée.
/// </summary>
public enum SheetItemKind
{
    /// <summary>
    /// Heading1 is the zero value, so it is the kind an item gets when none is set.
    /// </summary>
    Heading1,
    Heading2,
    Bold,
    Text,
}
