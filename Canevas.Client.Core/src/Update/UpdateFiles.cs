using Canevas.Core;

namespace Canevas.Update;

/// <summary>
/// What each channel's published release files are called.
/// </summary>
/// <remarks>
/// The prefix is the whole of the difference between channels, which is also why a
/// development build has nowhere to publish: there is no name here for it.
/// </remarks>
public static class UpdateFiles
{
    /// <summary>
    /// Dev and any other unlisted value throw, so no file name can be formed for a channel with
    /// nothing published.
    /// </summary>
    public static string Prefix(ReleaseChannel channel) => channel switch
    {
        ReleaseChannel.Production => "Canevas",
        ReleaseChannel.Staging => "Canevas-TEST",
        ReleaseChannel.Preview => "Canevas-APERCU",
        _ => throw new UpdateRejectedException(
            "Un build de développement ne se met pas à jour automatiquement."),
    };

    /// <summary>
    /// Throws UpdateRejectedException for a dev build, by way of Prefix.
    /// </summary>
    public static string EnvelopeFileName(ReleaseChannel channel) => Prefix(channel) + "-update.json";
    /// <summary>
    /// The version is appended verbatim, e.g. Staging with "2.3.0" gives
    /// "Canevas-TEST-Setup-2.3.0.exe"; the validator compares against it byte for byte.
    /// </summary>
    public static string InstallerFileName(ReleaseChannel channel, string version)
        => Prefix(channel) + "-Setup-" + version + ".exe";

    /// <summary>
    /// The channel as the signed manifest names it.
    /// </summary>
    public static string ChannelName(ReleaseChannel channel) => channel switch
    {
        ReleaseChannel.Production => "production",
        ReleaseChannel.Staging => "staging",
        ReleaseChannel.Preview => "preview",
        _ => "dev",
    };
}
