using Canevas.Core;

namespace Canevas.Update;

/// <summary>
/// What makes a running client's Inno-installed copy *the same copy* — so an update can
/// launch the registered copy instead of carrying on beside it.
/// </summary>
/// <remarks>
/// Pure by construction: every read of the outside world (the Registry, the file system)
/// is done by the caller and handed to this class as strings or a callback. That keeps
/// this testable without touching the Registry.
/// </remarks>
public static class InstalledCopy
{
    /// <summary>
    /// Where Inno Setup registers an install: the uninstall registry root.
    /// </summary>
    public const string UninstallRoot =
        "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

    /// <summary>The executable every installed copy carries, whatever its directory.</summary>
    public const string ExeName = "Canevas.exe";

    /// <summary>
    /// The installer's own id for each channel.
    /// </summary>
    /// <remarks>
    /// Development has none: a dev build returns null.
    /// </remarks>
    public static string? AppId(ReleaseChannel channel) => channel switch
    {
        ReleaseChannel.Production => "{67C9C1F8-D3E8-4669-9F7C-3A0438D249B3}",
        ReleaseChannel.Staging => "{595EC134-BD66-4A75-9480-19F688A56713}",
        ReleaseChannel.Preview => "{DF017586-C2B4-47C9-BCC3-F422281311F7}",
        _ => null,
    };

    /// <summary>
    /// The registry sub-key name Inno gives an install: its id, suffixed. Composes
    /// <see cref="AppId"/> rather than restating the id, so the GUID exists in one place.
    /// </summary>
    public static string? UninstallKeyName(ReleaseChannel channel)
        => AppId(channel) is { } id ? id + "_is1" : null;

    /// <summary>
    /// Whether a newer installed copy should be launched in this one's place.
    ///
    /// Every condition must hold:
    /// <list type="bullet">
    /// <item>A strictly newer <i>resolved</i> version — never a raw string compare, since
    /// <c>1.9.9</c> must not outrank <c>1.10.0</c>.</item>
    /// <item>A target that really exists — never because a registry value was found, since
    /// a value can be stale.</item>
    /// <item>Not the directory this process is already running from, compared
    /// case-insensitively — see <see cref="SameDirectory"/>.</item>
    /// </list>
    /// </summary>
    /// <returns>
    /// The full path of the newer copy's executable, or null to carry on here.
    /// </returns>
    public static string? RedirectTarget(
        string runningExe, string? runningVersion, string? installLocation,
        string? installedVersion, Func<string, bool> fileExists)
    {
        // A blank running path or install location leaves nothing to compare or launch, so the
        // current copy simply carries on.
        if (string.IsNullOrWhiteSpace(runningExe) || string.IsNullOrWhiteSpace(installLocation))
            return null;

        // An unreadable version on either side is no reason to redirect: a copy whose
        // version we cannot state is not one we can call newer.
        if (!AppVersion.TryParse(runningVersion, out var running) ||
            !AppVersion.TryParse(installedVersion, out var installed))
            return null;
        // Equal versions do not redirect either: only a strictly newer copy is worth handing over
        // to, and an older one is never a target.
        if (installed <= running) return null;

        string installDir;
        string target;
        try
        {
            // Trimmed first because a registry value may carry surrounding spaces; GetFullPath
            // then resolves relative segments so the directory comparison below sees one canonical
            // form.
            installDir = Path.GetFullPath(installLocation.Trim());
            target = Path.Combine(installDir, ExeName);

            // Already the registered copy: there is nothing to transfer to, and the
            // redirect never points a process at itself.
            string here = Path.GetDirectoryName(Path.GetFullPath(runningExe))!;
            // Run before the file check, so a copy already running from its registered directory
            // never costs a file-system probe.
            if (SameDirectory(here, installDir)) return null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A value in the registry is data, not a trusted path.
            return null;
        }

        // Existence is checked last and through the callback, so the test of a stale registry
        // value stays outside this class.
        return fileExists(target) ? target : null;
    }

    /// <summary>
    /// Whether two directories are the same one.
    ///
    /// Compared case-insensitively on purpose: Windows paths are not case-sensitive, and
    /// the registry value is not always written in the casing of the directory.
    /// </summary>
    private static bool SameDirectory(string a, string b)
        => string.Equals(
            Path.TrimEndingDirectorySeparator(a ?? ""),
            Path.TrimEndingDirectorySeparator(b),
            StringComparison.OrdinalIgnoreCase);
}
