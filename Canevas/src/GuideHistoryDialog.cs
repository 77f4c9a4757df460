/*
 * Shows the saved versions of one guide and restores a chosen version. Open stores the guide and
 * the callback, then pops the dialog up. _Ready asks the server for the version summaries, fills
 * the list, and loads the first entry. Selecting an entry calls ShowRevision, which fetches that
 * version's full title and content. When the fetch succeeds, it renders the content in the preview
 * and records the version in _shown. ConfirmRestore asks the user to confirm, then restores
 * whatever _shown held at that moment. On success it notifies the caller and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Canevas.Guides;
using Canevas.Ui;
using Godot;

/// <summary>
/// L'historique d'un guide tel que le serveur le garde : chaque version enregistrée peut être affichée,
/// puis restaurée pour tous les utilisateurs. Une version restaurée crée une nouvelle version : rien
/// n'est perdu.
/// </summary>
public partial class GuideHistoryDialog : AcceptDialog
{
    private GuideInfo _guide;
    private Action _onRestored;

    private List<GuideRevisionInfo> _revisions = new();
    private ItemList _list;
    private Label _title;
    private RichTextLabel _preview;
    private Label _status;
    private Button _restore;
    /// <summary>
    /// Holds the last version whose fetch succeeded. This is not always the selected row: if a
    /// later fetch fails, _shown keeps the earlier version.
    /// </summary>
    private GuideRevisionInfo _shown;

    public static void Open(Node parent, GuideInfo guide, Action onRestored)
    {
        GuideHistoryDialog dialog = new() { _guide = guide, _onRestored = onRestored };
        parent.AddChild(dialog);
        dialog.PopupCentered(new Vector2I(960, 620));
    }

    public override void _Ready()
    {
        Title = "Historique — " + _guide.Title;
        OkButtonText = "Fermer";
        Unresizable = false;

        // The split starts at 330 pixels, just wider than the list's 320-pixel minimum.
        HSplitContainer split = new() { SplitOffsets = new[] { 330 } };
        AddChild(split);

        _list = new ItemList { CustomMinimumSize = new Vector2(320, 0), SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        // Every selection triggers a server fetch. The summaries in _revisions carry only what the
        // list needs.
        _list.ItemSelected += index => ShowRevision((int)index);
        split.AddChild(_list);

        VBoxContainer right = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        right.AddThemeConstantOverride("separation", 8);
        _status = new Label { Text = "Chargement de l'historique…", AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ThemeTypeVariation = "MutedLabel", CustomMinimumSize = new Vector2(540, 0) };
        right.AddChild(_status);
        _title = new Label { ThemeTypeVariation = "HeadingLabel" };
        right.AddChild(_title);
        right.AddChild(new HSeparator());
        _preview = GuideView.Create();
        right.AddChild(_preview);
        split.AddChild(right);

        _restore = AddButton(Icons.Undo + "   Restaurer cette version", false, "restore");
        _restore.Disabled = true;
        CustomAction += action =>
        {
            if (action == "restore")
            {
                ConfirmRestore();
            }
        };
        Confirmed += QueueFree;
        Canceled += QueueFree;

        ApiClient.Instance.ListGuideRevisions(_guide.Id, (code, body) =>
        {
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            if (code != 200)
            {
                _status.Text = ApiClient.MessageFrom(body, "Historique indisponible (serveur injoignable).");
                return;
            }
            _revisions = GuideRevisionInfo.ListFromJson(body);
            foreach (GuideRevisionInfo revision in _revisions)
            {
                int item = _list.AddItem(revision.Label);
                _list.SetItemTooltip(item, revision.Label);
            }
            _status.Text = _revisions.Count + " version(s), la plus récente en premier. "
                         + "Restaurer une version en crée une nouvelle : rien n'est perdu.";
            // The first row is selected and loaded automatically so the preview is not empty. The
            // status text presents that row as the most recent version.
            if (_revisions.Count > 0)
            {
                _list.Select(0);
                ShowRevision(0);
            }
        });
    }

    private void ShowRevision(int index)
    {
        GuideRevisionInfo summary = _revisions[index];
        // The button is disabled while the fetch runs. Without this, Restore could act on the
        // previous _shown while the preview is about to change.
        _restore.Disabled = true;
        ApiClient.Instance.GetGuideRevision(_guide.Id, summary.Version, (code, body) =>
        {
            if (!GodotObject.IsInstanceValid(this))
            {
                return;
            }
            // A non-200 code and a body that FromJson cannot parse are handled the same way. After
            // either one the button stays disabled and _shown is unchanged.
            GuideRevisionInfo revision = code == 200 ? GuideRevisionInfo.FromJson(body) : null;
            if (revision == null)
            {
                _status.Text = ApiClient.MessageFrom(body, "Version indisponible.");
                return;
            }
            _shown = revision;
            _title.Text = revision.Title;
            GuideView.Render(_preview, revision.Content);
            // Restoring the current version would only copy it. For example, if the guide is at
            // version 5, showing 5 disables the button with a tooltip, while showing 3 enables it.
            _restore.Disabled = revision.Version == _guide.Version;
            _restore.TooltipText = _restore.Disabled ? "C'est la version actuelle." : "";
        });
    }

    private void ConfirmRestore()
    {
        if (_shown == null)
        {
            return;
        }
        // The revision is copied into a local so the confirmed action restores the version named
        // in the prompt, even if a new selection replaces _shown before the user answers.
        GuideRevisionInfo revision = _shown;
        Conseils.Confirm(this, "Restaurer la version " + revision.Version,
            $"Le guide reprendra le titre et le texte de la version {revision.Version} pour tous les utilisateurs.\n"
            + $"La version actuelle ({_guide.Version}) reste dans l'historique.",
            "Restaurer", () =>
            {
                _restore.Disabled = true;
                // The request also sends the version this dialog believes is current, so both
                // versions named in the prompt go to the server.
                ApiClient.Instance.RestoreGuideRevision(_guide.Id, revision.Version, _guide.Version, (code, body) =>
                {
                    if (!GodotObject.IsInstanceValid(this))
                    {
                        return;
                    }
                    if (code == 200)
                    {
                        // The callback has no arguments. The caller must reload the guide itself
                        // to see the restored version.
                        _onRestored?.Invoke();
                        Hide();
                        QueueFree();
                    }
                    else
                    {
                        _status.Text = ApiClient.MessageFrom(body, "Restauration impossible (serveur injoignable).");
                        _restore.Disabled = false;
                    }
                });
            });
    }
}
