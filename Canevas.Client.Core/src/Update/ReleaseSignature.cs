using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Canevas.Update;

/// <summary>
/// Authenticity for a release — separate from, and stronger than, the SHA-256 of the
/// installer.
/// </summary>
/// <remarks>
/// The SHA-256 travels inside the manifest, so on its own it only answers "did the bytes
/// arrive as described". A signature over that manifest, checked against a public key
/// *compiled into the client*, is the part that answers "was this release approved by
/// the holder of the signing key".
///
/// ECDSA P-256 with SHA-256, signatures in the IEEE P1363 layout — a bare 64-byte r‖s
/// pair. Keys are exchanged as PEM: PKCS#8 for the private half, SubjectPublicKeyInfo for
/// the public half.
/// </remarks>
public static class ReleaseSignature
{
    /// <summary>Generates a P-256 key pair as PEM text. The private half signs releases; the public half goes into the client.</summary>
    public static (string PrivateKeyPem, string PublicKeyPem) GenerateKeyPair()
    {
        // Created on the named curve, so the exported pair is always P-256 and passes the 256-bit
        // check in Sign and Verify.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>
    /// Signs <paramref name="data"/> with the release key, as IEEE P1363 (r‖s, 64 bytes).
    /// </summary>
    public static byte[] Sign(byte[] data, string privateKeyPem)
    {
        // The curve comes from the PEM itself; the KeySize check below is what refuses any other
        // size.
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem.AsSpan());
        // Keeps the signer and Verify agreeing: Verify skips every key whose size is not 256 bits.
        if (key.KeySize != 256) throw new CryptographicException("Clé de signature P-256 attendue.");
        return key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>The public key that belongs to a given private half.</summary>
    public static string PublicKeyOf(string privateKeyPem)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKeyPem.AsSpan());
        return key.ExportSubjectPublicKeyInfoPem();
    }

    /// <summary>
    /// True when the signature validates under <b>any</b> of the trusted public keys — so a
    /// release signed before a key rotation still verifies (see <see cref="UpdateKeys"/>).
    ///
    /// Every input is untrusted, so a key that fails to load is skipped rather than fatal.
    /// </summary>
    public static bool Verify(byte[] data, byte[] signature, IEnumerable<string> publicKeysPem)
    {
        // A P-256 P1363 signature is always 32 bytes of r plus 32 of s, so any other length cannot
        // verify and is refused without touching a key.
        if (data is null || signature is null || signature.Length != 64) return false;
        // A null key list yields no keys and so a false result, never an exception.
        foreach (var pem in publicKeysPem ?? [])
        {
            using var key = ECDsa.Create();
            try { key.ImportFromPem(pem.AsSpan()); }
            catch (ArgumentException) { continue; }
            catch (CryptographicException) { continue; }
            // A non-P-256 key is skipped, so only keys of the one agreed curve size can approve a
            // release.
            if (key.KeySize != 256) continue;
            if (key.VerifyData(data, signature, HashAlgorithmName.SHA256,
                               DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return true;
        }
        // Reached when no key verified the signature, including an empty key list.
        return false;
    }

    // Each PEM block is closed by its own END marker, so a bundle splits on that boundary —
    // the lazy match never swallows the key after it.
    private static readonly Regex PemBlock = new(
        @"-----BEGIN PUBLIC KEY-----[\s\S]*?-----END PUBLIC KEY-----",
        RegexOptions.CultureInvariant);

    /// <summary>Splits a bundle of PEM public keys into one importable block per key.</summary>
    public static IReadOnlyList<string> SplitPublicKeys(string pemText)
        => PemBlock.Matches(pemText ?? "").Select(m => m.Value).ToList();
}
