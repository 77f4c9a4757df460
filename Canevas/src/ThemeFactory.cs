/*
 * Turns the current palette into Godot colors and builds the app's root theme from them. Every
 * color property reads `_palette` again on each access, so after `Use` switches palettes, later
 * reads and later `Build` calls pick up the new colors. A `Theme` that has already been built
 * keeps the colors it was built with, so it has to be built again and reapplied. The fonts are
 * made once and are the same in every palette.
 */
using Canevas.Ui;
using Godot;

/// <summary>
/// La palette courante (<see cref="Palette"/>) en couleurs Godot, sous les noms qu'emploient les
/// écrans, et le thème racine de l'application avec ses variations de type (PrimaryButton,
/// GhostButton, TitleLabel…). <see cref="Use"/> choisit la palette, <see cref="Build"/> en fait le thème.
/// </summary>
public static class ThemeFactory
{
    /// <summary>
    /// Until `Use` is first called, every color and every built theme comes from the light palette.
    /// </summary>
    private static Palette _palette = Palette.Light;

    /// <summary>
    /// A null palette falls back to Light, so `_palette` is never null and the properties below
    /// cannot fail on it.
    /// </summary>
    public static void Use(Palette palette) => _palette = palette ?? Palette.Light;

    public static bool IsDark => _palette.IsDark;

    /// <summary>
    /// Each read creates a new `Color` from the current palette value; nothing is cached.
    /// </summary>
    public static Color Page => new(_palette.Page);
    public static Color Card => new(_palette.Surface);
    public static Color SurfaceAlt => new(_palette.SurfaceAlt);
    public static Color Input => new(_palette.Input);
    public static Color Border => new(_palette.Border);
    public static Color BorderStrong => new(_palette.BorderStrong);
    public static Color Text => new(_palette.Text);
    public static Color Muted => new(_palette.TextMuted);
    public static Color Subtle => new(_palette.TextSubtle);
    public static Color Accent => new(_palette.Accent);
    public static Color AccentHover => new(_palette.AccentHover);
    public static Color AccentPressed => new(_palette.AccentPressed);
    public static Color OnAccent => new(_palette.OnAccent);
    public static Color AccentSoft => new(_palette.AccentSoft);
    public static Color AccentText => new(_palette.AccentText);
    public static Color Selection => new(_palette.Selection);
    public static Color SidebarBg => new(_palette.Sidebar);
    public static Color SidebarText => new(_palette.SidebarText);
    public static Color SidebarMuted => new(_palette.SidebarMuted);
    public static Color SidebarHover => new(_palette.SidebarHover);
    public static Color SidebarActive => new(_palette.SidebarActive);
    public static Color SidebarActiveText => new(_palette.SidebarActiveText);
    public static Color SidebarBorder => new(_palette.SidebarBorder);
    public static Color Danger => new(_palette.Danger);
    public static Color Success => new(_palette.Success);
    public static Color Warning => new(_palette.Warning);
    public static Color WarningSoft => new(_palette.WarningSoft);
    public static Color Editor => new(_palette.Editor);
    public static Color ChannelStaging => new(_palette.ChannelStaging);
    public static Color ChannelPreview => new(_palette.ChannelPreview);
    /// <summary>
    /// `White` and `Clear` are the only colors that ignore the palette. `Clear` has alpha 0, so a
    /// box filled with it shows only what lies behind it.
    /// </summary>
    public static Color White => Colors.White;
    public static Color Clear => new(0, 0, 0, 0);

    /// <summary>
    /// These are created once, when the type is initialized. Their weights are 400 for regular, 600
    /// for semibold and 700 for bold.
    /// </summary>
    public static readonly Font Regular = Font(400);
    public static readonly Font Semibold = Font(600);
    public static readonly Font Bold = Font(700);

    /// <summary>
    /// A `SystemFont` uses the first family in this list that is installed on the machine.
    /// </summary>
    private static Font Font(int weight) =>
        new SystemFont { FontNames = new[] { "Segoe UI", "Segoe MDL2 Assets", "Noto Sans" }, FontWeight = weight };

    /// <summary>« #rrggbb », pour le BBCode.</summary>
    public static string Hex(Color color) => "#" + color.ToHtml(false);

