using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;

using Canevas.Core;
using Canevas.Data;
using Canevas.Ui;

/// <summary>
/// Vérifie à haute voix ce que l'application sait de sa propre version, en
/// lisant les mêmes informations que le reste du programme.
/// Activé par le paramètre <c>--build-info</c> passé après « -- » :
///
///     dotnet run -- --build-info
///
/// Godot ne relaie pas les paramètres de la ligne de commande à un programme
/// .NET ; on les lit donc via <c>OS.GetCmdlineUserArgs()</c>.
///
/// Avec le paramètre <c>--screenshot=CHEMIN</c>, l'application enregistre
/// l'image affichée puis se ferme (utilisé pour vérifier le rendu).
/// </summary>
public partial class SelfTest : Node
{
	// Laisse aux polices le temps de se charger avant la capture : sans ce
	// délai, l'image peut être saisie avant que la première trame soit peinte.
	private const double ScreenshotDelaySeconds = 4.0;

	private bool _buildInfo;
	private bool _selfTest;
	private bool _autoUpdate;
	private string? _screenshot;
	private string? _tour;

	/// <summary>
	/// Ajoutée en différé au parent, seulement si l'un des paramètres de
	/// vérification est présent.
	/// </summary>
	public static void AttachIfRequested(Node parent)
	{
		var args = OS.GetCmdlineUserArgs();
		bool buildInfo = args.Contains("--build-info");
		bool selfTest = args.Contains("--self-test");
		bool autoUpdate = args.Contains("--auto-update");
		// The offsets 13 and 14 are the lengths of "--screenshot=" and "--visual-tour=". A bare
		// "--screenshot=" yields an empty string, which the check below treats as if the option
		// were absent.
		string? screenshot = args
			.FirstOrDefault(a => a.StartsWith("--screenshot=", StringComparison.Ordinal))
			?[13..];
		string? tour = args
			.FirstOrDefault(a => a.StartsWith("--visual-tour=", StringComparison.Ordinal))
			?[14..];

		// La tournée des captures est réservée aux versions de développement.
		if (AppState.Build.Channel != ReleaseChannel.Dev)
			tour = null;

		// With no recognised option, no node is created and normal startup is untouched.
		if (!buildInfo && !selfTest && !autoUpdate && string.IsNullOrEmpty(screenshot)
			&& string.IsNullOrEmpty(tour))
			return;

		// The addition is deferred, so the node joins the tree and runs _Ready only after the
		// current call stack has finished.
		parent.CallDeferred(Node.MethodName.AddChild,
			new SelfTest { _buildInfo = buildInfo, _selfTest = selfTest, _autoUpdate = autoUpdate,
				_screenshot = screenshot, _tour = tour });
	}

	public override void _Ready()
	{
		var b = AppState.Build;
		GD.Print($"CANEVAS_BUILD version={b.Version} channel={b.Channel} " +
			$"server={AppState.Instance.BaseUrl}" +
			(b.Label.Length > 0 ? " label=" + b.Label : ""));

		// The options are exclusive, in this priority: build info, self-test, auto-update, tour,
		// then screenshot. The else branch is reached only when a non-empty screenshot path was
		// given, since the node exists only if some option was set.
		if (_buildInfo)
		{
			GetTree().Quit(0);
		}
		else if (_selfTest)
		{
			RunSelfTest();
		}
		else if (_autoUpdate)
		{
			RunAutoUpdate();
		}
		else if (!string.IsNullOrEmpty(_tour))
		{
			RunVisualTour();
		}
		else
		{
			// The timer belongs to the scene tree, so it keeps running whatever happens to this
			// node.
			GetTree().CreateTimer(ScreenshotDelaySeconds).Timeout += TakeScreenshot;
		}
	}

