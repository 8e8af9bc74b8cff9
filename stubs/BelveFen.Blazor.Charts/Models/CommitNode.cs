// Stands in for CommitNode of the maker's chart library BelveFen.Blazor.Charts, which can't be had:
// the members AldaNo's CommitGraphView fills.
namespace BelveFen.Blazor.Charts.Models;

/// <summary>
/// One commit of a <see cref="Components.CommitGraph"/>: its id, the ids of its parents, and what is shown
/// beside its dot.
/// </summary>
public class CommitNode
{
    public string Id { get; set; } = string.Empty;
    public IReadOnlyList<string> ParentIds { get; set; } = Array.Empty<string>();
    public string Message { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public DateTimeOffset? Date { get; set; }
    public IReadOnlyList<string> Refs { get; set; } = Array.Empty<string>();
    public int? FilesChanged { get; set; }
    public int? Insertions { get; set; }
    public int? Deletions { get; set; }
}
