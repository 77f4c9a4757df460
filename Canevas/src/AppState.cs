using Godot;
using System;
using System.Diagnostics.CodeAnalysis;
using Canevas.Core;
using Canevas.Data;
using Canevas.Ui;

public partial class AppState : Node
{
    // -------- Signaux --------
    [Signal]
    public delegate void CanvasChangedEventHandler();

    [Signal]
    public delegate void SessionChangedEventHandler();

    [Signal]
    public delegate void LoginFailedEventHandler(string message);

    [Signal]
    public delegate void BankChangedEventHandler();

    [Signal]
    public delegate void UpdateRequiredEventHandler(string message, string downloadUrl);

    // Détection du changement de thème système en mode « Système ».
    private bool _lastSystemDark;

    // -------- Session & données partagées --------
    public static AppState Instance { get; private set; }

    // _EnterTree, pas _Ready : il doit être posé avant l'autoload Locale, dont les
    // traductions s'appuient sur cette identité d'application.
    public override void _EnterTree()
    {
        Instance = this;
        try
        {
            // Fichier injecté par l'installeur ; sans lui, on présente une vraie
            // fenêtre (release) au lieu d'un crash sous l'éditeur. Le headless des
            // tests automatiques poursuit avec l'identité de développement.
            Build = BuildInfo.FromAssembly(typeof(AppState).Assembly);
        }
        catch (Exception ex)
        {
            if (DisplayServer.GetName() == "headless")
                GD.PrintErr("CANEVAS_BUILD_ERROR " + ex.Message);
            else
                OS.Alert("Cette copie de Canevas est mal configurée et ne peut pas démarrer.\n\n" + ex.Message, "Canevas");
            // Quit only takes effect at the end of the frame. The fallback identity below lets the
            // rest of _EnterTree and other autoloads run until then without a null Build.
            GetTree().Quit(1);
            Build = new BuildInfo(BuildInfo.DevVersion, BuildInfo.DevServerUrl, ReleaseChannel.Dev, "");
        }

        // When an installed copy takes over, this process still finishes its setup. IsHandingOver
        // lets other code avoid work while the quit is pending.
        if (InstalledCopyLauncher.TryHandOver(Build))
        {
            IsHandingOver = true;
            GetTree().Quit(0);
        }

        Bank = new QuestionBank();
        Canvas = new InterviewCanvas();
        DirAccess.MakeDirRecursiveAbsolute(DataDir);
        BaseUrl = LoadServerUrl();
        ThemeMode = LoadThemeMode();
        _lastSystemDark = SystemIsDark();
    }

    public static BuildInfo Build { get; private set; }

    public string BaseUrl { get; private set; }
    public QuestionBank Bank { get; private set; }
    public InterviewCanvas Canvas { get; private set; }
    public bool IsLoggedIn { get; private set; }
    public string CurrentUser { get; private set; } = "";
    public string CurrentUserId { get; private set; } = "";

    /// Accès réservé aux comptes administrateur du serveur. Lu depuis la réponse de
    /// connexion, mais chaque écran continue de faire valider l'action par le
    /// serveur — ce drapeau sert seulement à ne pas exposer à tout le monde des
    /// boutons qui auraient pour seul effet une erreur « accès refusé ».
    public bool CanEditGuides { get; private set; }

    public event Action CanEditGuidesChanged;

    public void SetCanEditGuides(bool canEdit)
    {
        if (CanEditGuides == canEdit)
            return;

        CanEditGuides = canEdit;
        CanEditGuidesChanged?.Invoke();
    }
    public string Token { get; private set; } = "";

    // -------- Mode visuel --------
    public ThemeMode ThemeMode { get; private set; }

    public event Action ThemeChanged;

    public bool IsDarkTheme => ThemePreference.IsDark(ThemeMode, SystemIsDark());

    // On ne déclenche ThemeChanged que si le thème effectif bascule réellement :
    // sans ce garde-fou, chaque passage à vide reconstruirait les écrans et
    // effacerait un champ en cours de saisie.
    public void SetThemeMode(ThemeMode mode)
    {
        if (ThemeMode == mode)
            return;

        // Capture the effective theme before changing the mode. Switching between System and the
        // mode the system already shows changes nothing visible and must not raise ThemeChanged.
        var wasDark = IsDarkTheme;
        ThemeMode = mode;

        var cfg = new ConfigFile();
        // A failed load leaves the ConfigFile empty. Saving then keeps only the theme key and
        // drops any other keys stored in the file.
        cfg.Load(PreferencesFile);
        cfg.SetValue("ui", "theme", ThemePreference.ToStored(mode));
        cfg.Save(PreferencesFile);

        if (IsDarkTheme != wasDark)
            ThemeChanged?.Invoke();
    }

