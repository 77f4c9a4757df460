/*
 * Builds two renderings of an interview canvas, RTF and plain text, and both follow the same
 * order. Each starts with the header and candidate fields, then the fixed context from
 * QuestionBank. Next come the question sections, with competence questions regrouped by family and
 * competence through Referentiel.Current. They end with the EvaluationSheet items and the closing
 * remarks. In RTF, every piece of text goes through E for escaping, and each small helper writes
 * one paragraph and then resets bold and size to the body style.
 */
using System.Text;
using Canevas.Core;
using Canevas.Data;

namespace Canevas.Export;

/// <summary>
/// Generates RTF (Rich Text Format) and plain-text documents from the canvas.
/// </summary>
public static class CanvasExporter
{
    // =====================================================================
    // RTF (preserves styles natively)
    // =====================================================================

    public static string ToRtf(InterviewCanvas c)
    {
        var sb = new StringBuilder();
        // Opens the root RTF group, declaring ANSI with the 1252 code page and font 0 as default.
        // The single "}" appended at the end closes this group, so everything written in between
        // must keep braces balanced.
        sb.Append(@"{\rtf1\ansi\ansicpg1252\deff0");
        sb.Append(@"{\fonttbl{\f0\fswiss Calibri;}}");
        sb.Append(@"\viewkind4\uc1\f0\fs22");

        // Header (uppercase company)
        Title(sb, c.CompanyName.ToUpperInvariant(), 32);
        Center(sb, "Entrevue", 28, bold: true);
        // An empty \par leaves a blank paragraph between blocks.
        sb.Append(@"\par ");

        // Canvas settings
        Line(sb, "NOM DU/DE LA CANDIDAT(E) : " + Fallback(c.CandidateName));
        Line(sb, "TITRE DU POSTE : " + Fallback(c.JobTitle));
        Line(sb, "ÉVALUATEUR(S) : " + Fallback(c.Evaluators));
        Line(sb, "DATE DE L'ENTREVUE : " + Fallback(c.InterviewDate));
        sb.Append(@"\par ");

        // Context
        Heading1(sb, "Mise en contexte");
        Heading2(sb, QuestionBank.Contexte.AccueilTitre);
        foreach (string pt in QuestionBank.Contexte.AccueilPoints) Bullet(sb, pt);
        Heading2(sb, QuestionBank.Contexte.ObjectifsTitre);
        foreach (string pt in QuestionBank.Contexte.ObjectifsPoints) Bullet(sb, pt);
        Line(sb, QuestionBank.Contexte.DureeNote);
        sb.Append(@"\par ");

        // Sections
        Section(sb, c, SectionType.Introduction, "Questions d'introduction");
        // Competence questions do not go through Section. They are regrouped by family and then by
        // competence, and the whole heading is skipped when there are none.
        var comp = c.BySection(SectionType.Competence).ToList();
        if (comp.Count > 0)
        {
            Heading1(sb, "Questions par compétences");
            foreach (FamilyGroup fam in Referentiel.Current.Group(comp))
            {
                Heading2(sb, fam.FamilyName);
                foreach (CompetenceGroup comps in fam.Competences)
                {
                    Bold(sb, comps.Name);
                    // Numbered only writes a tab indent, so the RTF shows no visible numbers,
                    // unlike the plain-text export.
                    foreach (Question q in comps.Questions) Numbered(sb, q.Text);
                }
            }
        }
        Section(sb, c, SectionType.Conclusion, "Questions de conclusion");
        Section(sb, c, SectionType.Personnalisee, "Questions personnalisées");

        // Evaluation sheet (only when the canvas has competences)
        foreach (SheetItem it in EvaluationSheet.Build(c))
        {
            // Text items, and any kind not listed, fall through to Line.
            switch (it.Kind)
            {
                case SheetItemKind.Heading1: Heading1(sb, it.Text); break;
                case SheetItemKind.Heading2: Heading2(sb, it.Text); break;
                case SheetItemKind.Bold: Bold(sb, it.Text); break;
                default: Line(sb, it.Text); break;
            }
        }

        Heading1(sb, "Informations de fin");
        Heading2(sb, "Appréciation générale");
        Line(sb, Fallback(c.GeneralAppreciation));
        Heading2(sb, "Points forts");
        Line(sb, Fallback(c.Strengths));
        Heading2(sb, "Défis possibles");
        Line(sb, Fallback(c.Challenges));

        // Closes the root group opened in the prologue, so it must stay last.
        sb.Append("}");
        return sb.ToString();
    }