	/// <summary>Vérifie de bout en bout le chemin de mise à jour forcée.</summary>
	/// <remarks>
	/// Interroge le serveur. S'il impose une version plus récente que celle-ci,
	/// l'application déclenche le remplacement (code 4 en cas d'échec) ; sinon,
	/// elle répond sans rien télécharger (code 5, ou 2 si le serveur est
	/// injoignable).
	/// </remarks>
	private void RunAutoUpdate()
	{
		// The exit code tells the caller the outcome: 2 unreachable, 5 no update needed, 4 update
		// failed.
		ApiClient.Instance.GetServerVersion(info =>
		{
			if (info is null)
			{
				GD.Print("CANEVAS_UPDATE unreachable");
				GetTree().Quit(2);
				return;
			}
			if (!AppVersion.IsUpdateRequired(AppState.Build.Version,
				info.MinimumClientVersion))
			{
				GD.Print("CANEVAS_UPDATE not-required");
				GetTree().Quit(5);
				return;
			}

			var updater = new Updater();
			AddChild(updater);
			string last = "";
			updater.Progress += (text, _) =>
			{
				// Une ligne par phase : suffit pour lire la progression dans
				// la console sans la noyer de lignes de pourcentage.
				string phase = text.Split('…')[0];
				// Only the text before the first ellipsis is compared. For example,
				// "Téléchargement… 10 %" and "Téléchargement… 80 %" both give the phase
				// "Téléchargement", so only the first of them is printed.
				if (phase == last) return;
				last = phase;
				GD.Print("CANEVAS_UPDATE " + text);
			};
			updater.Failed += message =>
			{
				GD.Print("CANEVAS_UPDATE_FAILED " + message);
				GetTree().Quit(4);
			};
			// No exit here; unlike the failure path, a launch does not quit the process from this
			// handler.
			updater.Launching += () =>
			{
				GD.Print("CANEVAS_UPDATE_LAUNCHED");
			};
			updater.Start(info.MinimumClientVersion);
		});
	}

	private void RunSelfTest()
	{
		ApiClient.Instance.GetServerVersion(info =>
		{
			bool reachable = info is not null;
			// The null-forgiving access is only evaluated when info is non-null, because &&
			// short-circuits.
			bool required = reachable &&
				AppVersion.IsUpdateRequired(AppState.Build.Version, info!.MinimumClientVersion);

			// Missing values print as "-", so each key=value field stays a single token.
			GD.Print($"CANEVAS_SELFTEST reachable={reachable.ToString().ToLowerInvariant()} " +
				$"serverVersion={info?.ServerVersion ?? "-"} " +
				$"minimumClientVersion={(string.IsNullOrEmpty(info?.MinimumClientVersion) ? "-" : info!.MinimumClientVersion)} " +
				$"updateRequired={required.ToString().ToLowerInvariant()}");

			// 2 = serveur injoignable, 3 = mise à jour requise.
			GetTree().Quit(!reachable ? 2 : required ? 3 : 0);
		});
	}

	/// <summary>
	/// Fait défiler les écrans en saisissant jour et nuit, pour vérifier les
	/// deux palettes sans les saisir à la main (<c>--visual-tour=DOSSIER</c>).
	/// </summary>
	/// <remarks>
	/// Le thème est imposé par la préférence de l'utilisateur : pour capturer
	/// l'autre palette, on l'échange d'abord pour avoir le vrai rendu — et on
	/// la remet en place à la fin, afin que la tournée ne laisse pas l'interface
	/// changée. Si l'application n'est pas déjà connectée, se connecte seule avec
	/// les variables d'environnement <c>CANEVAS_TOUR_USER</c> et
	/// <c>CANEVAS_TOUR_PASSWORD</c> ; sans elles, s'arrête en erreur.
	/// </remarks>
	private async void RunVisualTour()
	{
		DirAccess.MakeDirRecursiveAbsolute(_tour);
		var state = AppState.Instance;
		var original = state.ThemeMode;
		var modes = new[] { ThemeMode.Light, ThemeMode.Dark };
		int shots = 0;

		// Waiting for FramePostDraw after the timer ensures the saved image comes from a frame
		// drawn after the preceding change. shots counts every attempt, including saves that
		// returned an error.
		async Task Snap(string name, double wait = 1.2)
		{
			await ToSignal(GetTree().CreateTimer(wait), SceneTreeTimer.SignalName.Timeout);
			await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
			string png = $"{_tour}/{name}.png";
			var err = GetViewport().GetTexture().GetImage().SavePng(png);
			GD.Print($"CANEVAS_TOUR {png} {err}");
			shots++;
		}

		// Temps que l'interface s'allume après la première image : la prendre
		// trop tôt figerait une application encore blanche.
		await ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);

