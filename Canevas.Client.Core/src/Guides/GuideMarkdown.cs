namespace Canevas.Guides;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>One piece of a rendered note: a stretch of formatted text, or an
/// image with the text to show beside it.</summary>
public sealed class GuideSegment
{
    /// <summary>True for an image segment.</summary>
    public bool IsImage => Image != null;
    /// <summary>The text of this segment: formatted text only — images travel
    /// in <see cref="Image"/> and the viewer places them as blocks.</summary>
    public string BBCode { get; }
    public GuideImageMarkup Image { get; }
    public string ImageId => Image?.Id;
    public string Alt => Image?.Alt ?? "";
    /// <summary>The text poured alongside a side-by-side image; null when none follows.</summary>
    public string BesideBBCode { get; }

    private GuideSegment(string bbcode, GuideImageMarkup image, string beside) { BBCode = bbcode; Image = image; BesideBBCode = beside; }

    /// <summary>A stretch of formatted text.</summary>
    public static GuideSegment Text(string bbcode) => new(bbcode, null, null);

    /// <summary>
    /// One image that owns its own block; <paramref name="besideBBCode"/> is
    /// the text shown alongside it.
    /// </summary>
    public static GuideSegment ImageBlock(GuideImageMarkup image, string besideBBCode = null) => new("", image, besideBBCode);
}

/// <summary>
/// The Markdown that the simple note editor works in, and that the Markdown
/// download (.md) serves as is, rendered to the viewer's BBCode.
/// <para>
/// Deliberately small and dependency-free.
/// </para>
/// <para>
/// Supported: ATX headings (#, ##, ###), « - » / « * » / « • » bulleted lines,
/// « 1. » numbered lines, « > » quoted lines, bold, italic, links, backslash
/// escapes, and « ![description](image:guid){…} » lines for a stored image.
/// Consecutive lines of the same kind stay in one block; a blank line ends it.
/// </para>
/// </summary>
public static class GuideMarkdown
{
    /// <summary>
    /// The default color that block quotes are shown in; see <c>Render</c>.
    /// </summary>
    public const string QuoteColor = "#6b7785";

