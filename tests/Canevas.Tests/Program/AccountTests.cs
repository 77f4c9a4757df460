/*
 * Drives the client in dev mode against an in-process TestServer through login, registration,
 * password reset, session restore, logout and password change. Each test registers accounts on the
 * server, starts the client on the server's URL, then acts by setting control text and emitting
 * signals directly. Checks that need no request are asserted at once, while outcomes that depend
 * on a server reply are awaited with run.Until and a label. Files in the user directory,
 * server.cfg and session.dat, are read back to check what persists between starts.
 */
using Canevas.Core;
using Canevas.Data;
using Godot;
using Xunit;

namespace Canevas.Tests.Program;

public class AccountTests
{
    /// <summary>
    /// Looks the label up again on every call instead of keeping a reference.
    /// </summary>
    static Label Error(Running run) => run.Named<Label>("ErrorLabel");

    [Fact]
    public void Login_lands_on_home_and_each_refusal_reenables_the_button()
    {
        using var server = new TestServer();
        server.Register("alice", displayName: "Alice Roy");
        using var run = Running.Dev(server.Url);

        // An empty password is refused before any request is made, so the message is checked right
        // away and the button stays enabled.
        run.Login("alice", "");
        Assert.Equal("Veuillez saisir un nom d'utilisateur et un mot de passe.", Error(run).Text);
        Assert.False(run.Named<Button>("LoginBtn").Disabled);

        run.Login("alice", "mauvais1");
        // A real request disables the button until the reply arrives; after the refusal the
        // caption must be back to its normal text.
        Assert.True(run.Named<Button>("LoginBtn").Disabled);
        run.Until(() => Error(run).Visible && Error(run).Text == "Nom d'utilisateur ou mot de passe invalide.", "wrong password refused");
        Assert.Equal("Se connecter", run.Named<Button>("LoginBtn").Text);

        // Once signed in, the sidebar is visible and the account's display name is shown.
        run.SignIn("alice");
        Assert.True(run.Named<PanelContainer>("Sidebar").Visible);
        Assert.NotNull(run.One<Label>(l => l.Text == "Alice Roy"));
    }

    [Fact]
    public void Server_field_saves_the_address_and_reports_online_or_offline()
    {
        using var server = new TestServer();
        // A port from Running.FreePort on which the test expects nothing to answer, so the client
        // sees the server as offline.
        var dead = "http://127.0.0.1:" + Running.FreePort();
        using var run = Running.Dev(dead);
        var status = () => run.Named<Label>("ServerStatus").Text;
        run.Until(() => status().StartsWith("● Serveur hors ligne"), "offline");
        run.Login("alice", "motdepasse1");
        // The message quotes the configured address, which lets the test check the client is still
        // pointed at the dead one.
        run.Until(() => Error(run).Text == $"Serveur injoignable. Vérifiez que l'API est démarrée ({dead}).", "unreachable message", 30);

        var field = run.Named<LineEdit>("ServerEdit");
        // A trailing slash is added on purpose: the client must strip it both in the field and in
        // the saved server.cfg.
        field.Text = server.Url + "/";
        // Emitting text_submitted stands for pressing Enter in the field, which is what saves the
        // address and triggers a new status check.
        field.EmitSignal("text_submitted", field.Text);
        Assert.Equal(server.Url, field.Text);
        Assert.Equal(server.Url, File.ReadAllText(run.UserFile("server.cfg")));
        run.Until(() => status() == "● Serveur en ligne", "online");
    }