    /// <summary>
    /// Writes nothing, not even the title, when the section has no questions, so no empty heading
    /// appears.
    /// </summary>
    private static void Section(StringBuilder sb, InterviewCanvas c, SectionType type, string title)
    {
        List<Question> qs = c.BySection(type).ToList();
        if (qs.Count == 0) return;
        Heading1(sb, title);
        foreach (Question q in qs) Numbered(sb, q.Text);
    }

    /// <summary>
    /// Sizes are in half-points, so 32 gives 16 points. The space after the number ends the control
    /// word, so a title starting with a digit is not read as part of it. The trailing \ql restores
    /// left alignment, which would otherwise carry on into the following paragraphs.
    /// </summary>
    private static void Title(StringBuilder sb, string t, int half) => sb.Append(@"\qc\b\fs").Append(half).Append(' ').Append(E(t)).Append(@"\b0\fs22\par\ql ");
    private static void Center(StringBuilder sb, string t, int half, bool bold) => sb.Append(@"\qc").Append(bold ? @"\b" : "").Append(@"\fs").Append(half).Append(' ').Append(E(t)).Append(bold ? @"\b0" : "").Append(@"\fs22\par\ql ");
    private static void Heading1(StringBuilder sb, string t) => sb.Append(@"\b\fs28 ").Append(E(t)).Append(@"\b0\fs22\par ");
    private static void Heading2(StringBuilder sb, string t) => sb.Append(@"\b\fs24 ").Append(E(t)).Append(@"\b0\fs22\par ");
    private static void Bold(StringBuilder sb, string t) => sb.Append(@"\b ").Append(E(t)).Append(@"\b0\par ");
    private static void Line(StringBuilder sb, string t) => sb.Append(E(t)).Append(@"\par ");
    /// <summary>
    /// The {\pntext\bullet\tab} group places a bullet character and a tab before the text.
    /// </summary>
    private static void Bullet(StringBuilder sb, string t) => sb.Append(@"{\pntext\bullet\tab}").Append(E(t)).Append(@"\par ");
    private static void Numbered(StringBuilder sb, string t) => sb.Append(@"\tab ").Append(E(t)).Append(@"\par ");

