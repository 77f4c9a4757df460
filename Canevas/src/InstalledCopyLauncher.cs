using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using Canevas.Core;
using Canevas.Update;
using Godot;
using Microsoft.Win32;

/// <summary>
/// Hands a launch that landed on an outdated standalone copy over to the freshest installed build of the same
/// channel.
/// </summary>
public static class InstalledCopyLauncher
{
    /// <summary>
    /// Starts the installed copy and returns true when THIS launch must end because that is the build to run.
    /// Every exit is silent: no installed copy, an older one, or one whose files are already gone all mean
    /// this copy itself is the one to run.
    /// </summary>
    public static bool TryHandOver(BuildInfo build)
    {
        // Development builds and editor runs never hand over, so a developer always runs the code
        // in front of them.
        if (build.Channel == ReleaseChannel.Dev || OS.HasFeature("editor")) return false;
        // Any user arguments mean an explicit launch that must not be redirected; the registry
        // lookup below exists only on Windows.
        if (OS.GetCmdlineUserArgs().Length != 0 || !OperatingSystem.IsWindows()) return false;

        string installLocation, version;
        try
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(InstalledCopy.UninstallRoot + "\\" + InstalledCopy.UninstallKeyName(build.Channel));
            // No uninstall entry for this channel means nothing is installed, so this copy runs.
            if (key == null) return false;
            installLocation = key.GetValue("InstallLocation") as string;
            version = key.GetValue("DisplayVersion") as string;
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }

        // A null target covers every case where this copy should keep running, such as an older
        // install or missing files; File.Exists is passed in to perform the file check.
        string target = InstalledCopy.RedirectTarget(Environment.ProcessPath, build.Version, installLocation, version, File.Exists);
        if (target == null) return false;

        try
        {
            // The working directory is set to the installed folder so the started copy resolves
            // its files from there, not from this copy's folder.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            // Locked or blocked right now (antivirus, elevation): keep running this copy.
            GD.PushWarning($"Impossible de lancer la version installée ({target}) : {error.Message}");
            return false;
        }

        GD.Print($"Version {version} installée lancée à la place de cette copie ({build.Version}).");
        // True tells the caller to end this launch now that the installed build is starting.
        return true;
    }
}
