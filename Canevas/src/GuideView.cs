using Canevas.Guides;
using Godot;

/// <summary>
/// The guides' page turned into BBCode for the engine's <see cref="RichTextLabel"/> — the one place markdown
/// meets pixels. Everything decided about the text itself lives in <see cref="GuideMarkdown"/>; this file only
/// decides how it is drawn: colours from the theme, images sized and loaded from the cache, clicks bound to the
/// URL rule of <see cref="GuideEditing"/>.
/// </summary>
public static class GuideView
{
    /// <summary>A label preset for reading: markup enabled, selectable, wrapping at the panel width.</summary>
    public static RichTextLabel Create()
    {
        RichTextLabel rtl = new()
        {
            BbcodeEnabled = true,
            ScrollActive = true,
            SelectionEnabled = true,
            ContextMenuEnabled = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        rtl.AddThemeConstantOverride("line_separation", 3);
        rtl.MetaClicked += meta =>
        {
            // Only a genuine external URL leaves the app — anything else shown as a link isn't openable.
            string url = meta.AsString();
            // Opens only when normalizing leaves the URL unchanged; any rewritten or rejected
            // value stays in the app.
            if (GuideEditing.NormalizeUrl(url) == url) OS.ShellOpen(url);
        };
        // The hovered link target is shown as the tooltip and cleared when the pointer leaves.
        rtl.MetaHoverStarted += meta => rtl.TooltipText = meta.AsString();
        rtl.MetaHoverEnded += _ => rtl.TooltipText = "";
        return rtl;
    }

    /// <summary>Renders a guide's markdown into the label: prose as BBCode, images as cached textures.</summary>
    public static void Render(RichTextLabel rtl, string markdown)
    {
        // The markdown is stored on the label so late image callbacks can tell whether this label
        // still shows the same guide.
        rtl.SetMeta("guide_markdown", markdown ?? "");
        rtl.Clear();
        // With a 500-pixel label this gives 460; narrower labels never go below 200.
        float width = Mathf.Max(200, rtl.Size.X - 40);        // inner width, so images never widen the guide horizontally
        bool first = true;
        foreach (GuideSegment segment in GuideMarkdown.Render(markdown, ThemeFactory.Hex(ThemeFactory.Muted)))
        {
            if (!segment.IsImage)
            {
                rtl.AppendText(segment.BBCode);
                first = false;
                continue;
            }

            // No separator before a leading image, so the guide does not start with blank lines.
            if (!first) rtl.AppendText("\n\n");               // an image gets its own block: never spliced into a sentence
            first = false;

            GuideImageMarkup image = segment.Image;
            if (segment.BesideBBCode != null)
            {
                // A beside image defaults to 40 percent, leaving the text column 60.
                int pct = image.WidthPercent ?? 40;
                bool onRight = image.Align == ImageAlign.Right;
                rtl.PushTable(2);
                // Expand ratios are set by column index, so with the image on the right column 1
                // takes the image share.
                rtl.SetTableColumnExpand(onRight ? 1 : 0, true, pct);
                rtl.SetTableColumnExpand(onRight ? 0 : 1, true, 100 - pct);
                if (onRight)
                {
                    rtl.PushCell();
                    rtl.SetCellPadding(new Rect2(0, 0, 12, 0));
                    rtl.AppendText(segment.BesideBBCode);
                    rtl.Pop();
                }
                rtl.PushCell();
                // The 16 pixels are taken off for the 12-pixel cell padding beside the text; with
                // 460 width and 40 percent the image gets 177.6.
                AddImage(rtl, markdown, image, (width - 16) * pct / 100);
                rtl.Pop();
                if (!onRight)
                {
                    rtl.PushCell();
                    rtl.SetCellPadding(new Rect2(12, 0, 0, 0));
                    rtl.AppendText(segment.BesideBBCode);
                    rtl.Pop();
                }
                rtl.Pop();
            }
            else
            {
                // Alignment is a paragraph property, so an aligned image pushes its own paragraph.
                rtl.PushParagraph(image.Align switch { ImageAlign.Center => HorizontalAlignment.Center, ImageAlign.Right => HorizontalAlignment.Right, _ => HorizontalAlignment.Left });
                // Without a percentage the width stays null and AddImage falls back to the
                // texture's own width.
                AddImage(rtl, markdown, image, image.WidthPercent is { } pct ? width * pct / 100 : null);
                rtl.Pop();
            }
        }
    }

    /// <summary>Inserts one image: scaled to the requested width, else to its own width capped at the label's;
    /// a plain placeholder line until its bytes arrive; a quiet note if they never do.</summary>
    static void AddImage(RichTextLabel rtl, string markdown, GuideImageMarkup image, float? width)
    {
        // Same bound as Render's inner width, recomputed here because width may be null.
        float cap = Mathf.Max(200, rtl.Size.X - 40);
        Texture2D texture = GuideImageCache.Get(image.Id);
        if (texture != null)
        {
            // A requested width wins; otherwise the image keeps its own width, capped to the label.
            int w = (int)Mathf.Round(width ?? Mathf.Min(texture.GetWidth(), cap));
            // Height 0 keeps the aspect ratio; the 16-pixel floor keeps a tiny percentage visible.
            rtl.AddImage(texture, Mathf.Max(16, w), 0, null, InlineAlignment.Center, null, default, false, image.Alt);
            if (image.Caption && image.Alt.Length > 0)
                rtl.AppendText($"\n[font_size=13][i][color={ThemeFactory.Hex(ThemeFactory.Muted)}]{GuideMarkdown.EscapeText(image.Alt)}[/color][/i][/font_size]");
        }
        else if (GuideImageCache.HasFailed(image.Id))
        {
            // A failed image shows this note on every render until a later Put or successful fetch
            // clears the failure.
            rtl.AppendText($"[color={ThemeFactory.Hex(ThemeFactory.Danger)}][i]Image indisponible[/i][/color]");
        }
        else
        {
            // Fetched asynchronously: the fragment renders as a placeholder now and the page re-renders once
            // cached. The markdown is carried on the label itself and the page checked first — opening another
            // guide in that meantime must not paint the previous one over it.
            rtl.AppendText($"[color={ThemeFactory.Hex(ThemeFactory.Subtle)}][i]Chargement de l'image…[/i][/color]");
            string expected = markdown ?? "";
            GuideImageCache.Fetch(image.Id, _ =>
            {
                // The label may be freed, or showing another guide, by the time the bytes arrive;
                // re-rendering then would touch a dead object or overwrite the new page.
                if (GodotObject.IsInstanceValid(rtl) && rtl.GetMeta("guide_markdown", "").AsString() == expected) Render(rtl, expected);
            });
        }
    }
}
