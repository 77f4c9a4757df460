/*
 * Lists the guides the server reports as deleted and restores the one the user picks. Open
 * attaches the dialog to a parent and pops it up. _Ready then builds the layout, wires the Restore
 * button and the close signals, and requests the deleted list. The rows are added in the order the
 * server returns them, so a row index is also an index into _deleted. Restore sends an undelete
 * request for the selected guide. On success it hands the guide id to the caller's callback and
 * frees the dialog; on failure it shows the server message and lets the user try again.
 */
using System;
using System.Collections.Generic;
using Canevas.Guides;
using Canevas.Ui;
using Godot;

/// <summary>
/// Les guides <b>supprimés</b> : le serveur n'efface plus un guide, il le retire de l'affichage et garde
/// toutes ses versions. « Restaurer » remet un guide à sa place, avec tout son historique. C'est le
/// pendant, à l'échelle du guide entier, du dialogue qui remonte une version.
/// </summary>
public partial class DeletedGuidesDialog : AcceptDialog
{
    private Action<string> _onRestored;

    /// <summary>
    /// Starts empty so that the list is usable before the server answers, and is replaced as a
    /// whole when the response arrives.
    /// </summary>
    private List<DeletedGuideInfo> _deleted = new();
    private ItemList _list;
    private Label _status;
    private Button _restore;

    public static void Open(Node parent, Action<string> onRestored)
    {
        DeletedGuidesDialog dialog = new() { _onRestored = onRestored };
        parent.AddChild(dialog);
        dialog.PopupCentered(new Vector2I(640, 420));
    }

    public override void _Ready()
    {
        Title = "Guides supprimés";
        OkButtonText = "Fermer";

        VBoxContainer body = new();
        body.AddThemeConstantOverride("separation", 8);
        AddChild(body);

        _status = new Label { Text = "Chargement…", AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ThemeTypeVariation = "MutedLabel", CustomMinimumSize = new Vector2(560, 0) };
        body.AddChild(_status);

        _list = new ItemList { SizeFlagsVertical = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 260) };
        // The button stays disabled until a row is selected, so Restore normally has a selection
        // to work on.
        _list.ItemSelected += _ => _restore.Disabled = false;
        body.AddChild(_list);

        _restore = AddButton(Icons.Undo + "   Restaurer", false, "restore");
        _restore.Disabled = true;
        CustomAction += action =>
        {
            if (action == "restore")
            {
                Restore();
            }
        };
        // Closing the dialog either way frees it, which is why every server callback below checks
        // that the dialog still exists.
        Confirmed += QueueFree;
        Canceled += QueueFree;

        ApiClient.Instance.ListDeletedGuides((code, res) =>
        {
            // The response can arrive after the dialog was closed and freed. Touching _status or
            // _list at that point would act on a dead object.
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            if (code != 200)
            {
                _status.Text = ApiClient.MessageFrom(res, "Liste indisponible (serveur injoignable).");
                return;
            }
            // The ItemList is only ever filled here, once, so row i always matches _deleted[i].
            _deleted = DeletedGuideInfo.ListFromJson(res);
            foreach (DeletedGuideInfo guide in _deleted)
            {
                int item = _list.AddItem(guide.Label);
                _list.SetItemTooltip(item, guide.Label);
            }
            _status.Text = _deleted.Count == 0
                ? "Aucun guide supprimé."
                : "Un guide restauré revient à la fin de la liste, avec tout son historique.";
        });
    }

    private void Restore()
    {
        int[] selected = _list.GetSelectedItems();
        if (selected.Length == 0)
        {
            return;
        }
        // Only the first selected row is used. Its index is valid in _deleted because the rows
        // were added in the same order.
        DeletedGuideInfo guide = _deleted[selected[0]];
        // The button is disabled while the request runs so a second click cannot send a duplicate.
        // It is re-enabled only if the request fails.
        _restore.Disabled = true;
        ApiClient.Instance.UndeleteGuide(guide.Id, (code, res) =>
        {
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            if (code == 200)
            {
                // The callback gets the id so the caller can find the restored guide, which comes
                // back at the end of its list.
                _onRestored?.Invoke(guide.Id);
                Hide();
                QueueFree();
            }
            else
            {
                _status.Text = ApiClient.MessageFrom(res, "Restauration impossible (serveur injoignable).");
                _restore.Disabled = false;
            }
        });
    }
}