    private static readonly Regex Numbered = new(@"^\s*(\d{1,3})[.)]\s+(.*)$", RegexOptions.CultureInvariant);
    private static readonly Regex Bullet = new(@"^\s*[-*•]\s+(.*)$", RegexOptions.CultureInvariant);
    // A closing « # » run after a space is dropped: « ## Title ## » is heading
    // text "Title", while « ## C# » keeps its hash. A « #tag » first on a line
    // is no heading, as the opening run needs whitespace after it.
    private static readonly Regex Heading = new(@"^(#{1,3})\s+(.*?)(?:\s+#+)?\s*$", RegexOptions.CultureInvariant);
    private static readonly Regex Quote = new(@"^\s*>\s?(.*)$", RegexOptions.CultureInvariant);
    private static readonly Regex HexColor = new(@"^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant);
    // Backslash escapes: a backslash before any of these is shown without it,
    // corresponding to Markdown's notion of escaping.
    private const string Escapable = "\\*_[]()!#>-`.";

    private sealed class Block
    {
        public BlockKind Kind;
        public int Level;
        public readonly List<string> Lines = new();
        public GuideImageMarkup Image;
    }

    private enum BlockKind { Paragraph, Heading, Bullets, Numbers, Quote, Image }

    /// <summary>The image scheme a note uses for a stored image: « image:{guid} ».</summary>
    public const string ImageScheme = "image:";
    /// <summary>Heading sizes, in the engine's own font-size points.</summary>
    public const int Heading1Size = 24;
    public const int Heading2Size = 20;
    public const int Heading3Size = 17;

    /// <summary>
    /// A rendered note as BBCode, split at its images so the viewer can place
    /// each one as a block of its own. A side-by-side image's following text
    /// travels in <see cref="GuideSegment.BesideBBCode"/> instead.
    /// </summary>
    public static List<GuideSegment> Render(string markdown, string quoteColor = QuoteColor)
    {
        // A defensive default, and a hard one: the param is spliced into a
        // [color=...] BBCode attribute, so anything that isn't a plain # hex
        // literal would be markup injection and must not reach the output.
        // The default must itself pass this check.
        if (quoteColor == null || !HexColor.IsMatch(quoteColor))
            throw new ArgumentException("Couleur attendue au format #rrggbb.", nameof(quoteColor));
        var segments = new List<GuideSegment>();
        var text = new StringBuilder();
        var blocks = Parse(markdown);
        for (var i = 0; i < blocks.Count; i++)
        {
            var b = blocks[i];
            if (b.Kind == BlockKind.Image)
            {
                // The text gathered so far is flushed first, keeping the images in reading order
                // between text segments.
                if (text.Length > 0) segments.Add(GuideSegment.Text(text.ToString()));
                text.Clear();
                string beside = null;
                // Only a flowing text block can sit beside an image; a heading or another image
                // after it is laid out below as usual.
                if (b.Image.Beside && i + 1 < blocks.Count
                    && blocks[i + 1].Kind is BlockKind.Paragraph or BlockKind.Bullets or BlockKind.Numbers or BlockKind.Quote)
                    beside = RenderBlock(blocks[++i], quoteColor);
                segments.Add(GuideSegment.ImageBlock(b.Image, beside));
            }
            else
            {
                // A text segment that follows an image starts with a blank-line separator, like
                // any block after the first.
                if (text.Length > 0 || segments.Count > 0) text.Append("\n\n");
                text.Append(RenderBlock(b, quoteColor));
            }
        }
        if (text.Length > 0) segments.Add(GuideSegment.Text(text.ToString()));
        return segments;
    }

    /// <summary>The distinct stored image ids a note's text contains, in first-use order.</summary>
    public static IReadOnlyList<string> ImageIds(string markdown)
        => Parse(markdown).Where(b => b.Kind == BlockKind.Image).Select(b => b.Image.Id).Distinct().ToList();

    /// <summary>Plain text made safe for BBCode: its brackets are escaped.</summary>
    public static string EscapeText(string s) => (s ?? "").Replace("[", "\u0001").Replace("]", "[rb]").Replace("\u0001", "[lb]");

    private static List<Block> Parse(string markdown)
    {
        var blocks = new List<Block>();
        Block current = null;
        foreach (var raw in (markdown ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Trailing whitespace is trimmed but leading is kept, because list continuation lines
            // are recognised by their indent in raw.
            var line = raw.TrimEnd();
            if (line.Trim().Length == 0) { current = null; continue; }
            Match m;
            var image = GuideImageMarkup.TryParse(line);
            // An image line is tested before the other kinds, so it never joins a paragraph or
            // list.
            if (image is not null)
            {
                blocks.Add(new Block { Kind = BlockKind.Image, Image = image });
                current = null;
            }
            else if ((m = Heading.Match(line)).Success)
            {
                blocks.Add(new Block { Kind = BlockKind.Heading, Level = m.Groups[1].Value.Length }); blocks[^1].Lines.Add(m.Groups[2].Value);
                current = null;
            }
            else if ((m = Bullet.Match(line)).Success) current = Append(blocks, current, BlockKind.Bullets, m.Groups[1].Value);
            else if ((m = Numbered.Match(line)).Success) current = Append(blocks, current, BlockKind.Numbers, m.Groups[2].Value);
            else if ((m = Quote.Match(line)).Success) current = Append(blocks, current, BlockKind.Quote, m.Groups[1].Value);
            else if (current != null && current.Kind is BlockKind.Bullets or BlockKind.Numbers && raw.StartsWith("  ", StringComparison.Ordinal))
                current.Lines[^1] += "\n" + line.Trim();
            else current = Append(blocks, current, BlockKind.Paragraph, line);
        }
        return blocks;
    }

    private static Block Append(List<Block> blocks, Block current, BlockKind kind, string line)
    {
        // Consecutive lines join a block only when they are of the same kind; a bullet after a
        // quote starts a new block.
        if (current == null || current.Kind != kind)
        {
            current = new Block { Kind = kind };
            blocks.Add(current);
        }
        current.Lines.Add(line);
        return current;
    }

    private static string RenderBlock(Block b, string quoteColor) => b.Kind switch
    {
        BlockKind.Heading => "[font_size=" + (b.Level == 1 ? Heading1Size : b.Level == 2 ? Heading2Size : Heading3Size) + "][b]" + Inline(b.Lines[0]) + "[/b][/font_size]",
        BlockKind.Bullets => "[ul]" + string.Join("\n", b.Lines.Select(Inline)) + "[/ul]",
        BlockKind.Numbers => "[ol type=1]" + string.Join("\n", b.Lines.Select(Inline)) + "[/ol]",
        BlockKind.Quote => "[indent][color=" + quoteColor + "]" + string.Join("\n", b.Lines.Select(Inline)) + "[/color][/indent]",
        _ => string.Join("\n", b.Lines.Select(Inline)),
    };

    internal static string Inline(string s)
    {
        var o = new StringBuilder();
        int i = 0;
        while (i < s.Length)
        {
            var c = s[i];
            // An escaped character goes through Escape, so an escaped bracket still reaches BBCode
            // as [lb] or [rb].
            if (c == '\\' && i + 1 < s.Length && Escapable.IndexOf(s[i + 1]) >= 0)
            {
                o.Append(Escape(s[i + 1]));
                i += 2;
            }
            else if (c == '*' && At(s, i, "**") && TryClose(s, i, "**", out var close))
            {
                // The inner text is rendered recursively, so emphasis and links nest inside bold.
                o.Append("[b]").Append(Inline(s.Substring(i + 2, close - i - 2))).Append("[/b]");
                i = close + 2;
            }
            else if ((c == '*' || c == '_') && TryCloseSingle(s, i, c, out close))
            {
                o.Append("[i]").Append(Inline(s.Substring(i + 1, close - i - 1))).Append("[/i]");
                i = close + 1;
            }
            else if (c == '[' && TryLink(s, i, out var label, out var url, out close))
            {
                // The address has been normalised and contains no brackets, so it can be placed
                // inside the tag attribute as it stands.
                o.Append("[url=").Append(url).Append(']').Append(Inline(label)).Append("[/url]");
                i = close + 1;
            }
            else
            {
                o.Append(Escape(c));
                i++;
            }
        }
        return o.ToString();
    }

    private static string Escape(char c) => c switch { '[' => "[lb]", ']' => "[rb]", _ => c.ToString() };
    /// <summary>Length of the same-character run <c>s[j..]</c> starts with.</summary>
    private static int RunLength(string s, int j, char c) { var n = j; while (n < s.Length && s[n] == c) n++; return n - j; }
    private static bool At(string s, int i, string token) => i + token.Length <= s.Length && string.CompareOrdinal(s, i, token, 0, token.Length) == 0;

    private static bool TryClose(string s, int open, string marker, out int close)
    {
        close = -1;
        var inner = open + marker.Length;
        // An opening marker followed by whitespace or by the end of the text is printed literally.
        if (inner >= s.Length || char.IsWhiteSpace(s[inner])) return false;
        for (var i = inner + 1; i < s.Length; i++)
        {
            if (s[i] != '*') continue;
            var n = RunLength(s, i, '*');
            // A run preceded by a backslash or by whitespace cannot close, and its whole length is
            // skipped.
            if (n >= 2 && s[i - 1] != '\\' && !char.IsWhiteSpace(s[i - 1]))
            {
                // the closing pair is the run's last two stars: any extra ones
                // stay inside the bold, where they can close an italic, as in
                // "**bold *and italic***"
                close = i + n - 2;
                return true;
            }
            i += n - 1;
        }
        return false;
    }

    // CommonMark-style emphasis: the opening marker needs non-space after it
    // and no second marker; the closing one, a run of one (or of three for
    // « * »), needs non-space before it. « _ » neither opens nor closes inside
    // a word.
    private static bool TryCloseSingle(string s, int open, char marker, out int close)
    {
        close = -1;
        var inner = open + 1;
        // A doubled marker is left to the bold rule and is not read as an empty italic.
        if (inner >= s.Length || char.IsWhiteSpace(s[inner]) || s[inner] == marker) return false;
        if (marker == '_' && open > 0 && char.IsLetterOrDigit(s[open - 1])) return false;
        for (var i = inner + 1; i < s.Length; i++)
        {
            if (s[i] != marker) continue;
            var n = RunLength(s, i, marker);
            // A closing run of three stars ends the italic on its last star, leaving the two
            // before it for a bold inside.
            if ((n == 1 || marker == '*' && n == 3) && s[i - 1] != '\\' && !char.IsWhiteSpace(s[i - 1]) && !(marker == '_' && i + n < s.Length && char.IsLetterOrDigit(s[i + n])))
            {
                close = i + n - 1;
                return true;
            }
            i += n - 1;
        }
        return false;
    }

    private static bool TryLink(string s, int open, out string label, out string url, out int close)
    {
        label = url = null; close = -1;
        var j = s.IndexOf(']', open + 1);
        // An empty label « [](…) » does not make a link; its bracket is printed escaped.
        if (j <= open + 1 || j + 1 >= s.Length || s[j + 1] != '(') return false;
        // The address ends at the first « ) », so an address containing parentheses is cut short
        // and usually refused.
        var k = s.IndexOf(')', j + 2);
        if (k < 0) return false;
        // « javascript: » and friends never become clickable links;
        // GuideEditing.NormalizeUrl is the gatekeeper.
        url = GuideEditing.NormalizeUrl(s.Substring(j + 2, k - j - 2));
        if (url == null) return false;
        label = s.Substring(open + 1, j - open - 1);
        close = k;
        return true;
    }
}
