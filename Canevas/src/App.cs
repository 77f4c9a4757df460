/*
 * Runs the application shell: it keeps a sidebar and a content area in step with the shared
 * AppState, and can swap both for a blocking update screen. On ready it registers itself as the
 * static instance and applies the theme. It restyles dialog OK buttons as they enter the tree,
 * then subscribes to session, update, guide-rights and theme events, and shows the first page.
 * Navigate is the single path for changing pages: it records the scene path, empties the content
 * area, loads and instantiates the scene, then rebuilds the sidebar so the highlighted item
 * matches. A theme change rebuilds the sidebar and re-creates either the current page or the
 * update overlay. While an update is required, navigation and session changes are ignored until
 * the overlay's own buttons act.
 */
using System.Linq;
using Canevas.Core;
using Canevas.Ui;
using Godot;

/// <summary>
/// Application shell: a fixed sidebar plus a content area showing the current page.
/// </summary>
public partial class App : Control
{
    /// <summary>
    /// Scene resource paths. Navigate compares against LoginScene to drop the page padding, and
    /// NavItems maps the other four to sidebar buttons.
    /// </summary>
    public const string LoginScene = "res://Scenes/Login.tscn";
    public const string HomeScene = "res://Scenes/Home.tscn";
    public const string ConseilsScene = "res://Scenes/Conseils.tscn";
    public const string CanevasScene = "res://Scenes/Canevas.tscn";
    public const string PlanificationScene = "res://Scenes/Planification.tscn";

    /// <summary>
    /// Popup ids are ThemeItemBase plus the mode's integer value, so a mode with value 1 gets id
    /// 101. The IdPressed handler relies on ids of 100 and up being theme items, clear of
    /// PasswordItem (1) and LogoutItem (2).
    /// </summary>
    private const int ThemeItemBase = 100;          // radio items keep a value in a range clear of the others
    private const int PasswordItem = 1;
    private const int LogoutItem = 2;

    /// <summary>
    /// Assigned in _Ready, so it holds whichever App was readied last.
    /// </summary>
    public static App Instance { get; private set; }

    private MarginContainer _content;
    private PanelContainer _sidebar;
    /// <summary>
    /// Path last passed to Navigate, or null before the first call. NavButton reads it to mark the
    /// active item, and OnThemeChanged reads it to reopen the same page.
    /// </summary>
    private string _currentScene;
    /// <summary>
    /// Set by ShowUpdateRequired so a theme change can free the old overlay before building a new
    /// one.
    /// </summary>
    private Control _updateOverlay;
    /// <summary>
    /// The last message and URL given to OnUpdateRequired, replayed by OnThemeChanged when it
    /// rebuilds the overlay in the new colours.
    /// </summary>
    private string _lastUpdateMessage = "";
    private string _lastUpdateUrl = "";

    public override void _Ready()
    {
        Instance = this;

        // Minimum window size of 1024 by 640 pixels.
        DisplayServer.WindowSetMinSize(new Vector2I(1024, 640));
        _content = GetNode<MarginContainer>("Main/Content");
        _sidebar = GetNode<PanelContainer>("Main/Sidebar");

        // Runs before any subscription and before the first Navigate, so this first sidebar build
        // has no active item.
        ApplyTheme();

        // Dialogs (other than file dialogs) show their OK button as the primary action.
        // Dialogs open as children of the root window, after this handler is registered.
        GetTree().NodeAdded += (node) =>
        {
            // FileDialog derives from AcceptDialog through ConfirmationDialog, so it must be
            // excluded explicitly or its OK button would be restyled too.
            if (node is AcceptDialog dialog and not FileDialog)
            {
                dialog.GetOkButton().ThemeTypeVariation = "PrimaryButton";
            }
        };

        // A handing-over (updated) instance is about to be replaced: it must not subscribe,
        // check the server, or try to restore the session.
        if (AppState.Instance.IsHandingOver)
        {
            // Returns after the theme and dialog hook are set up but before subscribing. _ExitTree
            // checks the same flag, so subscriptions and unsubscriptions stay paired.
            return;
        }

        // These four subscriptions are undone one for one in _ExitTree.
        AppState.Instance.SessionChanged += OnSessionChanged;
        AppState.Instance.UpdateRequired += OnUpdateRequired;
        AppState.Instance.CanEditGuidesChanged += BuildSidebar;
        AppState.Instance.ThemeChanged += OnThemeChanged;

        // Called directly so the content area shows Login or Home before any event arrives. The
        // subscriptions above already exist, so any SessionChanged or UpdateRequired raised by the
        // next two calls reaches this instance.
        OnSessionChanged();
        AppState.Instance.CheckServerVersion();
        AppState.Instance.TryRestoreSession();
    }

