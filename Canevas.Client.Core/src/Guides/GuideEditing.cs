namespace Canevas.Guides;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Line-level helpers behind the simple note editor's toolbar buttons. Kept
/// pure and dependency-free, like <see cref="GuideMarkdown"/>: each one takes
/// the document as it stands and returns the new document, leaving the caret
/// question to the UI.
/// </summary>
public static class GuideEditing
{
    // The block prefixes GuideMarkdown recognises, « • » bullets included.
    private static readonly Regex BlockPrefix = new(@"^(#{1,3}\s+|\s*[-*•]\s+|\s*\d{1,3}[.)]\s+|\s*>\s?)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Apply <paramref name="style"/> to every non-empty line — or, when all of
    /// them already have it, remove it (toggling). The existing prefix is
    /// replaced rather than stacked, so "• • item" never happens.
    /// </summary>
    public static string[] ToggleLineStyle(IReadOnlyList<string> lines, LineStyle style)
    {
        // Blank lines take no part in the all-styled test, so a selection with gaps still toggles
        // off when every written line carries the style.
        var workLines = lines.Where(l => l.Trim().Length > 0).ToList();
        // An empty or all-blank selection never counts as styled, so it is never in removal mode.
        var remove = workLines.Count > 0 && workLines.All(l => HasStyle(l, style));
        // The counter only advances on non-blank lines: three styled lines with a blank between
        // them are numbered 1, 2, 3.
        var n = 0;
        return lines.Select(line =>
        {
            if (line.Trim().Length == 0) return line;
            // Only the first recognised prefix is stripped, so « - > text » keeps its quote marker
            // once it becomes a heading.
            var content = BlockPrefix.Replace(line, "", 1).TrimStart();
            if (remove) return content;
            return style switch
            {
                LineStyle.Heading2 => "## " + content,
                LineStyle.Heading3 => "### " + content,
                LineStyle.Bullet => "- " + content,
                LineStyle.Numbered => ++n + ". " + content,
                _ => "> " + content,
            };
        }).ToArray();
    }

    /// <summary>
    /// Headings are matched at column zero only, while bullets, numbers and quotes may be indented,
    /// as in the patterns of GuideMarkdown.
    /// </summary>
    private static bool HasStyle(string line, LineStyle style) => style switch
    {
        LineStyle.Heading2 => line.StartsWith("## ", StringComparison.Ordinal),
        LineStyle.Heading3 => line.StartsWith("### ", StringComparison.Ordinal),
        LineStyle.Bullet => Regex.IsMatch(line, @"^\s*[-*•]\s+"),
        LineStyle.Numbered => Regex.IsMatch(line, @"^\s*\d{1,3}[.)]\s+"),
        _ => Regex.IsMatch(line, @"^\s*>"),
    };

    /// <summary>
    /// Wrap the selection in a span marker — « so that » becomes « **so that** » —
    /// or, when the selection is already wrapped in it, unwrap it, so the
    /// toolbar button is a toggle rather than a one-way door.
    /// <para>
    /// <paramref name="selected"/> is taken whole, spaces included: the markers
    /// go around the trimmed text and the surrounding spaces stay outside them.
    /// An empty selection gets <paramref name="placeholder"/> between the markers.
    /// </para>
    /// </summary>
    public static string Wrap(string selected, string marker, string placeholder)
    {
        selected ??= "";
        var core = selected.Trim();
        // The whole untrimmed selection goes before the markers, so a selection of spaces keeps
        // them ahead of the placeholder.
        if (core.Length == 0) return selected + marker + placeholder + marker;
        // The leading whitespace is the length difference: "  hi " gives a two-space prefix, the
        // core "hi", and a one-space suffix.
        var before = selected[..(selected.Length - selected.TrimStart().Length)];
        var after = selected[(selected.Length - selected.TrimStart().Length + core.Length)..];
        // « **bold** » selected for a single-marker wrap is bold, not italic:
        // peeling one star off each side would leave it italic instead. So it
        // is wrapped again, unless a third star shows that it is italic as well.
        var unwrap = core.Length > 2 * marker.Length
            && core.StartsWith(marker, StringComparison.Ordinal)
            && core.EndsWith(marker, StringComparison.Ordinal)
            && (marker != "*" || !core.StartsWith("**", StringComparison.Ordinal) || core.StartsWith("***", StringComparison.Ordinal));
        return before + (unwrap
            ? core[marker.Length..^marker.Length]
            : marker + core + marker) + after;
    }

    /// <summary>
    /// A web address worth storing, or null. People type the bare domain almost
    /// every time, so the https scheme is filled in for them when none is given.
    /// A bare e-mail address becomes a mailto:.
    /// </summary>
    public static string NormalizeUrl(string url)
    {
        url = (url ?? "").Trim();
        // Spaces, brackets, quotes and angle brackets are refused because the address is spliced
        // into link markup that they would break or end.
        if (url.Length == 0 || url.Length > 2000 || url.IndexOfAny([' ', '\t', '\n', '[', ']', '"', '<', '>']) >= 0) return null;
        if (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            return Regex.IsMatch(url, @"^mailto:[^@]+@[^@]+\.[^@]+$", RegexOptions.IgnoreCase) ? url : null;
        // Text without '/' or ':' that holds an '@' is read as a bare e-mail address, not as a
        // host.
        if (url.Contains('@') && !url.Contains('/') && !url.Contains(':'))
            return Regex.IsMatch(url, @"^[^@]+@[^@]+\.[^@]+$") ? "mailto:" + url : null;
        if (!url.Contains("://")) url = "https://" + url;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && uri.Host.Contains('.')
            ? url : null;
    }

    /// <summary>
    /// The Markdown link for a typed URL, labelled with the address when no text
    /// is given, or null when the address will not pass. A label has its
    /// brackets turned into parentheses and its whitespace collapsed.
    /// </summary>
    public static string Link(string text, string url)
    {
        var normalized = NormalizeUrl(url);
        if (normalized == null) return null;
        var label = Clean(text);
        // The label is cleaned, the address is not; NormalizeUrl has already refused brackets in
        // the address.
        return "[" + (label.Length == 0 ? normalized : label) + "](" + normalized + ")";
    }

    /// <summary>
    /// The Markdown for a stored image: « ![alt](image:guid) ». The image is
    /// referenced by id rather than by content — the text only changes when the
    /// image itself is swapped for another.
    /// </summary>
    public static string Image(string id, string description) => "![" + Clean(description) + "](" + GuideMarkdown.ImageScheme + id + ")";

    /// <summary>
    /// Exchange a placed image with the block a step away. Text paragraphs move
    /// as whole units — swapping per line would strand lines of a paragraph
    /// inside the block that displaces it. Returns the updated text and the
    /// image's new line index; both unchanged when the line is not an image or
    /// there is nothing to exchange with.
    /// </summary>
    public static (string text, int lineIndex) MoveImage(string text, int lineIndex, int direction)
    {
        // A lone '\r' is not split here, unlike in GuideMarkdown.Parse.
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        if (lineIndex < 0 || lineIndex >= lines.Length || GuideImageMarkup.TryParse(lines[lineIndex]) == null || direction == 0)
            return (text, lineIndex);
        var units = new List<List<string>>();
        List<string> current = null;
        var moveUnit = -1;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // A blank line closes the current paragraph; runs of blank lines collapse, since the
            // result is rejoined with exactly one blank line between units.
            if (line.Trim().Length == 0) { current = null; continue; }
            var image = GuideImageMarkup.TryParse(line) != null;
            // An image always opens a unit of its own and closes it again, so two adjacent image
            // lines are two units.
            if (image || current == null) { current = new List<string>(); units.Add(current); }
            current.Add(line);
            if (i == lineIndex) moveUnit = units.Count - 1;
            if (image) current = null;
        }
        var target = moveUnit + Math.Sign(direction);
        // An image already first or last has nothing to swap with, and the text is returned
        // untouched with its original line endings.
        if (target < 0 || target >= units.Count) return (text, lineIndex);
        (units[moveUnit], units[target]) = (units[target], units[moveUnit]);
        var newLine = 0;
        // Each earlier unit adds its line count plus one separating blank line; units of 2 and 1
        // lines before the target put the image at line 5.
        for (var i = 0; i < target; i++) newLine += units[i].Count + 1;
        // The result is rebuilt with '\n' line endings and single blank lines between units, even
        // where the input used "\r\n" or several blank lines.
        return (string.Join("\n\n", units.Select(u => string.Join("\n", u))), newLine);
    }

    /// <summary>
    /// A typed title or description as text to embed: its brackets would end
    /// the markup early.
    /// </summary>
    private static string Clean(string s) => Regex.Replace((s ?? "").Replace('[', '(').Replace(']', ')'), @"\s+", " ").Trim();
}

/// <summary>
/// One image line: « ![description](image:guid) » plus the optional braces
/// carrying its width (10–100 %), horizontal placement, and a legend — the
/// image's description printed underneath it — and a side-by-side marker that
/// lets the text flow beside the image instead of below it:
/// « ![description](image:guid){50% centre légende à-côté} ». The part before
/// the braces is plain Markdown image syntax.
/// </summary>
public sealed class GuideImageMarkup
{
    /// <summary>
    /// Bounds of an image's width, in percent of the available block width.
    /// </summary>
    public const int MinWidthPercent = 10;
    public const int MaxWidthPercent = 100;

