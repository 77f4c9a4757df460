using Canevas.Core;
using Canevas.Data;

namespace Canevas.Tests.Library;

/// <summary>Canevas d'exemple bâtis avec la banque de questions du programme.</summary>
static class Samples
{
    /// <summary>Un canevas avec des questions dans chaque section, deux compétences de deux familles, une cotée.</summary>
    public static InterviewCanvas Full()
    {
        var bank = new QuestionBank();
        var c = new InterviewCanvas { CompanyName = "Groupe Exemple", CandidateName = "Julie Gagnon", JobTitle = "Analyste" };
        c.Add(bank.BySection(SectionType.Introduction).First());
        c.Add(bank.ByFamily("01").First());
        c.Add(bank.ByFamily("14").First());
        c.Add(bank.BySection(SectionType.Conclusion).First());
        c.Add(new Question("Question {maison} \\ à vous", SectionType.Personnalisee, isCustom: true));
        var keys = CanvasEvaluation.Competences(c).Select(e => e.Key).ToList();
        c.SetScore(keys[0], 4);
        c.SetNotes(keys[0], "Très claire");
        c.GeneralAppreciation = "Bonne candidate";
        return c;
    }
}
