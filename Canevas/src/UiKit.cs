/*
 * Each helper builds a fresh tree of Godot controls, applies theme type variations and spacing
 * overrides, and returns its root for the caller to place in a page. EmptyState puts an IconBadge
 * on top of its column. IconBadge and Card draw their backgrounds with ThemeFactory.Flat
 * styleboxes. Both button builders give a pointing-hand cursor and connect Pressed only when a
 * handler is passed.
 */
using System;
using Godot;

/// <summary>
/// Les briques communes des pages : en-tête, état vide, boutons, pastille d'icône, carte et séparateur
/// « ou ». Les glyphes sont ceux de Segoe MDL2 (voir <see cref="Canevas.Ui.Icons"/>).
/// </summary>
public static class UiKit
{
    /// <summary>Titre et sous-titre de la page, les actions à droite.</summary>
    public static Control PageHeader(string title, string subtitle, params Control[] actions)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        // ExpandFill lets the title column take all leftover width, which pushes the actions to
        // the right edge.
        var titles = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        titles.AddThemeConstantOverride("separation", 4);
        titles.AddChild(new Label { Text = title, ThemeTypeVariation = "TitleLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart });
        // A null or empty subtitle adds no label, so it leaves no blank line under the title.
        if (!string.IsNullOrEmpty(subtitle))
            titles.AddChild(new Label { Text = subtitle, ThemeTypeVariation = "MutedLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart });
        row.AddChild(titles);
        foreach (var action in actions)
        {
            // This overwrites whatever vertical flag the caller set, so each action sits centered
            // against a title that may wrap onto several lines.
            action.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            row.AddChild(action);
        }
        return row;
    }

    /// <summary>Un état vide centré : icône, titre, explication et actions éventuelles.</summary>
    public static Control EmptyState(string icon, string title, string text, params Control[] actions)
    {
        // ExpandFill makes the center container take the page's remaining height, so the state
        // sits in the middle of the free space.
        var center = new CenterContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        // The 420-pixel minimum gives the column a width at which its autowrapping labels can
        // break their lines.
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(420, 0), Alignment = BoxContainer.AlignmentMode.Center };
        box.AddThemeConstantOverride("separation", 10);
        center.AddChild(box);
        // At 56 pixels the badge gets a corner radius of 14 and a glyph size of 28 (see
        // IconBadge).
        var badge = IconBadge(icon, 56);
        badge.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        box.AddChild(badge);
        box.AddChild(new Label { Text = title, ThemeTypeVariation = "HeadingLabel", HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart });
        box.AddChild(new Label { Text = text, ThemeTypeVariation = "MutedLabel", HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart });
        foreach (var action in actions)
        {
            action.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
            box.AddChild(action);
        }
        return center;
    }

    /// <summary>Un bouton « icône + texte » ; <paramref name="variation"/> : PrimaryButton, GhostButton ou null.</summary>
    public static Button Button(string icon, string text, string variation, Action onPressed = null)
    {
        // With icon "X" and text "Save", the label is "X   Save"; a null or empty icon leaves the
        // text alone.
        var button = new Button
        {
            Text = string.IsNullOrEmpty(icon) ? text : icon + "   " + text,
            ThemeTypeVariation = variation ?? "",
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        // Without a handler the button is returned unconnected, so the caller can hook up Pressed
        // itself.
        if (onPressed != null) button.Pressed += onPressed;
        return button;
    }

    /// <summary>Un bouton plat qui ne montre que son icône ; le libellé est dans l'infobulle.</summary>
    public static Button IconButton(string icon, string tooltip, Action onPressed)
    {
        var button = new Button
        {
            Text = icon,
            TooltipText = tooltip,
            Flat = true,
            ThemeTypeVariation = "GhostButton",
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        };
        if (onPressed != null) button.Pressed += onPressed;
        return button;
    }

    /// <summary>Une icône sur une tuile carrée (accent doux par défaut).</summary>
    public static Control IconBadge(string icon, int size, Color? bg = null, Color? fg = null)
    {
        var tile = new PanelContainer { CustomMinimumSize = new Vector2(size, size), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        var fill = bg ?? ThemeFactory.AccentSoft;
        // The corner radius is a quarter of the side, in integer division: a size of 56 gives 14,
        // and a size of 10 gives 2.
        tile.AddThemeStyleboxOverride("panel", ThemeFactory.Flat(fill, fill, size / 4));
        var glyph = new Label { Text = icon, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        glyph.AddThemeColorOverride("font_color", fg ?? ThemeFactory.AccentText);
        // The glyph is drawn at half the tile's size, so a 56-pixel tile shows a 28-pixel glyph.
        glyph.AddThemeFontSizeOverride("font_size", size / 2);
        tile.AddChild(glyph);
        return tile;
    }

    /// <summary>Une carte ; son contenu est la colonne rendue par <paramref name="content"/>.</summary>
    public static PanelContainer Card(out VBoxContainer content, int padding = 16, int gap = 8)
    {
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", ThemeFactory.Flat(ThemeFactory.Card, ThemeFactory.Border, 12, 1, padding, padding));
        // Callers put their rows in this column through the out parameter and place the returned
        // card in their own layout.
        content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", gap);
        card.AddChild(content);
        return card;
    }

    /// <summary>Deux filets encadrant un mot (« ou »).</summary>
    public static HBoxContainer OrDivider(string text)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        // The two separators share the leftover width equally, which keeps the word centered
        // between them.
        row.AddChild(new HSeparator { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        row.AddChild(new Label { Text = text, ThemeTypeVariation = "CaptionLabel" });
        row.AddChild(new HSeparator { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        return row;
    }
}