    // Une préférence absente ou illisible ne doit pas empêcher l'application de démarrer.
    private static ThemeMode LoadThemeMode()
    {
        var cfg = new ConfigFile();
        if (cfg.Load(PreferencesFile) != Error.Ok)
            return ThemeMode.System;

        return ThemePreference.Parse((string)cfg.GetValue("ui", "theme", ""));
    }

    private static bool SystemIsDark()
    {
        // Pas de serveur d'affichage (tests automatiques headless) : pas de réponse à obtenir.
        if (DisplayServer.GetName() == "headless" || !DisplayServer.IsDarkModeSupported())
            return false;

        return DisplayServer.IsDarkMode();
    }

    private void OnSystemThemeChanged()
    {
        var isDark = SystemIsDark();
        // The callback can fire without any real change. The last seen value filters those calls,
        // and it is updated even outside System mode so a later switch to System compares against
        // the right state.
        if (isDark == _lastSystemDark)
            return;

        _lastSystemDark = isDark;

        // Le thème système ne concerne que le mode « Système » : sur un choix Clair
        // ou Sombre explicite, le rebasculement du système ne doit rien déclencher.
        if (ThemeMode == ThemeMode.System)
            ThemeChanged?.Invoke();
    }

    // -------- Document courant --------
    public bool HasUnsavedChanges { get; private set; }
    public int CanvasRevision { get; private set; }

    private bool _draftRestoredNotice;
    private Timer _draftTimer;
    private Timer _versionTimer;
    private const double DraftDebounceSeconds = 1.5;
    private const double VersionCheckSeconds = 1800.0; // 30 minutes

    // -------- Mise à jour obligatoire --------
    public bool IsUpdateRequired { get; private set; }
    public string RequiredVersion { get; private set; } = "";

    // Une copie installée prend le relais : ce processus doit alors quitter.
    public bool IsHandingOver { get; private set; }

    public override void _Ready()
    {
        GetWindow().Title = "Canevas" + Build.TitleSuffix;

        _draftTimer = new Timer { OneShot = true, WaitTime = DraftDebounceSeconds };
        AddChild(_draftTimer);
        _draftTimer.Timeout += SaveDraftNow;

        // Re-vérifie périodiquement la version minimale exigée par le serveur,
        // même si l'application reste ouverte longtemps.
        _versionTimer = new Timer { WaitTime = VersionCheckSeconds, Autostart = true };
        AddChild(_versionTimer);
        _versionTimer.Timeout += CheckServerVersion;

        if (DisplayServer.GetName() != "headless")
            DisplayServer.SetSystemThemeChangeCallback(Callable.From(OnSystemThemeChanged));

        SelfTest.AttachIfRequested(this);
    }

    public override void _Notification(int what)
    {
        // The draft is written both on a window close request and when the node is freed, so
        // unsaved edits survive either way out.
        if (what == NotificationWMCloseRequest || what == NotificationPredelete)
            SaveDraftNow();
    }

    // -------- Serveur (adresse modifiable) --------
    private static string DataDir => "user://" + Build.UserDataFolder;
    private static string ServerFile => DataDir + "/server.cfg";
    private static string SessionFile => DataDir + "/session.dat";
    private static string PreferencesFile => DataDir + "/preferences.cfg";

    public void SetServerUrl(string url)
    {
        // En version opérationnelle, l'adresse est liée au build :
        // le fichier server.cfg n'y est ni lu ni écrit.
        if (!Build.AllowsServerOverride)
            return;

        // Normalize falls back to the build's address when the input cannot be used. The file
        // write is skipped silently if the file cannot be opened.
        BaseUrl = ServerAddress.Normalize(url, Build.ServerUrl);
        using var f = FileAccess.Open(ServerFile, FileAccess.ModeFlags.Write);
        if (f == null) return;
        f.StoreString(BaseUrl);
    }

    // -------- Version applicative / minimum supporté --------

    private static string LoadServerUrl()
    {
        // When the override is not allowed, a leftover server.cfg is ignored entirely.
        if (!Build.AllowsServerOverride || !FileAccess.FileExists(ServerFile))
            return Build.ServerUrl;
        using var f = FileAccess.Open(ServerFile, FileAccess.ModeFlags.Read);
        return ServerAddress.Normalize(f?.GetAsText(), Build.ServerUrl);
    }

