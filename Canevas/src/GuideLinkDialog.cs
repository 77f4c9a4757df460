/*
 * Asks for a link's display text and address, then passes the tag built from them to the caller.
 * Open can pre-fill the text with the current selection, and focus then goes to whichever field is
 * still needed. Insert runs both from the OK button and from Enter in the address field. If
 * GuideEditing.Link rejects the input, Insert shows an error and leaves the dialog open. Otherwise
 * it hands the tag to the callback and frees the dialog.
 */
using System;
using Canevas.Guides;
using Godot;

/// <summary>
/// Insertion d'un lien dans le guide : un texte affiché, puis l'adresse. Le texte se pré-remplit avec la
/// sélection, de sorte qu'il suffit d'écrire l'adresse. L'adresse est vérifiée AVANT l'insertion : un lien
/// malformé se paierait plus tard, à l'affichage.
/// </summary>
public partial class GuideLinkDialog : ConfirmationDialog
{
    private Action<string> _onInsert;
    private string _initialText;

    private LineEdit _text;
    private LineEdit _url;
    private Label _error;

    public static void Open(Node parent, string selectedText, Action<string> onInsert)
    {
        // A null selection becomes an empty string so that the Trim call in _Ready is always safe.
        GuideLinkDialog dialog = new() { _onInsert = onInsert, _initialText = selectedText ?? "" };
        parent.AddChild(dialog);
        dialog.PopupCentered(new Vector2I(520, 0));
    }

    public override void _Ready()
    {
        Title = "Insérer un lien";
        OkButtonText = "Insérer";
        CancelButtonText = "Annuler";
        // Without this, OK would hide the dialog before Insert could show an error for a bad
        // address.
        DialogHideOnOk = false;

        VBoxContainer body = new();
        body.AddThemeConstantOverride("separation", 6);
        AddChild(body);

        body.AddChild(new Label { Text = "Texte affiché", ThemeTypeVariation = "CaptionLabel" });
        _text = new LineEdit { Text = _initialText.Trim(), PlaceholderText = "Ex. : Guide de la CNESST" };
        body.AddChild(_text);

        body.AddChild(new Label { Text = "Adresse (site web ou courriel)", ThemeTypeVariation = "CaptionLabel" });
        _url = new LineEdit { PlaceholderText = "Ex. : https://www.cnesst.gouv.qc.ca" };
        body.AddChild(_url);

        _error = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(480, 0) };
        _error.AddThemeColorOverride("font_color", ThemeFactory.Danger);
        body.AddChild(_error);

        // Pressing Enter in the address field follows the same path as OK, including validation.
        _url.TextSubmitted += _ => Insert();
        Confirmed += Insert;
        Canceled += QueueFree;

        (string.IsNullOrWhiteSpace(_text.Text) ? (Control)_text : _url).CallDeferred(Control.MethodName.GrabFocus);
    }

    private void Insert()
    {
        // Link returns null when it rejects the input. Any other result is the finished tag text
        // to insert.
        string tag = GuideEditing.Link(_text.Text, _url.Text);
        if (tag == null)
        {
            _error.Text = "Adresse invalide : un site web (https://…) ou une adresse courriel.";
            return;
        }
        _onInsert(tag);
        Hide();
        QueueFree();
    }
}
