namespace AldaNo.Core.Helpers;

/// <summary>A relationship a path names. A brand-new one has no name until it is saved.</summary>
public sealed record RelationshipPathTarget(
    string? Name,
    string? FromTable,
    string? FromColumn,
    string? ToTable,
    string? ToColumn)
{
    /// <summary>True when the path names a relationship that does not exist yet.</summary>
    public bool IsNew => Name == null;
}

/// <summary>
/// The editor paths for relationships: <see cref="Root"/> followed by an existing relationship's
/// name, or by a marker and the four ends of a new one.
/// </summary>
public static class RelationshipPath
{
    /// <summary>The parent path relationship rows are grouped under.</summary>
    public const string Root = "Relationships";

    /// <summary>
    /// The "@" keeps the marker apart from a name; an escaped name with "@" still parses as
    /// existing.
    /// </summary>
    private const string NewMarker = "@new";

    /// <summary>
    /// Escaping turns a "/" in the name into "%2F", so the path always has exactly two segments.
    /// </summary>
    public static string ForExisting(string name) => $"{Root}/{Uri.EscapeDataString(name)}";

    /// <summary>The path behind the explicit add action.</summary>
    public static string ForNew() => ForNew("", "", "", "");

    /// <summary>
    /// A path that pre-seeds a new relationship's join. Every segment is escaped, so a name that
    /// carries a <c>/</c> or <c>%</c> still reaches the editor intact.
    /// </summary>
    public static string ForNew(
        string fromTable,
        string fromColumn,
        string toTable,
        string toColumn) =>
        $"{Root}/{NewMarker}/" +
        $"{Uri.EscapeDataString(fromTable)}/{Uri.EscapeDataString(fromColumn)}/" +
        $"{Uri.EscapeDataString(toTable)}/{Uri.EscapeDataString(toColumn)}";

    /// <summary>Parses an editor path. False when it is not a relationship path.</summary>
    public static bool TryParse(string path, out RelationshipPathTarget target)
    {
        target = new RelationshipPathTarget(null, null, null, null, null);
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Each segment was escaped, so a name that holds a `/` still splits cleanly.
        var segments = path.Split('/');
        // The root match is case-sensitive.
        if (segments[0] != Root)
        {
            return false;
        }

        // `@new`, then from table, from column, to table, to column.
        if (segments is [_, NewMarker, var ft, var fc, var tt, var tc])
        {
            target = new RelationshipPathTarget(
                null,
                Uri.UnescapeDataString(ft),
                Uri.UnescapeDataString(fc),
                Uri.UnescapeDataString(tt),
                Uri.UnescapeDataString(tc));
            return true;
        }

        // A single empty segment such as "Relationships/" or the marker alone names nothing, and
        // any other segment count is rejected.
        if (segments is [_, { Length: > 0 } name] && name != NewMarker)
        {
            target = new RelationshipPathTarget(Uri.UnescapeDataString(name), null, null, null, null);
            return true;
        }

        return false;
    }
}
