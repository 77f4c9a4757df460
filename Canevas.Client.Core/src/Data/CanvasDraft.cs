using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Canevas.Core;

namespace Canevas.Data;

/// <summary>
/// Le travail non enregistré d'un utilisateur, écrit sur le poste et restauré à sa prochaine
/// connexion : le canevas, son identifiant serveur (vide s'il n'a jamais été enregistré) et le
/// compte auquel il appartient.
/// </summary>
public sealed class CanvasDraft
{
    public string UserId { get; set; } = "";
    public string CanvasId { get; set; } = "";
    public DateTime SavedAtUtc { get; set; }
    public string CanvasJson { get; set; } = "";

    /// <summary>Un nom de fichier sûr, propre à chaque compte, quel que soit son identifiant.</summary>
    public static string FileNameFor(string userId) =>
        "brouillon-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId ?? ""))).ToLowerInvariant()[..16] + ".json";

    public static CanvasDraft Capture(string userId, string canvasId, InterviewCanvas canvas, DateTime savedAtUtc) => new()
    {
        UserId = userId ?? "",
        CanvasId = canvasId ?? "",
        SavedAtUtc = savedAtUtc,
        CanvasJson = (canvas ?? new InterviewCanvas()).ToJson(),
    };

    public bool BelongsTo(string userId) => !string.IsNullOrEmpty(UserId) && UserId == userId;

    public InterviewCanvas Canvas() => InterviewCanvas.FromJson(CanvasJson);

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Null quand le texte est illisible ou incomplet.</summary>
    public static CanvasDraft? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var d = JsonSerializer.Deserialize<CanvasDraft>(json);
            if (d == null || string.IsNullOrEmpty(d.UserId) || string.IsNullOrEmpty(d.CanvasJson)) return null;
            d.CanvasId ??= "";
            return d;
        }
        catch (JsonException) { return null; }
    }
}
