/*
 * Declares the git operations the app runs on repositories on disk, grouped as status and staging,
 * commits, branches, remote sync, diffs and file content, history, and stashing. Most members take
 * the repository path on every call. Fetch, pull, push, connection test and clone are async and
 * cancellable, and the rest are synchronous. Some members return LibGit2Sharp types such as
 * Repository and Commit directly. Listeners to RepositoryChanged can refresh after a mutation.
 */
using LibGit2Sharp;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces;

public interface IGitService
{
    /// <summary>Raised after any repo mutation.</summary>
    event Action RepositoryChanged;

    bool IsGitRepo(string path);
    /// <summary>
    /// The return is nullable, so callers must handle the case where no repository is found from
    /// startPath.
    /// </summary>
    string? FindRepoRoot(string startPath);
    /// <summary>
    /// LibGit2Sharp's Repository implements IDisposable, so callers should dispose the returned
    /// instance when they are done with it.
    /// </summary>
    Repository OpenRepo(string repoPath);
    IEnumerable<GitFileStatus> GetStatus(string repoPath);
    void StageFile(string repoPath, string relativePath);
    void StageAll(string repoPath);
    void UnstageFile(string repoPath, string relativePath);
    void DiscardChanges(string repoPath, string relativePath);

    /// <summary>Reverts the changes under a batch of folders.</summary>
    int DiscardFolders(string repoPath, IReadOnlyCollection<string> relativeFolders);
    bool ExistsAtHead(string repoPath, string relativePath);
    /// <summary>
    /// Returns the LibGit2Sharp Commit object itself rather than a GitCommitInfo.
    /// </summary>
    Commit CreateCommit(string repoPath, string message);

    IEnumerable<GitBranchInfo> GetLocalBranches(string repoPath);
    IEnumerable<GitBranchInfo> GetRemoteBranches(string repoPath);
    GitBranchInfo? GetCurrentBranch(string repoPath);
    void CreateBranch(string repoPath, string branchName);
    void CreateBranchFrom(string repoPath, string newBranchName, string baseBranchName, bool checkout, bool keepWorkingChanges);

    void SwitchBranch(string repoPath, string branchName);
    void DeleteBranch(string repoPath, string branchName);

    (int Ahead, int Behind) GetAheadBehind(string repoPath);

    /// <summary>
    /// ct defaults to CancellationToken.None, so a call made without a token can't be cancelled.
    /// </summary>
    Task FetchAsync(string repoPath, GitCredentials credentials, CancellationToken ct = default);
    /// <summary>
    /// The result pairs a GitPullStatus with the conflicted file paths as strings, and the merge
    /// behaviour is chosen through LibGit2Sharp's MergeStrategy.
    /// </summary>
    Task<GitPullResult> PullAsync(string repoPath, GitCredentials credentials, MergeStrategy strategy, CancellationToken ct = default);
    Task PushAsync(string repoPath, GitCredentials credentials, CancellationToken ct = default);
    Task<GitConnectionTestResult> TestRemoteConnectionAsync(string repoPath, GitCredentials credentials, CancellationToken ct = default);
    void SetRemoteUrl(string repoPath, string remoteName, string url);
    /// <summary>
    /// remoteName defaults to "origin", and the nullable return must be handled by callers.
    /// </summary>
    string? GetRemoteUrl(string repoPath, string remoteName = "origin");

    string GetFileDiff(string repoPath, string relativePath);
    string? GetFileContent(string repoPath, string relativePath, bool fromHead);
    /// <summary>
    /// Unlike GetFileInIndex, which returns a plain string, this returns string?, so callers must
    /// check for null.
    /// </summary>
    string? GetFileAtHead(string repoPath, string relativePath);
    /// <summary>
    /// The staged version; empty for a file that is not in the index.
    /// </summary>
    string GetFileInIndex(string repoPath, string relativePath);
    string? GetWorkingTreeContent(string repoPath, string relativePath);
    string GetFileDiffDetailed(string repoPath, string relativePath, bool workingVsIndex = true);
    Dictionary<string, string> GetAllDiffs(string repoPath);
    void RevertFile(string repoPath, string relativePath);
    IEnumerable<GitCommitInfo> GetRecentCommits(string repoPath, int count = 10);
    /// <summary>
    /// With the defaults, up to 300 commits are requested from the start; calling again with skip
    /// 300 asks for the next block.
    /// </summary>
    GitCommitGraphPage GetCommitGraph(string repoPath, int count = 300, int skip = 0);

    /// <summary>Per-day commit activity since `since`.</summary>
    IReadOnlyList<GitDayActivity> GetCommitActivity(string repoPath, DateTimeOffset since);

    /// <summary>
    /// The SHAs come back as plain strings in a read-only collection.
    /// </summary>
    IReadOnlyCollection<string> GetUnpushedCommitShas(string repoPath);
    void InitRepo(string path);
    void RemoveBrokenRepo(string repoPath);
    /// <summary>
    /// Credentials and progress are optional and default to null, and the string result is awaited
    /// from the returned task.
    /// </summary>
    Task<string> CloneAsync(string url, string destinationPath, GitCredentials? credentials = null, IProgress<string>? progress = null, CancellationToken ct = default);

    /// <summary>Stashes the working tree changes.</summary>
    void StashChanges(string repoPath, string message = "SME auto-stash");

    /// <summary>Pops the stash on top of the stack.</summary>
    void PopStash(string repoPath);

    /// <summary>The repo's stash list.</summary>
    IEnumerable<StashEntry> ListStashes(string repoPath);

    /// <summary>Hard reset — discards all local working tree changes.</summary>
    void ResetHard(string repoPath);
    (int Ahead, int Behind) GetBranchAheadBehind(string repoPath, string branchName);

    /// <summary>Every remote-tracking branch name.</summary>
    IEnumerable<string> GetRemoteRefs(string repoPath, string remoteName = "origin");

    /// <summary>Checks out a local branch at the remote branch's current tip.</summary>
    void CheckoutRemoteBranch(string repoPath, string remoteBranchName);
}
