/*
 * Runs a two-step password reset inside a Godot dialog. Open adds the dialog to a parent and
 * prefills the login; _Ready builds both step panels. The OK button and Enter in the login or
 * confirm field all go through OnOk, which sends the reset request while the first panel is
 * visible and the confirmation otherwise. A 202 reply switches to the code panel, and a 200 reply
 * that AppState.StartSession accepts hides and frees the dialog. SetBusy wraps each server call
 * and sets the shared _busy flag, which blocks overlapping requests.
 */
using Godot;
using Canevas.Core;

/// <summary>
/// Dialogue « Mot de passe oublié » en deux étapes : identifiant/courriel,
/// puis code reçu par courriel + nouveau mot de passe. En cas de succès, la
/// session de l'application est ouverte (AppState.StartSession).
/// </summary>
public partial class ForgotPasswordDialog : AcceptDialog
{
	private VBoxContainer _askStep;
	private VBoxContainer _codeStep;
	private LineEdit _login;
	private LineEdit _code;
	private LineEdit _password;
	private LineEdit _confirm;
	private Label _status;
	private Label _sentNote;
	private Button _resend;
	private bool _busy;

	/// <summary>
	/// The dialog is added to the parent before _login is touched, because the fields only exist
	/// once _Ready has run. A null login becomes an empty field.
	/// </summary>
	public static void Open(Node parent, string login)
	{
		var dialog = new ForgotPasswordDialog();
		parent.AddChild(dialog);
		dialog._login.Text = (login ?? "").Trim();
		dialog.PopupCentered();
		dialog._login.GrabFocus();
	}

	public override void _Ready()
	{
		Title = "Mot de passe oublié";
		DialogHideOnOk = false; // le dialogue reste ouvert pour signaler les erreurs

		var column = new VBoxContainer();
		column.AddThemeConstantOverride("separation", 8);
		AddChild(column);

		// Étape 1 : identifiant ou courriel.
		_askStep = new VBoxContainer();
		column.AddChild(_askStep);
		PasswordUi.AddNote(_askStep,
			"Indiquez votre nom d'utilisateur ou votre courriel : nous enverrons " +
			"un code à 6 chiffres à l'adresse courriel de votre compte.");
		_login = PasswordUi.AddField(_askStep, "Nom d'utilisateur ou courriel", false);
		_login.TextSubmitted += (_) => OnOk();

		// Étape 2 : code + nouveau mot de passe.
		_codeStep = new VBoxContainer { Visible = false };
		column.AddChild(_codeStep);
		_sentNote = PasswordUi.AddNote(_codeStep);
		_code = PasswordUi.AddField(_codeStep, "Code reçu par courriel", false, "123456");
		// Allows more characters than the 6 digits; PasswordRules.NormalizeCode decides which
		// input is accepted.
		_code.MaxLength = 9;
		_password = PasswordUi.AddField(_codeStep, "Nouveau mot de passe", true);
		_confirm = PasswordUi.AddField(_codeStep, "Confirmer le nouveau mot de passe", true);
		_confirm.TextSubmitted += (_) => OnOk();

		_status = PasswordUi.AddNote(column);

		_resend = AddButton("Renvoyer un code", false, "resend");
		_resend.Hide();
		// Resend reuses SendRequest with resend set to true, so the code panel stays in place and
		// only the status line changes.
		CustomAction += (action) => { if (action == "resend") SendRequest(true); };

		Confirmed += OnOk;
		// Canceling frees the dialog even while a request is pending, which is why the callbacks
		// check IsInstanceValid before touching any field.
		Canceled += QueueFree;

		ShowAskStep();
	}

	private void ShowAskStep()
	{
		_askStep.Visible = true;
		_codeStep.Visible = false;
		OkButtonText = "Envoyer le code";
	}

	private void ShowCodeStep(string serverMessage)
	{
		_askStep.Visible = false;
		_codeStep.Visible = true;
		_resend.Show();
		_sentNote.Text = serverMessage + "\nPensez à vérifier vos courriels indésirables.";
		OkButtonText = "Changer le mot de passe";
		_code.GrabFocus();
		ResetSize();
		MoveToCenter();
	}

	private void OnOk()
	{
		if (_busy) return;
		if (_askStep.Visible) SendRequest(false);
		else SendConfirm();
	}

	private void SendRequest(bool resend)
	{
		// The check is repeated here because the resend action calls this method directly instead
		// of going through OnOk.
		if (_busy) return;
		var login = _login.Text.Trim();
		if (login == "")
		{
			PasswordUi.ShowError(_status, "Saisissez votre nom d'utilisateur ou votre courriel.");
			return;
		}

		SetBusy(true, resend ? "Envoi d'un nouveau code…" : "Envoi du code…");
		ApiClient.Instance.RequestPasswordReset(login, (code, body) =>
		{
			if (!IsInstanceValid(this)) return; // dialogue fermé entre-temps
			// Busy is cleared before branching, so both success and failure re-enable the buttons.
			SetBusy(false, "");
			// Only 202 counts as sent. Any other code, including a negative one for an unreachable
			// server, is handed to ErrorFor.
			if (code == 202)
			{
				var message = ApiClient.MessageFrom(body,
					"Si un compte correspond, un code a été envoyé.");
				if (resend)
					PasswordUi.ShowInfo(_status,
						"Nouveau code demandé. Seul le dernier code reçu est valable " +
						"(un nouvel envoi n'est possible qu'une minute après le précédent).");
				else
					ShowCodeStep(message);
			}
			else
			{
				PasswordUi.ShowError(_status,
					PasswordUi.ErrorFor(code, body, "La demande n'a pas pu être envoyée."));
			}
		});
	}

	private void SendConfirm()
	{
		// Both local checks run before SetBusy, so rejected input never disables the buttons or
		// reaches the server.
		var normalizedCode = PasswordRules.NormalizeCode(_code.Text);
		if (normalizedCode == null)
		{
			PasswordUi.ShowError(_status, "Le code compte 6 chiffres.");
			return;
		}
		var ruleError = PasswordRules.Validate(_password.Text, _confirm.Text);
		if (ruleError != null)
		{
			PasswordUi.ShowError(_status, ruleError);
			return;
		}

		SetBusy(true, "Changement du mot de passe…");
		ApiClient.Instance.ConfirmPasswordReset(
			_login.Text.Trim(), normalizedCode, _password.Text, (code, body) =>
			{
				if (!IsInstanceValid(this)) return;
				SetBusy(false, "");
				// A 200 reply whose body StartSession rejects still leaves the dialog open and
				// shows an error.
				if (code == 200 && AppState.Instance.StartSession(body))
				{
					Hide();
					QueueFree();
				}
				else
				{
					PasswordUi.ShowError(_status,
						PasswordUi.ErrorFor(code, body, "Le mot de passe n'a pas pu être changé."));
				}
			});
	}

	private void SetBusy(bool busy, string message)
	{
		_busy = busy;
		GetOkButton().Disabled = busy;
		_resend.Disabled = busy;
		PasswordUi.ShowInfo(_status, busy ? message : "");
	}
}
