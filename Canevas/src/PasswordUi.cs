using Godot;

/// <summary>
/// Éléments partagés de l'interface des flux de mot de passe.
/// </summary>
internal static class PasswordUi
{
	public const string Unreachable =
		"Serveur injoignable. Vérifiez votre connexion Internet, puis réessayez.";

	/// <summary>Ajoute une étiquette + un champ au formulaire et rend le champ.</summary>
	public static LineEdit AddField(VBoxContainer form, string label, bool secret, string placeholder = "")
	{
		form.AddChild(new Label { Text = label });
		var field = new LineEdit { Secret = secret, PlaceholderText = placeholder };
		form.AddChild(field);
		return field;
	}

	/// <summary>Ajoute une note discrète (pour les instructions) et la rend.</summary>
	public static Label AddNote(VBoxContainer form, string text = "")
	{
		var label = new Label
		{
			Text = text,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			CustomMinimumSize = new Vector2(400, 0),
			ThemeTypeVariation = "MutedLabel",
		};
		form.AddChild(label);
		return label;
	}

	public static void ShowError(Label status, string message)
	{
		status.Text = message;
		status.AddThemeColorOverride("font_color", ThemeFactory.Danger);
	}

	public static void ShowInfo(Label status, string message)
	{
		status.Text = message;
		// Removing the override brings back the theme color, so info text never keeps the red left
		// by an earlier ShowError.
		status.RemoveThemeColorOverride("font_color");
	}

	/// <summary>
	/// Message affiché à une erreur de requête. Un code réseau négatif
	/// signifie que le serveur n'a pas pu être joint : une phrase claire
	/// demande alors de vérifier la connexion.
	/// </summary>
	public static string ErrorFor(long code, string body, string fallback)
	{
		// A negative code means no HTTP response arrived, so the fixed connection message replaces
		// any body text. Otherwise the server's message is used, or the fallback if there is none.
		return code < 0 ? Unreachable : ApiClient.MessageFrom(body, fallback);
	}
}