    /// <summary>
    /// The Word-processor-style sizes offered in the edit palette. Any value
    /// between <see cref="MinWidthPercent"/> and <see cref="MaxWidthPercent"/>
    /// remains valid.
    /// </summary>
    public static readonly IReadOnlyList<(string label, int percent)> PresetSizes =
    [
        ("Petite", 25), ("Moyenne", 50), ("Grande", 75), ("Pleine largeur", 100),
    ];

    // The alt text stops at the first « ] », which is why ToMarkdown writes
    // brackets in a description as parentheses.
    private static readonly Regex Line = new(
        @"^\s*!\[(?<alt>[^\]\r\n]*)\]\(" + GuideMarkdown.ImageScheme + @"(?<id>[0-9a-fA-F-]{36})\)\s*(\{(?<opts>[^}\r\n]*)\})?\s*$",
        RegexOptions.CultureInvariant);

    public string Id { get; set; } = "";
    public string Alt { get; set; } = "";
    /// <summary>Percentage of the available block width, or null for the viewer's default.</summary>
    public int? WidthPercent { get; set; }
    public ImageAlign Align { get; set; } = ImageAlign.Left;
    public bool Caption { get; set; }
    /// <summary>Lets the text that follows the image wrap alongside it.</summary>
    public bool Beside { get; set; }