    [Fact]
    public void Register_checks_the_form_refuses_a_taken_name_and_signs_in()
    {
        using var server = new TestServer();
        server.Register("alice");
        using var run = Running.Dev(server.Url);
        // The register button only exists once the login page is built, so the test waits for it
        // first.
        run.Until(() => run.Named<Button>("RegisterBtn") != null, "login page");
        run.Named<Button>("RegisterBtn").EmitSignal(BaseButton.SignalName.Pressed);
        var dialog = run.Named<AcceptDialog>("RegisterDialog");
        Assert.True(dialog.Visible);
        LineEdit Field(string name) => run.Named<LineEdit>(name);
        Label error = run.Named<Label>("RError");
        // Fills the four form fields in one tuple assignment, then presses OK.
        void Submit(string user, string email, string pass, string pass2)
        {
            (Field("RUser").Text, Field("REmail").Text, Field("RPass").Text, Field("RPass2").Text) = (user, email, pass, pass2);
            dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        }

        // The first three cases are refused locally (missing e-mail, e-mail with no domain suffix,
        // short password), so their messages are checked without waiting.
        Submit("bob", "", "motdepasse1", "motdepasse1");
        Assert.Equal("Nom d'utilisateur, courriel et mot de passe sont requis.", error.Text);
        Submit("bob", "bob@exemple", "motdepasse1", "motdepasse1");
        Assert.StartsWith("Adresse courriel invalide", error.Text);
        Submit("bob", "bob@exemple.com", "court1", "court1");
        Assert.StartsWith("Le mot de passe doit compter", error.Text);
        // A username already registered is only refused by the server, hence the wait.
        Submit("alice", "autre@exemple.com", "motdepasse1", "motdepasse1");
        run.Until(() => error.Text == "Ce nom d'utilisateur ou ce courriel est déjà utilisé.", "taken name refused");
        // The display name is set only for the final submission, and the home page must then show
        // it.
        Field("RDisplay").Text = "Bob Tremblay";
        Submit("bob", "bob@exemple.com", "motdepasse1", "motdepasse1");
        run.Until(() => run.One<Home>() != null, "new account signed in");
        Assert.NotNull(run.One<Label>(l => l.Text == "Bob Tremblay"));
    }

