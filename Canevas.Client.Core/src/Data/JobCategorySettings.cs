/*
 * Keeps the list of job categories and, for each competence key, the set of categories that the
 * competence applies to, and saves and loads both as JSON. CreateDefault starts with two
 * categories and maps every referential competence to both, except families "14" and "15", which
 * get only "Gestionnaire". SetCategories keeps only names already in the list, so categories must
 * exist before competences can reference them. Rename and Remove carry their change into every
 * competence set. FromJson reads the version 2 layout, treats any other content as the older
 * layout, and returns the defaults on blank or unparsable input.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Canevas.Data;

public sealed class JobCategorySettings
{
    /// <summary>
    /// ToJson writes this value, and FromJson reads a file as version 2 only when its "version" is
    /// this integer.
    /// </summary>
    public const int CurrentVersion = 2;
    /// <summary>
    /// Add and FromVersion2 enforce this limit, and Rename never changes the count.
    /// </summary>
    public const int MaxCategories = 30;
    /// <summary>
    /// The limit applies after trimming.
    /// </summary>
    public const int MaxNameLength = 50;

    public static readonly string[] DefaultCategories = { "Gestionnaire", "Employé" };
    /// <summary>
    /// Family ids whose competences start out limited to "Gestionnaire".
    /// </summary>
    public static readonly string[] ManagerOnlyFamilies = { "14", "15" };

    readonly List<string> _categories = new();
    /// <summary>
    /// Keys take the Referentiel.Key form "familyId/normalized name" and are compared ordinally, so
    /// a key must match exactly to be found.
    /// </summary>
    readonly Dictionary<string, HashSet<string>> _competences = new(StringComparer.Ordinal);

    public IReadOnlyList<string> Categories => _categories;

    public static JobCategorySettings CreateDefault()
    {
        var d = new JobCategorySettings();
        d._categories.AddRange(DefaultCategories);
        foreach (var (family, def) in Referentiel.Current.AllCompetences())
            d._competences[Referentiel.Key(family.Id, def.Name)] = ManagerOnlyFamilies.Contains(family.Id)
                ? new(StringComparer.Ordinal) { "Gestionnaire" }
                : new(DefaultCategories);
        return d;
    }

    public JobCategorySettings Clone()
    {
        var c = new JobCategorySettings();
        c._categories.AddRange(_categories);
        // Each set is copied, so editing the clone leaves this instance's sets unchanged.
        foreach (var (k, v) in _competences)
            c._competences[k] = new HashSet<string>(v);
        return c;
    }

    // Une compétence inconnue garde le fonctionnement historique :
    // la question s'applique à toutes les catégories.
    public bool Applies(string? competence, string category)
    {
        // An empty category matches every competence.
        if (string.IsNullOrEmpty(category)) return true;
        // A known competence answers from its own set. A null or unlisted one falls back to the
        // category list: "Employé" gives true, and a name that is not in the list gives false.
        return competence != null && _competences.TryGetValue(competence, out var cats)
            ? cats.Contains(category)
            : _categories.Contains(category);
    }

    // Catégories d'une compétence (pour l'affichage).
    public HashSet<string> CategoriesOf(string? competence) =>
        competence != null && _competences.TryGetValue(competence, out var cats)
            ? new HashSet<string>(cats) // copie défensive : l'affichage ne doit pas réécrire la liste
            : new HashSet<string>(_categories);

    /// <summary>
    /// Counts competence entries whose set contains this exact name.
    /// </summary>
    public int CountUsing(string category) => _competences.Values.Count(c => c.Contains(category));

    public void SetCategories(string competence, IEnumerable<string> categories)
    {
        // A blank key is ignored without an error.
        if (string.IsNullOrWhiteSpace(competence)) return;
        // Une catégorie inconnue est écartée, jamais copiée.
        _competences[competence] = new HashSet<string>(
            (categories ?? Enumerable.Empty<string>()).Where(c => _categories.Contains(c)));
    }

    /// <summary>
    /// Returns null on success, otherwise a message. Duplicates are detected without regard to
    /// case, so adding "employé" fails while "Employé" exists.
    /// </summary>
    public string? Add(string name)
    {
        var clean = Clean(name);
        var error = ValidateName(clean, except: null);
        if (error != null) return error;
        // The count is checked after validation, so an invalid name reports its own error even
        // when the list is full.
        if (_categories.Count >= MaxCategories) return $"{MaxCategories} catégories au maximum.";
        _categories.Add(clean);
        return null;
    }

    public string? Rename(string oldName, string newName)
    {
        var index = _categories.IndexOf(oldName);
        if (index < 0) return "Catégorie introuvable.";
        var clean = Clean(newName);
        // Passing oldName as the exception allows a change of case only, such as "Employé" to
        // "employé".
        var error = ValidateName(clean, except: oldName);
        if (error != null) return error;
        // The category keeps its position in the list.
        _categories[index] = clean;
        // Les appartenances suivent le renommage (l'habilitation ne doit pas être perdue).
        foreach (var cats in _competences.Values)
            if (cats.Remove(oldName)) cats.Add(clean);
        return null;
    }

    public void Remove(string name)
    {
        // An unknown name leaves everything unchanged.
        if (!_categories.Remove(name)) return;
        foreach (var cats in _competences.Values)
            cats.Remove(name); // retirée des compétences qui la portent
    }

    /// <summary>
    /// Null becomes empty, which ValidateName then rejects.
    /// </summary>
    public static string Clean(string name) => (name ?? "").Trim();

    string? ValidateName(string clean, string? except)
    {
        if (clean.Length == 0) return "Le nom de la catégorie est vide.";
        if (clean.Length > MaxNameLength) return $"Nom trop long ({MaxNameLength} caractères au maximum).";
        if (clean.Any(char.IsControl)) return "Le nom contient un caractère invalide.";
        // Only the exact old name is skipped, because that comparison is case-sensitive.
        if (_categories.Any(c => c != except && string.Equals(c, clean, StringComparison.OrdinalIgnoreCase)))
            return "La catégorie « " + clean + " » existe déjà.";
        return null;
    }

    public string ToJson()
    {
        var cats = new JsonArray();
        foreach (var c in _categories) cats.Add(c);
        // Ordre alphabétique, pas celui du dictionnaire : le fichier reste
        // stable d'un enregistrement à l'autre.
        var competences = new JsonObject();
        foreach (var (competence, members) in _competences.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var arr = new JsonArray();
            // Members are written in category-list order, and any member that is not in the list
            // is left out.
            foreach (var c in _categories.Where(members.Contains)) arr.Add(c);
            competences[competence] = arr;
        }
        var root = new JsonObject { ["version"] = CurrentVersion, ["categories"] = cats, ["competences"] = competences };
        return root.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    // Version 1 (ancien fichier) : un tableau par compétence, catégories
    // spécifiques encore présentes. Version 2 : tableaux nommés et table
    // compétence → catégories.
    // Invalide ou sans catégorie : réglages de départ.
    public static JobCategorySettings FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return CreateDefault();
        JsonObject? root;
        // A root that is not an object, such as an array, gives null and then the defaults.
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return CreateDefault(); }
        if (root == null || root.Count == 0) return CreateDefault();
        // A missing version, or a number other than CurrentVersion, sends the file to
        // FromVersion1.
        if (root["version"] is JsonValue vNode && vNode.TryGetValue(out int version) && version == CurrentVersion)
            return FromVersion2(root) ?? CreateDefault();
        return FromVersion1(root);
    }

    static JobCategorySettings? FromVersion2(JsonObject root)
    {
        if (root["categories"] is not JsonArray cats) return null;
        var s = new JobCategorySettings();
        foreach (var node in cats)
        {
            // Entries that are not strings are skipped.
            if (node is not JsonValue v || !v.TryGetValue(out string? name)) continue;
            // Each name is validated against the names already kept, so a later duplicate that
            // differs only in case is dropped.
            if (s.ValidateName(Clean(name), except: null) != null) continue;
            if (s._categories.Count >= MaxCategories) break;
            s._categories.Add(Clean(name));
        }
        // No valid category left: the caller falls back to the default settings.
        if (s._categories.Count == 0) return null;
        // Competences are read after categories so that SetCategories can filter against the
        // loaded list. With no "competences" object, Applies falls back to the category list for
        // every competence.
        if (root["competences"] is JsonObject competences)
            foreach (var (competence, node) in competences)
                s.SetCategories(competence, Strings(node));
        return s;
    }

    static JobCategorySettings FromVersion1(JsonObject root)
    {
        var s = CreateDefault();
        // Every top-level property is treated as a competence key, and a value that is not an
        // array yields no categories.
        foreach (var (competence, node) in root)
        {
            // Materialized because the list is walked twice.
            var cats = Strings(node).ToList();
            foreach (var c in cats)
                if (!s._categories.Contains(c)) s.Add(c);
            // This replaces the default set for that key.
            s.SetCategories(competence, cats);
        }
        return s;
    }

    /// <summary>
    /// A node that is not an array yields nothing, and array items that are not strings are
    /// skipped.
    /// </summary>
    static IEnumerable<string> Strings(JsonNode? node) =>
        node is JsonArray a
            ? a.OfType<JsonValue>().Select(x => x.TryGetValue(out string? s) ? s : null).Where(x => x != null).Cast<string>()
            : Enumerable.Empty<string>();
}
