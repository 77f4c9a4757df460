namespace Canevas.Guides;

using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// A note as the server knows it (GuideInfo in net_plugin/src/main.rs), plus
/// <see cref="Content"/> when the note has been opened.
/// <para>
/// Read case-insensitively and tolerant of missing fields; see
/// <see cref="GuideFormat.Read{T}"/>.
/// </para>
/// </summary>
public sealed class GuideInfo
{
    public string Id { get; set; } = "";
    public int Position { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public int Version { get; set; }
    public System.DateTime UpdatedAt { get; set; }
    public string UpdatedBy { get; set; } = "";

    public string UpdatedText => "Modifié le " + GuideFormat.DateTime(UpdatedAt) + " par " + UpdatedBy;
}

/// <summary>The notes in display order and whether this session may edit them.</summary>
public sealed class GuideList
{
    public List<GuideInfo> Guides { get; set; } = new();
    public bool CanEdit { get; set; }

    public static GuideList FromJson(string json)
    {
        var o = GuideFormat.Read<GuideList>(json);
        if (o == null) return null;
        // A missing or null "guides" field becomes an empty list, so callers can enumerate it
        // without a null check.
        o.Guides ??= new List<GuideInfo>();
        // A null element would otherwise sail through here and trip the UI.
        o.Guides.RemoveAll(g => g == null || string.IsNullOrEmpty(g.Id));
        // Null strings from an explicit JSON null are replaced so the labels and the renderer
        // never see null.
        foreach (var g in o.Guides) { g.Title ??= ""; g.Content ??= ""; g.UpdatedBy ??= ""; }
        return o;
    }
}

/// <summary>One past version of a note (GuideRevisionInfo), as the server
/// keeps it.</summary>
public sealed class GuideRevisionInfo
{
    public int Version { get; set; }
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public System.DateTime CreatedAt { get; set; }
    public string Author { get; set; } = "";
    public string Note { get; set; } = "";
    public string Label => $"Version {Version} — {GuideFormat.DateTime(CreatedAt)} — {Author} ({Note})";

    public static List<GuideRevisionInfo> ListFromJson(string json)
        => GuideFormat.Read<List<GuideRevisionInfo>>(json) ?? new List<GuideRevisionInfo>();

    public static GuideRevisionInfo FromJson(string json) => GuideFormat.Read<GuideRevisionInfo>(json);
}

/// <summary>One soft-deleted note (GuideTrashRow in net_plugin/src/main.rs).
/// Deliberately without the note's text: a trash listing is a menu, not
/// an archive.</summary>
public sealed class DeletedGuideInfo
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public System.DateTime DeletedAt { get; set; }
    public string DeletedBy { get; set; } = "";
    public string Label => $"{Title} — supprimé le {GuideFormat.DateTime(DeletedAt)} par {DeletedBy}";

    public static List<DeletedGuideInfo> ListFromJson(string json)
        => GuideFormat.Read<List<DeletedGuideInfo>>(json) ?? new List<DeletedGuideInfo>();
}

/// <summary>
/// Shared helpers behind <see cref="GuideInfo"/> and its few siblings: the
/// JSON options and the date format.
/// </summary>
internal static class GuideFormat
{
    /// <summary>
    /// Case-insensitive names let the server's snake- or lower-case field names bind, as long as
    /// they differ only in case.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };
    // Dates are shown in Canadian French.
    private static readonly System.Globalization.CultureInfo French = System.Globalization.CultureInfo.GetCultureInfo("fr-CA");

    /// <summary>Deserializes <paramref name="json"/>, or null when it is not
    /// valid — a viewer must not crash on a response that does not parse.</summary>
    public static T Read<T>(string json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Only JsonException is caught; other exceptions still propagate to the caller.
        try { return System.Text.Json.JsonSerializer.Deserialize<T>(json, Opts); }
        catch (JsonException) { return null; }
    }

    public static string DateTime(System.DateTime utc)
    {
        // A value that carries no kind is taken as UTC, as the server writes
        // it, so that it is shown in local time rather than as is.
        var local = (utc.Kind == System.DateTimeKind.Unspecified ? System.DateTime.SpecifyKind(utc, System.DateTimeKind.Utc) : utc).ToLocalTime();
        // Gives e.g. « 5 mars 2024 à 14 h 07 ».
        return local.ToString("d MMMM yyyy", French) + " à " + local.ToString("H' h 'mm", French);
    }
}
