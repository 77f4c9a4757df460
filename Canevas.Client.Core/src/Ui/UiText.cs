using Canevas.Core;
using System.Globalization;

namespace Canevas.Ui;

/// <summary>
/// UI-only text decisions.
///
/// Deliberately <b>string-based and pure</b>, so it can be tested on any OS without a UI
/// framework.
/// </summary>
public static class UiText
{
    /// <summary>
    /// Two-letter initials for the account chip: first letter of the first two name parts,
    /// "?" when there is no name to read.
    /// </summary>
    public static string Initials(string? displayName)
    {
        // A word with no letter (digits only, say) contributes nothing, and only the first two
        // letter-bearing words count.
        var letters = Words(displayName)
            .Select(w => w.FirstOrDefault(char.IsLetter))
            .Where(c => c != default)
            .Take(2)
            .Select(char.ToUpperInvariant)
            .ToArray();
        // For "jean-marc dupont" the hyphen splits words, giving "JM", not "JD".
        return letters.Length == 0 ? "?" : new string(letters);
    }

    /// <summary>
    /// The first word of a name that holds a letter, for the dashboard greeting.
    /// </summary>
    public static string FirstName(string? displayName) =>
        Words(displayName).FirstOrDefault(w => w.Any(char.IsLetter)) ?? "";

    /// <summary>The salutation for the dashboard banner, from the time of day.</summary>
    public static string Greeting(DateTime now) =>
        now.Hour is < 18 and >= 5 ? "Bonjour" : "Bonsoir";

    /// <summary>
    /// The welcome line for the account chip: the greeting followed by the first name.
    /// Without a readable word it is the greeting alone, with no trailing space.
    /// </summary>
    public static string Welcome(string? displayName, DateTime now)
    {
        var first = FirstName(displayName);
        // Greeting is called twice, so a call exactly at 18:00 or 5:00 could in principle straddle
        // the boundary only if now differed; here both use the same value.
        return first.Length == 0 ? Greeting(now) : Greeting(now) + " " + first;
    }

    /// <summary>
    /// The French long date with a capitalised weekday, for the dashboard banner.
    /// .NET writes French weekdays in lower case ("mardi 12 mai 2026"), so only the first
    /// character is raised — the rest of the French output is kept as is.
    /// </summary>
    public static string LongDate(DateTime date)
    {
        // Formatted with the fr-CA culture, so month and weekday names come out in French
        // regardless of the machine's culture.
        var text = date.ToString("dddd d MMMM yyyy", French);
        // Only the first character is raised, using French casing rules.
        return text.Length == 0 ? text : char.ToUpper(text[0], French) + text[1..];
    }

    /// <summary>
    /// Read once and shared; GetCultureInfo returns a read-only cached culture.
    /// </summary>
    static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-CA");

    /// <summary>
    /// Separators include '@', '.' and '_', so an email address like "marie.roy@x" still yields
    /// "marie" as a word.
    /// </summary>
    static IEnumerable<string> Words(string? text) =>
        (text ?? "").Split([' ', '-', '_', '.', '@', '(', ')', '\t'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// What a canevas is <i>called</i> in the UI, with a detail line (candidate, job title,
    /// question count). A canevas without a name is presented as unnamed; one with nothing
    /// in it at all yields null.
    /// </summary>
    public static (string Name, string Detail)? CanvasSummary(InterviewCanvas? canvas)
    {
        if (canvas is null) return null;

        // A canevas with questions but no text fields still counts as having substance.
        bool hasSubstance = canvas.Count > 0
            || !string.IsNullOrWhiteSpace(canvas.CanvasName)
            || !string.IsNullOrWhiteSpace(canvas.CandidateName)
            || !string.IsNullOrWhiteSpace(canvas.JobTitle);
        if (!hasSubstance) return null;

        // A blank name shows the unnamed label; a real name is trimmed.
        var name = string.IsNullOrWhiteSpace(canvas.CanvasName) ? "Canevas sans nom" : canvas.CanvasName.Trim();
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(canvas.CandidateName)) parts.Add(canvas.CandidateName.Trim());
        if (!string.IsNullOrWhiteSpace(canvas.JobTitle)) parts.Add(canvas.JobTitle.Trim());
        // Count is always the last detail part, so the line never ends empty: with no candidate or
        // job it is just the question count.
        parts.Add(canvas.Count == 0 ? "aucune question"
                : canvas.Count == 1 ? "1 question"
                : canvas.Count + " questions");
        // Parts are joined with a middle dot, e.g. "Marie Roy · Analyste · 3 questions".
        return (name, string.Join(" · ", parts));
    }
}
