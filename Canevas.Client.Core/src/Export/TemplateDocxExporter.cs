using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Canevas.Core;
using Canevas.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using SectionType = Canevas.Core.SectionType;

namespace Canevas.Export;

/// <summary>
/// Remplit le gabarit Word du consultant sans recréer de Word, ou produit un document vierge.
/// Les rôles (titre, sous-titre, titres 1 et 2, paragraphe de liste) sont mappés sur les styles
/// existants du gabarit par leur nom intégré anglais ; les styles absents sont créés.
/// Aucun style existant n'est écrasé.
/// </summary>
public static class TemplateDocxExporter
{
    /// <summary>Remplit le gabarit et retourne le .docx en octets.</summary>
    public static byte[] Render(InterviewCanvas c, byte[] template)
    {
        if (template == null || template.Length == 0)
            throw new InvalidDataException("Gabarit Word vide.");
        // The Open XML SDK needs an expandable, writable stream to edit in place, so the template
        // bytes are copied into a MemoryStream rather than wrapping the array directly, which
        // would be fixed-size.
        using var ms = new MemoryStream();
        ms.Write(template, 0, template.Length);
        ms.Position = 0;
        // The package must be disposed before ToArray so every part is flushed into the stream;
        // that is why the using block closes before the bytes are read.
        using (var doc = WordprocessingDocument.Open(ms, true))
        {
            var main = doc.MainDocumentPart ?? throw new InvalidDataException("Gabarit Word invalide (pas de document principal).");
            var body = main.Document.Body ?? throw new InvalidDataException("Gabarit Word invalide (pas de corps).");

            // propriétés de section du gabarit, conservées
            var originalSect = (SectionProperties?)body.Elements<SectionProperties>().LastOrDefault()?.CloneNode(true)
                               ?? new SectionProperties();
            // All template content is dropped, including the final sectPr, which is why it is
            // cloned first and appended again last: Word expects the body-level sectPr to be the
            // last child.
            body.RemoveAllChildren();

            // Styles are resolved before any paragraph is built, because every Add call refers to
            // the style ids returned here.
            var s = EnsureStyles(main);
            BuildBody(body, main, c, s);

            // The footer reference goes into the kept section properties, so the template's
            // margins and page size survive while any footer reference it had is replaced by the
            // date footer.
            AddDateFooter(main, originalSect);
            body.AppendChild(originalSect);
            main.Document.Save();
        }
        return ms.ToArray();
    }