    /// <summary>
    /// Interroge le serveur ; s'il impose une version minimale plus
    /// récente que ce client, bascule en état « mise à jour requise ».
    /// </summary>
    public void CheckServerVersion()
    {
        // Once the update lock is set, further checks are pointless, since OnUpdateRequired is
        // one-way for this process.
        if (IsUpdateRequired || ApiClient.Instance == null)
            return;
        ApiClient.Instance.GetServerVersion(info =>
        {
            if (info != null && AppVersion.IsUpdateRequired(Build.Version, info.MinimumClientVersion))
                OnUpdateRequired(info);
        });
    }

    /// <summary>
    /// Declenche le verrouillage « mise à jour requise » : sauvegarde le brouillon
    /// (le travail en cours reste conserve), marque l'etat, et emet
    /// <see cref="UpdateRequired"/> pour que la vue affiche la modale.
    /// Idempotent : un second appel est sans effet.
    /// </summary>
    public void OnUpdateRequired(ServerVersionInfo info)
    {
        if (IsUpdateRequired)
            return;
        IsUpdateRequired = true;
        // Save before building the message. HasUnsavedChanges still holds afterwards, so the note
        // about kept changes matches what is on disk.
        SaveDraftNow();
        // A null info still produces the signal, using a generic message and an empty required
        // version.
        info ??= new ServerVersionInfo();
        RequiredVersion = info.MinimumClientVersion;
        // Sans version minimale connue, un message générique.
        var message = string.IsNullOrEmpty(info.MinimumClientVersion)
            ? "Une nouvelle version de Canevas doit être installée pour continuer."
            : info.UserMessage(Build.Version);
        if (HasUnsavedChanges)
            message += "\n\nVos modifications non enregistrées sont conservées sur ce poste : elles seront restaurées après la mise à jour.";
        EmitSignal(SignalName.UpdateRequired, message, info.SafeDownloadUrl);
    }

    // -------- Connexion --------
    private bool _loginInFlight;

    public void Login(string usernameOrEmail, string password)
    {
        // The flag is cleared only in OnAuthResponse, so a request that never answers blocks
        // further login and register attempts.
        if (_loginInFlight)
            return; // évite les double-soumissions répétées

        if (string.IsNullOrWhiteSpace(usernameOrEmail) || string.IsNullOrWhiteSpace(password))
        {
            EmitSignal(SignalName.LoginFailed, "Veuillez saisir un nom d'utilisateur et un mot de passe.");
            return;
        }

        var body = new Godot.Collections.Dictionary
        {
            { "usernameOrEmail", usernameOrEmail },
            { "password", password }
        };
        SendAuth("/api/auth/login", body);
    }

    public void Register(string username, string email, string password, string displayName)
    {
        if (_loginInFlight)
            return;
        var body = new Godot.Collections.Dictionary
        {
            { "username", username },
            { "email", email },
            { "password", password },
            { "displayName", displayName ?? "" }
        };
        SendAuth("/api/auth/register", body);
    }

    private void SendAuth(string path, Godot.Collections.Dictionary payload)
    {
        _loginInFlight = true;
        // The auth request is sent with its two boolean options set to false and true. Any
        // failure, including code below zero for no connection, comes back through OnAuthResponse.
        ApiClient.Instance.Send(HttpClient.Method.Post, path, Json.Stringify(payload),
            OnAuthResponse, false, true);
    }

    private void OnAuthResponse(long code, string text)
    {
        _loginInFlight = false;
        if (code < 0)
        {
            EmitSignal(SignalName.LoginFailed, Build.AllowsServerOverride
                ? $"Serveur injoignable. Vérifiez que l'API est démarrée ({BaseUrl})."
                : "Serveur injoignable. Vérifiez votre connexion Internet, puis réessayez.");
            return;
        }
        // A 200 response without a token falls through to the generic invalid-credentials message.
        if (code == 200 && StartSession(text))
            return;
        EmitSignal(SignalName.LoginFailed, ApiClient.MessageFrom(text, "Identifiants invalides."));
    }

