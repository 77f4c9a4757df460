/*
 * Builds a password-change dialog that validates its three fields locally before calling the API,
 * then switches the same window into a close-only state once the new session is in place. OnOk
 * serves as both submit and close, guided by two flags. The request callback is the only place
 * that clears the busy state and decides between success and error.
 */
using Canevas.Core;
using Godot;

/// <summary>
/// Changement de mot de passe d'un utilisateur connecté : l'ancien mot de passe
/// puis le nouveau (saisi deux fois). L'API ferme les autres sessions et renvoie
/// un jeton de session neuf, appliqué aussitôt pour que ce poste reste connecté.
/// </summary>
public partial class ChangePasswordDialog : AcceptDialog
{
    /// <summary>
    /// The dialog is added to the tree before focusing, because _Ready runs on AddChild and only
    /// then does _current exist.
    /// </summary>
    public static void Open(Node parent)
    {
        var dialog = new ChangePasswordDialog();
        parent.AddChild(dialog);
        dialog.PopupCentered();
        dialog._current.GrabFocus();
    }

    private LineEdit _current = null!;
    private LineEdit _password = null!;
    private LineEdit _confirm = null!;
    private Label _status = null!;
    private VBoxContainer _form = null!;
    /// <summary>
    /// While true, a request is in flight and further submissions are ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set after success; the next OK then only closes and frees the dialog.
    /// </summary>
    private bool _done;

    public override void _Ready()
    {
        Title = "Changer mon mot de passe";
        // The window stays open on OK so errors can be shown, and it closes only through OnOk.
        DialogHideOnOk = false;
        OkButtonText = "Changer le mot de passe";

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        AddChild(box);

        _form = new VBoxContainer();
        box.AddChild(_form);
        _current = PasswordUi.AddField(_form, "Mot de passe actuel", secret: true);
        _password = PasswordUi.AddField(_form, "Nouveau mot de passe", secret: true);
        _confirm = PasswordUi.AddField(_form, "Confirmer le nouveau mot de passe", secret: true);
        // Pressing Enter in the last field submits just like the OK button.
        _confirm.TextSubmitted += _ => OnOk();

        _status = PasswordUi.AddNote(box,
            "Vos autres sessions (sur d'autres postes) seront fermées.");

        Confirmed += OnOk;
        Canceled += QueueFree;
    }

    private void OnOk()
    {
        if (_done) { Hide(); QueueFree(); return; }
        if (_busy) return;

        if (_current.Text == "")
        {
            PasswordUi.ShowError(_status, "Saisissez votre mot de passe actuel.");
            return;
        }
        var rule = PasswordRules.Validate(_password.Text, _confirm.Text);
        if (rule != null) { PasswordUi.ShowError(_status, rule); return; }

        _busy = true;
        GetOkButton().Disabled = true;
        PasswordUi.ShowInfo(_status, "Changement du mot de passe…");

        ApiClient.Instance.ChangePassword(_current.Text, _password.Text, (code, body) =>
        {
            // The reply can arrive after the dialog was canceled and freed, so nothing is touched
            // then.
            if (!IsInstanceValid(this)) return;
            _busy = false;
            GetOkButton().Disabled = false;

            // Success needs a 200 and an accepted session renewal; if either fails, the error
            // branch below runs.
            if (code == 200 && AppState.Instance.RenewSession(body))
            {
                _done = true;
                _form.Visible = false;
                PasswordUi.ShowInfo(_status, "Mot de passe changé. Vos autres sessions ont été fermées.");
                OkButtonText = "Fermer";
                ResetSize();
                MoveToCenter();
                return;
            }
            PasswordUi.ShowError(_status, code == 401
                ? "Votre session a expiré : déconnectez-vous puis reconnectez-vous."
                : PasswordUi.ErrorFor(code, body, "Le mot de passe n'a pas pu être changé."));
        });
    }
}