    public override void _ExitTree()
    {
        // Skips cleanup when AppState is already gone, or when this instance took the early return
        // in _Ready and never subscribed.
        if (AppState.Instance == null || AppState.Instance.IsHandingOver)
        {
            return;
        }
        AppState.Instance.SessionChanged -= OnSessionChanged;
        AppState.Instance.UpdateRequired -= OnUpdateRequired;
        AppState.Instance.CanEditGuidesChanged -= BuildSidebar;
        AppState.Instance.ThemeChanged -= OnThemeChanged;
    }

    /// <summary>Builds the palette from the current preference and applies it app-wide.</summary>
    private void ApplyTheme()
    {
        // The order matters: the palette is chosen first, then the theme is built from it and set
        // on the root so every control inherits it. The clear colour is matched to the page
        // colour. The sidebar is rebuilt last because its styleboxes read ThemeFactory colours
        // directly.
        ThemeFactory.Use(Palette.For(AppState.Instance.IsDarkTheme));
        GetTree().Root.Theme = ThemeFactory.Build();
        Godot.RenderingServer.SetDefaultClearColor(ThemeFactory.Page);
        BuildSidebar();
    }

    private void OnThemeChanged()
    {
        // The update overlay takes precedence over the page. Navigate returns early while an
        // update is required, so the overlay has to be freed and rebuilt here, from the stored
        // message and URL.
        ApplyTheme();
        // Styleboxes are captured at creation, so re-create the live screen to repaint it.
        if (AppState.Instance.IsUpdateRequired)
        {
            _updateOverlay?.QueueFree();
            _updateOverlay = null;
            ShowUpdateRequired(_lastUpdateMessage, _lastUpdateUrl);
        }
        else if (_currentScene != null)
        {
            // Navigating to the same path instantiates the page again and rebuilds the sidebar in
            // the new colours.
            Navigate(_currentScene);
        }
    }

    /// <summary>
    /// Array order is sidebar order. LoginScene has no entry, so no item is highlighted on the
    /// login page.
    /// </summary>
    private static readonly (string Scene, string Icon, string Text)[] NavItems =
    {
        (HomeScene, Icons.Home, "Accueil"),
        (ConseilsScene, Icons.Guides, "Conseils et astuces"),
        (CanevasScene, Icons.Canvas, "Canevas d'entrevue"),
        (PlanificationScene, Icons.People, "Main-d'œuvre"),
    };

