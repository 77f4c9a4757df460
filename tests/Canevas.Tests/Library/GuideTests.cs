/*
 * Checks the guide editor's text tools: rendering its Markdown into Godot BBCode segments split
 * around images, toggling line prefixes and inline markers, building links and image lines, moving
 * an image by paragraph block, and reading guide lists from loose JSON.
 */
using Canevas.Guides;
using Xunit;

namespace Canevas.Tests.Library;

public class GuideTests
{
    /// <summary>
    /// The id is given in upper case inside the Markdown to show image ids come back lower-case.
    /// </summary>
    const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";

    [Fact]
    public void Markdown_renders_blocks_inline_marks_links_and_splits_at_images()
    {
        // The text mixes a heading with closing hashes, a list, escaped asterisks, a numbered
        // item, a quoted link without scheme, an image with options and a text beside it, and a
        // javascript link.
        var md = "## Titre ##\n- un **gras**\n- *it* \\*x\\*\n\n1. premier\n> [note](exemple.com)\n\n"
            + "![Logo](image:" + Id.ToUpperInvariant() + "){50% droite légende à-côté}\nÀ côté [a]\n\n[js](javascript:alert(1))";
        var segments = GuideMarkdown.Render(md);
        // The image cuts the output in three: the text before it, the image itself and the text
        // after it.
        Assert.Equal(3, segments.Count);
        // Headings become bold size 20, lists use ul and ol tags, quotes are indented in grey, and
        // the bare domain gets https.
        Assert.Equal("[font_size=20][b]Titre[/b][/font_size]\n\n[ul]un [b]gras[/b]\n[i]it[/i] *x*[/ul]\n\n[ol type=1]premier[/ol]\n\n"
            + "[indent][color=#6b7785][url=https://exemple.com]note[/url][/color][/indent]", segments[0].BBCode);
        var image = segments[1];
        Assert.True(image.IsImage);
        Assert.Equal(Id, image.ImageId);
        // The options block gives 50% width, right alignment, a caption and text placed beside.
        Assert.Equal((50, ImageAlign.Right, true, true), (image.Image.WidthPercent, image.Image.Align, image.Image.Caption, image.Image.Beside));
        // The paragraph after the image becomes its side text, with square brackets escaped as lb
        // and rb.
        Assert.Equal("À côté [lb]a[rb]", image.BesideBBCode);
        // The javascript link is not turned into a url tag and stays as literal text.
        Assert.Equal("\n\n[lb]js[rb](javascript:alert(1))", segments[2].BBCode);
        // An image referenced twice, in different case, is listed once.
        Assert.Equal(new[] { Id }, GuideMarkdown.ImageIds(md + "\n\n![](image:" + Id + ")"));
        Assert.Throws<ArgumentException>(() => GuideMarkdown.Render("x", "red"));
    }

    [Fact]
    public void Line_styles_toggle_and_replace_prefixes()
    {
        // Numbering replaces other prefixes, leaves blank lines as they are and keeps counting
        // across them.
        Assert.Equal(new[] { "1. a", "", "2. b" }, GuideEditing.ToggleLineStyle(new[] { "- a", "", "> b" }, LineStyle.Numbered));
        // Applying a style every line already has removes it, while another heading level replaces
        // it.
        Assert.Equal(new[] { "a", "b" }, GuideEditing.ToggleLineStyle(new[] { "## a", "## b" }, LineStyle.Heading2));
        Assert.Equal(new[] { "### a" }, GuideEditing.ToggleLineStyle(new[] { "## a" }, LineStyle.Heading3));
        // The bullet sign is also recognised as a prefix to replace.
        Assert.Equal(new[] { "> a" }, GuideEditing.ToggleLineStyle(new[] { "• a" }, LineStyle.Quote));
    }

    [Fact]
    public void Wrap_toggles_markers_and_uses_placeholder()
    {
        // Spaces around the selection stay outside the markers.
        Assert.Equal(" **mot** ", GuideEditing.Wrap(" mot ", "**", "texte"));
        // Text already wrapped in the same marker is unwrapped, while a different marker wraps it
        // again.
        Assert.Equal("mot", GuideEditing.Wrap("**mot**", "**", "texte"));
        Assert.Equal("***mot***", GuideEditing.Wrap("**mot**", "*", "texte"));
        // With an empty selection the placeholder is wrapped instead.
        Assert.Equal("*texte*", GuideEditing.Wrap("", "*", "texte"));
    }

    [Fact]
    public void Links_are_normalized_or_refused()
    {
        // Brackets in the label become parentheses, spaces collapse and https is added to a bare
        // domain.
        Assert.Equal("[Guide (officiel)](https://cnesst.gouv.qc.ca)", GuideEditing.Link(" Guide  [officiel] ", "cnesst.gouv.qc.ca"));
        // An email address gets a mailto scheme and serves as label when none is given.
        Assert.Equal("[mailto:rh@exemple.com](mailto:rh@exemple.com)", GuideEditing.Link("", "rh@exemple.com"));
        // javascript URLs, localhost and URLs containing a space are refused with null.
        Assert.Null(GuideEditing.Link("x", "javascript:alert(1)"));
        Assert.Null(GuideEditing.Link("x", "localhost"));
        Assert.Null(GuideEditing.NormalizeUrl("https://a.com/x y"));
    }

    [Fact]
    public void Image_markup_round_trips_and_moves_by_block()
    {
        // Brackets in the alt text become parentheses so the Markdown stays valid.
        var line = GuideEditing.Image(Id, "Mon [schéma]");
        Assert.Equal("![Mon (schéma)](image:" + Id + ")", line);
        var markup = GuideImageMarkup.TryParse(line + "{150% centre}");
        // A width over 100% is clamped to 100.
        Assert.Equal(100, markup.WidthPercent);
        markup.Caption = true;
        Assert.Equal("![Mon (schéma)](image:" + Id + "){100% centre légende}", markup.ToMarkdown());
        // Image markup must start the line; text before it makes the parse fail.
        Assert.Null(GuideImageMarkup.TryParse("texte " + line));

        var text = "para 1\nsuite\n\n" + line + "\n\n## Titre";
        // Moving up swaps the image with the whole previous block and returns its new first line,
        // 0.
        var (up, upLine) = GuideEditing.MoveImage(text, 3, -1);
        Assert.Equal(line + "\n\npara 1\nsuite\n\n## Titre", up);
        Assert.Equal(0, upLine);
        // An image already first stays put, and a line that is not an image leaves the text
        // unchanged.
        Assert.Equal((up, 0), GuideEditing.MoveImage(up, 0, -1));
        Assert.Equal((text, 0), GuideEditing.MoveImage(text, 0, 1));
    }

    [Fact]
    public void Guide_list_json_tolerates_missing_fields()
    {
        // Entries without an id and null entries are skipped, and a null title reads as empty.
        var list = GuideList.FromJson("{\"guides\":[{\"id\":\"g1\",\"title\":null,\"version\":3},{\"title\":\"sans id\"},null],\"canEdit\":true}");
        Assert.True(list.CanEdit);
        Assert.Equal("g1", Assert.Single(list.Guides).Id);
        Assert.Equal("", list.Guides[0].Title);
        // Text that is not JSON gives no list, and an empty revision list string gives an empty
        // list.
        Assert.Null(GuideList.FromJson("<html>"));
        Assert.Empty(GuideRevisionInfo.ListFromJson(""));
    }
}
