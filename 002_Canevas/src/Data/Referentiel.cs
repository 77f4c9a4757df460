using System.Text.Json.Serialization;
using Canevas.Core;

namespace Canevas.Data;

// Référentiel des compétences : chaque famille détient ses compétences, et
// chaque compétence ses questions : la banque en dérive (QuestionBank.ByFamily).
public sealed class CompetenceFamily
{
    /// <summary>
    /// The "autres" family has no code to show. For example, Id "14" with Name "Gestion" gives "14
    /// Gestion".
    /// </summary>
    [JsonIgnore] public string Label => Id == "autres" ? Name : Id + " " + Name;

    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("nom")] public string Name { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("competences")] public List<CompetenceDefinition> Competences { get; set; } = new();
}

/// <summary>
/// Groups the bank's questions by family, then by competence, for display.
/// </summary>
public sealed record FamilyGroup(string FamilyId, string FamilyName, IReadOnlyList<CompetenceGroup> Competences);
public sealed record CompetenceGroup(string Name, IReadOnlyList<Question> Questions);
