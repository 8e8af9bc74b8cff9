namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// A point-in-time view of a Git branch - its short (display) name, full
/// canonical ref, whether the local HEAD sits on it, and whether the entry
/// is a remote-tracking ref (<c>origin/main</c>) rather than a local branch
/// (<c>main</c>).
/// </summary>
/// <param name="FriendlyName">Display name - <c>main</c> for a local branch,
/// <c>origin/main</c> for a remote-tracking branch.</param>
/// <param name="CanonicalName">Full refname - <c>refs/heads/main</c> /
/// <c>refs/remotes/origin/main</c>.</param>
/// <param name="IsCurrentRepositoryHead">True when this branch is the
/// repository's current HEAD.</param>
/// <param name="IsRemote">True for <c>refs/remotes/&lt;remote&gt;/&lt;branch&gt;</c>
/// entries.</param>
/// <param name="HasUpstream">True when the branch carries an upstream
/// tracking ref.</param>
public record GitBranchInfo(
    string FriendlyName,
    string CanonicalName,
    bool IsCurrentRepositoryHead,
    bool IsRemote,
    bool HasUpstream = false);

/// <summary>
/// A point-in-time entry in the repository's stash list.
/// </summary>
/// <param name="Index">Zero-based position in the stash list, with
/// the most recent stash at index 0.</param>
/// <param name="Message">Stash message.</param>
/// <param name="When">Timestamp of when the stash was created.</param>
public record StashEntry(
    int Index,
    string Message,
    DateTimeOffset When);