    /// <summary>
    /// Installe une session à partir d'une réponse d'authentification réussie.
    /// Extrait pour être testable sans toucher au réseau ni à l'arbre de scène.
    /// </summary>
    public bool StartSession(string loginResponseJson)
    {
        var dict = ParseObject(loginResponseJson);
        if (dict == null || !dict.ContainsKey("token")) return false;
        Token = dict["token"].AsString();
        if (dict.ContainsKey("user"))
            ApplyUser(dict["user"].AsGodotDictionary());
        IsLoggedIn = true;
        SaveStoredToken(Token);
        // The token is stored before OnLoggedIn so that the bank and category requests it starts
        // are authenticated.
        OnLoggedIn();
        return true;
    }

    /// <summary>
    /// Remplace un jeton expiré sans recharger les données déjà en mémoire. Le
    /// brouillon, la banque et l'écran courant restent intacts.
    /// </summary>
    public bool RenewSession(string loginResponseJson)
    {
        var dict = ParseObject(loginResponseJson);
        if (dict == null || !dict.ContainsKey("token")) return false;

        // User, canvas, bank and draft state are left untouched. Only the token and its stored
        // copy change.
        Token = dict["token"].AsString();
        SaveStoredToken(Token);
        return true;
    }

    private static Godot.Collections.Dictionary ParseObject(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        var data = Json.ParseString(json);
        // Any JSON value other than an object, such as an array, a number or a parse failure,
        // counts as an invalid response.
        return data.VariantType == Variant.Type.Dictionary
            ? data.AsGodotDictionary()
            : null;
    }

    private void OnLoggedIn()
    {
        // The draft is restored before SessionChanged so screens built for the new session already
        // see the restored canvas.
        RestoreDraft();
        EmitSignal(SignalName.SessionChanged);
        LoadCustomQuestionsFromServer();
        LoadCompetenceCategoriesFromServer();
    }

    public void Logout()
    {
        // Save while CurrentUserId is still set, because the draft file name depends on it. After
        // the reset below, no draft can be written.
        SaveDraftNow();
        IsLoggedIn = false;
        CurrentUser = "";
        CurrentUserId = "";
        CanEditGuides = false;
        Token = "";
        Canvas = new InterviewCanvas();
        CurrentCanvasId = "";
        HasUnsavedChanges = false;
        // The bank goes back to the referential's questions and default categories so the next
        // account does not see the previous one's questions, wordings or categories.
        Bank = new QuestionBank();
        ClearStoredToken();
        EmitSignal(SignalName.SessionChanged);
    }

    private void ApplyUser(Godot.Collections.Dictionary dict)
    {
        var dn = "";
        if (dict.ContainsKey("displayName")) dn = dict["displayName"].AsString();
        if (string.IsNullOrEmpty(dn) && dict.ContainsKey("username")) dn = dict["username"].AsString();
        // The name falls back from displayName to username to a fixed label, so CurrentUser is
        // never empty while logged in.
        CurrentUser = string.IsNullOrEmpty(dn) ? "utilisateur" : dn;
        CurrentUserId = dict.ContainsKey("id") ? dict["id"].AsString() : "";
        CanEditGuides = dict.ContainsKey("canEditGuides") && dict["canEditGuides"].AsBool();
    }

    /// <summary>Restaure le jeton sauvegardé (au démarrage) en le vérifiant auprès du serveur.</summary>
    public void TryRestoreSession()
    {
        if (IsLoggedIn || ApiClient.Instance == null) return;
        var t = LoadStoredToken();
        if (string.IsNullOrEmpty(t)) return;
        // The token is set before the check so the Me request is authenticated. On a code other
        // than 200 or 401, such as an unreachable server, it is kept and the stored file is not
        // cleared.
        Token = t;
        ApiClient.Instance.Me((code, dict) =>
        {
            if (code == 200)
            {
                ApplyUser(dict);
                IsLoggedIn = true;
                OnLoggedIn();
            }
            else if (code == 401)
            {
                Token = "";
                ClearStoredToken();
            }
        });
    }

    private static void SaveStoredToken(string token)
    {
        using var f = FileAccess.Open(SessionFile, FileAccess.ModeFlags.Write);
        if (f == null) return;
        f.StoreString(token ?? "");
    }

    private static string LoadStoredToken()
    {
        if (!FileAccess.FileExists(SessionFile)) return "";
        using var f = FileAccess.Open(SessionFile, FileAccess.ModeFlags.Read);
        return f?.GetAsText().Trim() ?? "";
    }

    /// <summary>
    /// Clearing writes an empty file rather than deleting it. LoadStoredToken treats empty as no
    /// session.
    /// </summary>
    private static void ClearStoredToken() => SaveStoredToken("");

