/*
 * Holds icon glyphs as string constants, each a single character from the Unicode private-use
 * area, so it shows as an icon only in a font that maps that code point. All() finds them by
 * reflection, taking every public literal string field. A new constant here is therefore listed
 * with no other change, under its field name.
 */
namespace Canevas.Ui;

/// <summary>
/// Segoe MDL2 Assets glyphs — the Windows system icon font, so Canevas carries no
/// icon assets of its own.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Each value is one UTF-16 character, so it can be set directly as a control's text.
    /// </summary>
    public const string Home = "\uE80F";
    public const string Guides = "\uE82D";
    public const string Canvas = "\uE8A5";
    public const string People = "\uE716";
    public const string Add = "\uE710";
    public const string Edit = "\uE70F";
    public const string Delete = "\uE74D";
    public const string Save = "\uE74E";
    public const string Open = "\uE838";
    public const string Export = "\uE896";
    public const string History = "\uE81C";
    public const string Search = "\uE721";
    public const string Settings = "\uE713";
    public const string Lock = "\uE72E";
    /// <summary>
    /// Unlike the others, this value lies above U+F000, though still inside the private-use area.
    /// </summary>
    public const string SignOut = "\uF3B1";
    public const string Sun = "\uE706";
    public const string Moon = "\uE708";
    public const string Contact = "\uE77B";
    public const string Calendar = "\uE787";
    public const string Up = "\uE70E";
    public const string Down = "\uE70D";
    public const string ChevronRight = "\uE76C";
    public const string ChevronLeft = "\uE76B";
    public const string Image = "\uE8B9";
    public const string Link = "\uE71B";
    public const string Bold = "\uE8DD";
    public const string Italic = "\uE8DB";
    public const string List = "\uE8FD";
    public const string Check = "\uE73E";
    public const string Close = "\uE711";
    public const string Info = "\uE946";
    public const string Warning = "\uE7BA";
    public const string Undo = "\uE7A7";
    public const string Compare = "\uE8EF";
    public const string Refresh = "\uE72C";
    public const string Tag = "\uE8EC";

    /// <summary>
    /// Every glyph, by name.
    /// </summary>
    public static IReadOnlyList<(string Name, string Value)> All() =>
        typeof(Icons).GetFields()
               .Where(f => f.IsLiteral && f.FieldType == typeof(string))
               .Select(f => (f.Name, (string)f.GetRawConstantValue()!))
               .ToList();
}
