/*
 * Builds and runs a Godot login screen. _Ready looks up the scene's nodes and adapts them to the
 * build's channel and server-override setting. It also inserts extra controls into the form, fills
 * the brand side panel and wires the input events. Login and registration requests go to
 * AppState.Instance, and its LoginFailed and SessionChanged events come back here to clear the
 * busy state and show errors; _ExitTree removes these subscriptions. Server reachability is
 * checked through ApiClient.Instance.Health at start, after ApplyServer and after each failed
 * login, and the result is written into the footer status label.
 */
using System;
using Godot;
using Canevas.Core;
using Canevas.Ui;

/// <summary>
/// Écran de connexion et d'inscription.
/// </summary>
public partial class Login : Control
{
    LineEdit _user;
    LineEdit _pass;
    LineEdit _server;
    Label _error;
    Label _serverStatus;
    Button _loginBtn;
    AcceptDialog _registerDialog;
    /// <summary>
    /// Shows both the local validation messages of the registration form and the messages that
    /// OnLoginFailed routes here while the dialog is visible.
    /// </summary>
    Label _registerError;

    public override void _Ready()
    {
        _user = GetNode<LineEdit>("Split/Center/Card/Margin/VBox/UserEdit");
        _pass = GetNode<LineEdit>("Split/Center/Card/Margin/VBox/PassEdit");
        _server = GetNode<LineEdit>("Split/Center/Card/Margin/VBox/ServerEdit");
        _error = GetNode<Label>("Split/Center/Card/Margin/VBox/ErrorLabel");
        _serverStatus = GetNode<Label>("Split/Center/Card/Margin/VBox/ServerStatus");
        _loginBtn = GetNode<Button>("Split/Center/Card/Margin/VBox/LoginBtn");
        _registerDialog = GetNode<AcceptDialog>("RegisterDialog");
        _registerError = GetNode<Label>("RegisterDialog/Form/RError");

        _error.Visible = false;
        _error.AddThemeColorOverride("font_color", ThemeFactory.Danger);
        _error.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _registerError.AddThemeColorOverride("font_color", ThemeFactory.Danger);
        // When the build disallows overrides, the server field is hidden but still filled with
        // BaseUrl, so OnLogin passes the current BaseUrl back to SetServerUrl unchanged.
        bool serverConfigVisible = AppState.Build.AllowsServerOverride;
        _server.Visible = serverConfigVisible;
        GetNode<Label>("Split/Center/Card/Margin/VBox/ServerLabel").Visible = serverConfigVisible;
        _server.Text = AppState.Instance.BaseUrl;
        if (serverConfigVisible)
        {
            // Pressing Enter and leaving the field both apply the URL, so tabbing out of the
            // server field also triggers a new health check.
            _server.TextSubmitted += _ => ApplyServer();
            _server.FocusExited += ApplyServer;
        }
        if (AppState.Build.Channel == ReleaseChannel.Staging)
        {
            Label subtitle = GetNode<Label>("Split/Center/Card/Margin/VBox/Subtitle");
            subtitle.Text = "ENVIRONNEMENT DE TEST — données fictives";
            subtitle.AddThemeColorOverride("font_color", ThemeFactory.Warning);
            subtitle.AddThemeFontOverride("font", ThemeFactory.Semibold);
        }
        else if (AppState.Build.Channel == ReleaseChannel.Preview)
        {
            Label subtitle = GetNode<Label>("Split/Center/Card/Margin/VBox/Subtitle");
            subtitle.Text = $"APERÇU {AppState.Build.Label} — copie des données du TEST ; mêmes identifiants que le TEST";
            subtitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            subtitle.AddThemeColorOverride("font_color", ThemeFactory.AccentText);
            subtitle.AddThemeFontOverride("font", ThemeFactory.Semibold);
        }

        // La segmentation du formulaire impose les gestes : lien sous le mot de passe, bouton
        // primaire seul au bas, lien d'inscription séparé par un « ou ».
        VBoxContainer form = GetNode<VBoxContainer>("Split/Center/Card/Margin/VBox");
        var forgot = new Button
        {
            Text = "Mot de passe oublié ?",
            ThemeTypeVariation = "GhostButton",
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        forgot.AddThemeColorOverride("font_color", ThemeFactory.AccentText);
        forgot.AddThemeColorOverride("font_hover_color", ThemeFactory.AccentText);
        forgot.AddThemeFontSizeOverride("font_size", 13);
        // AddChild appends the button at the end of the form; MoveChild can only reorder a node
        // that is already a child. For example, with PassEdit at index 3, the button moves to 4
        // and the later nodes shift down by one.
        form.AddChild(forgot); // index : après PassEdit
        form.MoveChild(forgot, _pass.GetIndex() + 1);
        // Passes whatever is currently typed in the username field, which may be empty.
        forgot.Pressed += () => ForgotPasswordDialog.Open(this, _user.Text);

        HBoxContainer orDivider = UiKit.OrDivider("ou");
        form.AddChild(orDivider); // puis après LoginBtn
        // _loginBtn.GetIndex() is read after the forgot button was inserted above it, so the
        // divider still lands directly below the login button.
        form.MoveChild(orDivider, _loginBtn.GetIndex() + 1);

        // Version + connexion serveur au bas de la carte, sur une ligne : elles servent au
        // diagnostic (« j'ai re-téléchargé »), pas à la connexion.
        var versionInfo = new Label
        {
            Text = "Version " + AppState.Build.Version,
            ThemeTypeVariation = "CaptionLabel",
            HorizontalAlignment = HorizontalAlignment.Right,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        var footerRow = new HBoxContainer();
        // The separator and footer row are appended after the reordering above, so they stay at
        // the very bottom of the form.
        form.AddChild(new HSeparator());
        form.AddChild(footerRow);
        // The status label is moved out of its scene position into the footer row. It stays on one
        // line and expands so that the right-aligned version label is pushed to the far edge.
        _serverStatus.Reparent(footerRow);
        _serverStatus.AutowrapMode = TextServer.AutowrapMode.Off;
        _serverStatus.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        footerRow.AddChild(versionInfo);

        BuildBrand(GetNode<PanelContainer>("Split/Brand"));

        _loginBtn.Pressed += OnLogin;
        _pass.TextSubmitted += _ => OnLogin();
        _user.TextSubmitted += _ => _pass.GrabFocus();
        GetNode<Button>("Split/Center/Card/Margin/VBox/RegisterBtn").Pressed += OnOpenRegister;
        _registerDialog.Confirmed += OnRegisterConfirm;

        // These handlers are attached to a long-lived singleton; they must be detached in
        // _ExitTree, or the singleton would keep calling into a freed node.
        AppState.Instance.LoginFailed += OnLoginFailed;
        AppState.Instance.SessionChanged += OnSessionChanged;
        _user.GrabFocus();
        // Runs last, after the status label has been reparented into the footer.
        CheckServer();
    }

    // --- Panneau de marque (sidebar primaire : logo + points forts) ---

    static void BuildBrand(PanelContainer panel)
    {
        var style = ThemeFactory.Flat(ThemeFactory.SidebarBg, ThemeFactory.SidebarBorder, 0, 0, 48, 48);
        // The right border line only shows in the dark theme; in the light theme its width is
        // zero.
        style.BorderWidthRight = ThemeFactory.IsDark ? 1 : 0;
        panel.AddThemeStyleboxOverride("panel", style);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 14);
        panel.AddChild(box);

        var mark = new PanelContainer
        {
            CustomMinimumSize = new Vector2(52, 52),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        // La marque change de registre : accent lumineux sur nuit, pastille blanche sur la
        // sidebar marine du jour.
        var markColor = ThemeFactory.IsDark ? ThemeFactory.AccentText : ThemeFactory.White;
        // The same colour is used for fill and border, so the badge reads as a solid square.
        mark.AddThemeStyleboxOverride("panel", ThemeFactory.Flat(markColor, markColor, 13));
        var letter = new Label
        {
            Text = "C",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        letter.AddThemeFontOverride("font", ThemeFactory.Bold);
        letter.AddThemeFontSizeOverride("font_size", 27);
        letter.AddThemeColorOverride("font_color",
            ThemeFactory.IsDark ? ThemeFactory.OnAccent : ThemeFactory.SidebarBg);
        mark.AddChild(letter);
        box.AddChild(mark);

        var title = new Label { Text = "Canevas" };
        title.AddThemeFontOverride("font", ThemeFactory.Semibold);
        title.AddThemeFontSizeOverride("font_size", 34);
        title.AddThemeColorOverride("font_color", ThemeFactory.SidebarActiveText);
        box.AddChild(title);

        var tagline = new Label
        {
            Text = "La plateforme RH pour des entrevues structurées, équitables et bien documentées.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(300, 0),
        };
        tagline.AddThemeFontSizeOverride("font_size", 17);
        tagline.AddThemeColorOverride("font_color", ThemeFactory.SidebarText);
        box.AddChild(tagline);

        // A fixed 18-pixel gap separates the tagline from the feature list.
        box.AddChild(new Control { CustomMinimumSize = new Vector2(0, 18) });
        (string Icon, string Text)[] points =
        {
            (Icons.Canvas, "Canevas d'entrevue par compétences"),
            (Icons.Check, "Grille d'évaluation et comparaison des candidats"),
            (Icons.Guides, "Guides et bonnes pratiques RH"),
            (Icons.Export, "Export Word prêt à imprimer"),
        };
        // Each (icon, text) pair becomes one row with a sidebar-coloured icon badge followed by
        // its label.
        foreach ((string icon, string text) in points)
        {
            // Pastille de sidebar (son propre fond sombre). Les rangées du panneau ne sont pas
            // dans une carte : -Soft y serait invisible.
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 12);
            row.AddChild(UiKit.IconBadge(icon, 32,
                ThemeFactory.SidebarActive, ThemeFactory.SidebarActiveText));
            var line = new Label
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            line.AddThemeColorOverride("font_color", ThemeFactory.SidebarText);
            row.AddChild(line);
            box.AddChild(row);
        }

        // This expanding spacer takes up the free height, pushing the channel badge and the
        // footnote to the bottom of the panel.
        box.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        // Pastille teintée selon le canal de publication (aperçu ou test).
        if (AppState.Build.Badge.Length > 0)
        {
            Color channelColor = AppState.Build.Channel == ReleaseChannel.Preview
                ? ThemeFactory.ChannelPreview
                : ThemeFactory.ChannelStaging;
            box.AddChild(ThemeFactory.Pill(AppState.Build.Badge,
                channelColor, ThemeFactory.White, 12));
        }

        var footnote = new Label
        {
            Text = Icons.Lock + "  Accès sécurisé : la plateforme contient des données privées aux entreprises.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        footnote.AddThemeFontSizeOverride("font_size", 12);
        footnote.AddThemeColorOverride("font_color", ThemeFactory.SidebarMuted);
        box.AddChild(footnote);
    }

    public override void _ExitTree()
    {
        // Unsubscribing is skipped when AppState.Instance is null.
        if (AppState.Instance is not null)
        {
            AppState.Instance.LoginFailed -= OnLoginFailed;
            AppState.Instance.SessionChanged -= OnSessionChanged;
        }
    }

    void CheckServer()
    {
        // The neutral text and the removed colour override show the check is pending until the
        // asynchronous answer arrives.
        _serverStatus.Text = "Vérification du serveur…";
        _serverStatus.RemoveThemeColorOverride("font_color");
        ApiClient.Instance.Health(online =>
        {
            // The callback runs later, and this node may have been freed by then; touching its
            // labels would then fail.
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            if (online)
            {
                _serverStatus.Text = "● Serveur en ligne";
                _serverStatus.AddThemeColorOverride("font_color", ThemeFactory.Success);
            }
            else
            {
                // The offline hint depends on the build: builds that allow a server override point
                // to starting the local API, and the others point to the user's connection.
                _serverStatus.Text = AppState.Build.AllowsServerOverride
                    ? "● Serveur hors ligne — démarrez l'API (voir .NetRestBackend)."
                    : "● Serveur injoignable — vérifiez votre connexion Internet.";
                _serverStatus.AddThemeColorOverride("font_color", ThemeFactory.Danger);
            }
        });
    }

    void ApplyServer()
    {
        // Reading BaseUrl back makes the field show the value AppState kept rather than the raw
        // input, then the new address is checked.
        AppState.Instance.SetServerUrl(_server.Text);
        _server.Text = AppState.Instance.BaseUrl;
        CheckServer();
    }

    void OnLogin()
    {
        _error.Visible = false;
        // Restores the same error styling set in _Ready before each attempt.
        _error.AddThemeColorOverride("font_color", ThemeFactory.Danger);
        _error.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _registerError.AddThemeColorOverride("font_color", ThemeFactory.Danger);
        // The URL is taken from the field even when it is hidden, where it holds BaseUrl.
        AppState.Instance.SetServerUrl(_server.Text);
        // The button stays disabled until LoginFailed or SessionChanged calls SetBusy(false);
        // Login itself returns no result here.
        SetBusy(true);
        AppState.Instance.Login(_user.Text, _pass.Text);
    }

    void OnOpenRegister()
    {
        // Each opening starts from an empty form, so values from an earlier attempt never
        // reappear.
        _registerError.Text = "";
        GetNode<LineEdit>("RegisterDialog/Form/RUser").Text = "";
        GetNode<LineEdit>("RegisterDialog/Form/REmail").Text = "";
        GetNode<LineEdit>("RegisterDialog/Form/RDisplay").Text = "";
        GetNode<LineEdit>("RegisterDialog/Form/RPass").Text = "";
        GetNode<LineEdit>("RegisterDialog/Form/RPass2").Text = "";
        _registerDialog.PopupCentered();
    }

    void OnRegisterConfirm()
    {
        // Username, email and display name are trimmed, but the two passwords are not, so spaces
        // in a password count.
        string user = GetNode<LineEdit>("RegisterDialog/Form/RUser").Text.Trim();
        string email = GetNode<LineEdit>("RegisterDialog/Form/REmail").Text.Trim();
        string display = GetNode<LineEdit>("RegisterDialog/Form/RDisplay").Text.Trim();
        string pass = GetNode<LineEdit>("RegisterDialog/Form/RPass").Text;
        string pass2 = GetNode<LineEdit>("RegisterDialog/Form/RPass2").Text;

        // Checks run in order: required fields, then email shape, then password policy, and the
        // first failure is shown before returning. The display name is optional.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(pass))
        {
            _registerError.Text = "Nom d'utilisateur, courriel et mot de passe sont requis.";
            return;
        }
        if (!PasswordRules.IsPlausibleEmail(email))
        {
            _registerError.Text = "Adresse courriel invalide : elle servira à récupérer votre compte si vous oubliez votre mot de passe.";
            return;
        }
        // Validate returns null when both passwords are acceptable; otherwise it returns the
        // message to display.
        string policy = PasswordRules.Validate(pass, pass2);
        if (policy is not null)
        {
            _registerError.Text = policy;
            return;
        }
        // This text stays until an event reports back. No result is returned from Register here.
        _registerError.Text = "Création du compte…";
        AppState.Instance.Register(user, email, pass, display);
    }

    void OnLoginFailed(string message)
    {
        SetBusy(false);
        // The message goes to whichever form the user is looking at: the registration dialog if it
        // is still open, otherwise the main error label.
        if (_registerDialog.Visible)
        {
            _registerError.Text = message;
        }
        else
        {
            _error.Text = message;
            _error.Visible = true;
        }
        CheckServer(); // un refus peut aussi signifier injoignable
    }

    void OnSessionChanged()
    {
        // Only the busy state is cleared here; nothing on this screen reacts further to the new
        // session.
        SetBusy(false);
    }

    void SetBusy(bool busy)
    {
        // Disabling the button while busy stops a second submission by click. Enter in the
        // password field still calls OnLogin, because it is not guarded by this flag.
        _loginBtn.Disabled = busy;
        _loginBtn.Text = busy ? "Connexion…" : "Se connecter";
    }
}