    /// <summary>Un fond plein : rayon des coins, bordure, marges intérieures horizontale et verticale.</summary>
    public static StyleBoxFlat Flat(Color bg, Color border, int radius, int borderWidth = 0, int padH = 0, int padV = 0)
    {
        // `padH` sets both the left and right margins and `padV` sets both the top and bottom. For
        // example, `Flat(Card, Border, 12, 1, 16, 16)` gives 12-pixel corners, a 1-pixel border
        // and 16 pixels of inner space on every side.
        var box = new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border,
            ContentMarginLeft = padH,
            ContentMarginRight = padH,
            ContentMarginTop = padV,
            ContentMarginBottom = padV,
        };
        box.SetCornerRadiusAll(radius);
        // With the default width of 0, the border color has no visible effect.
        box.SetBorderWidthAll(borderWidth);
        return box;
    }

    /// <summary>Une pastille : un PanelContainer dont le premier enfant est son étiquette.</summary>
    public static PanelContainer Pill(string text, Color bg, Color fg, int fontSize = 12)
    {
        // Ignore lets mouse events pass through the pill to whatever control lies under it.
        var pill = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // The border is given the same color as the fill and a width of 0. The pill gets rounded
        // ends with 10 pixels of horizontal and 3 of vertical padding.
        pill.AddThemeStyleboxOverride("panel", Flat(bg, bg, 10, 0, 10, 3));
        var label = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        label.AddThemeColorOverride("font_color", fg);
        label.AddThemeFontOverride("font", Semibold);
        label.AddThemeFontSizeOverride("font_size", fontSize);
        pill.AddChild(label);
        return pill;
    }

    /// <summary>Le thème racine, construit sur la palette courante.</summary>
    public static Theme Build()
    {
        // Controls that set no font or size of their own get the regular font at 14 pixels.
        var theme = new Theme { DefaultFont = Regular, DefaultFontSize = 14 };

        theme.SetColor("font_color", "Label", Text);
        theme.SetStylebox("panel", "PanelContainer", Flat(Card, Border, 12, 1, 16, 16));
        // Windows get square corners and no border, unlike the 12-pixel rounded cards above.
        theme.SetStylebox("panel", "Window", Flat(Card, Border, 0, 0, 16, 16));
        foreach (var type in new[] { "LineEdit", "TextEdit" })
        {
            // The focus box below keeps the same 10×7 padding as this one, so the text does not
            // shift when a field gains focus. Only the border changes, to the accent color at 2
            // pixels.
            theme.SetStylebox("normal", type, Flat(Input, BorderStrong, 8, 1, 10, 7));
            theme.SetStylebox("focus", type, Flat(Input, Accent, 8, 2, 10, 7));
            theme.SetColor("font_color", type, Text);
            theme.SetColor("selection_color", type, Selection);
        }
        theme.SetStylebox("normal", "Button", Flat(Card, BorderStrong, 8, 1, 14, 8));
        theme.SetStylebox("hover", "Button", Flat(SurfaceAlt, BorderStrong, 8, 1, 14, 8));
        // Pressed keeps the hover fill and adds an accent border.
        theme.SetStylebox("pressed", "Button", Flat(SurfaceAlt, Accent, 8, 1, 14, 8));
        theme.SetColor("font_color", "Button", Text);

        // A type variation falls back to its base type for any item it does not set. PrimaryButton
        // therefore takes its font size and any other unset items from Button.
        theme.SetTypeVariation("PrimaryButton", "Button");
        theme.SetStylebox("normal", "PrimaryButton", Flat(Accent, Accent, 8, 0, 16, 8));
        theme.SetStylebox("hover", "PrimaryButton", Flat(AccentHover, AccentHover, 8, 0, 16, 8));
        theme.SetStylebox("pressed", "PrimaryButton", Flat(AccentPressed, AccentPressed, 8, 0, 16, 8));
        theme.SetColor("font_color", "PrimaryButton", OnAccent);
        theme.SetFont("font", "PrimaryButton", Semibold);

        // GhostButton defines no pressed box, so when pressed it shows Button's pressed box
        // (SurfaceAlt fill with an accent border).
        theme.SetTypeVariation("GhostButton", "Button");
        theme.SetStylebox("normal", "GhostButton", Flat(Clear, Clear, 8, 0, 10, 8));
        theme.SetStylebox("hover", "GhostButton", Flat(AccentSoft, AccentSoft, 8, 0, 10, 8));
        theme.SetColor("font_color", "GhostButton", AccentText);

        // Each tuple is a label variation: name, font size, font and color. For example,
        // CaptionLabel is 12 pixels, regular weight, in the Subtle color.
        foreach (var (name, size, font, color) in new[]
        {
            ("TitleLabel", 26, Bold, Text), ("HeadingLabel", 20, Semibold, Text), ("SubheadingLabel", 16, Semibold, Text),
            ("MutedLabel", 14, Regular, Muted), ("CaptionLabel", 12, Regular, Subtle),
        })
        {
            theme.SetTypeVariation(name, "Label");
            theme.SetFontSize("font_size", name, size);
            theme.SetFont("font", name, font);
            theme.SetColor("font_color", name, color);
        }

        theme.SetTypeVariation("SubtlePanel", "PanelContainer");
        // SubtlePanel uses the alternate surface with a 10-pixel radius and smaller padding than
        // the default 12-pixel card.
        theme.SetStylebox("panel", "SubtlePanel", Flat(SurfaceAlt, Border, 10, 1, 14, 12));
        return theme;
    }
}
