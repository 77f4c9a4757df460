/*
 * Builds a scrollable column for scoring the candidate of the current interview canvas and writing
 * free-text conclusions. Refresh fingerprints the canvas instance and its list of competences, and
 * only rebuilds every child control when that fingerprint changes; otherwise it just rewrites the
 * title and average. Each competence card reads its score and notes from the model, and writes
 * them back on every click or keystroke. Each edit is then announced through AppState so other
 * views can react. The two action buttons only raise events, and what they do is left to
 * subscribers.
 */
using System.Collections.Generic;
using System.Linq;
using Canevas.Core;
using Canevas.Data;
using Canevas.Ui;
using Godot;

/// <summary>
/// Représentation en colonne de l'évaluation du candidat : une carte par compétence cotée
/// (échelle de score + notes) et les informations de fin (appréciation générale, points forts,
/// défis). Regroupées sous un titre « Évaluation de … » et l'état synthétique.
/// </summary>
public partial class EvaluationPanel : ScrollContainer
{
	/// <summary>
	/// Read on every access, so the panel always follows whichever canvas AppState currently holds
	/// rather than a captured one.
	/// </summary>
	private static InterviewCanvas? Model => AppState.Instance.Canvas;

	private VBoxContainer _list = null!;
	private Label _title = null!;
	private PanelContainer _summaryPill = null!;
	private Label _summary = null!;
	/// <summary>
	/// Fingerprint of the canvas and competence keys that the current controls were built for; null
	/// until the first build.
	/// </summary>
	private string? _builtFor;

	/// <summary>
	/// Raised by the "Nouveau candidat" and compare buttons; the panel does nothing else when they
	/// are clicked.
	/// </summary>
	public event System.Action? NewCandidateRequested;
	public event System.Action? CompareRequested;

	public override void _Ready()
	{
		HorizontalScrollMode = ScrollMode.Disabled;
		MarginContainer page = new()
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		page.AddThemeConstantOverride("margin_left", 4);
		page.AddThemeConstantOverride("margin_right", 12);
		page.AddThemeConstantOverride("margin_top", 4);
		AddChild(page);

		_list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_list.AddThemeConstantOverride("separation", 10);
		page.AddChild(_list);

		// Forced because _builtFor is still null here and the header labels only exist once Build
		// has run.
		Refresh(force: true);
	}

