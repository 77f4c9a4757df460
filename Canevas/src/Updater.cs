using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Canevas.Update;
using Godot;

/// <summary>
/// Mise à jour en place (écran « Mise à jour requise » des builds hors production, et
/// <c>--auto-update</c> sur tout build) : l'enveloppe signée du canal est lue sur le serveur
/// du build et vérifiée (<see cref="UpdateValidator"/>), l'installateur est téléchargé et contrôlé
/// (taille, SHA-256), puis lancé ; l'application se ferme alors pour le laisser travailler.
/// Tant que la version exigée n'est pas publiée, la vérification est reprise quelques secondes plus tard.
/// </summary>
public partial class Updater : Node
{
    /// <summary>Chaque étape, « Phase… détail » ; une fraction négative quand l'avancement est inconnu.</summary>
    [Signal]
    public delegate void ProgressEventHandler(string text, double fraction);

    /// <summary>La mise à jour a échoué : le message du validateur ou du système.</summary>
    [Signal]
    public delegate void FailedEventHandler(string message);

    [Signal]
    public delegate void LaunchingEventHandler();

    private const double PendingRetrySeconds = 5;

    private string _required = "";

    public void Start(string requiredVersion)
    {
        _required = requiredVersion ?? "";
        FetchEnvelope();
    }

    private void FetchEnvelope()
    {
        string envelope;
        try { envelope = UpdateFiles.EnvelopeFileName(AppState.Build.Channel); }
        catch (UpdateRejectedException e) { Fail(e.Message); return; }

        EmitSignal(SignalName.Progress, "Vérification de la mise à jour… " + envelope, -1.0);
        ApiClient.Instance.Send(HttpClient.Method.Get, "/download/" + envelope, null, (code, body) =>
        {
            if (!IsInstanceValid(this)) return;
            if (code != 200)
            {
                Fail(PasswordUi.ErrorFor(code, body, $"Mise à jour introuvable sur le serveur (erreur {code})."));
                return;
            }
            ReleaseManifest release;
            try { release = UpdateValidator.Validate(body, AppState.Build, _required, UpdateKeys.Trusted); }
            catch (UpdatePendingException e)
            {
                EmitSignal(SignalName.Progress, e.Message, -1.0);
                GetTree().CreateTimer(PendingRetrySeconds).Timeout += () => { if (IsInstanceValid(this)) FetchEnvelope(); };
                return;
            }
            catch (UpdateRejectedException e) { Fail(e.Message); return; }
            Download(release);
        }, auth: false);
    }

    private void Download(ReleaseManifest release)
    {
        EmitSignal(SignalName.Progress, $"Téléchargement… {release.Installer} ({release.Size / 1_000_000.0:0.0} Mo)", -1.0);
        ApiClient.Instance.GetBytes(UpdateValidator.InstallerUrl("", release), (code, bytes) =>
        {
            if (!IsInstanceValid(this)) return;
            if (code != 200)
            {
                Fail(code < 0 ? PasswordUi.Unreachable : $"Téléchargement de l'installateur impossible (erreur {code}).");
                return;
            }
            string path = Path.Combine(Path.GetTempPath(), release.Installer);
            try
            {
                File.WriteAllBytes(path, bytes);
                EmitSignal(SignalName.Progress, "Vérification de l'installateur… " + release.Sha256[..12], 1.0);
                UpdateValidator.VerifyDownloadedFile(path, release);
            }
            catch (Exception e) when (e is UpdateRejectedException or IOException or UnauthorizedAccessException)
            {
                Fail(e.Message);
                return;
            }
            Launch(path);
        });
    }

    private void Launch(string installer)
    {
        EmitSignal(SignalName.Progress, "Lancement de l'installateur… " + Path.GetFileName(installer), 1.0);
        EmitSignal(SignalName.Launching);
        var start = new ProcessStartInfo(installer) { UseShellExecute = false };
        foreach (string argument in UpdateValidator.InstallerArguments(installer + ".log"))
            start.ArgumentList.Add(argument);
        try
        {
            Process.Start(start);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            Fail("Impossible de lancer l'installateur : " + e.Message);
            return;
        }
        GetTree().Quit(0);
    }

    private void Fail(string message) => EmitSignal(SignalName.Failed, message);
}
