using System.Text.RegularExpressions;

namespace Canevas.Core;

/// <summary>
/// Les règles communes aux formulaires de compte (inscription, mot de passe oublié, changement
/// de mot de passe) : adresse courriel plausible, mot de passe acceptable, code à 6 chiffres.
/// </summary>
public static class PasswordRules
{
    public const int MinLength = 8;

    private static readonly Regex Email = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);

    public static bool IsPlausibleEmail(string? email) => Email.IsMatch((email ?? "").Trim());

    /// <summary>Null quand le mot de passe et sa confirmation sont acceptés, sinon le message à afficher.</summary>
    public static string? Validate(string? password, string? confirmation)
    {
        password ??= "";
        if (password.Length < MinLength)
            return $"Le mot de passe doit compter au moins {MinLength} caractères.";
        if (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))
            return "Le mot de passe doit contenir au moins une lettre et un chiffre.";
        if (password != (confirmation ?? ""))
            return "Les deux mots de passe ne correspondent pas.";
        return null;
    }

    /// <summary>Les six chiffres d'un code saisi (espaces et tirets permis), sinon null.</summary>
    public static string? NormalizeCode(string? typed)
    {
        var digits = (typed ?? "").Replace(" ", "").Replace("-", "").Trim();
        return digits.Length == 6 && digits.All(char.IsAsciiDigit) ? digits : null;
    }
}