	public void Refresh(bool force = false)
	{
		// Refresh can be called before _Ready has created the list; it then does nothing.
		if (_list == null)
			return;
		List<EvaluatedCompetence> competences = CanvasEvaluation.Competences(Model);
		// Combines the canvas object's identity hash with the ordered competence keys, e.g.
		// "1234|a;b". Swapping canvases or adding, removing or reordering a competence changes it,
		// while score or note edits do not.
		string signature = System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Model).ToString()
			+ "|" + string.Join(";", competences.Select(c => c.Key));
		if (force || signature != _builtFor)
		{
			_builtFor = signature;
			Build(competences);
		}
		// Runs even without a rebuild, so a renamed candidate or a new average shows without
		// recreating the editors the user is typing in.
		UpdateHeader();
	}

	private void UpdateHeader()
	{
		_title.Text = string.IsNullOrWhiteSpace(Model.CandidateName)
			? "Évaluation du candidat"
			: $"Évaluation de {Model.CandidateName.Trim()}";
		_summary.Text = "Moyenne : " + CanvasEvaluation.Summary(Model).Text;
	}

	private void Build(List<EvaluatedCompetence> competences)
	{
		// QueueFree defers deletion to the end of the frame, so old and new children briefly
		// coexist under _list.
		foreach (Node child in _list.GetChildren(false))
			child.QueueFree();

		// === Titre + état (synthèse) ===
		HBoxContainer header = new();
		header.AddThemeConstantOverride("separation", 8);
		VBoxContainer titles = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		titles.AddThemeConstantOverride("separation", 6);
		_title = new Label { ThemeTypeVariation = "HeadingLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart };
		titles.AddChild(_title);
		_summaryPill = ThemeFactory.Pill("", ThemeFactory.AccentSoft, ThemeFactory.AccentText, 13);
		_summaryPill.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
		// Assumes the pill built by ThemeFactory.Pill holds its label as first child; UpdateHeader
		// writes the average into it.
		_summary = _summaryPill.GetChild<Label>(0);
		titles.AddChild(_summaryPill);
		header.AddChild(titles);
		_list.AddChild(header);

		// === Actions ===
		HFlowContainer actions = new();
		actions.AddThemeConstantOverride("h_separation", 8);
		actions.AddThemeConstantOverride("v_separation", 8);
		Button newCandidate = UiKit.Button(Icons.Contact, "Nouveau candidat", null, () => NewCandidateRequested?.Invoke());
		newCandidate.TooltipText = "Même entrevue (questions, poste, évaluateurs) pour un autre candidat : nouveau canevas à enregistrer.";
		Button compare = UiKit.Button(Icons.Compare, "Comparer les candidats…", null, () => CompareRequested?.Invoke());
		compare.TooltipText = "Comparer les évaluations de plusieurs candidats.";
		actions.AddChild(newCandidate);
		actions.AddChild(compare);
		_list.AddChild(actions);

		_list.AddChild(Text("Échelle : " +
			string.Join(" · ", Referentiel.Current.Scale.OrderBy(l => l.Score).Select(l => $"{l.Score} {l.Label}")),
			12, ThemeFactory.Muted));

		// The scale line and the free-text fields are still added when there is nothing to score.
		if (competences.Count == 0)
		{
			_list.AddChild(UiKit.EmptyState(Icons.Check, "Aucune compétence à évaluer",
				"Cochez des questions par compétence dans la banque : chaque compétence retenue pourra être cotée ici."));
		}

		// GroupBy keeps the first-appearance order of families and of competences within them; the
		// heading uses the first member's family name.
		foreach (IGrouping<string, EvaluatedCompetence> family in competences.GroupBy(c => c.FamilyId))
		{
			Label heading = Text(family.First().FamilyName.ToUpperInvariant(), 12, ThemeFactory.Muted);
			heading.AddThemeFontOverride("font", ThemeFactory.Semibold);
			_list.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });
			_list.AddChild(heading);
			foreach (EvaluatedCompetence competence in family)
				_list.AddChild(CompetenceBlock(competence));
		}

		// === Informations de fin (récapitulatif libre) ===
		_list.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });
		_list.AddChild(new Label { Text = "Informations de fin", ThemeTypeVariation = "SubheadingLabel" });
		_list.AddChild(FreeText("Appréciation générale", Model.GeneralAppreciation, t => Model.GeneralAppreciation = t));
		_list.AddChild(FreeText("Points forts", Model.Strengths, t => Model.Strengths = t));
		_list.AddChild(FreeText("Défis possibles", Model.Challenges, t => Model.Challenges = t));
	}

	private Control CompetenceBlock(EvaluatedCompetence competence)
	{
		PanelContainer card = new() { ThemeTypeVariation = "SubtlePanel" };
		VBoxContainer box = new();
		box.AddThemeConstantOverride("separation", 8);
		card.AddChild(box);

		Label name = Text(competence.Name, 15);
		name.AddThemeFontOverride("font", ThemeFactory.Semibold);
		box.AddChild(name);

		HBoxContainer row = new();
		row.AddThemeConstantOverride("separation", 6);
		List<Button> buttons = new();
		Label label = Text("", 13, ThemeFactory.Muted);
		label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		StyleBoxFlat activeStyle = ThemeFactory.Flat(ThemeFactory.Accent, ThemeFactory.Accent, 8, 0, 0, 0);

		// Local to this card, it resyncs its buttons and label with the stored score after any
		// change.
		void Refresh()
		{
			int? current = Model.EvaluationOf(competence.Key).Score;
			for (int i = 0; i < buttons.Count; i++)
				buttons[i].SetPressedNoSignal(current == i + 1);
			label.Text = current == null ? "Non cotée" : Referentiel.Current.ScaleLabel(current);
			label.AddThemeColorOverride("font_color", current == null ? ThemeFactory.Subtle : ThemeFactory.Text);
		}

		foreach (ScaleLevel level in Referentiel.Current.Scale.OrderBy(l => l.Score))
		{
			int value = level.Score;
			Button button = new()
			{
				Text = value.ToString(),
				ToggleMode = true,
				CustomMinimumSize = new Vector2(38, 34),
				SizeFlagsVertical = SizeFlags.ShrinkCenter,
				TooltipText = $"{value} — {level.Label}",
				MouseDefaultCursorShape = CursorShape.PointingHand,
			};
			button.AddThemeStyleboxOverride("pressed", activeStyle);
			button.AddThemeStyleboxOverride("hover_pressed", activeStyle);
			button.AddThemeColorOverride("font_pressed_color", ThemeFactory.OnAccent);
			button.AddThemeColorOverride("font_hover_pressed_color", ThemeFactory.OnAccent);
			// Clicking the current score clears it (score 3, click 3 gives null), and any other
			// value replaces it. Refresh then overrides Godot's own toggle so only the stored
			// score looks pressed.
			button.Pressed += () =>
			{
				var evaluation = Model.EvaluationOf(competence.Key);
				Model.SetScore(competence.Key, evaluation.Score == value ? null : value);
				Refresh();
				AppState.Instance.NotifyCanvasChanged();
			};
			buttons.Add(button);
			row.AddChild(button);
		}
		row.AddChild(new Control { CustomMinimumSize = new Vector2(6, 0) });
		row.AddChild(label);
		box.AddChild(row);
		Refresh();

		TextEdit notes = new()
		{
			Text = Model.EvaluationOf(competence.Key).Notes,
			PlaceholderText = "Observations…",
			CustomMinimumSize = new Vector2(0, 64),
			WrapMode = TextEdit.LineWrappingMode.Boundary,
		};
		// Every keystroke is written to the model and announced, with no debouncing.
		notes.TextChanged += () =>
		{
			Model.SetNotes(competence.Key, notes.Text);
			AppState.Instance.NotifyCanvasChanged();
		};
		box.AddChild(notes);
		return card;
	}

	/// <summary>Champ d'informations de fin : titre + zone multi-lignes.</summary>
	private static Control FreeText(string title, string value, System.Action<string> set)
	{
		// A null value shows as empty, and every edit passes the whole text to the setter, then
		// notifies AppState.
		VBoxContainer box = new();
		box.AddThemeConstantOverride("separation", 4);
		box.AddChild(new Label { Text = title, ThemeTypeVariation = "CaptionLabel" });
		TextEdit edit = new()
		{
			Text = value ?? "",
			CustomMinimumSize = new Vector2(0, 64),
			WrapMode = TextEdit.LineWrappingMode.Boundary,
		};
		edit.TextChanged += () =>
		{
			set(edit.Text);
			AppState.Instance.NotifyCanvasChanged();
		};
		box.AddChild(edit);
		return box;
	}

	/// <summary>
	/// Font colour is overridden only when one is given; otherwise the theme colour applies.
	/// </summary>
	private static Label Text(string text, int size, Color? color = null)
	{
		Label label = new() { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
		label.AddThemeFontSizeOverride("font_size", size);
		if (color.HasValue)
			label.AddThemeColorOverride("font_color", color.Value);
		return label;
	}
}
