namespace Canevas.Ui;

/// <summary>
/// The Canevas colour system, as one named palette per mode.
///
/// Everything here is a <b>role</b>, never a widget: a button, a badge and a selection
/// highlight share nothing but an accent colour. Roles let each widget keep its own size
/// and rhythm while the colours of the product stay one system.
///
/// Colours only, as hex strings, no WPF brushes, so this type stays free of any UI
/// framework.
/// </summary>
public sealed class Palette
{
    /// <summary>
    /// A bool, not a string, so Roles() leaves it out of the colour list.
    /// </summary>
    public bool IsDark { get; init; }

    // --- Surfaces ----------------------------------------------------------------
    public string Page { get; init; }        // the canvas behind every window
    /// <summary>
    /// Init-only, so Light and Dark stay fixed once built and can be shared without copying.
    /// </summary>
    public string Surface { get; init; }     // cards and panels
    public string SurfaceAlt { get; init; }  // raised / secondary surface, banners
    public string Input { get; init; }       // the writing area of an editable field

    // --- Lines ---------------------------------------------------------------------
    public string Border { get; init; }      // hairline separators, card edges
    /// <summary>
    /// Darker than Border in light mode and lighter in dark mode, so an edit field edge stays
    /// distinct from hairlines in both.
    /// </summary>
    public string BorderStrong { get; init; } // a field edge that must be *found*

    // --- Text ------------------------------------------------------------------------
    public string Text { get; init; }        // everything a person reads
    public string TextMuted { get; init; }   // supporting text
    public string TextSubtle { get; init; }  // metadata that genuinely is secondary

    // --- The one action colour --------------------------------------------------------
    public string Accent { get; init; }
    public string AccentHover { get; init; }
    public string AccentPressed { get; init; }
    /// <summary>
    /// Dark text in dark mode, because the dark accent is light enough that white on it would read
    /// poorly.
    /// </summary>
    public string OnAccent { get; init; }     // text/icon drawn on an accent fill
    public string AccentSoft { get; init; }   // a wash behind an accent item
    /// <summary>
    /// Separate from Accent so link text can be tuned for contrast against the page without
    /// changing fills.
    /// </summary>
    public string AccentText { get; init; }   // accent used *as text* (links)

    /// <summary>
    /// The colour of a <b>selected text range</b>.
    /// </summary>
    public string Selection { get; init; }

    // --- Navigation chrome (the persistent left rail) -----------------------------------
    public string Sidebar { get; init; }
    /// <summary>
    /// The rail keeps its own text colours because it sits on a dark fill even in light mode.
    /// </summary>
    public string SidebarText { get; init; }
    public string SidebarMuted { get; init; }
    public string SidebarHover { get; init; }
    public string SidebarActive { get; init; }
    public string SidebarActiveText { get; init; }
    public string SidebarBorder { get; init; }
    /// <summary>
    /// Each status has a strong colour and a Soft wash behind it, following the same pairing as
    /// Accent and AccentSoft.
    /// </summary>
    public string Danger { get; init; }
    public string DangerSoft { get; init; }
    public string Success { get; init; }
    public string SuccessSoft { get; init; }
    public string Warning { get; init; }
    public string WarningSoft { get; init; }

    // --- Editor ----------------------------------------------------------------------------
    public string Editor { get; init; }

    /// <summary>
    /// What the staging / preview badge and the matching window tints paint with. The same
    /// in both modes on purpose: identity, not an adaptive surface.
    /// </summary>
    public string ChannelStaging { get; init; }
    /// <inheritdoc cref="ChannelStaging"/>
    public string ChannelPreview { get; init; }

    /// <summary>The palette for a mode.</summary>
    public static Palette For(bool dark) => dark ? Dark : Light;

    /// <summary>Every colour role of this palette, by name.</summary>
    public IReadOnlyList<(string Name, string Value)> Roles() =>
        typeof(Palette).GetProperties()
               .Where(p => p.PropertyType == typeof(string))
               .Select(p => (p.Name, (string)p.GetValue(this)!))
               .ToList();

    // --- Modes ---------------------------------------------------------------------------
    public static Palette Light { get; } = new()
    {
        IsDark = false,
        Page = "#F4F6F8",
        Surface = "#FFFFFF",
        SurfaceAlt = "#EEF1F4",
        Input = "#FFFFFF",
        Border = "#DCE1E6",
        BorderStrong = "#A7B1BC",
        Text = "#1B2430",
        TextMuted = "#53606D",
        TextSubtle = "#6B7785",
        Accent = "#0F6E56",
        AccentHover = "#0C5E49",
        AccentPressed = "#094C3B",
        OnAccent = "#FFFFFF",
        AccentSoft = "#E2F2EB",
        AccentText = "#0B6650",
        Selection = "#BFE3D5",
        Sidebar = "#123B33",
        SidebarText = "#D7EBE4",
        SidebarMuted = "#97BCB0",
        SidebarHover = "#1B4A40",
        SidebarActive = "#2A5C51",
        SidebarActiveText = "#FFFFFF",
        SidebarBorder = "#1F4D43",
        Danger = "#B42318",
        DangerSoft = "#FDECEA",
        Success = "#17754A",
        SuccessSoft = "#E3F4EA",
        Warning = "#8A5300",
        WarningSoft = "#FDF1DC",
        Editor = "#9A5B05",

        ChannelStaging = "#B9480E",
        ChannelPreview = "#6B42B8",
    };

    /// <summary>
    /// The dark mode: its own values, not <see cref="Light"/> with the colours swapped.
    /// </summary>
    public static Palette Dark { get; } = new()
    {
        IsDark = true,
        Page = "#111418",
        Surface = "#191D22",
        SurfaceAlt = "#21262C",
        Input = "#14181C",
        Border = "#2B3138",
        BorderStrong = "#414A54",
        Text = "#E6E9EC",
        TextMuted = "#A3ABB3",
        TextSubtle = "#8A939C",
        Accent = "#2BB487",
        AccentHover = "#35C493",
        AccentPressed = "#249E76",
        OnAccent = "#06281F",
        AccentSoft = "#173A30",
        AccentText = "#5FD0A8",
        Selection = "#1F5544",
        Sidebar = "#15191E",
        SidebarText = "#C9CED3",
        SidebarMuted = "#8A939C",
        SidebarHover = "#1D2228",
        SidebarActive = "#1C3330",
        SidebarActiveText = "#9FE3CA",
        SidebarBorder = "#252B31",
        Danger = "#F2837A",
        DangerSoft = "#3B2120",
        Success = "#56C995",
        SuccessSoft = "#17332A",
        Warning = "#E9B04F",
        WarningSoft = "#3A2D14",
        Editor = "#9A5B05",

        ChannelStaging = "#B9480E",
        ChannelPreview = "#6B42B8",
    };
}