    /// <summary>
    /// Builds the sidebar: brand, navigation, user, and version footer. Icons are Segoe Fluent
    /// / Segoe MDL2 glyphs.
    /// </summary>
    private void BuildSidebar()
    {
        // RemoveChild detaches each child at once, so only the rebuilt children below are laid
        // out. QueueFree alone would leave the old ones in the tree until the frame ends.
        foreach (var child in _sidebar.GetChildren())
        {
            _sidebar.RemoveChild(child);
            child.QueueFree();
        }

        var sidebarBg = ThemeFactory.Flat(ThemeFactory.SidebarBg, ThemeFactory.SidebarBorder, 0, 0, 14, 18);
        // The right border is drawn only in the dark theme.
        sidebarBg.BorderWidthRight = ThemeFactory.IsDark ? 1 : 0;
        _sidebar.AddThemeStyleboxOverride("panel", sidebarBg);

        var items = new VBoxContainer();
        items.AddThemeConstantOverride("separation", 4);
        _sidebar.AddChild(items);

        items.AddChild(BuildBrand());
        items.AddChild(new Control { CustomMinimumSize = new Vector2(0, 14) });

        // The channel badge appears only when the build's Badge text is non-empty.
        if (AppState.Build.Badge.Length > 0)
        {
            items.AddChild(BuildChannelBadge());
            items.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8) });
        }

        foreach (var (scene, icon, text) in NavItems)
        {
            items.AddChild(NavButton(scene, icon, text));
        }

        // An expanding spacer that pushes the separator, account menu and version label to the
        // bottom.
        items.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });

        var separator = new HSeparator();
        separator.AddThemeStyleboxOverride("separator",
            new StyleBoxLine { Color = ThemeFactory.SidebarBorder, Thickness = 1 });
        items.AddChild(separator);

        // The account menu is shown only while someone is signed in.
        if (AppState.Instance.IsLoggedIn)
        {
            items.AddChild(BuildAccountMenu());
        }

        var version = new Label() { Text = "Version " + AppState.Build.Version };
        version.AddThemeColorOverride("font_color", ThemeFactory.SidebarMuted);
        version.AddThemeFontSizeOverride("font_size", 12);
        items.AddChild(version);

        // Visibility is decided last, so the sidebar is built even while hidden, such as on the
        // login page. Any rebuild re-hides it while an update is required.
        _sidebar.Visible = AppState.Instance.IsLoggedIn && !AppState.Instance.IsUpdateRequired;
    }

    /// <summary>Brand tile and wordmark.</summary>
    private Control BuildBrand()
    {
        var brand = new HBoxContainer();
        brand.AddThemeConstantOverride("separation", 10);

        var tile = new PanelContainer() { CustomMinimumSize = new Vector2(36, 36) };
        // White in light, the accent text colour in dark.
        Color tileColour = ThemeFactory.IsDark ? ThemeFactory.AccentText : ThemeFactory.White;
        tile.AddThemeStyleboxOverride("panel", ThemeFactory.Flat(tileColour, tileColour, 9, 0, 0, 0));
        var tileLabel = new Label() { Text = "C", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        tileLabel.AddThemeFontOverride("font", ThemeFactory.Bold);
        tileLabel.AddThemeFontSizeOverride("font_size", 19);
        // The sidebar background colour in light, the on-accent colour in dark.
        tileLabel.AddThemeColorOverride("font_color", ThemeFactory.IsDark ? ThemeFactory.OnAccent : ThemeFactory.SidebarBg);
        tile.AddChild(tileLabel);
        brand.AddChild(tile);

        var wordmark = new VBoxContainer() { Alignment = BoxContainer.AlignmentMode.Center };
        // A negative separation pulls the name and tagline lines closer together.
        wordmark.AddThemeConstantOverride("separation", -2);

        var name = new Label() { Text = "Canevas" };
        name.AddThemeFontOverride("font", ThemeFactory.Semibold);
        name.AddThemeFontSizeOverride("font_size", 18);
        name.AddThemeColorOverride("font_color", ThemeFactory.SidebarActiveText);
        wordmark.AddChild(name);

        var tagline = new Label() { Text = "Plateforme RH" };
        tagline.AddThemeFontSizeOverride("font_size", 12);
        tagline.AddThemeColorOverride("font_color", ThemeFactory.SidebarMuted);
        wordmark.AddChild(tagline);

        brand.AddChild(wordmark);
        return brand;
    }

    private static Control BuildChannelBadge()
    {
        // Preview builds get the preview colour, and every other channel gets the staging colour.
        Color bg = AppState.Build.Channel == ReleaseChannel.Preview ? ThemeFactory.ChannelPreview : ThemeFactory.ChannelStaging;
        var badge = new PanelContainer();
        badge.AddThemeStyleboxOverride("panel", ThemeFactory.Flat(bg, bg, 6, 0, 8, 5));

        // Word wrapping keeps a long badge text inside the sidebar width.
        var label = new Label() { Text = AppState.Build.Badge, HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeColorOverride("font_color", ThemeFactory.White);
        label.AddThemeFontOverride("font", ThemeFactory.Semibold);
        label.AddThemeFontSizeOverride("font_size", 12);
        badge.AddChild(label);
        return badge;
    }

    /// <summary>A sidebar navigation item: Segoe glyph + label, accent tile when active.</summary>
    private Button NavButton(string scene, string icon, string text)
    {
        // Navigate sets _currentScene before it calls BuildSidebar, so the highlight follows each
        // page change.
        bool active = scene == _currentScene;
        // The icon and label share one text, separated by three spaces. When the sidebar is
        // narrow, the ellipsis trims the label and the tooltip still shows the full text.
        // FocusMode None keeps the button from taking keyboard focus.
        var button = new Button()
        {
            Text = icon + "   " + text,
            Alignment = HorizontalAlignment.Left,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            TooltipText = text,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        // The active row keeps its fill on hover; its label is also set in semibold.
        Color normal = active ? ThemeFactory.SidebarActive : ThemeFactory.Clear;
        Color hover = active ? ThemeFactory.SidebarActive : ThemeFactory.SidebarHover;
        button.AddThemeStyleboxOverride("normal", ThemeFactory.Flat(normal, normal, 8, 0, 12, 9));
        button.AddThemeStyleboxOverride("hover", ThemeFactory.Flat(hover, hover, 8, 0, 12, 9));
        // Both pressed states use the active fill whether or not the row is active.
        button.AddThemeStyleboxOverride("pressed", ThemeFactory.Flat(ThemeFactory.SidebarActive, ThemeFactory.SidebarActive, 8, 0, 12, 9));
        button.AddThemeStyleboxOverride("hover_pressed", ThemeFactory.Flat(ThemeFactory.SidebarActive, ThemeFactory.SidebarActive, 8, 0, 12, 9));
        Color fg = active ? ThemeFactory.SidebarActiveText : ThemeFactory.SidebarText;
        button.AddThemeColorOverride("font_color", fg);
        button.AddThemeColorOverride("font_hover_color", active ? fg : ThemeFactory.SidebarActiveText);
        button.AddThemeColorOverride("font_pressed_color", ThemeFactory.SidebarActiveText);
        button.AddThemeColorOverride("font_hover_pressed_color", ThemeFactory.SidebarActiveText);
        button.AddThemeColorOverride("font_focus_color", fg);
        if (active)
        {
            button.AddThemeFontOverride("font", ThemeFactory.Semibold);
        }
        // Navigate rebuilds the sidebar, so this button is removed during its own Pressed handler.
        // QueueFree defers the actual freeing until later.
        button.Pressed += () => Navigate(scene);
        return button;
    }

    /// <summary>
    /// The signed-in user as a clickable control: an initials avatar, the username, and a
    /// menu (theme, password, sign out) opening upward.
    /// </summary>
    private Control BuildAccountMenu()
    {
        // CurrentUser is read once, when the menu is built. The name and initials change only when
        // the sidebar is rebuilt, which Navigate does on each session change.
        var state = AppState.Instance;
        var menu = new MenuButton()
        {
            Flat = false,
            CustomMinimumSize = new Vector2(0, 52),
            TooltipText = "Thème, mot de passe et déconnexion",
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        menu.AddThemeStyleboxOverride("normal", ThemeFactory.Flat(ThemeFactory.Clear, ThemeFactory.Clear, 8, 0, 8, 6));
        menu.AddThemeStyleboxOverride("hover", ThemeFactory.Flat(ThemeFactory.SidebarHover, ThemeFactory.SidebarHover, 8, 0, 8, 6));
        menu.AddThemeStyleboxOverride("pressed", ThemeFactory.Flat(ThemeFactory.SidebarActive, ThemeFactory.SidebarActive, 8, 0, 8, 6));

        // The row and all its children ignore the mouse, so clicks and hover reach the MenuButton
        // underneath. The full-rect anchors with 8-pixel offsets inset the content inside the
        // button.
        var row = new HBoxContainer() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        row.OffsetLeft = 8;
        row.OffsetRight = -8;
        row.AddThemeConstantOverride("separation", 10);
        menu.AddChild(row);

        var avatar = new PanelContainer() { CustomMinimumSize = new Vector2(34, 34), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
        avatar.AddThemeStyleboxOverride("panel", ThemeFactory.Flat(ThemeFactory.SidebarActive, ThemeFactory.SidebarActive, 17, 0, 0, 0));
        var initials = new Label() { Text = UiText.Initials(state.CurrentUser), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        initials.AddThemeFontOverride("font", ThemeFactory.Semibold);
        initials.AddThemeFontSizeOverride("font_size", 13);
        initials.AddThemeColorOverride("font_color", ThemeFactory.SidebarActiveText);
        avatar.AddChild(initials);
        row.AddChild(avatar);

        var text = new VBoxContainer() { Alignment = BoxContainer.AlignmentMode.Center, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        text.AddThemeConstantOverride("separation", 0);
        var name = new Label() { Text = state.CurrentUser, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, MouseFilter = Control.MouseFilterEnum.Ignore };
        name.AddThemeFontOverride("font", ThemeFactory.Semibold);
        name.AddThemeFontSizeOverride("font_size", 14);
        name.AddThemeColorOverride("font_color", ThemeFactory.SidebarActiveText);
        text.AddChild(name);
        var tagline = new Label() { Text = "Mon compte", MouseFilter = Control.MouseFilterEnum.Ignore };
        tagline.AddThemeFontSizeOverride("font_size", 12);
        tagline.AddThemeColorOverride("font_color", ThemeFactory.SidebarMuted);
        text.AddChild(tagline);
        row.AddChild(text);

        var chevron = new Label() { Text = Icons.Up, VerticalAlignment = VerticalAlignment.Center, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
        chevron.AddThemeFontSizeOverride("font_size", 11);
        chevron.AddThemeColorOverride("font_color", ThemeFactory.SidebarMuted);
        row.AddChild(chevron);

        var popup = menu.GetPopup();
        popup.AddSeparator("Thème");
        // GetItemIndex is needed because the "Thème" separator takes index 0, so indices and ids
        // differ. For example, a mode with value 2 has id 102 but a different index. Only the item
        // matching state.ThemeMode starts checked.
        foreach (var mode in ThemePreference.All)
        {
            int id = ThemeItemBase + (int)mode;
            popup.AddRadioCheckItem(ThemePreference.Label(mode), id);
            popup.SetItemChecked(popup.GetItemIndex(id), mode == state.ThemeMode);
        }
        popup.AddSeparator();
        // Ids 1 and 2 sit below ThemeItemBase, so the handler's range test never mistakes them for
        // theme items.
        popup.AddItem(Icons.Lock + "   Changer le mot de passe", PasswordItem);
        popup.AddItem(Icons.SignOut + "   Se déconnecter", LogoutItem);
        popup.IdPressed += (long id) =>
        {
            if (id == PasswordItem)
            {
                ChangePasswordDialog.Open(this);
            }
            else if (id == LogoutItem)
            {
                AppState.Instance.Logout();
            }
            else if (id >= ThemeItemBase)
            {
                // Subtracting the base recovers the mode. PopupMenu does not make radio items
                // exclusive on its own, so every theme item is rechecked here and only the chosen
                // one stays checked.
                var mode = (ThemeMode)(id - ThemeItemBase);
                foreach (var other in ThemePreference.All)
                {
                    popup.SetItemChecked(popup.GetItemIndex(ThemeItemBase + (int)other), other == mode);
                }
                // Deferred: the handler is still inside the menu's own input processing, and
                // rebuilding the scene mid-dispatch fails.
                Callable.From(() => AppState.Instance.SetThemeMode(mode)).CallDeferred();
            }
        };

        // The returned wrapper stacks the optional editor pill above the menu. The sidebar adds
        // the wrapper, not the menu itself.
        var wrapper = new VBoxContainer();
        wrapper.AddThemeConstantOverride("separation", 6);
        // CanEditGuidesChanged is wired to BuildSidebar, so the pill appears or disappears without
        // a page change.
        if (state.CanEditGuides)
        {
            var pill = ThemeFactory.Pill(Icons.Edit + "  Éditeur des guides RH", ThemeFactory.Editor, ThemeFactory.White);
            pill.TooltipText = "Vous pouvez modifier les guides de « Conseils et astuces ».\n"
                + "Vos modifications sont visibles par tous les utilisateurs de Canevas.";
            // Stop lets the pill receive hover events, which its tooltip needs in order to appear.
            pill.MouseFilter = Control.MouseFilterEnum.Stop;
            wrapper.AddChild(pill);
        }
        wrapper.AddChild(menu);
        return wrapper;
    }

    private void OnUpdateRequired(string message, string downloadUrl)
    {
        // Stored so OnThemeChanged can rebuild the overlay with the same text and link.
        _lastUpdateMessage = message;
        _lastUpdateUrl = downloadUrl;
        _sidebar.Visible = false;
        // The page is cleared and the overlay is added to App itself, not to the content area.
        // ClearContent therefore never removes the overlay.
        ClearContent();
        ShowUpdateRequired(message, downloadUrl);
    }

    private void ShowUpdateRequired(string message, string downloadUrl)
    {
        // The full-rect panel in the page colour stops the mouse, covering and blocking everything
        // beneath it.
        var overlay = new PanelContainer();
        overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        overlay.MouseFilter = MouseFilterEnum.Stop;
        overlay.AddThemeStyleboxOverride("panel",
            ThemeFactory.Flat(ThemeFactory.Page, ThemeFactory.Page, 0, 0, 0, 0));
        var center = new CenterContainer();
        overlay.AddChild(center);
        var card = new PanelContainer { CustomMinimumSize = new Vector2(520, 0) };
        center.AddChild(card);
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" })
        {
            margin.AddThemeConstantOverride("margin_" + side, 16);
        }
        card.AddChild(margin);
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 14);
        margin.AddChild(col);

        col.AddChild(new Label() { Text = "Mise à jour requise", ThemeTypeVariation = "TitleLabel" });
        col.AddChild(new Label() { Text = message, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(460, 0) });

        // Production builds get no in-place update button; they offer only the download link, when
        // there is a URL, and Quit.
        if (AppState.Build.Channel != ReleaseChannel.Production)
        {
            // Non-production builds update in place. The status label doubles as the
            // failure message.
            var update = new Button { Text = "Mettre à jour maintenant", ThemeTypeVariation = "PrimaryButton" };
            // The 0 to 1 range with a step of 0.001 takes the reported fraction directly, so 0.25
            // fills a quarter of the bar.
            var progress = new ProgressBar { MinValue = 0, MaxValue = 1, Step = 0.001, ShowPercentage = false, Visible = false };
            var status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(460, 0), ThemeTypeVariation = "MutedLabel" };
            // The updater is a child of the overlay, so it is freed along with the overlay.
            var updater = new Updater();
            overlay.AddChild(updater);
            updater.Progress += (string text, double fraction) =>
            {
                status.Text = text;
                progress.Visible = true;
                // A negative fraction means the amount left is unknown.
                progress.Indeterminate = fraction < 0;
                if (fraction >= 0)
                {
                    progress.Value = fraction;
                }
            };
            updater.Failed += (string failure) =>
            {
                status.Text = failure + "\nVous pouvez réessayer, ou télécharger l'installateur et l'installer vous-même.";
                progress.Visible = false;
                update.Text = "Réessayer";
                update.Disabled = false;
            };
            update.Pressed += () =>
            {
                // The button stays disabled during an attempt. Only Failed re-enables it, under
                // the retry label.
                update.Disabled = true;
                // RequiredVersion is read when the button is pressed, not when the overlay is
                // built.
                updater.Start(AppState.Instance.RequiredVersion);
            };
            col.AddChild(update);
            col.AddChild(progress);
            col.AddChild(status);
        }

        // With an empty or null URL there is no download button or manual note; a production build
        // then shows only the message and Quit.
        if (!string.IsNullOrEmpty(downloadUrl))
        {
            var download = new Button { Text = Icons.Export + "   Télécharger l'installateur" };
            // OS.ShellOpen hands the URL to the system's default handler.
            download.Pressed += () => OS.ShellOpen(downloadUrl);
            col.AddChild(download);
            // Production's only route, and the recovery route when the automatic one fails.
            col.AddChild(new Label
            {
                Text = "Installation manuelle : fermez Canevas, lancez l'installateur téléchargé "
                     + "(Canevas-Setup-….exe), puis ouvrez Canevas depuis le menu Démarrer ou le "
                     + "raccourci du Bureau.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(460, 0),
                ThemeTypeVariation = "CaptionLabel",
            });
        }

        var quit = new Button { Text = "Quitter Canevas", ThemeTypeVariation = "GhostButton" };
        quit.Pressed += () => GetTree().Quit();
        col.AddChild(quit);

        // Kept so OnThemeChanged can free this overlay before building its replacement.
        _updateOverlay = overlay;
        AddChild(overlay);
    }

    private void OnSessionChanged()
    {
        // While an update is required, session changes leave the overlay as it is and do not
        // navigate.
        if (AppState.Instance.IsUpdateRequired)
        {
            return;
        }
        bool loggedIn = AppState.Instance.IsLoggedIn;

        // With unsaved changes, return to the Canevas screen, whose unsaved guard then
        // offers Enregistrer / Enregistrer sous / Ne pas enregistrer.
        if (loggedIn && AppState.Instance.HasUnsavedChanges)
        {
            Navigate(CanevasScene);
            return;
        }

        // Signed in without unsaved changes goes to Home; signed out goes to Login.
        Navigate(loggedIn ? HomeScene : LoginScene);
    }

    private void ClearContent()
    {
        // Uses the same remove-then-free order as BuildSidebar, so the new page is the only child
        // laid out.
        foreach (var child in _content.GetChildren())
        {
            _content.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Replaces the content area with the scene at <paramref name="scenePath"/>.
    /// </summary>
    public void Navigate(string scenePath)
    {
        // Blocks every page change while an update is required, including those from sidebar
        // buttons and session changes.
        if (AppState.Instance.IsUpdateRequired)
        {
            return;
        }
        // Set before BuildSidebar runs at the end, so the new page's item is the one highlighted.
        _currentScene = scenePath;
        ClearContent();
        // pad multiplies every margin: the login page gets 0 on all sides and fills the area,
        // while other pages get 28 left and right and 24 top and bottom.
        int pad = scenePath == LoginScene ? 0 : 1;
        foreach (var (side, size) in new[]
        {
            ("left", 28), ("top", 24), ("right", 28), ("bottom", 24),
        })
        {
            _content.AddThemeConstantOverride("margin_" + side, size * pad);
        }
        // CacheMode.Reuse reuses an already loaded PackedScene, but each call still instantiates a
        // fresh node tree.
        var packed = ResourceLoader.Load<PackedScene>(scenePath, null, ResourceLoader.CacheMode.Reuse);
        // If loading fails the content stays empty, yet _currentScene is still updated and the
        // sidebar still rebuilt.
        if (packed != null)
        {
            _content.AddChild(packed.Instantiate());
        }
        // The sidebar is rebuilt after every page change so the active item matches _currentScene.
        BuildSidebar();
    }
}
