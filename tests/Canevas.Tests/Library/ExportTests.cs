/*
 * Checks the exports of an interview canvas: RTF text that an external RTF reader can parse back
 * into the expected paragraphs, numbered plain text, and Word documents built either from scratch
 * or onto a given template whose styles are reused. The sample canvas supplies every section, one
 * scored competence and a custom question with braces, a backslash and an accent to exercise
 * escaping.
 */
using Canevas.Core;
using Canevas.Export;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Canevas.Tests.Library;

public class ExportTests
{
    [Fact]
    public void Rtf_holds_every_section_escapes_text_and_the_scored_sheet()
    {
        var canvas = Samples.Full();
        var rtf = CanvasExporter.ToRtf(canvas);
        Assert.StartsWith(@"{\rtf1", rtf);
        // Escaped backslashes and braces are removed first so the braces left are group
        // delimiters, and equal counts mean the groups are balanced.
        var bare = rtf.Replace(@"\\", "").Replace(@"\{", "").Replace(@"\}", "");
        Assert.Equal(bare.Count(ch => ch == '{'), bare.Count(ch => ch == '}'));
        // Headings are matched up to their first accented letter, since accents appear escaped in
        // the RTF.
        foreach (var heading in new[] { "Questions d'introduction", "Questions par comp", "Questions de conclusion", "Questions personnalis", "Grille d'", "Informations de fin" })
            Assert.Contains(heading, rtf);
        // Braces and the backslash are escaped and the accented letter becomes a Unicode escape
        // with a question mark as its fallback.
        Assert.Contains(@"Question \{maison\} \\ \u224?", rtf);
        Assert.Contains(@"\u9746? 4", rtf);
        Assert.Contains(@"Tr\u232?s claire", rtf);
        Assert.Contains("Communication", rtf);

        // Read back as an RTF reader does: one entry per paragraph, "^" marking a centred one.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Each HTML paragraph becomes one string: inner tags are stripped, entities decoded,
        // non-breaking spaces made plain, and a leading "^" marks centred paragraphs.
        var paragraphs = Regex.Matches(RtfPipe.Rtf.ToHtml(rtf), "<p style=\"([^\"]*)\">(.*?)</p>")
            .Select(m => (m.Groups[1].Value.Contains("text-align:center") ? "^" : "")
                + WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]+>", "")).Replace('\u00A0', ' '))
            .ToList();
        // The document opens with the company in capitals and the title, both centred, a blank
        // line, then the candidate and job fields.
        Assert.Equal(new[] { "^GROUPE EXEMPLE", "^Entrevue", "", "NOM DU/DE LA CANDIDAT(E) : Julie Gagnon", "TITRE DU POSTE : Analyste" }, paragraphs.Take(5));
        // Every line of the evaluation sheet, the closing text and the appreciation must each
        // appear as a whole paragraph.
        var lines = EvaluationSheet.Build(canvas).Select(item => item.Text)
            .Concat(new[] { "La rencontre est d'une durée d'environ 30 à 45 minutes. Une période de questions est prévue à la fin.", "Appréciation générale", "Bonne candidate" });
        foreach (var line in lines)
            Assert.Contains(line, paragraphs);
    }

    [Fact]
    public void Plain_text_numbers_questions_and_fills_blanks()
    {
        var c = Samples.Full();
        // A name of spaces only counts as empty and is written as an underline to fill in.
        c.CandidateName = " ";
        var text = CanvasExporter.ToPlainText(c);
        Assert.Contains("GROUPE EXEMPLE", text);
        Assert.Contains("Nom du/de la candidat(e) : ______", text);
        // Custom questions are numbered from 1 under their heading; the line break is swapped for
        // the platform's own.
        Assert.Contains("QUESTIONS PERSONNALISÉES\n  1. Question {maison}".Replace("\n", Environment.NewLine), text);
        Assert.Contains("Moyenne : 4,0 / 5 (1 compétence cotée sur 2)", text);
        Assert.Contains("GRILLE D'ÉVALUATION", text);
    }

    [Fact]
    public void Empty_canvas_exports_without_sheet_or_section_headings()
    {
        // An empty canvas still ends with the closing information but has no question sections and
        // no grid.
        var text = CanvasExporter.ToPlainText(new InterviewCanvas());
        Assert.DoesNotContain("QUESTIONS", text);
        Assert.DoesNotContain("GRILLE", text);
        Assert.Contains("INFORMATIONS DE FIN", text);
    }

    [Fact]
    public void Blank_docx_creates_styles_footer_and_logo()
    {
        var c = Samples.Full();
        c.LogoBase64 = Convert.ToBase64String(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' });
        // Setting a logo with a width and height must produce exactly one image part.
        c.LogoWidth = 400; c.LogoHeight = 100;
        using var doc = WordprocessingDocument.Open(new MemoryStream(TemplateDocxExporter.RenderBlank(c)), false);
        var main = doc.MainDocumentPart!;
        var ids = main.StyleDefinitionsPart!.Styles!.Elements<Style>().Select(s => s.StyleId!.Value).ToList();
        // The blank document defines exactly these five styles, in this order.
        Assert.Equal(new[] { "Title", "Subtitle", "Heading1", "Heading2", "ListParagraph" }, ids);
        Assert.Single(main.ImageParts);
        Assert.Single(main.FooterParts);
        Assert.Contains(main.Document.Body!.Descendants<Text>(), t => t.Text == "GROUPE EXEMPLE");
        // Section properties must stay the body's last child so the page settings apply to the
        // whole document.
        Assert.IsType<SectionProperties>(main.Document.Body!.LastChild);
    }

    [Fact]
    public void Template_docx_maps_existing_styles_and_creates_missing_ones()
    {
        using var ms = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            main.Document = new Document(new Body(new Paragraph(new Run(new Text("ancien contenu"))),
                new SectionProperties(new PageMargin { Top = 1000 })));
            var styles = main.AddNewPart<StyleDefinitionsPart>();
            // The template's "heading 1" style uses the id Titre1, while the id Title belongs to a
            // style named otherwise.
            styles.Styles = new Styles(
                new Style(new StyleName { Val = "heading 1" }) { Type = StyleValues.Paragraph, StyleId = "Titre1" },
                new Style(new StyleName { Val = "Autre" }) { Type = StyleValues.Paragraph, StyleId = "Title" });
            styles.Styles.Save();
            main.Document.Save();
        }
        var bytes = TemplateDocxExporter.Render(Samples.Full(), ms.ToArray());
        using var result = WordprocessingDocument.Open(new MemoryStream(bytes), false);
        var body = result.MainDocumentPart!.Document.Body!;
        // Styles are matched by name, so Titre1 is reused for headings, and a new title style gets
        // Title2 as Title is already taken.
        var used = body.Descendants<ParagraphStyleId>().Select(p => p.Val!.Value).Distinct().ToList();
        Assert.Contains("Titre1", used);
        Assert.Contains("Title2", used);
        // The template's old body text is replaced, but its page margins are kept.
        Assert.DoesNotContain(body.Descendants<Text>(), t => t.Text == "ancien contenu");
        Assert.NotNull(body.GetFirstChild<SectionProperties>()?.GetFirstChild<PageMargin>());
        // Bytes that are not a Word package raise InvalidDataException.
        Assert.Throws<InvalidDataException>(() => TemplateDocxExporter.Render(Samples.Full(), Array.Empty<byte>()));
    }
}
