/*
 * Exercises the update checks with one key pair generated for the class. A release manifest is
 * serialized, signed with the private key and wrapped in an envelope, then
 * UpdateValidator.Validate checks it against a staging build, a required minimum version and the
 * trusted public keys. Other tests pin the size and hash check on a downloaded installer, the file
 * names derived from a channel, and when InstalledCopy redirects to an installed copy.
 */
using System.Security.Cryptography;
using Canevas.Core;
using Canevas.Update;
using Xunit;

namespace Canevas.Tests.Library;

public class UpdateTests
{
    /// <summary>
    /// Generated once, so every envelope built by Envelope verifies against Keys.Public unless
    /// another private key is passed in.
    /// </summary>
    static readonly (string Private, string Public) Keys = ReleaseSignature.GenerateKeyPair();
    static readonly BuildInfo Staging = new("1.0.0", "http://localhost:5080", ReleaseChannel.Staging);
    /// <summary>
    /// 64 lowercase hex characters, the shape of a SHA-256 hex digest; the uppercase case further
    /// down depends on it being lowercase.
    /// </summary>
    static readonly string Hash = new string('a', 64);

    /// <summary>
    /// The signature is computed over the same bytes that go into the envelope, so any change to
    /// the manifest after signing breaks verification.
    /// </summary>
    static string Envelope(ReleaseManifest m, string privateKey = null)
    {
        var bytes = m.ToJsonBytes();
        return SignedManifest.Create(bytes, ReleaseSignature.Sign(bytes, privateKey ?? Keys.Private)).ToJson();
    }

    /// <summary>
    /// The defaults describe a release that passes every check against Staging: newer version,
    /// matching channel, the installer name for that channel and version, the minimum size and a
    /// lowercase hash.
    /// </summary>
    static ReleaseManifest Release(string version = "1.2.0", string channel = "staging") => new()
    {
        Version = version, Channel = channel, Installer = UpdateFiles.InstallerFileName(ReleaseChannel.Staging, version),
        Size = UpdateValidator.MinInstallerSize, Sha256 = Hash,
    };

    [Fact]
    public void Signed_envelope_of_a_newer_release_is_accepted()
    {
        // "1.1.0" is the required minimum; 1.2.0 is above both it and the build's 1.0.0, so the
        // envelope is accepted.
        var m = UpdateValidator.Validate(Envelope(Release()), Staging, "1.1.0", new[] { Keys.Public });
        Assert.Equal("Canevas-TEST-Setup-1.2.0.exe", m.Installer);
        Assert.Equal("http://s/download/Canevas-TEST-Setup-1.2.0.exe", UpdateValidator.InstallerUrl("http://s/", m));
        Assert.Equal("Canevas-TEST-update.json", UpdateFiles.EnvelopeFileName(ReleaseChannel.Staging));
    }

    [Fact]
    public void Every_failed_check_is_a_rejection()
    {
        var trusted = new[] { Keys.Public };
        void Rejected(string envelope, BuildInfo build = null) =>
            Assert.Throws<UpdateRejectedException>(() => UpdateValidator.Validate(envelope, build ?? Staging, "", trusted));
        // In order: wrong channel, version not newer than the build, signature from an untrusted
        // key, installer name not derived from channel and version, size below the minimum,
        // uppercase hash, an envelope with no manifest, and a dev build.
        Rejected(Envelope(Release(channel: "production")));
        Rejected(Envelope(Release("1.0.0")));
        Rejected(Envelope(Release(), ReleaseSignature.GenerateKeyPair().PrivateKeyPem));
        Rejected(Envelope(new ReleaseManifest { Version = "1.2.0", Channel = "staging", Installer = "autre.exe", Size = UpdateValidator.MinInstallerSize, Sha256 = Hash }));
        var small = Release(); small.Size = 10;
        Rejected(Envelope(small));
        var upper = Release(); upper.Sha256 = Hash.ToUpperInvariant();
        Rejected(Envelope(upper));
        Rejected("{\"format\":2}");
        Rejected(Envelope(Release()), new BuildInfo("0.0.0-dev", "http://x", ReleaseChannel.Dev));
        // The dev channel has no envelope file name at all.
        Assert.Throws<UpdateRejectedException>(() => UpdateFiles.EnvelopeFileName(ReleaseChannel.Dev));
    }

    [Fact]
    public void Release_older_than_the_required_minimum_is_pending()
    {
        // A correctly signed release below the required minimum is reported as pending, a
        // different exception from a rejection.
        Assert.Throws<UpdatePendingException>(() =>
            UpdateValidator.Validate(Envelope(Release("1.1.0")), Staging, "1.2.0", new[] { Keys.Public }));
    }

    [Fact]
    public void Downloaded_file_must_match_size_and_hash()
    {
        var path = Path.GetTempFileName();
        var bytes = new byte[UpdateValidator.MinInstallerSize];
        bytes[0] = 1;
        File.WriteAllBytes(path, bytes);
        var m = Release();
        // Lowercase hex of the real file content, the same format Release uses, so this first
        // check passes.
        m.Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        UpdateValidator.VerifyDownloadedFile(path, m);
        m.Sha256 = Hash;
        Assert.Throws<UpdateRejectedException>(() => UpdateValidator.VerifyDownloadedFile(path, m));
        m.Size++;
        Assert.Throws<UpdateRejectedException>(() => UpdateValidator.VerifyDownloadedFile(path, m));
        File.Delete(path);
    }

    [Fact]
    public void Embedded_key_and_installed_copy_rules()
    {
        Assert.Single(UpdateKeys.Trusted);
        Assert.Null(InstalledCopy.AppId(ReleaseChannel.Dev));
        var dir = Path.Combine(Path.GetTempPath(), "installe");
        Assert.Equal(Path.Combine(dir, "Canevas.exe"),
            InstalledCopy.RedirectTarget("/ailleurs/Canevas.exe", "1.9.9", dir, "1.10.0", _ => true));
        // Each call below breaks one of those conditions in turn: an older installed version,
        // already running from dir, a predicate returning false.
        Assert.Null(InstalledCopy.RedirectTarget("/ailleurs/Canevas.exe", "1.10.0", dir, "1.9.9", _ => true));
        Assert.Null(InstalledCopy.RedirectTarget(Path.Combine(dir, "Canevas.exe"), "1.0.0", dir, "2.0.0", _ => true));
        Assert.Null(InstalledCopy.RedirectTarget("/ailleurs/Canevas.exe", "1.0.0", dir, "2.0.0", _ => false));
    }
}