    public static GuideImageMarkup TryParse(string line)
    {
        var m = Line.Match(line ?? "");
        if (!m.Success) return null;
        // Ids are lowercased so that the same image written in either case compares equal, as in
        // ImageIds' Distinct.
        var markup = new GuideImageMarkup { Id = m.Groups["id"].Value.ToLowerInvariant(), Alt = m.Groups["alt"].Value.Trim() };
        // Unknown words are ignored, and when a word repeats, the last one wins, so « {50% 80%} »
        // gives 80.
        foreach (var word in m.Groups["opts"].Value.Split([' ', ',', ';', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            var v = Simplify(word);
            if (v.EndsWith("%", StringComparison.Ordinal)
                && int.TryParse(v.TrimEnd('%'), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var pct))
                markup.WidthPercent = Clamp(pct);
            else if (v is "gauche" or "left") markup.Align = ImageAlign.Left;
            else if (v is "centre" or "centree" or "center" or "milieu") markup.Align = ImageAlign.Center;
            else if (v is "droite" or "right") markup.Align = ImageAlign.Right;
            else if (v is "legende" or "caption") markup.Caption = true;
            else if (v is "a-cote" or "acote" or "cote-a-cote" or "beside") markup.Beside = true;
        }
        return markup;
    }

    public string ToMarkdown()
    {
        var words = new List<string>();
        // A width set out of range is clamped on writing as well, so 150 is written as « 100% ».
        if (WidthPercent is { } w) words.Add(Clamp(w).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%");
        // Left is the parse default and is left unwritten.
        if (Align == ImageAlign.Center) words.Add("centre");
        if (Align == ImageAlign.Right) words.Add("droite");
        // The accented words written here must come back through Simplify to « legende » and «
        // a-cote » to parse again.
        if (Caption) words.Add("légende");
        if (Beside) words.Add("à-côté");
        // Brackets become parentheses because the line pattern ends the alt text at the first « ]
        // ».
        var alt = Regex.Replace((Alt ?? "").Replace('[', '(').Replace(']', ')'), @"\s+", " ").Trim();
        // No space between « ] » and « (image: »: the line pattern wants them
        // together.
        var line = "![" + alt + "](" + GuideMarkdown.ImageScheme + Id + ")";
        return words.Count == 0 ? line : line + "{" + string.Join(" ", words) + "}";
    }

    /// <summary>
    /// A shallow copy is enough: every property is a string, a value type or an enum.
    /// </summary>
    public GuideImageMarkup Clone() => (GuideImageMarkup)MemberwiseClone();

    public static int Clamp(int percent) => Math.Max(MinWidthPercent, Math.Min(MaxWidthPercent, percent));

    // Lowercase and accent-free, so an option reads the same written with
    // accents or without them.
    private static string Simplify(string s)
    {
        var d = new System.Text.StringBuilder();
        // FormD splits an accented letter into base plus combining mark, so dropping the marks
        // turns « légende » into « legende ».
        var n = s.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        foreach (var c in n)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                d.Append(c);
        return d.ToString();
    }
}
