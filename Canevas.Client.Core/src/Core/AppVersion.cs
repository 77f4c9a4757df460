using System.Text.RegularExpressions;

namespace Canevas.Core;

/// <summary>
/// Lecture et comparaison sûres des versions de l'application et de la politique
/// de mise à jour annoncée par le serveur. Seules les versions x.y(.z) sont
/// comparées à la version minimale imposée: un minimum inattendu ne bloque pas
/// l'application.
/// </summary>
public static class AppVersion
{
    public const string HeaderName = "X-Canevas-Client-Version";

    private static readonly Regex Pattern = new(
        @"^\s*(\d+)\.(\d+)(?:\.(\d+))?(?:[-+].*)?\s*$",
        RegexOptions.CultureInvariant);

    public static bool TryParse(string? text, out System.Version version)
    {
        // version is set even on failure, so callers never get null.
        version = new(0, 0, 0);
        if (text == null) return false;
        var m = Pattern.Match(text);
        if (!m.Success) return false;
        // int.TryParse fails on digit strings too large for an int, and the parse is then
        // rejected.
        if (!int.TryParse(m.Groups[1].Value, out int a)
            || !int.TryParse(m.Groups[2].Value, out int b)) return false;
        int c = 0;
        // The patch part is optional; if it is missing it counts as 0, so "1.2" equals "1.2.0".
        if (m.Groups[3].Success && !int.TryParse(m.Groups[3].Value, out c)) return false;
        version = new(a, b, c);
        return true;
    }

    /// <summary>
    /// Vrai si une mise à jour est imposée: version du poste illisible ou
    /// strictement inférieure à la version minimale du serveur. Un minimum vide
    /// ou illisible → aucune obligation.
    /// </summary>
    public static bool IsUpdateRequired(string clientVersion, string minimumVersion)
    {
        if (string.IsNullOrWhiteSpace(minimumVersion)) return false;
        if (!TryParse(minimumVersion, out var minimum)) return false;
        // An unreadable client version forces the update, while an unreadable minimum never forces
        // one.
        if (!TryParse(clientVersion, out var client)) return true;
        return client < minimum;
    }
}
