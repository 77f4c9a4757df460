using System.Text.Json;
using System.Text.Json.Serialization;

namespace Canevas.Update;

/// <summary>
/// What the agent knows about the published installer, before a single byte of it comes
/// down. Everything the client is allowed to believe about a release travels inside a
/// manifest the agent has signed (see <see cref="SignedManifest"/>).
/// </summary>
public sealed class ReleaseManifest
{
    /// <summary>
    /// Empty defaults keep every string non-null for the comparisons in UpdateValidator, which
    /// never test for null.
    /// </summary>
    public string Version { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Installer { get; set; } = "";

    /// <summary>The installer's exact byte length.</summary>
    public long Size { get; set; }

    /// <summary>
    /// Compared as lowercase hex: UpdateValidator requires exactly 64 lowercase hex digits, and the
    /// downloaded hash is lowered to match.
    /// </summary>
    public string Sha256 { get; set; } = "";

    /// <summary>The signing is done over exactly these bytes, so how they are produced is part of the contract.</summary>
    public byte[] ToJsonBytes()
        => System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, Opts));

    /// <summary>
    /// Parses the *signed* bytes — call only after the signature has checked out.
    /// </summary>
    public static ReleaseManifest FromJsonBytes(byte[] utf8)
    {
        try
        {
            // Case-insensitive names let "version" and "Version" both bind; camelCase output from
            // ToJsonBytes reads back either way.
            var m = JsonSerializer.Deserialize<ReleaseManifest>(utf8, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new UpdateRejectedException("Manifeste de mise à jour vide.");
            // JSON null for a field overrides the property initialiser, so each string is reset to
            // empty here.
            m.Version ??= ""; m.Channel ??= ""; m.Installer ??= ""; m.Sha256 ??= "";
            return m;
        }
        catch (JsonException)
        {
            // Any malformed JSON surfaces as a rejection, never as a JsonException escaping to the
            // caller.
            throw new UpdateRejectedException("Manifeste de mise à jour illisible.");
        }
    }

    private static readonly JsonSerializerOptions Opts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