    /// <summary>Produit le .docx sans gabarit (styles créés au besoin) et retourne ses octets.</summary>
    public static byte[] RenderBlank(InterviewCanvas c)
    {
        using var ms = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            main.Document = new Document(new Body());
            var body = main.Document.Body!;

            var s = EnsureStyles(main);
            BuildBody(body, main, c, s);

            var sect = new SectionProperties();
            AddDateFooter(main, sect);
            body.AppendChild(sect);
            main.Document.Save();
        }
        return ms.ToArray();
    }

    /// <summary>Corps du document : contenu de l'entrevue, logo, sections dynamiques.</summary>
    private static void BuildBody(Body body, MainDocumentPart main, InterviewCanvas c, DocStyles s)
    {
        AppendLogo(body, main, c);
        // ToUpperInvariant avoids culture-dependent capitalisation.
        Add(body, c.CompanyName.ToUpperInvariant(), s.Title);
        Add(body, "Entrevue", s.Subtitle);
        Add(body, "Nom du/de la candidat(e) : " + Or(c.CandidateName));
        Add(body, "Titre du poste : " + Or(c.JobTitle));
        Add(body, "Évaluateur(s) : " + Or(c.Evaluators));
        Add(body, "Date de l'entrevue : " + Or(c.InterviewDate));

        Add(body, "Mise en contexte", s.Heading1);
        Add(body, QuestionBank.Contexte.AccueilTitre, s.Heading2);
        foreach (var p in QuestionBank.Contexte.AccueilPoints) Add(body, p, s.ListParagraph);
        Add(body, QuestionBank.Contexte.ObjectifsTitre, s.Heading2);
        foreach (var o in QuestionBank.Contexte.ObjectifsPoints) Add(body, o, s.ListParagraph);
        Add(body, QuestionBank.Contexte.DureeNote);

        SectionContent(body, s, c, SectionType.Introduction, "Questions d'introduction");

        // Compétences
        var qc = c.BySection(SectionType.Competence).ToList();
        // Without any competency question, the section heading is left out entirely.
        if (qc.Count > 0)
        {
            Add(body, "Questions par compétences", s.Heading1);
            foreach (var fam in Referentiel.Current.Group(qc))
            {
                Add(body, fam.FamilyName, s.Heading2);
                foreach (var comp in fam.Competences)
                {
                    Add(body, comp.Name, null, true);
                    // Numbering restarts at 1 for each competency.
                    var n = 1;
                    foreach (var q in comp.Questions)
                        AddQuestion(body, s, $"{n++}. {q.Text}");
                }
            }
        }

        SectionContent(body, s, c, SectionType.Conclusion, "Questions de conclusion");
        SectionContent(body, s, c, SectionType.Personnalisee, "Questions personnalisées");

        // Fiche d'évaluation
        foreach (var it in EvaluationSheet.Build(c))
        {
            // Items that are neither Heading1 nor Heading2 take the Normal style; only the Bold
            // kind is set in bold.
            string? st = it.Kind == SheetItemKind.Heading1 ? s.Heading1
                       : it.Kind == SheetItemKind.Heading2 ? s.Heading2
                       : null;
            Add(body, it.Text, st, it.Kind == SheetItemKind.Bold);
        }

        // Bilan
        Add(body, "Informations de fin", s.Heading1);
        Add(body, "Appréciation générale", s.Heading2);
        Add(body, Or(c.GeneralAppreciation));
        Add(body, "Points forts", s.Heading2);
        Add(body, Or(c.Strengths));
        Add(body, "Défis possibles", s.Heading2);
        Add(body, Or(c.Challenges));
    }

    /// <summary>Ajoute le titre d'une section (si elle a des questions), ses questions numérotées
    /// et l'espace de notes de chaque question.</summary>
    private static void SectionContent(Body body, DocStyles s, InterviewCanvas c, SectionType type, string title)
    {
        var qs = c.BySection(type).ToList();
        // An empty section produces neither a heading nor any content.
        if (qs.Count == 0) return;
        Add(body, title, s.Heading1);
        // Numbering restarts at 1 for each section.
        var n = 1;
        foreach (var q in qs)
            AddQuestion(body, s, $"{n++}. {q.Text}");
    }

    /// <summary>Une question (style Paragraphe de liste) suivie de 3 lignes de notes,
    /// pour que le consultant écrive sous chaque question à l'impression.</summary>
    private static void AddQuestion(Body body, DocStyles s, string text)
    {
        Add(body, text, s.ListParagraph);
        for (int i = 0; i < 3; i++) Add(body, NoteLine);
    }

    const string NoteLine = "______________________________________________________________________";

    /// <summary>Paragraphe simple (style optionnel, gras optionnel, hérite du style Normal).</summary>
    private static void Add(Body body, string text, string? styleId = null, bool bold = false)
    {
        var p = new Paragraph();
        if (!string.IsNullOrEmpty(styleId))
            p.AppendChild(new ParagraphProperties(new ParagraphStyleId { Val = styleId }));
        var run = new Run();
        if (bold) run.RunProperties = new RunProperties(new Bold());
        // Preserve keeps leading and trailing spaces, and a null text produces an empty run
        // instead of failing.
        run.AppendChild(new Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve });
        p.AppendChild(run);
        body.AppendChild(p);
    }

    /// <summary>Logo de l'entreprise, si présent (LogoBase64) : 4 cm de large, hauteur
    /// proportionnelle aux dimensions LogoWidth/LogoHeight.</summary>
    private static void AppendLogo(Body body, MainDocumentPart main, InterviewCanvas c)
    {
        if (string.IsNullOrEmpty(c.LogoBase64) || c.LogoWidth <= 0 || c.LogoHeight <= 0) return;
        byte[] bytes;
        // Invalid Base64 means the logo is skipped and the export still goes on, with no error.
        try { bytes = Convert.FromBase64String(c.LogoBase64); }
        catch { return; }

        // The part is always declared as PNG whatever the decoded bytes are.
        var imagePart = main.AddImagePart(ImagePartType.Png);
        using (var stream = new MemoryStream(bytes))
            imagePart.FeedData(stream);
        var relId = main.GetIdOfPart(imagePart);

        // 1 cm is 360000 EMU, so 4 cm is 1440000.
        const long cxEmu = 1440000L;                               // 4 cm de large
        // Height keeps the logo's aspect ratio, for example a 400 x 100 image gives 1440000 * 100
        // / 400 = 360000 EMU, that is 1 cm. The guard above keeps both dimensions positive, so
        // there is no division by zero.
        long cyEmu = (long)((double)cxEmu * c.LogoHeight / c.LogoWidth);

        var drawing = new Drawing(
            new DW.Inline(
                new DW.Extent { Cx = cxEmu, Cy = cyEmu },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.DocProperties { Id = 1U, Name = "Logo" },
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(
                    new A.GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = 0U, Name = "logo.png" },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(
                                new A.Blip { Embed = relId },
                                new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(
                                    new A.Offset { X = 0L, Y = 0L },
                                    new A.Extents { Cx = cxEmu, Cy = cyEmu }),
                                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U });

        body.AppendChild(new Paragraph(new Run(drawing)));
    }

    // ---------------------------------------------------------------------
    // Styles (mappage et auto-création)
    // ---------------------------------------------------------------------

    private sealed class DocStyles
    {
        public string? Title, Subtitle, Heading1, Heading2, ListParagraph;
    }

    /// <summary>
    /// Mappe les rôles sur les styles de paragraphe du gabarit (match par nom intégré anglais,
    /// insensible à la casse) et crée les styles absents avec les IDs "Title", "Subtitle",
    /// "Heading1", "Heading2", "ListParagraph", suffixés d'un numéro en cas de conflit.
    /// </summary>
    private static DocStyles EnsureStyles(MainDocumentPart main)
    {
        var part = main.StyleDefinitionsPart ?? main.AddNewPart<StyleDefinitionsPart>();
        part.Styles ??= new Styles();
        var existing = part.Styles.Elements<Style>().ToList();
        // Comparison is case-insensitive so that a new id never differs only in case from an
        // existing one.
        var ids = new HashSet<string>(existing.Select(st => st.StyleId?.Value).Where(id => id != null)!,
                                      StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var st in existing)
        {
            var name = st.StyleName?.Val?.Value;
            var id = st.StyleId?.Value;
            // Only paragraph styles are mapped; a character or table style with the same name is
            // ignored. TryAdd keeps the first of several styles with the same name.
            if (st.Type?.Value == StyleValues.Paragraph && name != null && id != null)
                byName.TryAdd(name, id);
        }

        // Rôle -> (id de style par défaut, nom intégré à rechercher, propriétés auto-créées)
        string Resolve(string defaultId, string builtInName, bool bold, int halfPt)
        {
            // An existing template style is used as it is and never modified.
            if (byName.TryGetValue(builtInName, out var found))
                return found;           // le gabarit a déjà son style, on mappe dessus
            // pas dans le gabarit : on auto-crée, sous un id libre
            var id = defaultId;
            // On an id conflict a number is appended starting at 2, for example Heading1 is taken,
            // so Heading12 is tried next, then Heading13.
            for (int k = 2; ids.Contains(id); k++) id = defaultId + k;
            part.Styles.Append(MakeStyle(id, builtInName, bold, halfPt));
            ids.Add(id);
            return id;
        }

        var s = new DocStyles
        {
            Title = Resolve("Title", "Title", true, 36),
            Subtitle = Resolve("Subtitle", "Subtitle", false, 26),
            Heading1 = Resolve("Heading1", "heading 1", true, 30),
            Heading2 = Resolve("Heading2", "heading 2", true, 26),
            ListParagraph = Resolve("ListParagraph", "List Paragraph", false, 22),
        };
        part.Styles.Save();
        return s;
    }

    /// <summary>Style Word de paragraphe (gras optionnel, taille en demi-points).</summary>
    private static Style MakeStyle(string id, string name, bool bold = false, int halfPt = 22)
    {
        var runProps = new StyleRunProperties();
        if (bold) runProps.Append(new Bold());
        // The size is in half-points, so 36 gives 18 pt and 22 gives 11 pt.
        runProps.Append(new FontSize { Val = halfPt.ToString() });   // demi-points
        return new Style(new StyleName { Val = name }, runProps)
        { Type = StyleValues.Paragraph, StyleId = id };
    }

    /// <summary>Pied de page droit "aaaa-MM-jj" (date de l'export), référencé dans les propriétés de section.</summary>
    private static void AddDateFooter(MainDocumentPart main, SectionProperties sectPr)
    {
        var footerPart = main.AddNewPart<FooterPart>();
        footerPart.Footer = new Footer(
            new Paragraph(
                new ParagraphProperties(new Justification { Val = JustificationValues.Right }),
                new Run(new Text(DateTime.Now.ToString("yyyy-MM-dd")) { Space = SpaceProcessingModeValues.Preserve })));
        footerPart.Footer.Save();
        var relId = main.GetIdOfPart(footerPart);

        // Only one default footer reference is allowed, so any existing ones are removed before
        // adding the new one.
        sectPr.RemoveAllChildren<FooterReference>();
        // Footer references must come first in sectPr according to the schema order, hence
        // PrependChild.
        sectPr.PrependChild(new FooterReference
        {
            Type = HeaderFooterValues.Default,
            Id = relId
        });
    }

    // ---------------------------------------------------------------------
    // Utilitaires
    // ---------------------------------------------------------------------

    private static string Or(string s) => string.IsNullOrWhiteSpace(s) ? "______________________________" : s;
}
