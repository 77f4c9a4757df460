using System.Text.Json;

namespace Canevas.Update;

/// <summary>
/// One release, as the agent publishes it: the manifest and its signature, side by
/// side.
///
/// The manifest is decoded back to *bytes* and nothing else. A signature is a statement
/// about exact bytes, so no JSON layer ever re-serialises what was signed before it is
/// verified.
/// </summary>
public sealed class SignedManifest
{
    /// <summary>
    /// The only envelope format this client reads. It is checked before anything is
    /// believed.
    /// </summary>
    public const int CurrentFormat = 1;

    /// <summary>
    /// Zero when absent from the JSON, which never equals CurrentFormat and is therefore refused.
    /// </summary>
    public int Format { get; set; }
    public string Manifest { get; set; } = "";
    public string Signature { get; set; } = "";

    public string ToJson() => JsonSerializer.Serialize(this, Opts);

    /// <summary>
    /// Splits an envelope into the bytes that were signed and their signature.
    /// </summary>
    public static (byte[] ManifestBytes, byte[] Signature) Decode(string json)
    {
        SignedManifest? s;
        try
        {
            // A null envelope becomes an empty string, which fails to parse as JSON and is
            // rejected as unreadable.
            s = JsonSerializer.Deserialize<SignedManifest>(json ?? "",
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            throw new UpdateRejectedException("Fichier de mise à jour illisible.");
        }

        // A JSON literal "null" deserialises to null and lands here with a wrong format, not a
        // NullReferenceException.
        if (s is null || s.Format != CurrentFormat)
            throw new UpdateRejectedException("Format de mise à jour non pris en charge.");

        try
        {
            // Base64 is decoded only, never parsed: these bytes go to the signature check exactly
            // as the signer produced them.
            return (Convert.FromBase64String(s.Manifest ?? ""), Convert.FromBase64String(s.Signature ?? ""));
        }
        catch (FormatException)
        {
            // An empty Manifest or Signature decodes to zero bytes rather than failing; the
            // 64-byte signature length check in Verify then refuses it.
            throw new UpdateRejectedException("Fichier de mise à jour corrompu.");
        }
    }

    /// <summary>
    /// Counterpart of Decode: the signer passes the same bytes it signed, so Decode returns them
    /// unchanged.
    /// </summary>
    public static SignedManifest Create(byte[] manifest, byte[] signature)
        => new()
        {
            Format = CurrentFormat,
            Manifest = Convert.ToBase64String(manifest),
            Signature = Convert.ToBase64String(signature),
        };

    private static readonly JsonSerializerOptions Opts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}

/// <summary>
/// Everything an updater will do with an untrusted payload, in one place: the envelope is
/// authentic, the release it describes is one we would actually install, and the binary
/// that arrived is exactly the one that was signed.
/// </summary>
/// <remarks>
/// Pure on purpose: no network, no registry. A build must receive releases of its own
/// channel only, nothing is offered as newer than what is installed, and a development
/// build is refused outright.
/// </remarks>
public static class UpdateValidator
{
    /// <summary>A floor and a ceiling for a sane installer, so a truncated or padded body is refused on size alone.</summary>
    public const long MinInstallerSize = 1_000_000;
    /// <summary>
    /// Both bounds are inclusive: a size of exactly 1,000,000 or 1,000,000,000 bytes passes.
    /// </summary>
    public const long MaxInstallerSize = 1_000_000_000;