    /// <summary>Escapes special RTF characters.</summary>
    private static string E(string? s)
    {
        // Null or empty input yields an empty string, so the helpers never append null.
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            // Unescaped, a backslash would start a control word and braces would open or close
            // groups, so each gets a backslash prefix.
            if (ch is '\\' or '{' or '}')
            {
                sb.Append('\\').Append(ch);
                continue;
            }
            // A newline becomes \line, which breaks the line within the same paragraph.
            if (ch == '\n') { sb.Append(@"\line "); continue; }
            if (ch < 128) sb.Append(ch);
            else sb.Append(@"\u").Append((short)ch).Append('?');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Mirrors the ToRtf order, using uppercase headings and space indentation instead of styles,
    /// with no escaping.
    /// </summary>
    public static string ToPlainText(InterviewCanvas c)
    {
        var sb = new StringBuilder();
        sb.AppendLine(c.CompanyName.ToUpperInvariant());
        sb.AppendLine("ENTREVUE");
        sb.AppendLine();
        sb.AppendLine("Nom du/de la candidat(e) : " + Fallback(c.CandidateName));
        sb.AppendLine("Titre du poste : " + Fallback(c.JobTitle));
        sb.AppendLine("Évaluateur(s) : " + Fallback(c.Evaluators));
        sb.AppendLine("Date de l'entrevue : " + Fallback(c.InterviewDate));
        sb.AppendLine();
        sb.AppendLine("MISE EN CONTEXTE");
        sb.AppendLine("  " + QuestionBank.Contexte.AccueilTitre + " :");
        foreach (string pt in QuestionBank.Contexte.AccueilPoints) sb.AppendLine("    - " + pt);
        sb.AppendLine("  " + QuestionBank.Contexte.ObjectifsTitre + " :");
        foreach (string pt in QuestionBank.Contexte.ObjectifsPoints) sb.AppendLine("    - " + pt);
        sb.AppendLine("  " + QuestionBank.Contexte.DureeNote);
        sb.AppendLine();

        PlainSection(sb, c, SectionType.Introduction, "QUESTIONS D'INTRODUCTION");
        var comp = c.BySection(SectionType.Competence).ToList();
        if (comp.Count > 0)
        {
            sb.AppendLine("QUESTIONS PAR COMPÉTENCES");
            foreach (FamilyGroup fam in Referentiel.Current.Group(comp))
            {
                sb.AppendLine("  " + fam.FamilyName);
                // The counter resets for each family but runs across that family's competences.
                // Two competences with 2 and 1 questions are numbered 1, 2 and 3.
                int n = 1;
                foreach (CompetenceGroup comps in fam.Competences)
                {
                    sb.AppendLine("    [" + comps.Name + "]");
                    foreach (Question q in comps.Questions) sb.AppendLine($"      {n++}. {q.Text}");
                }
            }
            sb.AppendLine();
        }
        PlainSection(sb, c, SectionType.Conclusion, "QUESTIONS DE CONCLUSION");
        PlainSection(sb, c, SectionType.Personnalisee, "QUESTIONS PERSONNALISÉES");

        var sheet = EvaluationSheet.Build(c);
        foreach (SheetItem it in sheet)
        {
            // Maps each sheet kind to the same indentation levels used for the questions above.
            // Heading1 is uppercased, Heading2 is indented two spaces, Bold is bracketed at four,
            // and other text sits at six.
            string line = it.Kind switch
            {
                SheetItemKind.Heading1 => it.Text.ToUpperInvariant(),
                SheetItemKind.Heading2 => "  " + it.Text,
                SheetItemKind.Bold => "    [" + it.Text + "]",
                _ => "      " + it.Text,
            };
            sb.AppendLine(line);
        }
        // Adds the separator only when the sheet has items, since Build returns an empty list for
        // a canvas without competences.
        if (sheet.Count > 0) sb.AppendLine();

        sb.AppendLine("INFORMATIONS DE FIN");
        sb.AppendLine("  Appréciation générale : " + Fallback(c.GeneralAppreciation));
        sb.AppendLine("  Points forts : " + Fallback(c.Strengths));
        sb.AppendLine("  Défis possibles : " + Fallback(c.Challenges));
        return sb.ToString();
    }

    private static void PlainSection(StringBuilder sb, InterviewCanvas c, SectionType type, string title)
    {
        List<Question> qs = c.BySection(type).ToList();
        if (qs.Count == 0) return;
        sb.AppendLine(title);
        // Numbering restarts at 1 for each section, and a blank line follows the list.
        int n = 1;
        foreach (Question q in qs) sb.AppendLine($"  {n++}. {q.Text}");
        sb.AppendLine();
    }

    /// <summary>
    /// Null, empty or whitespace-only values become a 30-underscore line to fill in by hand. Other
    /// values pass through untrimmed.
    /// </summary>
    private static string Fallback(string? s) => string.IsNullOrWhiteSpace(s)
        ? "______________________________" : s;
}
