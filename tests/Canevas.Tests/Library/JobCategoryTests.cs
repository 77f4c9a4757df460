/*
 * Checks the job categories that decide which competences apply to which kind of position: the
 * default memberships, adding, renaming and removing categories while keeping each competence's
 * memberships in step, and reading current JSON, the older bare format and unreadable data.
 */
using Canevas.Data;
using Xunit;

namespace Canevas.Tests.Library;

public class JobCategoryTests
{
    /// <summary>
    /// Competence keys combine the family id and competence name.
    /// </summary>
    static readonly string Leadership = Referentiel.Key("14", "Leadership");
    static readonly string Collaboration = Referentiel.Key("02", "Collaboration");

    [Fact]
    public void Defaults_keep_management_families_for_managers()
    {
        var s = JobCategorySettings.CreateDefault();
        // By default Leadership is kept for managers only, while Collaboration applies to
        // employees too.
        Assert.Equal(new[] { "Gestionnaire" }, s.CategoriesOf(Leadership));
        Assert.True(s.Applies(Collaboration, "Employé"));
        Assert.False(s.Applies(Leadership, "Employé"));
        // An unknown competence key and an empty category both apply.
        Assert.True(s.Applies("inconnue/x", "Employé"));
        Assert.True(s.Applies(Leadership, ""));
    }

    [Fact]
    public void Add_rename_remove_keep_memberships_in_step()
    {
        var s = JobCategorySettings.CreateDefault();
        // Add trims the name and returns null on success, and the duplicate check ignores case.
        Assert.Null(s.Add(" Stagiaire "));
        Assert.Contains("existe déjà", s.Add("stagiaire"));
        Assert.Equal("Le nom de la catégorie est vide.", s.Add("  "));
        // A category that does not exist is dropped from the membership.
        s.SetCategories(Leadership, new[] { "Stagiaire", "Inconnue" });
        Assert.Equal(new[] { "Stagiaire" }, s.CategoriesOf(Leadership));
        // Renaming carries the memberships over to the new name.
        Assert.Null(s.Rename("Stagiaire", "Apprenti"));
        Assert.Equal(new[] { "Apprenti" }, s.CategoriesOf(Leadership));
        Assert.Equal("Catégorie introuvable.", s.Rename("Stagiaire", "X"));
        Assert.Equal(1, s.CountUsing("Apprenti"));
        // Removing a category also strips it from every competence.
        s.Remove("Apprenti");
        Assert.Empty(s.CategoriesOf(Leadership));
        Assert.DoesNotContain("Apprenti", s.Categories);
    }

    [Fact]
    public void Json_round_trips_version_2_reads_version_1_and_rejects_garbage()
    {
        var s = JobCategorySettings.CreateDefault();
        s.Add("Cadre");
        s.SetCategories(Leadership, new[] { "Cadre" });
        var again = JobCategorySettings.FromJson(s.ToJson());
        Assert.Equal(s.Categories, again.Categories);
        Assert.Equal(new[] { "Cadre" }, again.CategoriesOf(Leadership));
        Assert.Equal(s.ToJson(), again.ToJson());

        // The older format is a bare object from key to categories; categories it names that are
        // not yet known are added.
        var v1 = JobCategorySettings.FromJson("{\"" + Collaboration + "\": [\"Employé\", \"Saisonnier\"]}");
        Assert.Contains("Saisonnier", v1.Categories);
        Assert.Equal(new[] { "Employé", "Saisonnier" }, v1.CategoriesOf(Collaboration).OrderBy(x => x));

        // Unreadable JSON, or JSON with a version but no data, falls back to the defaults.
        Assert.Equal(JobCategorySettings.CreateDefault().ToJson(), JobCategorySettings.FromJson("pas du json").ToJson());
        Assert.Equal(JobCategorySettings.CreateDefault().ToJson(), JobCategorySettings.FromJson("{\"version\":2}").ToJson());
    }
}
