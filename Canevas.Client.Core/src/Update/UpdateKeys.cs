namespace Canevas.Update;

/// <summary>
/// The release verification keys, compiled into the client — the root of trust between a
/// downloaded installer and running it.
///
/// <b>Embedded, not fetched.</b> Fetching the key from the same server that serves the
/// installer would defeat it: whoever controls that server could serve their own key too.
/// </summary>
/// <remarks>
/// Several keys may be listed, so a release signed before a key rotation still verifies;
/// <see cref="ReleaseSignature.Verify"/> tries each in turn.
/// </remarks>
public static class UpdateKeys
{
    /// <summary>
    /// The embedded resource holding the PEM public keys.
    /// </summary>
    public const string ResourceName = "Canevas.Client.Core.Update.update-public-keys.pem";

    /// <summary>
    /// Lazy, so the resource is read once, on first use of Trusted, and a missing resource throws
    /// only then.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> _trusted = new(() =>
    {
        // A client built without the key resource fails loudly instead of trusting an empty key
        // list.
        using var stream = typeof(UpdateKeys).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Clés de mise à jour absentes du client.");
        using var reader = new StreamReader(stream);
        return ReleaseSignature.SplitPublicKeys(reader.ReadToEnd());
    });

    /// <summary>
    /// An empty resource or one with no PEM blocks yields an empty list, and Verify then rejects
    /// every release.
    /// </summary>
    public static IReadOnlyList<string> Trusted => _trusted.Value;
}
