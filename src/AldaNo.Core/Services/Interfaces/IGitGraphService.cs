#nullable enable

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// A single commit in the repository's DAG and the branch / tag refs that
/// point at it.
/// </summary>
/// <param name="Sha">Full commit hash.</param>
/// <param name="ParentShas">Parent commit hashes (empty for the root commit,
/// multiple for merge commits).</param>
/// <param name="Author">Author display name.</param>
/// <param name="When">Author timestamp.</param>
/// <param name="Message">Commit message.</param>
/// <param name="Refs">Branch / tag names whose tip resolves to this commit.</param>
/// <param name="FilesChanged">Optional: number of files touched.</param>
/// <param name="Insertions">Optional: lines added. See FilesChanged.</param>
/// <param name="Deletions">Optional: lines removed. See FilesChanged.</param>
public record GitGraphCommit(
    string Sha,
    IReadOnlyList<string> ParentShas,
    string Author,
    DateTimeOffset When,
    string Message,
    IReadOnlyList<string> Refs,
    int? FilesChanged = null,
    int? Insertions = null,
    int? Deletions = null);

/// <summary>
/// One page of <see cref="GitGraphCommit"/> rows along with a flag telling
/// the caller whether more rows are available.
/// </summary>
public record GitCommitGraphPage(
    IReadOnlyList<GitGraphCommit> Commits,
    bool HasMore);
