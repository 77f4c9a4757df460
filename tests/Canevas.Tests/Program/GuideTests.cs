/*
 * Drives the guides page of a dev build against a TestServer that has two accounts: alice, whose
 * token is kept for direct API calls, and bob. Each test seeds guides through the server, and Open
 * signs a user in, opens the page and waits until the list or the empty label is shown. The test
 * then acts by setting widget text and emitting signals, and reads results back from the UI
 * through the lookup properties and from the server through Guide. xUnit makes a new instance for
 * every test, so each test gets its own server and run, and Dispose finishes the run before
 * stopping the server.
 */
using System.Text.Json;
using Canevas.Guides;
using Godot;
using Xunit;

namespace Canevas.Tests.Program;

/// <summary>The guides page (Conseils) and its dialogs; alice edits the guides, bob only reads them.</summary>
public class GuideTests : IDisposable
{
    /// <summary>
    /// A new server per test instance means guide ids and versions always start fresh.
    /// </summary>
    readonly TestServer _server = new();
    readonly string _alice;
    Running _run;

    public GuideTests()
    {
        // Only alice's token is kept; Guide, Update and the server-side seeding all act as her.
        _alice = _server.Register("alice", displayName: "Alice Roy");
        _server.Register("bob");
    }

    public void Dispose()
    {
        // _run stays null when a test fails before Open, hence the null check.
        _run?.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// With no guides, Open waits for the empty-list label. Otherwise it waits until the list holds
    /// the expected count and the reader has rendered some text, so that assertions never see a
    /// half-loaded page.
    /// </summary>
    void Open(string user, int guides)
    {
        _run = Running.Dev(_server.Url).SignIn(user);
        _run.Press("Conseils et astuces");
        _run.Until(() => guides == 0 ? _run.One<Label>(l => l.Text == "Aucun guide pour l'instant") != null
            : _run.One<ItemList>()?.ItemCount == guides && Reader.GetParsedText().Length > 0, "guides listed");
    }

    ItemList List => _run.One<ItemList>();
    /// <summary>
    /// The first four characters of each list entry come before the title and are cut off. For
    /// example, an entry for "Premier" yields "Premier".
    /// </summary>
    string[] Titles => Enumerable.Range(0, List.ItemCount).Select(i => List.GetItemText(i)[4..]).ToArray();
    /// <summary>
    /// The page status is taken as the third child of the list's parent, so this depends on the
    /// layout order of those widgets.
    /// </summary>
    string Status => ((Label)List.GetParent().GetChild(2)).Text;
    RichTextLabel Reader => _run.One<RichTextLabel>(r => r.IsVisibleInTree());
    /// <summary>
    /// The editor is told apart from other text boxes by its placeholder.
    /// </summary>
    TextEdit Text => _run.One<TextEdit>(t => t.PlaceholderText.StartsWith("## Un titre"));
    Button Save => _run.One<Button>(b => b.Text.EndsWith("Enregistrer pour tous"));
    string EditorStatus => ((Label)Save.GetParent().GetChild(2)).Text;
    Button Tooltip(string tooltip) => _run.One<Button>(b => b.TooltipText == tooltip && b.IsVisibleInTree());
    /// <summary>
    /// Only a visible dialog matches, so a dialog left over from an earlier step is skipped.
    /// </summary>
    ConfirmationDialog Confirm(string title) => _run.One<ConfirmationDialog>(d => d.Title == title && d.Visible);
    /// <summary>
    /// If no guide has that id, SingleOrDefault returns a default JsonElement and any GetProperty
    /// on it then throws.
    /// </summary>
    JsonElement Guide(string id) => _server.Call(HttpMethod.Get, "/api/guides", token: _alice).RootElement
        .GetProperty("guides").EnumerateArray().SingleOrDefault(g => g.GetProperty("id").GetString() == id);
    /// <summary>
    /// Writes a new version behind the client's back. baseVersion must name the server's current
    /// version, so Update(id, ..., 1) on a new guide moves it to version 2.
    /// </summary>
    void Update(string id, string content, int baseVersion) =>
        _server.Send(HttpMethod.Put, "/api/guides/" + id, new { title = "Guide", content, baseVersion }, _alice);
    /// <summary>
    /// Emits Pressed directly, with none of the visibility or Disabled checks that Running.Press
    /// applies.
    /// </summary>
    static void Pressed(Button button) => button.EmitSignal(BaseButton.SignalName.Pressed);

    [Fact]
    public void Reader_lists_guides_renders_markdown_fetches_images_and_hides_editing_from_plain_accounts()
    {
        // The uploaded PNG is sent as base64, and the returned id is referenced as image:<id> in
        // the markdown.
        var image = _server.Call(HttpMethod.Post, "/api/guides/images", new { data = Convert.ToBase64String(Running.Png(40, 20)) }, _alice)
            .RootElement.GetProperty("id").GetString();
        _server.Guide(_alice, "Premier", "## Entrevue\n- un **point**\n1. *étape*\n> [Lien](exemple.com)\n\n![Schéma](image:" + image + ")\n\n![](image:" + image + ")");
        // A fresh Guid is an image id the server has never stored, so this guide's image can only
        // fail to load.
        _server.Guide(_alice, "Second", "![Perdue](image:" + Guid.NewGuid() + ")");
        Open("bob", 2);

        Assert.Equal(new[] { "Premier", "Second" }, Titles);
        // One image mark is expected for each of the two image references in the first guide.
        _run.Until(() => Reader.GetParsedText().Count(c => c == RichTextLabel.ImageMark) == 2, "images shown");
        var text = Reader.GetParsedText();
        foreach (var part in new[] { "Entrevue", "un point", "étape", "Lien" }) Assert.Contains(part, text);
        Assert.DoesNotContain("Chargement de l'image", text);
        Assert.NotNull(GuideImageCache.Get(image));
        // Bob is a plain account, so neither editing button may be visible.
        Assert.Null(_run.One<Button>(b => b.Text.EndsWith("Nouveau guide") && b.IsVisibleInTree()));
        Assert.Null(_run.One<Button>(b => b.Text.EndsWith("Modifier") && b.IsVisibleInTree()));

        // Selecting index 1 opens "Second", whose image is the missing one.
        List.EmitSignal("item_selected", 1);
        _run.Until(() => Reader.GetParsedText().Contains("Image indisponible"), "failed image noted");
    }

    [Fact]
    public void Editor_toolbar_formats_lines_and_spans_inserts_a_checked_link_previews_and_creates()
    {
        Open("alice", 0);
        _run.Press("Nouveau guide");
        var title = _run.One<LineEdit>(e => e.PlaceholderText.StartsWith("Ex. : Accueil"));
        title.Text = "Accueil";
        Text.Text = "Bienvenue\nPoint un\nPoint deux\nAstuce\nDétail";
        _run.Press("Titre");
        Text.Select(1, 0, 2, 3);
        _run.Press("\uE8FD  Liste");
        Text.SetCaretLine(3);
        _run.Press("\uE946  Encadré");
        Text.SetCaretLine(4);
        _run.Press("Sous-titre");
        Text.Select(1, 8, 1, 10);
        _run.Press("\uE8DD  Gras");
        Text.SetCaretLine(3);
        Text.SetCaretColumn(9);
        _run.Press("\uE8DB  Italique");
        Assert.Equal("texte en italique", Text.GetSelectedText());

        // Columns 8 to 12 of "- Point deux" are "deux", which pre-fills the link dialog's text
        // field.
        Text.Select(2, 8, 2, 12);
        _run.Press("\uE71B  Lien…");
        var link = _run.One<GuideLinkDialog>();
        var fields = link.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().ToList();
        Assert.Equal("deux", fields[0].Text);
        fields[1].Text = "javascript:alert(1)";
        Pressed(link.GetOkButton());
        Assert.StartsWith("Adresse invalide", link.FindChildren("*", "Label", true, false).OfType<Label>().Last().Text);
        fields[1].Text = "exemple.com";
        Pressed(link.GetOkButton());
        var expected = "## Bienvenue\n- Point **un**\n- Point [deux](https://exemple.com)\n> Astuce*texte en italique*\n### Détail";
        Assert.Equal(expected, Text.Text);
        // Gives the preview some frames to re-render the edited text.
        _run.Frames(30);
        Assert.Contains("Point deux", _run.One<RichTextLabel>(r => r.IsVisibleInTree()).GetParsedText());

        Pressed(Save);
        _run.Until(() => Status == "Guide créé : il est visible par tous les utilisateurs.", "created");
        Assert.Equal(new[] { "Accueil" }, Titles);
        Assert.Equal(expected, _server.Call(HttpMethod.Get, "/api/guides", token: _alice).RootElement.GetProperty("guides")[0].GetProperty("content").GetString());
    }

    [Fact]
    public void Image_is_resized_uploaded_inserted_and_tuned_with_its_bar()
    {
        Open("alice", 0);
        _run.Press("Nouveau guide");
        Text.Text = "Intro";
        // The underscore and hyphen in the file name are expected to become spaces in the alt
        // text.
        var file = Path.Combine(Directory.CreateTempSubdirectory("guide-").FullName, "mon_schema-final.png");
        Running.Png(2000, 500, file);
        // Emitting file_selected stands in for picking the file in the image dialog.
        _run.One<FileDialog>(d => d.Title == "Choisir une image").EmitSignal("file_selected", file);
        _run.Until(() => EditorStatus.StartsWith("Image ajoutée"), "image uploaded");
        var markup = GuideImageMarkup.TryParse(Text.GetLine(1));
        Assert.Equal("mon schema final", markup.Alt);
        // The 2000-pixel-wide source is expected to be stored 1600 pixels wide.
        Assert.Equal(1600, GuideImageCache.Get(markup.Id).GetWidth());
        Assert.True(Tooltip("Taille réelle de l'image (au plus la largeur de la page)") != null);

        _run.Press("Moyenne");
        _run.Press("Centre");
        _run.One<CheckBox>(c => c.Text == "Légende").ButtonPressed = true;
        var alt = _run.One<LineEdit>(e => e.PlaceholderText.StartsWith("Description"));
        alt.Text = "Schéma";
        // Setting Text does not emit text_changed, so the signal is sent by hand to make the
        // markup update.
        alt.EmitSignal("text_changed", "Schéma");
        // Moyenne gives 50%, Centre gives centre, and the checked caption box gives légende, all
        // in the braces after the image link.
        Assert.Equal($"![Schéma](image:{markup.Id}){{50% centre légende}}", Text.GetLine(1));
        _run.Press("\uE70E  Monter");
        Assert.Equal($"![Schéma](image:{markup.Id}){{50% centre légende}}\n\nIntro", Text.Text);
    }

    [Fact]
    public void Edit_keeps_the_draft_across_pages_cancel_asks_and_save_writes_for_all()
    {
        var id = _server.Guide(_alice, "Guide", "Texte initial");
        Open("alice", 1);
        _run.Press("Modifier");
        Text.Text = "Texte modifié";
        // The signal is emitted because assigning Text alone does not mark the draft as changed.
        Text.EmitSignal("text_changed");
        // Leaving for the home page and coming back must bring the unsaved draft back into the
        // editor.
        _run.Press("Accueil");
        _run.Until(() => _run.One<Home>() != null, "home");
        _run.Press("Conseils et astuces");
        _run.Until(() => Save?.IsVisibleInTree() == true && EditorStatus == "Modification non enregistrée reprise.", "draft reopened");
        Assert.Equal("Texte modifié", Text.Text);

        _run.Press("Annuler");
        Pressed(Confirm("Annuler les modifications").GetOkButton());
        Assert.False(Save.IsVisibleInTree());
        // After cancelling, the server still holds the original text, since nothing was saved.
        Assert.Equal("Texte initial", Guide(id).GetProperty("content").GetString());

        _run.Press("Modifier");
        Text.Text = "Texte final";
        Pressed(Save);
        _run.Until(() => Status == "Guide enregistré : il est à jour pour tous les utilisateurs.", "saved");
        // One save on a new guide gives version 2.
        Assert.Equal(("Texte final", 2), (Guide(id).GetProperty("content").GetString(), Guide(id).GetProperty("version").GetInt32()));
    }

    [Fact]
    public void Save_over_a_newer_version_offers_three_ways_and_a_deleted_guide_or_lost_rights_say_so()
    {
        var id = _server.Guide(_alice, "Guide", "v1");
        Open("alice", 1);
        _run.Press("Modifier");
        Text.Text = "Ma version";
        // Bumps the server to version 2 while the editor is still based on version 1, so the next
        // save conflicts.
        Update(id, "Leur version", 1);
        Pressed(Save);
        _run.Until(() => Confirm("Guide modifié entre-temps") != null, "conflict offered");
        Assert.StartsWith("Rien n'a été enregistré", EditorStatus);
        // Cancel keeps the editor open with the text untouched.
        Pressed(Confirm("Guide modifié entre-temps").GetCancelButton());
        Assert.True(Save.IsVisibleInTree());
        Pressed(Save);
        _run.Until(() => Confirm("Guide modifié entre-temps") != null, "conflict offered again");
        // OK overwrites the other version with "Ma version", bringing the guide to version 3.
        Pressed(Confirm("Guide modifié entre-temps").GetOkButton());
        _run.Until(() => Status == "Guide enregistré : il est à jour pour tous les utilisateurs.", "my version kept");
        Assert.Equal("Ma version", Guide(id).GetProperty("content").GetString());

        _run.Press("Modifier");
        Text.Text = "Encore moi";
        // baseVersion 3 matches the server's current version after the forced save, so this update
        // succeeds and becomes version 4.
        Update(id, "Leur autre version", 3);
        Pressed(Save);
        _run.Until(() => Confirm("Guide modifié entre-temps") != null, "second conflict");
        // The reload action copies the user's title and text, joined by a blank line, to the
        // clipboard and shows the newer server version.
        Confirm("Guide modifié entre-temps").EmitSignal(AcceptDialog.SignalName.CustomAction, "reload");
        _run.Until(() => Status == "Votre texte a été copié dans le presse-papiers.", "new version shown");
        Assert.Equal("Guide\n\nEncore moi", DisplayServer.ClipboardGet());
        Assert.Contains("Leur autre version", Reader.GetParsedText());

        _run.Press("Modifier");
        // The guide is deleted while its editor is open, and another guide is created, so the
        // reloaded list must hold only "Autre".
        _server.Send(HttpMethod.Delete, "/api/guides/" + id, token: _alice);
        var other = _server.Guide(_alice, "Autre", "x");
        Pressed(Save);
        _run.Until(() => _run.One<AcceptDialog>(d => d.Title == "Guide supprimé" && d.Visible) != null, "deleted guide said");
        _run.Until(() => Titles.SequenceEqual(new[] { "Autre" }), "list reloaded");

        _run.Press("Modifier");
        // The editor list is cleared under the store's Gate lock, so the next save is rejected for
        // lost rights and the client drops its edit flag.
        lock (_server.Store.Gate) _server.Store.Editors.Clear();
        Pressed(Save);
        _run.Until(() => EditorStatus.StartsWith("Vous n'êtes plus éditeur des guides"), "lost rights said");
        Assert.False(AppState.Instance.CanEditGuides);
    }

    [Fact]
    public void Guides_are_reordered_deleted_with_confirmation_and_restored()
    {
        foreach (var t in new[] { "A", "B", "C" }) _server.Guide(_alice, t, "Texte " + t);
        Open("alice", 3);
        // Index 1 is "B", which the arrows move down and then back up.
        List.EmitSignal("item_selected", 1);
        Pressed(Tooltip("Descendre le guide choisi"));
        _run.Until(() => Titles.SequenceEqual(new[] { "A", "C", "B" }), "moved down");
        Pressed(Tooltip("Monter le guide choisi"));
        _run.Until(() => Titles.SequenceEqual(new[] { "A", "B", "C" }), "moved up");

        Pressed(Tooltip("Supprimer ce guide (restaurable)"));
        Pressed(Confirm("Supprimer le guide").GetOkButton());
        // Deleting the selected "B" is reported with its title.
        _run.Until(() => Status == "« B » supprimé.", "deleted");
        Assert.Equal(new[] { "A", "C" }, Titles);

        _run.Press("Guides supprimés…");
        var dialog = _run.One<DeletedGuidesDialog>();
        var deleted = dialog.FindChildren("*", "ItemList", true, false).OfType<ItemList>().Single();
        _run.Until(() => deleted.ItemCount == 1, "deleted guides listed");
        Assert.StartsWith("B — supprimé le", deleted.GetItemText(0));
        deleted.Select(0);
        deleted.EmitSignal("item_selected", 0);
        dialog.EmitSignal(AcceptDialog.SignalName.CustomAction, "restore");
        _run.Until(() => Status == "Guide restauré.", "restored");
        // The restored guide comes back at the end of the list and is selected there, at index 2.
        Assert.Equal(new[] { "A", "C", "B" }, Titles);
        Assert.Equal(new[] { 2 }, List.GetSelectedItems());
    }

    [Fact]
    public void History_lists_versions_newest_first_shows_and_restores_one()
    {
        var id = _server.Guide(_alice, "Guide", "Version un");
        // Version 2 is written before the page opens, so the history starts with two versions.
        Update(id, "Version deux", 1);
        Open("alice", 1);
        _run.Press("Historique…");
        var dialog = _run.One<GuideHistoryDialog>();
        var versions = dialog.FindChildren("*", "ItemList", true, false).OfType<ItemList>().Single();
        var preview = dialog.FindChildren("*", "RichTextLabel", true, false).OfType<RichTextLabel>().Single();
        _run.Until(() => versions.ItemCount == 2 && preview.GetParsedText() == "Version deux", "history shown");
        // The newest version is listed first, so index 0 is version 2 and index 1 is version 1.
        Assert.StartsWith("Version 2 — ", versions.GetItemText(0));
        versions.EmitSignal("item_selected", 1);
        _run.Until(() => preview.GetParsedText() == "Version un", "old version shown");
        dialog.EmitSignal(AcceptDialog.SignalName.CustomAction, "restore");
        // Restoring version 1 writes its text as a new version 3, not as a rollback of the number.
        Pressed(Confirm("Restaurer la version 1").GetOkButton());
        _run.Until(() => Status == "Version restaurée.", "restored");
        Assert.Equal(("Version un", 3), (Guide(id).GetProperty("content").GetString(), Guide(id).GetProperty("version").GetInt32()));

        _run.Press("Historique…");
        dialog = _run.One<GuideHistoryDialog>(d => d.Visible);
        versions = dialog.FindChildren("*", "ItemList", true, false).OfType<ItemList>().Single();
        preview = dialog.FindChildren("*", "RichTextLabel", true, false).OfType<RichTextLabel>().Single();
        // The history now holds three versions, newest first, with version 3's text "Version un"
        // shown.
        _run.Until(() => versions.ItemCount == 3 && preview.GetParsedText() == "Version un", "history reloaded");
        // The server moves to version 4 behind the open dialog, so the next restore is based on a
        // stale version.
        Update(id, "Version quatre", 3);
        // Index 1 in the list loaded before that change is version 2.
        versions.EmitSignal("item_selected", 1);
        _run.Until(() => preview.GetParsedText() == "Version deux", "version 2 shown");
        dialog.EmitSignal(AcceptDialog.SignalName.CustomAction, "restore");
        Pressed(Confirm("Restaurer la version 2").GetOkButton());
        var status = dialog.FindChildren("*", "Label", true, false).OfType<Label>().First();
        // The refusal names the other editor by display name, which is why alice was registered
        // with "Alice Roy".
        _run.Until(() => status.Text.StartsWith("Ce guide a été modifié par Alice Roy"), "refused when the guide moved on");
    }
}
