using System.Text.Json;

namespace Canevas.Core;

/// <summary>
/// Informations de version exposées par le serveur: version du serveur,
/// version minimale du client, URL de mise à jour et message. Le parse
/// tolère un JSON absent, incomplet ou invalide, et SafeDownloadUrl refuse
/// les URL de mise à jour fantaisistes.
/// </summary>
public sealed class ServerVersionInfo
{
    public string ServerVersion { get; set; } = "";

    public string MinimumClientVersion { get; set; } = "";

    public string DownloadUrl { get; set; } = "";

    public string Message { get; set; } = "";

    /// <summary>
    /// URL de mise à jour où le recruteur est renvoyé: on n'ouvre qu'une adresse
    /// normalisée, sans requête ni fragment.
    /// </summary>
    public string SafeDownloadUrl =>
        DownloadUrl.Contains("://") ? ServerAddress.Normalize(DownloadUrl, "") ?? "" : "";

    /// <summary>Message humain fixe invitant à installer la nouvelle version.</summary>
    public string UserMessage(string clientVersion) =>
        $"Une nouvelle version de Canevas ({MinimumClientVersion}) est disponible "
        + $"et doit être installée pour continuer. Version actuelle : {clientVersion}.";

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON such as "minimumClientVersion" fill these
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    public static ServerVersionInfo? FromJson(string? json)
    {
        // Empty or missing JSON gives null, not an object with empty fields.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // A JSON "null" literal deserializes to null, and that null is returned as is.
            var info = JsonSerializer.Deserialize<ServerVersionInfo>(json, Opts);
            if (info != null)
            {
                // Un JSON "réussi" peut porter les champs à null
                // (ex. {"serverVersion":null}) → on retombe sur "".
                info.ServerVersion ??= "";
                // Null values are mapped to "" so IsUpdateRequired and SafeDownloadUrl can rely on
                // a non-null string.
                info.MinimumClientVersion ??= "";
                info.DownloadUrl ??= "";
                info.Message ??= "";
            }
            return info;
        }
        catch (JsonException) { return null; }
    }
}