    [Fact]
    public void Forgot_password_sends_a_code_refuses_a_wrong_one_and_signs_in()
    {
        using var server = new TestServer();
        server.Register("alice");
        // Captures console output, in which the test server writes each reset code as "code="
        // followed by six digits.
        using var mail = new ConsoleCapture();
        using var run = Running.Dev(server.Url);
        run.Until(() => run.One<Button>(b => b.Text == "Mot de passe oublié ?") != null, "login page");
        run.Named<LineEdit>("UserEdit").Text = "alice";
        run.Press("Mot de passe oublié ?");
        var dialog = run.One<ForgotPasswordDialog>();
        // Fields are taken in tree order: username, code, new password and confirmation; the
        // status is the last Label in the dialog.
        var fields = dialog.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().ToList();
        Assert.Equal("alice", fields[0].Text);
        var status = dialog.FindChildren("*", "Label", true, false).OfType<Label>().Last();

        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        run.Until(() => fields[1].IsVisibleInTree(), "code step");
        // Takes the last match, so after a resend it returns the newest code.
        string Code() => System.Text.RegularExpressions.Regex.Matches(mail.Text, @"code=(\d{6})").Last().Groups[1].Value;
        var first = Code();

        // Chooses a six-digit code that cannot equal the one sent: "111111" if the real code is
        // "000000", otherwise "000000".
        fields[1].Text = first == "000000" ? "111111" : "000000";
        (fields[2].Text, fields[3].Text) = ("nouveau1mdp", "nouveau1mdp");
        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        run.Until(() => status.Text == "Code invalide ou expiré : demandez un nouveau code.", "wrong code refused");

        // The "resend" custom action asks for a new code, which must add a second code line to the
        // captured output.
        dialog.EmitSignal(AcceptDialog.SignalName.CustomAction, "resend");
        run.Until(() => status.Text.StartsWith("Nouveau code demandé"), "resent");
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(mail.Text, "code=").Count);
        // The code is typed as "123 456"-style with a space in the middle, so the dialog must
        // accept that form.
        fields[1].Text = Code()[..3] + " " + Code()[3..];
        dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        run.Until(() => run.One<Home>() != null, "signed in with the new password");
        // Confirms directly through the API that the new password now works.
        Assert.Equal(System.Net.HttpStatusCode.OK, server.Send(HttpMethod.Post, "/api/auth/login", new { usernameOrEmail = "alice", password = "nouveau1mdp" }).StatusCode);
    }

    [Fact]
    public void Session_comes_back_at_the_next_start_and_a_refused_token_is_cleared()
    {
        using var server = new TestServer();
        server.Register("alice", displayName: "Alice Roy");
        // SignIn returns the run, so it can be chained after Dev.
        using var run = Running.Dev(server.Url).SignIn("alice");
        // The session token is persisted in session.dat after sign-in.
        var token = File.ReadAllText(run.UserFile("session.dat"));
        Assert.NotEmpty(token);

        run.Restart();
        run.Until(() => run.One<Home>() != null, "session restored");
        Assert.NotNull(run.One<Label>(l => l.Text == "Alice Roy"));

        // A token the server does not know: after restart the client must empty the file and stay
        // on the login page.
        File.WriteAllText(run.UserFile("session.dat"), "jeton-refuse");
        run.Restart();
        run.Until(() => File.ReadAllText(run.UserFile("session.dat")) == "", "refused token cleared");
        Assert.NotNull(run.One<Login>());
    }

    [Fact]
    public void Logout_from_the_account_menu_returns_to_login_and_the_next_account_gets_only_its_questions()
    {
        using var server = new TestServer();
        var alice = server.Register("alice");
        server.Register("paul");
        // A built-in question from the local bank, used to check per-account overrides.
        var builtIn = new QuestionBank().BySection(SectionType.Introduction).First();
        // The first account adds a custom question and overrides the built-in question's text,
        // both with its own token.
        server.Send(HttpMethod.Post, "/api/questions", new { text = "Quels logiciels comptables maîtrisez-vous ?", section = (int)SectionType.Personnalisee }, alice);
        server.Send(HttpMethod.Put, "/api/questions/" + builtIn.Id, new { text = "Formulation d'alice", section = (int)SectionType.Introduction }, alice);
        using var run = Running.Dev(server.Url).SignIn("alice");
        var texts = () => AppState.Instance.Bank.All.Select(q => q.Text).ToList();
        run.Until(() => texts().Contains("Quels logiciels comptables maîtrisez-vous ?") && texts().Contains("Formulation d'alice"), "alice's questions");

        // Item id 2 of the account menu is logout; id 1, used in the last test, opens the password
        // change dialog.
        run.One<MenuButton>().GetPopup().EmitSignal("id_pressed", 2);
        run.Until(() => run.One<Login>() != null, "login page");
        Assert.False(run.Named<PanelContainer>("Sidebar").Visible);
        Assert.Equal("", File.ReadAllText(run.UserFile("session.dat")));

        run.SignIn("paul");
        // The second account's bank has no event to wait for, so the test advances five frames
        // before checking what must be absent.
        run.Frames(5);
        Assert.DoesNotContain("Quels logiciels comptables maîtrisez-vous ?", texts());
        // The built-in question is back under its original text for the second account.
        Assert.Contains(builtIn.Text, texts());
        Assert.DoesNotContain("Formulation d'alice", texts());
    }

    [Fact]
    public void Change_password_checks_the_form_keeps_this_session_and_closes_the_others()
    {
        using var server = new TestServer();
        // The token returned by Register belongs to a separate session from the one the client
        // opens.
        var other = server.Register("alice");
        using var run = Running.Dev(server.Url).SignIn("alice");
        run.One<MenuButton>().GetPopup().EmitSignal("id_pressed", 1);
        var dialog = run.One<ChangePasswordDialog>();
        var fields = dialog.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().ToList();
        var status = dialog.FindChildren("*", "Label", true, false).OfType<Label>().Last();
        void Submit(string current, string next, string confirm)
        {
            (fields[0].Text, fields[1].Text, fields[2].Text) = (current, next, confirm);
            dialog.GetOkButton().EmitSignal(BaseButton.SignalName.Pressed);
        }

        // The first two cases are checked locally; a wrong current password needs the server's
        // answer.
        Submit("", "nouveau1mdp", "nouveau1mdp");
        Assert.Equal("Saisissez votre mot de passe actuel.", status.Text);
        Submit("motdepasse1", "nouveau1mdp", "autre1mdp");
        Assert.Equal("Les deux mots de passe ne correspondent pas.", status.Text);
        Submit("mauvais1", "nouveau1mdp", "nouveau1mdp");
        run.Until(() => status.Text == "Mot de passe actuel incorrect.", "wrong current password");
        Submit("motdepasse1", "nouveau1mdp", "nouveau1mdp");
        run.Until(() => status.Text.StartsWith("Mot de passe changé"), "changed");

        // The change must end the other session while the client's own stored token keeps working.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, server.Send(HttpMethod.Get, "/api/auth/me", token: other).StatusCode);
        Assert.Equal(System.Net.HttpStatusCode.OK, server.Send(HttpMethod.Get, "/api/auth/me", token: File.ReadAllText(run.UserFile("session.dat"))).StatusCode);
    }
}