    /// <summary>
    /// Null means no user is known yet. Every draft operation returns early in that case.
    /// </summary>
    private string DraftFile => string.IsNullOrEmpty(CurrentUserId)
        ? null
        : DataDir + "/" + CanvasDraft.FileNameFor(CurrentUserId);

    public void SaveDraftNow()
    {
        // Stop the debounce timer first so a pending timeout cannot write the same draft again
        // after an immediate save or a close.
        _draftTimer?.Stop();
        // A draft is never written with nothing unsaved, nor before a user id is known, because
        // the file name is derived from that id.
        if (!HasUnsavedChanges || DraftFile == null)
            return;

        var draft = CanvasDraft.Capture(CurrentUserId, CurrentCanvasId, Canvas, DateTime.UtcNow);
        using var f = FileAccess.Open(DraftFile, FileAccess.ModeFlags.Write);
        if (f == null) return;
        f.StoreString(draft.ToJson());
    }

    private void DeleteDraft()
    {
        _draftTimer?.Stop();
        if (DraftFile != null && FileAccess.FileExists(DraftFile))
            DirAccess.RemoveAbsolute(DraftFile);
    }

    private void RestoreDraft()
    {
        if (DraftFile == null || !FileAccess.FileExists(DraftFile)) return;

        CanvasDraft draft;
        using (var f = FileAccess.Open(DraftFile, FileAccess.ModeFlags.Read))
            draft = CanvasDraft.FromJson(f?.GetAsText());

        // A draft that cannot be read or that belongs to another account is removed. This keeps it
        // from being offered again at every login.
        if (draft == null || !draft.BelongsTo(CurrentUserId))
        {
            DeleteDraft();
            return;
        }

        ApplyCanvas(draft.Canvas(), draft.CanvasId);
        // A restored draft stays unsaved until the user saves, so it is neither lost nor deleted
        // by a later MarkCanvasSaved.
        HasUnsavedChanges = true;
        _draftRestoredNotice = true;
        EmitSignal(SignalName.CanvasChanged);
    }

    /// <summary>Retire l'avertissement ponctuel, sans conserver l'information entre sessions.</summary>
    public bool ConsumeDraftRestoredNotice()
    {
        var wasRestored = _draftRestoredNotice;
        _draftRestoredNotice = false;
        return wasRestored;
    }

    public void NotifyCanvasChanged()
    {
        // The revision only ever increases. MarkCanvasSaved compares it with the revision a save
        // was started at, so every edit path has to come through here.
        CanvasRevision++;
        HasUnsavedChanges = true;
        _draftTimer?.Start();
        EmitSignal(SignalName.CanvasChanged);
    }

    /// <summary>
    /// Met à jour l'identité serveur sans supprimer pendant l'enregistrement : si l'utilisateur
    /// a modifié le canevas entretemps, le brouillon est conservé pour la requête suivante.
    /// </summary>
    public void MarkCanvasSaved(string canvasId, int savedRevision)
    {
        if (!string.IsNullOrEmpty(canvasId))
            CurrentCanvasId = canvasId;

        // The save request carried the revision it was sent with. If the user edited the canvas
        // while that request was in flight, the counter has moved on, so the draft is rewritten
        // and kept instead of deleted. For example, a save sent at revision 4 and answered at
        // revision 6 leaves HasUnsavedChanges true.
        if (savedRevision != CanvasRevision)
        {
            SaveDraftNow();
            return;
        }

        HasUnsavedChanges = false;
        DeleteDraft();
    }

    /// <summary>Rend un identifiant inutilisable si une sauvegarde tardive reçoit 404.</summary>
    public void ForgetCanvasId(string canvasId)
    {
        // Only the id that got the 404 is cleared. If another document has been loaded since, the
        // late answer is ignored.
        if (string.IsNullOrEmpty(canvasId) || CurrentCanvasId != canvasId)
            return;

        CurrentCanvasId = "";
        // With the id gone, the document counts as unsaved again so the next save creates it anew.
        NotifyCanvasChanged();
    }

    // -------- Actions canvas / banque --------
    public void ToggleQuestion(Question q)
    {
        Canvas.Toggle(q);
        NotifyCanvasChanged();
    }

    public void AddCustomQuestion(Question q)
    {
        Bank.Add(q);
        Canvas.Add(q);
        NotifyCanvasChanged();
    }