		// The login and registration screens can only be captured before signing in, so they are
		// skipped when a session already exists.
		if (!state.IsLoggedIn)
		{
			foreach (var mode in modes)
			{
				state.SetThemeMode(mode);

				// La connexion est la première page à paraître : on vérifie la
				// palette là aussi, puis on ouvre la fiche d'inscription.
				await Snap($"0-connexion-{ThemePreference.ToStored(mode)}");
				if (App.Instance.FindChild("RegisterBtn", true, false) is Button registerBtn
					&& App.Instance.FindChild("RegisterDialog", true, false) is AcceptDialog regDlg)
				{
					registerBtn.EmitSignal(BaseButton.SignalName.Pressed);
					await Snap($"0-inscription-{ThemePreference.ToStored(mode)}", 0.5);
					// The dialog is hidden, not freed, because it belongs to the login screen and
					// is reused.
					regDlg.Hide();
				}
			}

			string? tourUser = System.Environment.GetEnvironmentVariable("CANEVAS_TOUR_USER");
			string? tourPassword = System.Environment.GetEnvironmentVariable("CANEVAS_TOUR_PASSWORD");
			if (string.IsNullOrEmpty(tourUser) || string.IsNullOrEmpty(tourPassword))
			{
				GD.PrintErr("CANEVAS_TOUR_ERROR identifiants absents " +
					"(CANEVAS_TOUR_USER, CANEVAS_TOUR_PASSWORD)");
				state.SetThemeMode(original);
				GetTree().Quit(1);
				return;
			}
			state.Login(tourUser, tourPassword);
			// Polls every 0.2 s for at most 50 rounds, so about 10 seconds before the login is
			// treated as refused.
			for (int i = 0; i < 50 && !state.IsLoggedIn; i++)
				await ToSignal(GetTree().CreateTimer(0.2), SceneTreeTimer.SignalName.Timeout);
			if (!state.IsLoggedIn)
			{
				GD.PrintErr("CANEVAS_TOUR_ERROR connexion refusée");
				state.SetThemeMode(original);
				GetTree().Quit(1);
				return;
			}
		}

		// Un profil vide garderait l'écran d'accueil à son état vide : la
		// tournée saisit alors l'échantillon d'un entretien, pour vérifier les
		// formulaires, le tableau des critères, la comparaison… sur un
		// profil qui a du contenu. Opt-in : en usage normal, un profil réel
		// n'est jamais touché.
		bool sample = System.Environment.GetEnvironmentVariable("CANEVAS_TOUR_SAMPLE") == "1";
		// Sample data is written only into an empty canvas, so an existing canvas is never
		// overwritten even with the option set.
		if (sample && state.Canvas.Count == 0)
		{
			state.Canvas.CanvasName = "Analyste RH — exemple";
			state.Canvas.CompanyName = "Groupe Exemple inc.";
			state.Canvas.CandidateName = "Julie Gagnon";
			state.Canvas.JobTitle = "Analyste RH";
			state.Canvas.Evaluators = "Marie Tremblay";
			state.Canvas.InterviewDate = "2026-10-15";
			foreach (var q in state.Bank.BySection(SectionType.Introduction).Take(2)
				.Concat(state.Bank.BySection(SectionType.Competence).Take(4))
				.Concat(state.Bank.BySection(SectionType.Conclusion).Take(1)))
			{
				state.ToggleQuestion(q);
			}
			state.NotifyCanvasChanged();
		}

		// Des scores suffisent à activer le tableau des critères ; on n'en
		// pose que si aucune compétence n'est encore notée.
		var competences = CanvasEvaluation.Competences(state.Canvas);
		// When there are no competences, All is true but Take(2) yields nothing, so no score is
		// set.
		if (sample && competences.All(e =>
			!state.Canvas.EvaluationOf(e.Key).Score.HasValue))
		{
			// Pre-increment gives the first two competences the scores 4 and 5.
			int score = 3;
			foreach (var e in competences.Take(2))
				state.Canvas.SetScore(e.Key, ++score);
			state.NotifyCanvasChanged();
		}