    /// <exception cref="UpdateRejectedException">A check failed.</exception>
    /// <exception cref="UpdatePendingException">The required minimum version is not published yet.</exception>
    public static ReleaseManifest Validate(
        string envelopeJson, Canevas.Core.BuildInfo current, string? requiredMinimum, IEnumerable<string> trustedKeys)
    {
        // Checked before any parsing, so a dev build rejects even an envelope that would fail to
        // decode.
        if (current is null || current.Channel == Canevas.Core.ReleaseChannel.Dev)
            throw new UpdateRejectedException("Un build de développement ne se met pas à jour automatiquement.");

        // ---- 1. The signature, over opaque bytes, before anything is believed ----
        var (manifestBytes, signature) = SignedManifest.Decode(envelopeJson);
        // Verification precedes FromJsonBytes: no manifest field is read until its bytes are known
        // to be signed.
        if (!ReleaseSignature.Verify(manifestBytes, signature, trustedKeys))
            throw new UpdateRejectedException("Signature de la mise à jour invalide : installation refusée.");

        // Parsed from the verified bytes themselves, never from a re-serialised copy.
        var m = ReleaseManifest.FromJsonBytes(manifestBytes);

        // ---- 2. The release itself: our channel, and strictly newer ----
        if (m.Channel != UpdateFiles.ChannelName(current.Channel))
            throw new UpdateRejectedException("Cette mise à jour est destinée à un autre canal : installation refusée.");

        // Either version failing to parse is a rejection, not a pending state: the message speaks
        // of the offered version, but an unreadable installed version ends up here too.
        if (!Canevas.Core.AppVersion.TryParse(m.Version, out var offered) ||
            !Canevas.Core.AppVersion.TryParse(current.Version, out var installed))
            throw new UpdateRejectedException("Numéro de version de la mise à jour invalide.");

        // Equal versions are refused as well, so the same release is never reinstalled over
        // itself.
        if (offered <= installed)
            throw new UpdateRejectedException(
                $"La version proposée ({m.Version}) n'est pas plus récente que la version installée ({current.Version}).");

        // ---- 2b. The version this build must reach before it updates further ----
        // An offered release older than the required minimum means the required one is
        // not published yet: that is a check that has not happened *yet*, not a rejection.
        if (!string.IsNullOrWhiteSpace(requiredMinimum)
            && Canevas.Core.AppVersion.TryParse(requiredMinimum, out var minimum)
            && offered < minimum)
        {
            // Raised only after the signature, channel and newer-than-installed checks pass, so a
            // pending result still means an authentic, newer release.
            throw new UpdatePendingException(
                $"La version {requiredMinimum} est en cours de publication. Nouvel essai dans quelques secondes…");
        }

        // ---- 3. Every field is channel-scoped; take nothing as given ----
        if (m.Installer != UpdateFiles.InstallerFileName(current.Channel, m.Version))
            throw new UpdateRejectedException("Nom d'installateur inattendu : installation refusée.");

        // Requires lowercase hex; an uppercase hash in the manifest fails here even though it
        // names the same digest.
        if (!Sha256Hex.IsMatch(m.Sha256 ?? ""))
            throw new UpdateRejectedException("Empreinte de l'installateur invalide.");

        // The download is later compared against this exact Size, so the bounds also cap what
        // VerifyDownloadedFile is willing to hash.
        if (m.Size is < MinInstallerSize or > MaxInstallerSize)
            throw new UpdateRejectedException("Taille de l'installateur invalide.");

        return m;
    }

    /// <summary>Where the installer is fetched from — always under the agent's download route.</summary>
    public static string InstallerUrl(string serverUrl, ReleaseManifest m)
        => serverUrl.TrimEnd('/') + "/download/" + Uri.EscapeDataString(m.Installer);

    /// <summary>
    /// Confirms the bytes that arrived are the bytes that were signed, before anything is
    /// executed: the length and the SHA-256 must both match the signed manifest.
    /// </summary>
    public static void VerifyDownloadedFile(string path, ReleaseManifest m)
    {
        // The file's length is checked before its hash, so a short or oversized download is
        // refused without being read.
        var fi = new FileInfo(path);
        if (!fi.Exists) throw new UpdateRejectedException("Installateur introuvable après téléchargement.");
        if (fi.Length != m.Size)
            throw new UpdateRejectedException("Téléchargement incomplet ou altéré (taille inattendue).");

        string hash;
        // The stream is closed before any throw, so a rejected file is not left open.
        using (var stream = fi.OpenRead())
            hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        // Ordinal string compare; both sides are lowercase hex, the manifest side by the regex
        // above.
        if (hash != m.Sha256)
            throw new UpdateRejectedException("Téléchargement altéré (empreinte SHA-256 inattendue) : installation refusée.");
    }

    // /VERYSILENT runs the installer without its pages; /SUPPRESSMSGBOXES turns its
    // message boxes into their default answers; /NORESTART refuses a reboot; /RELAUNCH=1
    // asks for the application to be started again afterwards.
    /// <summary>
    /// The installer's command line, as plain arguments, with its log written to
    /// <paramref name="logPath"/>.
    /// </summary>
    public static IReadOnlyList<string> InstallerArguments(string logPath) =>
        ["/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/RELAUNCH=1", "/LOG=" + logPath];

    /// <summary>
    /// Anchored at both ends, so a longer string with 64 hex digits inside it does not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Sha256Hex =
        new("^[0-9a-f]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}

/// <summary>
/// A release failed one of the update checks and must not be installed.
/// </summary>
public sealed class UpdateRejectedException(string message) : Exception(message);

/// <summary>
/// The release this build must reach first is not there <i>yet</i> — a publish is in
/// flight — so the caller can retry instead of treating the update as refused.
/// </summary>
public sealed class UpdatePendingException(string message) : Exception(message);
