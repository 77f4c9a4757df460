using System;
using System.Linq;
using System.Reflection;

namespace Canevas.Core;

/// <summary>
/// Le canal de publication d'un build du client. Il détermine l'adresse du
/// serveur, le dossier de données du poste, les titres de fenêtre et si
/// l'adresse du serveur peut être remplacée.
///
/// Dev      = build de développement: l'unique cas où l'URL peut être
///            remplacée à la main.
/// Staging  = build de l'environnement de TEST.
/// Production = build de production.
/// Preview  = build d'APERÇU, identifié par son libellé.
/// </summary>
public enum ReleaseChannel { Dev, Staging, Production, Preview }

/// <summary>
/// Données de build du client, lues depuis l'assembly (métadonnées injectées au
/// publish). Le titre de fenêtre et le ruban indiquent au recruteur sur quel
/// environnement il travaille.
/// </summary>
public sealed class BuildInfo
{
    public const string DevVersion = "0.0.0-dev";
    public const string DevServerUrl = "http://localhost:5080";
    public const string ServerUrlKey = "CanevasServerUrl";
    public const string ChannelKey = "CanevasChannel";
    public const string LabelKey = "CanevasLabel";

    public string Version { get; }
    public string ServerUrl { get; }
    public ReleaseChannel Channel { get; }
    public string Label { get; }

    public BuildInfo(string version, string serverUrl, ReleaseChannel channel, string label = "")
    {
        Version = version;
        ServerUrl = serverUrl;
        Channel = channel;
        Label = label ?? "";
    }

    /// <summary>
    /// Seul un build de développement peut changer d'adresse du serveur:
    /// un build publié parle TOUJOURS à son serveur.
    /// </summary>
    public bool AllowsServerOverride => Channel == ReleaseChannel.Dev;

    /// <summary>Sous-dossier de données propre à chaque canal, pour que les
    /// environnements de test et d'aperçu n'écrasent pas ceux de la production.</summary>
    public string UserDataFolder => Channel switch
    {
        ReleaseChannel.Production => "prod",
        ReleaseChannel.Staging => "staging",
        ReleaseChannel.Preview => "preview",
        _ => "dev"
    };

    /// <summary>
    /// Production has no suffix. Dev and any other channel show " — développement".
    /// </summary>
    public string TitleSuffix => Channel switch
    {
        ReleaseChannel.Production => "",
        ReleaseChannel.Staging => $" — TEST ({Version})",
        ReleaseChannel.Preview => $" — APERÇU {Label} ({Version})",
        _ => " — développement"
    };

    /// <summary>Ruban visuel des environnements de test et d'aperçu: le recruteur
    /// lit d'un coup d'œil s'il est en production, en test ou en aperçu.</summary>
    public string Badge => Channel switch
    {
        ReleaseChannel.Staging => $"TEST — {Version}",
        ReleaseChannel.Preview => $"APERÇU — {Label}",
        _ => ""
    };

    /// <summary>Interprète les métadonnées du build. Un build publié dont la
    /// version ou l'adresse du serveur est absente ou invalide, ou dont le canal
    /// est inconnu, est refusé net.</summary>
    public static BuildInfo From(string? informationalVersion,
        System.Collections.Generic.IReadOnlyDictionary<string, string?> metadata)
    {
        // A null metadata dictionary is treated as empty, so only a Dev build can get through.
        metadata ??= new System.Collections.Generic.Dictionary<string, string?>();
        metadata.TryGetValue(ChannelKey, out string? channelRaw);
        metadata.TryGetValue(ServerUrlKey, out string? urlRaw);
        metadata.TryGetValue(LabelKey, out string? labelRaw);
        string label = (labelRaw ?? "").Trim();

        var channel = ParseChannel(channelRaw);
        // A missing version becomes DevVersion, which the check below rejects for every published
        // channel.
        string version = string.IsNullOrWhiteSpace(informationalVersion)
            ? DevVersion : informationalVersion.Trim();
        if (channel != ReleaseChannel.Dev
            && (version == DevVersion || !AppVersion.TryParse(version, out _)))
        {
            throw new InvalidOperationException(
                "Version de build invalide pour un build publié : « " + version + " ».");
        }
        // Normalize is given a null fallback, so a null result means the URL was missing or
        // rejected.
        string? serverUrl = ServerAddress.Normalize(urlRaw, null);
        if (serverUrl == null)
        {
            if (channel != ReleaseChannel.Dev)
                throw new InvalidOperationException(
                    "Adresse du serveur manquante ou invalide pour un build publié.");
            // Only a Dev build falls back to localhost.
            serverUrl = DevServerUrl;
        }
        if (channel == ReleaseChannel.Preview && label.Length == 0)
            throw new InvalidOperationException(
                "Libellé manquant pour un build d'aperçu (ex. « PR #20 »).");
        // The label is kept only for Preview builds, so Badge and TitleSuffix of other channels
        // never show it.
        return new BuildInfo(version, serverUrl, channel,
            channel == ReleaseChannel.Preview ? label : "");
    }

    /// <summary>Construit depuis l'assembly (métadonnées injectées au publish);
    /// InformationalVersion donne la version.</summary>
    public static BuildInfo FromAssembly(Assembly assembly)
    {
        string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Duplicate metadata keys would make ToDictionary throw, so they are grouped and the last
        // one wins; a null value becomes "".
        var meta = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .GroupBy(a => a.Key)
            .ToDictionary(g => g.Key, g => (string?)(g.Last().Value ?? ""));
        return From(version, meta);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; a blank or missing channel means Dev, and any
    /// unknown value throws.
    /// </summary>
    public static ReleaseChannel ParseChannel(string? raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        "production" or "prod" => ReleaseChannel.Production,
        "staging" or "test" => ReleaseChannel.Staging,
        "preview" => ReleaseChannel.Preview,
        "" or "dev" => ReleaseChannel.Dev,
        _ => throw new InvalidOperationException("Canal de publication inconnu : « " + raw + " »."),
    };
}

/// <summary>
/// Adresse d'un serveur Canevas: URL de base http(s), sans « / » final, refusée
/// si elle porte une requête (?x=y) ou un fragment (#y)
/// (ex. http://localhost:5080/?debug=1).
/// </summary>
public static class ServerAddress
{
    /// <summary>L'adresse telle qu'utilisée (sans « / » final), ou fallback si
    /// la saisie est vide, sans schéma http(s) ou porteuse de requête/fragment.</summary>
    public static string? Normalize(string? url, string? fallback)
    {
        url = (url ?? "").Trim();
        if (url.Length == 0) return fallback;
        if (!url.Contains("://")) url = "http://" + url; // schéma optionnel
        if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var u)
            || (u.Scheme != System.Uri.UriSchemeHttp && u.Scheme != System.Uri.UriSchemeHttps)
            || string.IsNullOrEmpty(u.Host)
            || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
            return fallback;
        // Trailing slashes are removed from the trimmed input, not from u, so the host keeps its
        // original case.
        return url.TrimEnd('/');
    }
}