		// Les quatre écrans principaux, chacun dans les deux palettes.
		var screens = new[]
		{
			("1-accueil", App.HomeScene),
			("2-conseils", App.ConseilsScene),
			("3-canevas", App.CanevasScene),
			("4-planification", App.PlanificationScene),
		};
		foreach (var mode in modes)
		{
			// The theme is switched before navigating, so every screen is rebuilt in the new
			// palette.
			state.SetThemeMode(mode);
			string palette = ThemePreference.ToStored(mode);
			foreach (var (label, path) in screens)
			{
				App.Instance.Navigate(path);
				await Snap($"{label}-{palette}", 1.8);

				if (path == App.ConseilsScene)
				{
					if (PressButton("Historique…"))
					{
						await Snap($"2b-historique-{palette}", 1.2);
						foreach (var dlg in App.Instance.FindChildren("*", "AcceptDialog", true, false)
							.OfType<GuideHistoryDialog>())
						{
							// QueueFree removes the dialog at the end of the frame, before the
							// next screen is captured.
							dlg.QueueFree();
						}
					}
					// « Modifier » ouvre l'édition, capturée puis annulée.
					if (PressButton("Modifier"))
					{
						await Snap($"2c-edition-{palette}", 1.0);
						PressButton("Annuler");
					}
				}

				// « Catégories… » ouvre un dialogue, capturé puis fermé.
				if (path == App.CanevasScene)
				{
					if (PressButton("Catégories…"))
					{
						await Snap($"3e-categories-{palette}", 0.8);
						foreach (var dlg in App.Instance.FindChildren("*", "AcceptDialog", true, false)
							.OfType<JobCategoriesDialog>())
						{
							dlg.QueueFree();
						}
					}

					var builder = App.Instance.FindChildren("*", "Control", true, false)
						.OfType<CanevasBuilder>().FirstOrDefault();
					// Only a TabContainer with exactly two tabs is taken to be the edit/evaluation
					// pair. Without one, that capture is skipped.
					var tabs = builder?.FindChildren("*", "TabContainer", true, false)
						.OfType<TabContainer>().FirstOrDefault(t => t.GetTabCount() == 2);
					// Le second onglet (évaluation) est capturé, puis on revient au premier.
					if (tabs is not null) { tabs.CurrentTab = 1; await Snap($"3b-evaluation-{palette}", 0.6); tabs.CurrentTab = 0; }

					if (builder is not null)
					{
						ComparisonDialog.Open(builder);
						await Snap($"3c-comparaison-{palette}", 1.5);

						// On émet « confirmed » pour afficher le tableau, puis on
						// capture et ferme la fenêtre.
						foreach (var cmp in builder.FindChildren("*", "AcceptDialog", true, false)
							.OfType<ComparisonDialog>())
						{
							// Each comparison dialog is confirmed, captured, then freed, one after
							// another.
							cmp.EmitSignal(AcceptDialog.SignalName.Confirmed);
							await Snap($"3d-comparaison-tableau-{palette}", 0.6);
							cmp.QueueFree();
						}
					}
				}
			}

			// Le menu du compte, puis le dialogue de changement de mot de passe,
			// après la capture des écrans, sur une application connectée.
			if (App.Instance.FindChildren("*", "MenuButton", true, false)
				.FirstOrDefault() is MenuButton menu)
			{
				menu.ShowPopup();
				await Snap($"5-menu-compte-{palette}", 0.5);
				menu.GetPopup().Hide();
			}
			// Opened unconditionally after the menu, once per palette. The matching dialogs are
			// freed right after the capture.
			ChangePasswordDialog.Open(App.Instance);
			await Snap($"6-dialogue-{palette}", 0.6);
			foreach (var dialog in App.Instance.FindChildren("*", "AcceptDialog", true, false)
				.OfType<ChangePasswordDialog>())
			{
				dialog.QueueFree();
			}
		}

		// Restores the theme read before the tour, so the user's preference ends as it began.
		state.SetThemeMode(original);
		GD.Print($"CANEVAS_TOUR_DONE {shots}");
		GetTree().Quit(0);
	}

	/// <summary>
	/// Actionne le premier bouton visible dont l'étiquette se termine par
	/// <paramref name="text"/> — les ornements de texte y sont tolérés.
	/// Vrai si un bouton a été trouvé.
	/// </summary>
	private static bool PressButton(string text)
	{
		// Matching on the end of the label tolerates leading icons or prefixes. Only the first
		// visible, enabled match is pressed, so hidden copies of the same label are ignored.
		var button = App.Instance.FindChildren("*", "Button", true, false)
			.OfType<Button>()
			.FirstOrDefault(b => b.IsVisibleInTree() && !b.Disabled
				&& b.Text.EndsWith(text, StringComparison.Ordinal));
		button?.EmitSignal(BaseButton.SignalName.Pressed);
		return button is not null;
	}

	private void TakeScreenshot()
	{
		var image = GetViewport().GetTexture().GetImage();
		// _screenshot is set whenever this method runs, because the timer is created only on the
		// screenshot branch.
		var err = image.SavePng(_screenshot!);
		GD.Print($"CANEVAS_SCREENSHOT path={_screenshot} result={err}");
		// Exit code 1 signals that the PNG could not be written.
		GetTree().Quit(err == Error.Ok ? 0 : 1);
	}
}
