namespace Canevas.Ui;

/// <summary>
/// Le thème d'affichage de l'application.
/// </summary>
public enum ThemeMode
{
    /// <summary>
    /// System is the zero value, so it is the theme used when none is set.
    /// </summary>
    System,
    Light,
    Dark,
}
