/*
 * Holds the interview questions in one list. The constructor seeds fixed introduction questions,
 * one competence question per filled approach from the referential, and fixed conclusion
 * questions. Seeded ids are hashed from section, family, competence and text, so the same seed
 * gets the same id on every run. Competence views group questions by referential family and
 * normalized key, and category checks delegate to the Categories settings. Add ignores ids already
 * present, and Upsert edits a question in place or appends it as custom.
 */
using Canevas.Core;
using System.Security.Cryptography;
using System.Text;

namespace Canevas.Data;

public class QuestionBank
{
    /// <summary>
    /// Order is seeding order, then insertion order, and the filtering views keep it.
    /// </summary>
    readonly List<Question> _questions = new();

    // Catégories d'emploi et leurs compétences.
    public JobCategorySettings Categories { get; set; } = JobCategorySettings.CreateDefault();

    public QuestionBank() { Seed(); }

    // Si la compétence n'est pas connue du fichier, la question est présentée
    // partout : mieux vaut une section de trop qu'une compétence muette.
    public bool CompetenceInCategory(string competenceKey, string category) =>
        Categories.Applies(competenceKey, category);

    // Compétences distinctes effectivement utilisées dans la banque, par famille.
    public IEnumerable<CompetenceRef> AllCompetences()
    {
        var r = Referentiel.Current;
        // Keys already seen are skipped, so each competence is yielded once, named after the first
        // matching question.
        var seen = new HashSet<string>();
        // OrderBy is stable, so questions keep their list order within a family, and unknown
        // families sort after every known one.
        foreach (var q in _questions
            .Where(q => q.Section == SectionType.Competence && !string.IsNullOrEmpty(q.CompetenceName))
            .OrderBy(q => r.FamilyOrder(r.FamilyOf(q))))
        {
            var key = r.KeyOf(q);
            // Keys are normalized, so competence names that differ only in accents, case or
            // spacing share one entry.
            if (seen.Add(key)) yield return new CompetenceRef(key, r.FamilyOf(q), q.CompetenceName);
        }
    }

    // Catégories cochées pour une compétence (hors de cette liste = non concernée).
    public HashSet<string> CategoriesOf(string competenceKey) =>
        Categories.CategoriesOf(competenceKey);

    /// <summary>
    /// This is a read-only view of the live list, not a snapshot.
    /// </summary>
    public IReadOnlyList<Question> All => _questions;
    public IEnumerable<Question> BySection(SectionType section) => _questions.Where(q => q.Section == section);
    // Famille = code du document ; « autres » pour les compétences hors dictionnaire.
    public IEnumerable<Question> ByFamily(string familyId)
        => _questions.Where(q => q.Section == SectionType.Competence && Referentiel.Current.FamilyOf(q) == familyId);

    // Noms de compétences distincts par famille (sommaire et ordre de la fiche).
    public IEnumerable<string> CompetenceNames(string familyId)
        => AllCompetences().Where(c => c.FamilyId == familyId).Select(c => c.Name);

    // Codes de famille, dans l'ordre de la fiche, effectivement utilisés.
    public IEnumerable<string> FamilyIds() => AllCompetences().Select(c => c.FamilyId).Distinct();

    public void Add(Question q)
    {
        // Null input and duplicate ids are ignored silently.
        if (q == null) return;
        if (_questions.Any(x => x.Id == q.Id)) return;
        _questions.Add(q);
    }

    public bool Remove(Question q)
    {
        // Matching uses Id rather than the reference, and the method returns false when no
        // question has that id.
        var existing = _questions.FirstOrDefault(x => x.Id == q.Id);
        return existing != null && _questions.Remove(existing);
    }

    // Contexte figé de la rencontre (accueil et objectifs).
    public static class Contexte
    {
        public const string AccueilTitre = "Accueil du candidat";
        public const string ObjectifsTitre = "Objectifs de l'entrevue";
        public const string DureeNote = "La rencontre est d'une durée d'environ 30 à 45 minutes. Une période de questions est prévue à la fin.";
        public static readonly string[] AccueilPoints = {
            "Mot de bienvenue;",
            "Remerciements pour l'intérêt manifesté envers l'entreprise et ce poste;",
            "Présentation du comité de sélection.",
        };
        public static readonly string[] ObjectifsPoints = {
            "Vous connaître davantage;",
            "Échanger pour identifier nos possibles affinités;",
            "Évaluer vos compétences en fonction du profil recherché pour le poste;",
            "Vous permettre d'avoir une meilleure compréhension du poste convoité;",
            "Vous faire vivre une expérience d'entrevue positive.",
        };
    }

    void AddSeed(string text, SectionType section)
    {
        // Unlike Add, this skips the duplicate check, and the key has the form "section|0||text".
        _questions.Add(new Question(text, section, CompetenceType.Aucune, "", false) { Id = StableId($"{(int)section}|0||{text}") });
    }

    void AddReferentielSeed(string familyId, string competence, QuestionApproach approach, string text)
    {
        _questions.Add(new Question(text, SectionType.Competence, CompetenceType.Aucune, competence, false)
        {
            Family = familyId, Approach = approach,
            Id = StableId($"{(int)SectionType.Competence}|{familyId}|{competence}|{text}"),
        });
    }

    static string StableId(string key)
    {
        // MD5 produces 16 bytes, exactly what Guid needs, so equal keys always give the same id
        // string.
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(key));
        return new Guid(hash).ToString();
    }

    public void Upsert(string id, string text, SectionType section, CompetenceType comp, string compName, string family = "")
    {
        var existing = _questions.FirstOrDefault(x => x.Id == id);
        if (existing != null)
        {
            existing.Text = text;
            existing.Section = section;
            existing.Competence = comp;
            existing.CompetenceName = compName;
            // An empty family keeps the existing one.
            if (!string.IsNullOrEmpty(family)) existing.Family = family;
        }
        else
        {
            // Only newly inserted questions are flagged custom, and a null family is stored as "".
            _questions.Add(new Question { Id = id, Text = text, Section = section, Competence = comp, CompetenceName = compName, Family = family ?? "", IsCustom = true });
        }
    }

    void Seed()
    {
        // Call order sets the list order: introduction, then referential questions, then
        // conclusion.
        AddSeed("Parlez-nous de votre parcours scolaire et professionnel.", SectionType.Introduction);
        AddSeed("Qu'est-ce qui vous a attiré vers ce poste et vers notre organisation ?", SectionType.Introduction);
        AddSeed("Comment décririez-vous votre environnement de travail idéal ?", SectionType.Introduction);
        AddSeed("Quelles sont vos principales motivations professionnelles ?", SectionType.Introduction);
        AddSeed("Comment vos collègues actuels vous décriraient-ils ?", SectionType.Introduction);

        // Approaches with blank text produce no question, because All skips them.
        foreach (var (family, def) in Referentiel.Current.AllCompetences())
            foreach (var (approach, text) in def.Questions.All())
                AddReferentielSeed(family.Id, def.Name, approach, text);

        AddSeed("Quelles sont vos attentes salariales ?", SectionType.Conclusion);
        AddSeed("Quelles sont vos disponibilités ou votre délai de préavis ?", SectionType.Conclusion);
        AddSeed("Avez-vous des questions pour nous ?", SectionType.Conclusion);
        AddSeed("Y a-t-il un élément que vous aimeriez ajouter et que nous n'avons pas abordé ?", SectionType.Conclusion);
    }
}
