namespace Canevas.Ui;

/// <summary>
/// How the interface decides between <see cref="Palette.Light"/> and
/// <see cref="Palette.Dark"/>, and how that choice is stored.
///
/// <see cref="ThemeMode.System"/> is the default, so the interface simply follows Windows.
/// </summary>
public static class ThemePreference
{
    /// <summary>
    /// Trimmed and lowered, so " Dark " reads as Dark; anything unknown, empty or null falls back
    /// to System.
    /// </summary>
    public static ThemeMode Parse(string? stored) =>
        (stored ?? "").Trim().ToLowerInvariant() switch
        {
            "light" => ThemeMode.Light,
            "dark" => ThemeMode.Dark,
            _ => ThemeMode.System,
        };

    /// <summary>The value stored for a mode.</summary>
    public static string ToStored(ThemeMode mode) => mode switch
    {
        ThemeMode.Light => "light",
        ThemeMode.Dark => "dark",
        _ => "system",
    };

    /// <summary>
    /// Whether this mode renders with the dark palette. <paramref name="systemIsDark"/> is
    /// read at call time — it is Windows' answer, not ours, so it cannot be remembered.
    /// </summary>
    public static bool IsDark(ThemeMode mode, bool systemIsDark) => mode switch
    {
        ThemeMode.Light => false,
        ThemeMode.Dark => true,
        _ => systemIsDark,
    };

    /// <summary>
    /// French display text for the settings control; unlisted values read as System's label,
    /// matching ToStored.
    /// </summary>
    public static string Label(ThemeMode mode) => mode switch
    {
        ThemeMode.Light => "Clair",
        ThemeMode.Dark => "Sombre",
        _ => "Comme Windows",
    };

    /// <summary>Order of the choices in the settings control.</summary>
    public static IReadOnlyList<ThemeMode> All { get; } =
        [ThemeMode.System, ThemeMode.Light, ThemeMode.Dark];
}