    // Mise à jour locale d'une question, dans la banque et dans le canevas.
    public void UpdateQuestionLocal(string id, string text, SectionType section, CompetenceType comp, string compName, string family)
    {
        void Apply(Question q)
        {
            q.Text = text; q.Section = section; q.Competence = comp; q.CompetenceName = compName; q.Family = family;
        }
        // The same question can exist as separate objects in the bank and in the canvas, so both
        // are updated by id. This path does not mark the canvas unsaved.
        foreach (var q in Bank.All) if (q.Id == id) Apply(q);
        foreach (var q in Canvas.SelectedQuestions) if (q.Id == id) Apply(q);
        EmitSignal(SignalName.BankChanged);
        EmitSignal(SignalName.CanvasChanged);
    }

    public void RemoveQuestionLocal(Question q)
    {
        Bank.Remove(q);
        Canvas.Remove(q);
        EmitSignal(SignalName.CanvasChanged);
        EmitSignal(SignalName.BankChanged);
    }

    /// <summary>
    /// Charge les questions personnalisées depuis le serveur et les fusionne
    /// dans la banque par identifiant.
    /// </summary>
    public void LoadCustomQuestionsFromServer()
    {
        if (!IsLoggedIn || ApiClient.Instance == null) return;
        ApiClient.Instance.ListQuestions((ok, items) =>
        {
            if (!ok) return;
            foreach (var it in items)
            {
                var d = it.AsGodotDictionary();
                // Items without an id are skipped. Missing fields fall back to an empty text and
                // the default section and competence.
                if (d.ContainsKey("id"))
                {
                    Bank.Upsert(
                        d["id"].AsString(),
                        d.ContainsKey("text") ? d["text"].AsString() : "",
                        d.ContainsKey("section") ? (SectionType)d["section"].AsInt64() : SectionType.Competence,
                        d.ContainsKey("competence") ? (CompetenceType)d["competence"].AsInt64() : CompetenceType.SavoirFaire,
                        d.ContainsKey("competenceName") ? d["competenceName"].AsString() : "",
                        d.ContainsKey("family") ? d["family"].AsString() : "");
                }
            }
            EmitSignal(SignalName.BankChanged);
        });
    }

    /// <summary>
    /// Charge les catégories métier administrées sur le serveur.
    /// </summary>
    public void LoadCompetenceCategoriesFromServer()
    {
        if (!IsLoggedIn || ApiClient.Instance == null) return;
        ApiClient.Instance.GetCompetenceCategories((ok, json) =>
        {
            if (!ok) return;
            Bank.Categories = JobCategorySettings.FromJson(json);
            EmitSignal(SignalName.BankChanged);
        });
    }

    public void ResetCanvas()
    {
        Canvas = new InterviewCanvas();
        CurrentCanvasId = "";
        HasUnsavedChanges = false;
        // Dropping the document also drops its draft, so a reset is not undone at the next login.
        DeleteDraft();
        EmitSignal(SignalName.CanvasChanged);
    }

    // -------- Identité serveur du document --------
    public string CurrentCanvasId { get; private set; } = "";

    /// <summary>Copie les réponses vers un nouveau document, sans lui donner l'identifiant du dossier d'origine.</summary>
    public void StartNewCandidate()
    {
        // The copy has no server id, so the next save creates a new document instead of
        // overwriting the original record.
        Canvas = Canvas.CopyForNewCandidate();
        CurrentCanvasId = "";
        NotifyCanvasChanged();
    }

    /// <summary>
    /// Charge un document final depuis le fichier courant ou une importation locale et
    /// enregistre son identité serveur. L'identifiant est vide pour une importation hors ligne ;
    /// un « Enregistrer » restera alors possible après la reconnexion.
    /// </summary>
    public void ReplaceCanvas(InterviewCanvas canvas, string canvasId)
    {
        ApplyCanvas(canvas, canvasId);
        HasUnsavedChanges = false;
        DeleteDraft();
        EmitSignal(SignalName.CanvasChanged);
    }

    private void ApplyCanvas(InterviewCanvas canvas, string canvasId)
    {
        // Null becomes an empty canvas and a null id becomes empty, so callers never see null
        // here.
        Canvas = canvas ?? new InterviewCanvas();
        CurrentCanvasId = canvasId ?? "";
        // Réintègre les questions custom dans la banque en mémoire.
        foreach (var q in Canvas.SelectedQuestions)
            if (q.IsCustom) Bank.Add(q);
    }
}
