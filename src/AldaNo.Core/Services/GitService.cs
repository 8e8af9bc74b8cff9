/*
 * Wraps LibGit2Sharp so that callers can inspect and change a git working copy by path: status,
 * staging, commits, branches, stashes, diffs, history, and fetch, pull, push and clone against a
 * remote named origin. Nearly every method opens a fresh Repository through OpenRepo, disposes it
 * before returning, and rethrows library failures as GitOperationException with a short prefix.
 * The exceptions that OpenRepo already types, and any GitOperationException, pass through
 * unchanged. Each method that mutates the repository raises RepositoryChanged after its work
 * succeeds. Remote operations run on the thread pool and authenticate through a handler that
 * answers only one credential request.
 */
using System.Text.RegularExpressions;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>Git service implementation using LibGit2Sharp.</summary>
public class GitService : IGitService
{
    private readonly ILogger<GitService> _logger;

    /// <summary>Fires on every repository-mutating operation.</summary>
    public event Action? RepositoryChanged;

    /// <summary>
    /// Invoked synchronously on whichever thread finished the mutation; in the async methods that
    /// is a thread-pool thread inside Task.Run, so subscribers must marshal to their own thread if
    /// they need to.
    /// </summary>
    private void NotifyRepositoryChanged() => RepositoryChanged?.Invoke();

    /// <summary>Initializes a new instance of the <see cref="GitService"/> class.</summary>
    public GitService(ILogger<GitService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsGitRepo(string path)
    {
        try
        {
            // IsValid covers a path that is itself a repository; the fallback walks up the parents
            // and only checks that a .git entry exists, so a broken .git still counts as a repo
            // here. Any exception, for example from an unreadable or malformed path, is reported
            // as false.
            return Repository.IsValid(path) || FindRepoRoot(path) != null;
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc />
    public string? FindRepoRoot(string startPath)
    {
        if (string.IsNullOrEmpty(startPath))
            return null;

        try
        {
            // A directory path is used as is; anything else is treated as a file path and replaced
            // by its parent folder, even when that file does not exist, so "C:/repo/notes/new.md"
            // starts the search at "C:/repo/notes".
            var currentPath = Directory.Exists(startPath) ? startPath : new FileInfo(startPath).Directory?.FullName;
            var dirInfo = currentPath != null ? new DirectoryInfo(currentPath) : null;

            while (dirInfo != null)
            {
                var gitPath = Path.Combine(dirInfo.FullName, ".git");
                // A .git file as well as a .git folder is accepted, because git uses a plain .git
                // file in worktrees and submodules; the nearest ancestor with either form wins.
                if (Directory.Exists(gitPath) || File.Exists(gitPath))
                {
                    return dirInfo.FullName;
                }
                dirInfo = dirInfo.Parent;
            }
        }
        catch (Exception ex)
        {
            // Filesystem errors while walking are logged and end the search with a null result,
            // the same answer as reaching the drive root without a match.
            _logger.LogWarning(ex, "Error finding repo root from {Path}", startPath);
        }

        return null;
    }

    /// <summary>
    /// Opens a repository, turning the two real-world failure modes an in-place upgrade
    /// can hit into actionable, typed errors instead of LibGit2Sharp's generic ones:
    /// <list type="bullet">
    /// <item><description>"dubious ownership" — a repo left behind by an elevated install,
    /// rejected by libgit2 once the process is unelevated.</description></item>
    /// <item><description>an incomplete <c>.git</c> left behind by an install that stopped
    /// mid-clone — present on disk, but with no committed history for LibGit2Sharp to
    /// open and no <c>.git</c> suffix for the upgrade's backup sweep to match.</description></item>
    /// </list>
    /// </summary>
    /// <param name="repoPath">The folder that should contain the <c>.git</c> directory.</param>
    public Repository OpenRepo(string repoPath)
    {
        try
        {
            // The caller owns the returned Repository and must dispose it; every method here does
            // so through using.
            return new Repository(repoPath);
        }
        catch (Exception ex)
        {
            // Ownership is tested first because that failure can arrive as any exception type and
            // is recognised only by its message.
            if (IsDubiousOwnershipError(ex))
                throw new GitRepositoryOwnershipException(repoPath, ex);
            // A missing-repository error with a .git folder still on disk is classified as
            // incomplete; HasNoHistory tells the caller whether that folder holds anything worth
            // keeping, which decides whether RemoveBrokenRepo may delete it.
            if (ex is RepositoryNotFoundException
                && Directory.Exists(Path.Combine(repoPath, ".git")))
                throw new GitRepositoryIncompleteException(repoPath, HasNoHistory(repoPath), ex);
            // Every other failure, including a path with no .git at all, becomes a generic
            // GitOperationException that keeps the original as the inner exception.
            throw new GitOperationException($"Failed to open repository: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// <c>true</c> when the exception is libgit2 (surfaced by LibGit2Sharp as
    /// <see cref="LibGit2SharpException"/>, whose message carries libgit2's own text) rejecting the
    /// path under its ownership safe.directory check.
    /// </summary>
    internal static bool IsDubiousOwnershipError(Exception ex)
    {
        // The exception type varies, so match any exception on its message.
        var message = ex.Message;
        // Both phrases are matched case-insensitively anywhere in the message, so any wording that
        // contains either one qualifies.
        return message.Contains("not owned by current user", StringComparison.OrdinalIgnoreCase)
            || message.Contains("dubious ownership", StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public IEnumerable<GitFileStatus> GetStatus(string repoPath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // The default StatusOptions are used here, so rename detection follows the library
            // defaults, unlike the explicit options in DiscardFolders.
            var status = repo.RetrieveStatus(new StatusOptions());
            var result = new List<GitFileStatus>();

            foreach (var entry in status)
            {
                // Leftover save scratch files are hidden from the status list, so they never reach
                // staging through this view.
                if (IsAtomicTempFile(entry.FilePath))
                    continue;

                var state = MapFileStatus(entry.State);
                // Entries whose flags match none of the checked states, such as ignored files, map
                // to Unmodified and are dropped here as well.
                if (state != GitFileState.Unmodified)
                {
                    result.Add(new GitFileStatus(entry.FilePath, state));
                }
            }

            return result;
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to get status: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// <c>true</c> for a scratch file the atomic-save writer left behind when a crash
    /// interrupted a save — <c>File.txt.tmp-624ac044</c>. Such a file is transient by
    /// definition: committing it would record a half-written save as real history.
    /// </summary>
    internal static bool IsAtomicTempFile(string path)
    {
        // Needs exactly eight lowercase hex digits at the very end of the path:
        // "a.md.tmp-0a1b2c3d" matches, while "a.md.tmp-0A1B2C3D", "a.md.tmp-123" and
        // "a.md.tmp-0a1b2c3d.bak" do not.
        return Regex.IsMatch(path, @"\.tmp-[0-9a-f]{8}$");
    }

    /// <summary>
    /// Collapses libgit2's combinable status flags into one state per file by checking them in
    /// priority order: conflicts first, then staged states, then working-tree states. A file staged
    /// as new and then edited again (NewInIndex | ModifiedInWorkdir) is reported as Added, because
    /// the index check wins.
    /// </summary>
    private static GitFileState MapFileStatus(FileStatus status)
    {
        if (status.HasFlag(FileStatus.Conflicted))
            return GitFileState.Conflicted;

        if (status.HasFlag(FileStatus.NewInIndex))
            return GitFileState.Added;
        if (status.HasFlag(FileStatus.ModifiedInIndex))
            return GitFileState.StagedModified;
        if (status.HasFlag(FileStatus.DeletedFromIndex))
            return GitFileState.StagedDeleted;
        if (status.HasFlag(FileStatus.RenamedInIndex))
            return GitFileState.StagedRenamed;

        if (status.HasFlag(FileStatus.ModifiedInWorkdir))
            return GitFileState.Modified;
        if (status.HasFlag(FileStatus.DeletedFromWorkdir))
            return GitFileState.Deleted;
        if (status.HasFlag(FileStatus.NewInWorkdir))
            return GitFileState.Untracked;

        return GitFileState.Unmodified;
    }

    /// <inheritdoc />
    public void StageFile(string repoPath, string relativePath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // Stages the path as it is on disk; for a file deleted from the working tree this
            // records the deletion in the index.
            Commands.Stage(repo, relativePath);
            _logger.LogInformation("Staged file: {Path}", relativePath);
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to stage file: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void StageAll(string repoPath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // The "*" pathspec matches every path, so new, modified and deleted files are all
            // staged in one call.
            Commands.Stage(repo, "*");
            _logger.LogInformation("Staged all changes");
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to stage all: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void UnstageFile(string repoPath, string relativePath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // Resets the path's index entry to HEAD; the working-tree file keeps its edits.
            Commands.Unstage(repo, relativePath);
            _logger.LogInformation("Unstaged file: {Path}", relativePath);
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to unstage file: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void DiscardChanges(string repoPath, string relativePath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var head = repo.Head.Tip;
            // Without a HEAD commit there is nothing to check out, so an unborn repository is
            // rejected with a message meant for the user rather than an opaque library error.
            if (head == null)
                throw new GitOperationException("The repository has no commits yet — there is nothing to restore the file from.");

            var options = new CheckoutOptions
            {
                CheckoutModifiers = CheckoutModifiers.Force
            };
            // Force makes the checkout overwrite local edits to this path with its HEAD version; a
            // normal checkout would refuse to replace a modified file.
            repo.CheckoutPaths(head.Sha, new[] { relativePath }, options);

            _logger.LogInformation("Discarded changes for: {Path}", relativePath);
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to discard changes: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public int DiscardFolders(string repoPath, IReadOnlyCollection<string> relativeFolders)
    {
        // Normalises each folder into a forward-slash prefix ending in "/": ["docs\\", "/Docs/",
        // ""] becomes "docs", "Docs" and "", the empty entry is dropped, and case-insensitive
        // Distinct leaves one "docs/". The trailing slash keeps "docs/" from also matching
        // "docsx/a.md".
        var prefixes = relativeFolders.Select(f => f.Replace('\\', '/').Trim('/'))
            .Where(f => f.Length > 0)
            .Select(f => f + "/")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty or all-blank folder list would otherwise do nothing silently, so it is reported
        // as an error before the repository is opened.
        if (prefixes.Count == 0)
            throw new GitOperationException("No folders to discard.");

        // Path comparisons ignore case, matching the case-insensitive Distinct above.
        bool Under(string path) => prefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase));

        try
        {
            using var repo = OpenRepo(repoPath);
            var head = repo.Head.Tip
                ?? throw new GitOperationException("The repository has no commits yet — there is nothing to restore from.");

            // Rename detection is off so each path is handled on its own.
            var status = repo.RetrieveStatus(new StatusOptions { DetectRenamesInIndex = false, DetectRenamesInWorkDir = false });
            var toCheckout = new List<string>();
            int count = 0;

            foreach (var entry in status)
            {
                // Only the exact Unaltered and Ignored states are skipped; anything else under a
                // selected folder is discarded, except scratch save files, which are left alone.
                if (entry.State == FileStatus.Unaltered || entry.State == FileStatus.Ignored)
                    continue;
                if (!Under(entry.FilePath) || IsAtomicTempFile(entry.FilePath))
                    continue;

                // Files present in the HEAD tree are collected for a single checkout afterwards;
                // files absent from HEAD have nothing to restore, so they are removed instead.
                if (head[entry.FilePath] != null)
                {
                    // File exists at HEAD — restore its contents.
                    toCheckout.Add(entry.FilePath);
                }
                else
                {
                    // Added since HEAD (staged or untracked) — discard by dropping any staged
                    // entry and deleting the file.
                    if (repo.Index[entry.FilePath] != null)
                        repo.Index.Remove(entry.FilePath);
                    // Clearing the attributes first lets File.Delete succeed on a read-only file.
                    // A staged-only entry whose file is already gone from disk is still counted,
                    // because its index entry was removed.
                    var full = Path.Combine(repoPath, entry.FilePath);
                    if (File.Exists(full))
                    {
                        File.SetAttributes(full, FileAttributes.Normal);
                        File.Delete(full);
                    }
                    count++;
                }
            }
            // Writes the index once, after every removal above, so that entries dropped for newly
            // added files are persisted before the checkout runs.
            repo.Index.Write();

            // One forced checkout restores every collected path from HEAD, overwriting edits and
            // recreating files deleted from the working tree.
            if (toCheckout.Count > 0)
                repo.CheckoutPaths(head.Sha, toCheckout, new CheckoutOptions { CheckoutModifiers = CheckoutModifiers.Force });

            // Removes folders left empty by the deletions, working from each selected folder
            // downward; folders that still hold files are kept.
            foreach (var prefix in prefixes)
                PruneEmptyFolders(Path.Combine(repoPath, prefix.TrimEnd('/')));

            _logger.LogInformation("Discarded {Count} file(s) under {Folders}", toCheckout.Count + count, string.Join(", ", prefixes));
            NotifyRepositoryChanged();
            // The returned count is files restored plus files removed, for example 3 checked out +
            // 2 deleted = 5.
            return toCheckout.Count + count;
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to discard changes: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public bool ExistsAtHead(string repoPath, string relativePath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // Uses the same normalisation as DiscardFolders: "\\docs\\a.md\\" becomes "docs/a.md".
            // An empty result, and an unborn HEAD through the null-conditional, both give false.
            var rel = relativePath.Replace('\\', '/').Trim('/');
            return rel.Length > 0 && repo.Head.Tip?[rel] != null;
        }
        catch (Exception ex)
        {
            // Every failure, including the typed errors from OpenRepo, is logged and reported as
            // false instead of being thrown.
            _logger.LogWarning(ex, "Failed to check {Path} at HEAD", relativePath);
            return false;
        }
    }

    private static void PruneEmptyFolders(string folder)
    {
        if (!Directory.Exists(folder)) return;
        // Subfolders are ordered longest path first, so a child is always visited before its
        // parent and a parent emptied by deleting its children is seen as empty when its turn
        // comes; the root folder is appended last and is deleted too if nothing is left.
        foreach (var dir in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).Append(folder))
        {
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
    }

    /// <summary>
    /// Builds the signature a commit is authored (and committed) under — the configured
    /// user.name/user.email when one is set, otherwise a fixed app identity so committing
    /// never fails just because a machine has no global git identity configured.
    /// </summary>
    internal static Signature ResolveSignature(Repository repo)
    {
        try
        {
            // BuildSignature reads user.name and user.email from the repository's configuration
            // chain and returns null when they are not set; an exception there falls through to
            // the fixed identity just like a null does.
            var configured = repo.Config.BuildSignature(DateTimeOffset.Now);
            if (configured != null)
                return configured;
        }
        catch
        {
            // Fall through to the app identity below.
        }
        // The fallback uses a fixed name and email with the current local time.
        return new Signature("AldaNo", "aldano@localhost", DateTimeOffset.Now);
    }

    /// <inheritdoc />
    public Commit CreateCommit(string repoPath, string message)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var signature = ResolveSignature(repo);
            // The same signature is used as both author and committer. Only what is already staged
            // is committed; nothing is staged here.
            var commit = repo.Commit(message, signature, signature);
            // Logs the 7-character short SHA and only the first line of the message, so a
            // multi-line message produces a single log line.
            _logger.LogInformation("Created commit: {Sha} - {Message}", commit.Sha[..7], message.Split('\n')[0]);
            NotifyRepositoryChanged();
            return commit;
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to create commit: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public IEnumerable<GitBranchInfo> GetLocalBranches(string repoPath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // The list is built before the repository is disposed; a lazy query would run against
            // a disposed repository.
            return repo.Branches
                .Where(b => !b.IsRemote)
                .Select(b => new GitBranchInfo(
                    b.FriendlyName,
                    b.CanonicalName,
                    b.IsCurrentRepositoryHead,
                    false,
                    false))
                .ToList();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to get branches: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public IEnumerable<GitBranchInfo> GetRemoteBranches(string repoPath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            return repo.Branches
                .Where(b => b.IsRemote)
                .Select(b => new GitBranchInfo(
                    b.FriendlyName,
                    b.CanonicalName,
                    b.IsCurrentRepositoryHead,
                    true,
                    false))
                .ToList();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to get remote branches: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public GitBranchInfo GetCurrentBranch(string repoPath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // For a detached HEAD the library returns a pseudo-branch, so this still yields a
            // value instead of throwing.
            var head = repo.Head;
            return new GitBranchInfo(
                head.FriendlyName,
                head.CanonicalName,
                head.IsCurrentRepositoryHead,
                head.IsRemote,
                head.TrackedBranch != null);
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to get current branch: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void CreateBranch(string repoPath, string branchName)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // Creates the branch at the current HEAD commit without checking it out.
            repo.CreateBranch(branchName);
            _logger.LogInformation("Created branch: {Name}", branchName);
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to create branch: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void CreateBranchFrom(string repoPath, string newBranchName, string? baseBranchName, bool checkout, bool keepWorkingChanges)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            Branch newBranch;
            Commit baseCommit;
            if (string.IsNullOrWhiteSpace(baseBranchName))
            {
                // With no base name the new branch starts at HEAD, which requires at least one
                // commit; on an unborn repository the user-facing error is thrown before any ref
                // is created.
                baseCommit = repo.Head.Tip
                    ?? throw new GitOperationException("Repository has no commits yet");
                newBranch = repo.CreateBranch(newBranchName);
            }
            else
            {
                // The base name is looked up in all branches, so both "main" and "origin/main"
                // resolve.
                var baseBranch = repo.Branches[baseBranchName]
                    ?? throw new GitOperationException($"Branch '{baseBranchName}' not found");
                baseCommit = baseBranch.Tip;
                newBranch = repo.CreateBranch(newBranchName, baseCommit);
            }

            if (checkout)
            {
                // Pointing HEAD at the new branch's ref leaves the index and working tree
                // untouched, so with keepWorkingChanges uncommitted edits simply carry over to the
                // new branch.
                repo.Refs.UpdateTarget("HEAD", newBranch.CanonicalName);
                if (!keepWorkingChanges)
                {
                    // Otherwise a hard reset to the base commit, which is also the new branch's
                    // tip, replaces the index and tracked files and loses uncommitted changes to
                    // tracked files.
                    repo.Reset(ResetMode.Hard, baseCommit);
                }
            }

            _logger.LogInformation("Created branch {Name} from {Base} (checkout={Checkout}, keepChanges={Keep})",
                newBranchName, baseBranchName ?? "HEAD", checkout, keepWorkingChanges);
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to create branch: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void SwitchBranch(string repoPath, string branchName)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // Any branch name is accepted, including a remote one; CheckoutRemoteBranch is the
            // path that creates a local tracking branch first.
            var branch = repo.Branches[branchName]
                ?? throw new GitOperationException($"Branch '{branchName}' not found");

            // Update HEAD to point to the new branch
            repo.Refs.UpdateTarget("HEAD", branch.CanonicalName);

            // Reset the working directory to match the branch's HEAD
            // This ensures files are reverted/updated when switching branches
            repo.Reset(ResetMode.Hard, branch.Tip);

            // After the hard reset, edits to tracked files are gone and untracked files remain,
            // which is why ResetHard deletes them separately.
            _logger.LogInformation("Switched to branch: {Name}", branchName);
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to switch branch: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void DeleteBranch(string repoPath, string branchName)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var branch = repo.Branches[branchName]
                ?? throw new GitOperationException($"Branch '{branchName}' not found");
            // Removes only the ref; the commits it pointed to stay in the object database.
            repo.Branches.Remove(branch);
            _logger.LogInformation("Deleted branch: {Name}", branchName);
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to delete branch: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public (int Ahead, int Behind) GetAheadBehind(string repoPath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var branch = repo.Head;
            // A branch without an upstream, including a detached HEAD, reports (0, 0), the same
            // answer as "in sync".
            if (branch.TrackedBranch == null)
                return (0, 0);

            // Ahead counts commits reachable from the local tip but not the upstream tip, and
            // behind the reverse; for example two local commits and one new upstream commit give
            // (2, 1). Null counts become 0.
            var divergence = repo.ObjectDatabase.CalculateHistoryDivergence(branch.Tip, branch.TrackedBranch.Tip);
            return (divergence.AheadBy ?? 0, divergence.BehindBy ?? 0);
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            // Failures are logged and reported as (0, 0) so that callers displaying a status never
            // see an exception.
            _logger.LogWarning(ex, "Failed to calculate ahead/behind");
            return (0, 0);
        }
    }

    /// <inheritdoc />
    public async Task FetchAsync(string repoPath, GitCredentials credentials, CancellationToken ct = default)
    {
        // The token is handed only to Task.Run, so it can keep the work from starting but does not
        // interrupt a fetch that is already running.
        await Task.Run(() =>
        {
            try
            {
                using var repo = OpenRepo(repoPath);
                var remote = repo.Network.Remotes["origin"];
                if (remote == null)
                    throw new GitOperationException("No 'origin' remote configured");

                var fetchOptions = new FetchOptions
                {
                    CredentialsProvider = CreateCredentialsHandler(credentials)
                };

                // Uses the refspecs configured on origin, so remote-tracking branches update
                // exactly as a plain git fetch would.
                var fetchRefSpecs = remote.FetchRefSpecs.Select(x => x.Specification);
                Commands.Fetch(repo, remote.Name, fetchRefSpecs, fetchOptions, "Fetching from origin");

                _logger.LogInformation("Fetched from origin");
                NotifyRepositoryChanged();
            }
            catch (Exception ex) when (ex is not GitOperationException)
            {
                throw new GitOperationException($"Fetch failed: {ex.Message}", ex);
            }
        }, ct);
    }

    /// <inheritdoc />
    public async Task<GitPullResult> PullAsync(
        string repoPath,
        GitCredentials credentials,
        MergeStrategy strategy,
        CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            try
            {
                using var repo = OpenRepo(repoPath);
                // The signature is only needed when the pull ends in a merge commit.
                var signature = ResolveSignature(repo);

                var pullOptions = new PullOptions
                {
                    FetchOptions = new FetchOptions
                    {
                        CredentialsProvider = CreateCredentialsHandler(credentials)
                    },
                    MergeOptions = new MergeOptions
                    {
                        FastForwardStrategy = strategy == MergeStrategy.FastForwardOnly
                            ? FastForwardStrategy.FastForwardOnly
                            : FastForwardStrategy.Default
                    }
                };

                var result = Commands.Pull(repo, signature, pullOptions);

                _logger.LogInformation("Pulled from origin with strategy {Strategy}: {Status}", strategy, result.Status);
                // Raised even for an up-to-date pull, and also before a conflicted result is
                // returned, since the fetch step may have updated remote-tracking refs.
                NotifyRepositoryChanged();

                if (result.Status == MergeStatus.Conflicts)
                {
                    // The working tree holds the conflicted, unmerged state result.Commit
                    // never represents, so any later "restore from HEAD" would discard
                    // exactly the files the caller needs to resolve.
                    var conflictedPaths = repo.Index.Conflicts
                        .Select(c => c.Ours?.Path ?? c.Theirs?.Path ?? c.Ancestor?.Path ?? "(unknown)")
                        .Distinct()
                        .ToList();
                    return new GitPullResult(GitPullStatus.Conflicts, conflictedPaths);
                }

                // Every status other than UpToDate and FastForward, in practice a non-fast-forward
                // merge, is reported as Merged.
                var mappedStatus = result.Status switch
                {
                    MergeStatus.UpToDate => GitPullStatus.UpToDate,
                    MergeStatus.FastForward => GitPullStatus.FastForward,
                    _ => GitPullStatus.Merged
                };
                return new GitPullResult(mappedStatus, Array.Empty<string>());
            }
            catch (Exception ex) when (ex is not GitOperationException)
            {
                throw new GitOperationException($"Pull failed: {ex.Message}", ex);
            }
        }, ct);
    }

    /// <inheritdoc />
    public async Task PushAsync(string repoPath, GitCredentials credentials, CancellationToken ct = default)
    {
        await Task.Run(() =>
        {
            try
            {
                using var repo = OpenRepo(repoPath);
                var remote = repo.Network.Remotes["origin"];
                if (remote == null)
                    throw new GitOperationException("No 'origin' remote configured");

                var pushOptions = new PushOptions
                {
                    CredentialsProvider = CreateCredentialsHandler(credentials)
                };

                var branch = repo.Head;
                // A branch without an upstream is pushed to a remote branch of the same name, and
                // the upstream is then recorded so later pushes, pulls and ahead/behind counts use
                // it.
                if (branch.TrackedBranch == null)
                {
                    // No upstream set - push and set up tracking
                    var remoteBranchName = $"refs/heads/{branch.FriendlyName}";
                    // For branch "feature/x" this gives
                    // "refs/heads/feature/x:refs/heads/feature/x".
                    var refSpec = $"{branch.CanonicalName}:{remoteBranchName}";
                    repo.Network.Push(remote, refSpec, pushOptions);

                    // Update the branch to track the remote
                    repo.Branches.Update(branch,
                        b => b.Remote = remote.Name,
                        b => b.UpstreamBranch = remoteBranchName);

                    _logger.LogInformation("Pushed to origin and set up tracking for {Branch}", branch.FriendlyName);
                }
                else
                {
                    // With an upstream set, the library pushes to the configured upstream branch.
                    repo.Network.Push(branch, pushOptions);
                    _logger.LogInformation("Pushed to origin");
                }
                NotifyRepositoryChanged();
            }
            catch (Exception ex) when (ex is not GitOperationException)
            {
                throw new GitOperationException($"Push failed: {ex.Message}", ex);
            }
        }, ct);
    }

    /// <inheritdoc />
    public async Task<GitConnectionTestResult> TestRemoteConnectionAsync(
        string repoPath, GitCredentials credentials, CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            try
            {
                using var repo = OpenRepo(repoPath);
                var remote = repo.Network.Remotes["origin"];
                if (remote == null)
                    return new GitConnectionTestResult(GitConnectionStatus.NoRemote, "No 'origin' remote is configured.");

                // ListReferences is a network call that requires auth. Counting the returned
                // references forces the round-trip to actually happen.
                _ = repo.Network.ListReferences(remote, CreateCredentialsHandler(credentials)).Count();
                return new GitConnectionTestResult(GitConnectionStatus.Ok, null);
            }
            catch (Exception ex)
            {
                // The message text is all that is classified, so the raw message is also returned
                // to let the caller show the exact error.
                var status = ClassifyRemoteError(ex.Message);
                _logger.LogInformation("Remote connection test classified as {Status}: {Message}", status, ex.Message);
                return new GitConnectionTestResult(status, ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Classifies a libgit2 remote-operation error message into a coarse category so the
    /// caller can decide whether to dig into specific messages or just give the user real
    /// advice. Keep this list small and honest — only categories whose remedy is meaningful.
    /// </summary>
    internal static GitConnectionStatus ClassifyRemoteError(string? message)
    {
        // Null becomes an empty string, which matches nothing and yields Unknown. The checks are
        // plain substring tests on the lowercased text, so "HTTP 403" is an authentication failure
        // and "operation timed out" is a network failure.
        var lower = (message ?? "").ToLowerInvariant();
        // Authentication is matched before network.
        if (lower.Contains("authentication") || lower.Contains("unauthorized") ||
            lower.Contains("401") || lower.Contains("403") || lower.Contains("credential") ||
            lower.Contains("too many redirects") ||
            lower.Contains("permission") || lower.Contains("denied"))
        {
            // Because authentication is checked first, a message such as "permission denied after
            // timeout" is classified as an authentication failure even though it also contains a
            // network keyword.
            return GitConnectionStatus.AuthenticationFailed;
        }
        if (lower.Contains("resolve") || lower.Contains("could not connect") ||
            lower.Contains("failed to connect") || lower.Contains("network") ||
            lower.Contains("timed out") || lower.Contains("timeout") ||
            lower.Contains("ssl") || lower.Contains("certificate") ||
            lower.Contains("no such host") || lower.Contains("unreachable"))
        {
            return GitConnectionStatus.NetworkUnreachable;
        }
        return GitConnectionStatus.Unknown;
    }

    /// <inheritdoc />
    public void SetRemoteUrl(string repoPath, string remoteName, string url)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var existingRemote = repo.Network.Remotes[remoteName];

            // Adding a remote that already exists would fail, so the lookup decides between
            // creating it and changing its URL; the remote's fetch refspecs are left as they are.
            if (existingRemote == null)
            {
                // Remote doesn't exist, create it
                repo.Network.Remotes.Add(remoteName, url);
                _logger.LogInformation("Created remote {Name} with URL {Url}", remoteName, url);
            }
            else
            {
                // Remote exists, update the URL
                repo.Network.Remotes.Update(remoteName, r => r.Url = url);
                _logger.LogInformation("Updated remote {Name} URL to {Url}", remoteName, url);
            }

            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to set remote URL: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public string? GetRemoteUrl(string repoPath, string remoteName = "origin")
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // Returns null both when the remote does not exist and when a
            // non-GitOperationException failure occurs; a GitOperationException propagates
            // instead.
            return repo.Network.Remotes[remoteName]?.Url;
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            _logger.LogWarning(ex, "Failed to get remote URL");
            return null;
        }
    }

    /// <inheritdoc />
    public string GetFileDiff(string repoPath, string relativePath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // Compares the working tree with the index, so only unstaged changes appear;
            // staged-only edits produce an empty patch.
            return repo.Diff.Compare<Patch>(new[] { relativePath }).Content;
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to get diff: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public string GetFileContent(string repoPath, string relativePath, bool fromHead)
    {
        try
        {
            if (!fromHead)
            {
                var filePath = Path.Combine(repoPath, relativePath);
                // Working-tree reads need no repository at all: the file is read from disk and a
                // missing file gives "".
                return File.Exists(filePath) ? File.ReadAllText(filePath) : "";
            }

            using var repo = OpenRepo(repoPath);
            var head = repo.Head.Tip;
            // An unborn HEAD, a path missing from HEAD, and a path that names a folder all give
            // "", so an empty result cannot tell "absent" from "empty file".
            if (head == null)
                return "";

            var entry = head[relativePath];
            if (entry?.Target is not Blob blob)
                return "";

            // Unlike GetFileAtHead, which returns "" on failure, this method throws
            // GitOperationException when reading fails.
            return blob.GetContentText();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to get file content: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public IEnumerable<GitCommitInfo> GetRecentCommits(string repoPath, int count = 10)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // repo.Commits walks from HEAD, so only the current branch's history is listed, newest
            // first in the library's default order; count limits the walk, and ToList runs it
            // before the repository is disposed.
            return repo.Commits
                .Take(count)
                .Select(c => new GitCommitInfo(
                    c.Sha[..7],
                    c.Sha,
                    c.Author.Name,
                    c.Author.Email,
                    c.Author.When,
                    c.MessageShort))
                .ToList();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to get commits: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<GitDayActivity> GetCommitActivity(string repoPath, DateTimeOffset since)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // Remote branches are included here, unlike GetCommitGraph, so commits only fetched
            // from origin still count toward activity.
            var tips = repo.Branches
                .Where(b => b.Tip != null)
                .Select(b => b.Tip)
                .ToList();
            // A detached HEAD has no branch ref, so its tip is added when no branch already points
            // there; an empty repository returns an empty list.
            if (repo.Head?.Tip is { } headTip && tips.All(t => t.Sha != headTip.Sha))
                tips.Add(headTip);
            if (tips.Count == 0)
                return Array.Empty<GitDayActivity>();

            var filter = new CommitFilter
            {
                SortBy = CommitSortStrategies.Time,
                IncludeReachableFrom = tips
            };

            var counts = new Dictionary<DateOnly, int>();
            var seen = new HashSet<string>();
            int walked = 0;
            // The walk stops after 50,000 commits, so very large histories report only the part
            // reached before the cap.
            const int maxWalked = 50_000;
            foreach (var c in repo.Commits.QueryBy(filter))
            {
                if (++walked > maxWalked)
                    break;
                // The set makes sure a commit counts once even if the walk produces it again.
                if (!seen.Add(c.Sha))
                    continue;
                // A commit older than since is skipped rather than ending the loop, because the
                // walk is ordered by commit time and an older author date can still be followed by
                // newer ones.
                if (c.Author.When < since)
                    continue;
                // Days are taken in local time: a commit authored at 23:30 UTC falls on the next
                // calendar day for a user at UTC+2.
                var day = DateOnly.FromDateTime(c.Author.When.LocalDateTime);
                counts[day] = counts.TryGetValue(day, out var existing) ? existing + 1 : 1;
            }

            // Only days with at least one commit appear, in ascending date order; days without
            // commits are not filled in.
            return counts
                .Select(kv => new GitDayActivity(kv.Key, kv.Value))
                .OrderBy(a => a.Date)
                .ToList();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to get commit activity: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public GitCommitGraphPage GetCommitGraph(string repoPath, int count = 300, int skip = 0)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // Only local branch tips are walked, so history that exists only on a remote-tracking
            // branch is left out of the graph.
            var tips = repo.Branches
                .Where(b => !b.IsRemote && b.Tip != null)
                .Select(b => b.Tip!)
                .ToList();
            // HEAD can point at a commit with no branch ref (fresh repo, detached head) —
            // walk from it too, not just from branch tips.
            if (repo.Head?.Tip is { } headTip && tips.All(t => t.Sha != headTip.Sha))
                tips.Add(headTip);
            if (tips.Count == 0)
                return new GitCommitGraphPage(Array.Empty<GitGraphCommit>(), false);

            var refsBySha = BuildRefDecorations(repo);

            var filter = new CommitFilter
            {
                SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Time,
                IncludeReachableFrom = tips
            };

            // Each page repeats the walk from the start and skips the earlier pages, so later
            // pages cost more. With count 300 and skip 300, up to 301 commits after the first 300
            // are taken.
            var window = repo.Commits.QueryBy(filter)
                .Skip(skip)
                .Take(count + 1) // +1 probes whether another page exists
                .ToList();
            // If the probe commit arrived (301 of 300), another page exists, and the extra commit
            // is dropped from this page.
            var hasMore = window.Count > count;
            if (hasMore)
                window.RemoveAt(window.Count - 1);

            var page = window.Select(c =>
            {
                int? files = null, added = null, deleted = null;
                try
                {
                    // Stats are taken against the first parent only; a root commit compares with a
                    // null tree, so every file in it counts as added. For a merge, only the
                    // changes relative to the first parent are counted.
                    using var patch = repo.Diff.Compare<PatchStats>(c.Parents.FirstOrDefault()?.Tree, c.Tree);
                    files = patch.Count();
                    added = patch.TotalLinesAdded;
                    deleted = patch.TotalLinesDeleted;
                }
                catch (Exception ex)
                {
                    // A failed diff leaves the three numbers null for that commit instead of
                    // failing the whole page.
                    _logger.LogWarning(ex, "Diff stats failed for commit {Sha}", c.Sha);
                }
                return new GitGraphCommit(
                    c.Sha,
                    c.Parents.Select(p => p.Sha).ToList(),
                    c.Author.Name,
                    c.Author.When,
                    c.MessageShort,
                    refsBySha.TryGetValue(c.Sha, out var refs) ? refs : Array.Empty<string>(),
                    files, added, deleted);
            }).ToList();

            return new GitCommitGraphPage(page, hasMore);
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to read the commit graph: {ex.Message}", ex);
        }
    }

    /// <summary>Maps commit SHA → ref labels decorating it (local + remote branches, tags, HEAD).</summary>
    private static Dictionary<string, List<string>> BuildRefDecorations(Repository repo)
    {
        // Several labels can land on the same commit, so each SHA maps to a list; the insertion
        // order below sets the label order inside each list.
        var map = new Dictionary<string, List<string>>();
        void Add(string? sha, string label, Dictionary<string, List<string>> target)
        {
            if (sha == null) return;
            if (!target.TryGetValue(sha, out var list)) target[sha] = list = new List<string>();
            list.Add(label);
        }

        // HEAD first so the graph can anchor it.
        if (repo.Head?.Tip is { } headTip)
            Add(headTip.Sha, repo.Info.IsHeadDetached ? "HEAD" : $"HEAD -> {repo.Head.FriendlyName}", map);

        foreach (var branch in repo.Branches.Where(b => !b.IsRemote))
        {
            // Skipping the current branch keeps it from appearing twice next to the combined HEAD
            // label.
            if (branch.IsCurrentRepositoryHead) continue; // already covered by HEAD label
            Add(branch.Tip?.Sha, branch.FriendlyName, map);
        }
        foreach (var branch in repo.Branches.Where(b => b.IsRemote))
            Add(branch.Tip?.Sha, branch.FriendlyName, map);
        foreach (var tag in repo.Tags)
            Add((tag.PeeledTarget ?? tag.Target)?.Sha, $"tag: {tag.FriendlyName}", map);

        return map;
    }

    /// <inheritdoc />
    public IReadOnlyCollection<string> GetUnpushedCommitShas(string repoPath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var head = repo.Head;
            // Also true when the upstream is configured but its remote-tracking ref has not been
            // fetched yet, in which case the same 50-commit cap applies.
            if (head.TrackedBranch?.Tip == null)
            {
                // No upstream — treat everything on this branch as not-yet-pushed,
                // capped to avoid scanning huge histories on non-tracking branches.
                return repo.Commits
                    .Take(50)
                    .Select(c => c.Sha)
                    .ToHashSet();
            }

            // Commits reachable from the local tip but not from the upstream tip: three local
            // commits on top of origin/main give exactly those three SHAs.
            var filter = new CommitFilter
            {
                IncludeReachableFrom = head.Tip,
                ExcludeReachableFrom = head.TrackedBranch.Tip
            };
            return repo.Commits
                .QueryBy(filter)
                .Select(c => c.Sha)
                .ToHashSet();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to determine unpushed commits: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void InitRepo(string path)
    {
        try
        {
            // Creates a non-bare repository with an empty .git and no commits.
            Repository.Init(path);
            _logger.LogInformation("Initialized Git repository at {Path}", path);
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to initialize repository: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void RemoveBrokenRepo(string repoPath)
    {
        var gitPath = Path.Combine(repoPath, ".git");

        // Recheck at deletion time, not just when the caller classified the repo: a
        // concurrent `git init`/`git clone` could have completed since, and removing
        // its `.git` now would destroy real repository data.
        if (!Directory.Exists(gitPath) || Repository.IsValid(repoPath) || !HasNoHistory(repoPath))
        {
            throw new GitOperationException(
                $"'{gitPath}' was not removed: it either opens normally or still holds commits.");
        }

        try
        {
            // Git marks its own objects read-only, and Directory.Delete fails outright on
            // read-only files — strip the attribute first so the sweep reliably finishes.
            foreach (var file in Directory.EnumerateFiles(gitPath, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(gitPath, recursive: true);
            _logger.LogInformation("Removed incomplete Git repository at {Path}", repoPath);
            NotifyRepositoryChanged();
        }
        catch (Exception ex)
        {
            // A partial failure may leave some of .git already deleted; the error is reported as a
            // GitOperationException.
            throw new GitOperationException($"Failed to remove '{gitPath}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// <c>true</c> when a <c>.git</c> folder holds no objects, refs or packed refs. A
    /// <c>.git</c> with even one object or ref is treated as real data and never considered
    /// disposable.
    /// </summary>
    internal static bool HasNoHistory(string repoPath)
    {
        var gitDir = Path.Combine(repoPath, ".git");

        bool HasFiles(string sub)
        {
            var dir = Path.Combine(gitDir, sub);
            // Only files count, at any depth; the empty objects/info or refs/heads folders that a
            // fresh init creates do not make a repository look populated.
            return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any();
        }

        // The three checks cover loose and packed objects, loose refs, and a packed-refs file; any
        // one of them marks the .git as holding real data.
        return !HasFiles("objects") && !HasFiles("refs") && !File.Exists(Path.Combine(gitDir, "packed-refs"));
    }

    /// <inheritdoc />
    public Task<string> CloneAsync(
        string url,
        string destinationPath,
        GitCredentials? credentials = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            try
            {
                var options = new CloneOptions();

                if (credentials != null)
                {
                    // Without credentials, libgit2 gets no credentials provider, so a clone that
                    // needs authentication fails instead of prompting.
                    options.FetchOptions.CredentialsProvider = CreateCredentialsHandler(credentials);
                }

                if (progress != null)
                {
                    options.OnCheckoutProgress = (path, completedSteps, totalSteps) =>
                    {
                        // Progress is reported only for the file checkout phase, as "Checking out
                        // files: 12/40"; the network transfer phase reports nothing.
                        if (totalSteps > 0)
                            progress.Report($"Checking out files: {completedSteps}/{totalSteps}");
                    };
                }

                // The library returns the path of the new repository's .git folder, not the
                // working folder, so the clone is reopened to find the working directory.
                var clonedPath = Repository.Clone(url, destinationPath, options);
                _logger.LogInformation("Cloned {Url} to {Path}", url, clonedPath);

                using var repo = new Repository(clonedPath);
                var repoRoot = repo.Info.WorkingDirectory;
                if (!string.IsNullOrEmpty(repoRoot))
                {
                    NotifyRepositoryChanged();
                    // Trailing separators are trimmed so the caller gets "C:/work/repo" rather
                    // than "C:/work/repo/".
                    return repoRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                // A repository without a working directory, such as a bare clone, falls back to
                // the path the clone call returned.
                NotifyRepositoryChanged();
                return clonedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (Exception ex) when (ex is not GitOperationException)
            {
                throw new GitOperationException($"Clone failed: {ex.Message}", ex);
            }
        }, ct);
    }

    /// <inheritdoc />
    public string GetFileAtHead(string repoPath, string relativePath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var head = repo.Head.Tip;
            if (head == null)
                return "";

            var entry = head[relativePath];
            // A path missing from HEAD, or one that names a folder, gives "" rather than an error.
            if (entry?.Target is not Blob blob)
                return "";

            return blob.GetContentText();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            // Failures other than GitOperationException are logged and turned into ""; a
            // GitOperationException from OpenRepo still propagates.
            _logger.LogWarning(ex, "Failed to get file at HEAD: {Path}", relativePath);
            return "";
        }
    }

    /// <inheritdoc />
    public string GetFileInIndex(string repoPath, string relativePath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var entry = repo.Index[relativePath];
            // A file that is not in the index, either untracked or removed from the index, gives
            // ""; otherwise its staged blob is read as text.
            return entry == null ? "" : repo.Lookup<Blob>(entry.Id).GetContentText();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            _logger.LogWarning(ex, "Failed to get file in index: {Path}", relativePath);
            return "";
        }
    }

    /// <inheritdoc />
    public string GetWorkingTreeContent(string repoPath, string relativePath)
    {
        try
        {
            var filePath = Path.Combine(repoPath, relativePath);
            // Reads straight from disk without opening the repository, so it works even when
            // OpenRepo would fail; every error becomes "" after a warning.
            return File.Exists(filePath) ? File.ReadAllText(filePath) : "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get working tree content: {Path}", relativePath);
            return "";
        }
    }

    /// <inheritdoc />
    public string GetFileDiffDetailed(string repoPath, string relativePath, bool workingVsIndex = true)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // Selects which pair of states to compare: true compares the working tree with the
            // index (unstaged edits), false compares HEAD with the index (staged edits).
            if (workingVsIndex)
            {
                // Working tree vs index (unstaged changes)
                var diff = repo.Diff.Compare<Patch>(new[] { relativePath });
                return diff?.Content ?? "";
            }

            var head = repo.Head.Tip?.Tree;
            if (head is null)
            {
                // New repo — diff against empty tree
                var emptyDiff = repo.Diff.Compare<Patch>(null, DiffTargets.Index, new[] { relativePath });
                return emptyDiff?.Content ?? "";
            }

            var diffToHead = repo.Diff.Compare<Patch>(head, DiffTargets.Index, new[] { relativePath });
            return diffToHead?.Content ?? "";
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to get detailed diff: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public Dictionary<string, string> GetAllDiffs(string repoPath)
    {
        var diffs = new Dictionary<string, string>();

        try
        {
            using var repo = OpenRepo(repoPath);
            // Each changed entry below is diffed working tree against index, so files whose
            // changes are all staged yield an empty patch and are left out of the result.
            var status = repo.RetrieveStatus(new StatusOptions());

            foreach (var entry in status)
            {
                if (entry.State == FileStatus.Unaltered)
                    continue;

                try
                {
                    var diff = repo.Diff.Compare<Patch>(new[] { entry.FilePath });
                    // Only non-empty patches are kept; the keys are repository-relative paths as
                    // reported by status.
                    if (!string.IsNullOrEmpty(diff?.Content))
                    {
                        diffs[entry.FilePath] = diff.Content;
                    }
                }
                catch
                {
                    // Skip files that can't be diffed (binary, etc.)
                }
            }

            return diffs;
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to get all diffs: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void RevertFile(string repoPath, string relativePath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var options = new CheckoutOptions
            {
                CheckoutModifiers = CheckoutModifiers.Force
            };
            // Force overwrites local edits to this path with its HEAD version, the same checkout
            // that DiscardChanges performs, but without the unborn-HEAD check.
            repo.CheckoutPaths(repo.Head.Tip.Sha, new[] { relativePath }, options);
            _logger.LogInformation("Reverted file: {Path}", relativePath);
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to revert file: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void StashChanges(string repoPath, string message = "SME auto-stash")
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var signature = ResolveSignature(repo);
            // IncludeUntracked stashes new files as well, so the working tree is left matching
            // HEAD apart from ignored files.
            repo.Stashes.Add(signature, message, StashModifiers.IncludeUntracked);
            _logger.LogInformation("Stashed changes: {Message}", message);
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to stash changes: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void PopStash(string repoPath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // An empty stash list is rejected with a readable error before the library is asked to
            // pop.
            if (repo.Stashes.Count() == 0)
                throw new GitOperationException("No stashes to pop");

            // Index 0 is the most recent stash, so this pops the newest entry; a pop that
            // conflicts with local changes throws and is wrapped below.
            repo.Stashes.Pop(0);
            _logger.LogInformation("Popped stash");
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to pop stash: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public IEnumerable<StashEntry> ListStashes(string repoPath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var result = new List<StashEntry>();
            int index = 0;
            foreach (var stash in repo.Stashes)
            {
                // The numbering follows enumeration order, newest first, so index 0 is the entry
                // PopStash would pop; the timestamp comes from the stash's working-tree commit.
                result.Add(new StashEntry(index++, stash.Message, stash.WorkTree.Author.When));
            }
            return result;
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to list stashes: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public void ResetHard(string repoPath)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // Resets the index and tracked files to HEAD; changes to tracked files cannot be
            // recovered afterwards.
            repo.Reset(ResetMode.Hard, repo.Head.Tip);

            // A hard reset restores tracked files to HEAD but never removes untracked
            // files — drop them too so the working tree fully matches HEAD.
            foreach (var entry in repo.RetrieveStatus(new StatusOptions()))
            {
                // Only files reported as new in the working tree are deleted. Ignored files are
                // not reported as new and stay, and scratch save files are kept so that an
                // interrupted save can still be found.
                if ((entry.State & FileStatus.NewInWorkdir) != 0 && !IsAtomicTempFile(entry.FilePath))
                {
                    // A file that cannot be deleted, for example because it is locked, is skipped
                    // so the remaining files are still processed.
                    try { File.Delete(Path.Combine(repoPath, entry.FilePath)); } catch { }
                }
            }

            _logger.LogInformation("Hard reset to HEAD (untracked files removed)");
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to reset: {ex.Message}", ex);
        }
    }

    /// <inheritdoc />
    public (int Ahead, int Behind) GetBranchAheadBehind(string repoPath, string branchName)
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            var branch = repo.Branches[branchName];
            // A missing branch and a branch without an upstream both report (0, 0), the same
            // answer as in sync, and so do failures.
            if (branch == null || branch.TrackedBranch == null)
                return (0, 0);

            var divergence = repo.ObjectDatabase.CalculateHistoryDivergence(branch.Tip, branch.TrackedBranch.Tip);
            return (divergence.AheadBy ?? 0, divergence.BehindBy ?? 0);
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            _logger.LogWarning(ex, "Failed to calculate ahead/behind for branch {Branch}", branchName);
            return (0, 0);
        }
    }

    /// <inheritdoc />
    public IEnumerable<string> GetRemoteRefs(string repoPath, string remoteName = "origin")
    {
        try
        {
            using var repo = OpenRepo(repoPath);
            // The match is on the "remote/" prefix of the friendly name, so "origin" matches
            // "origin/main" but not "originals/main", and "origin/HEAD" is included when it
            // exists.
            return repo.Branches
                .Where(b => b.IsRemote && b.FriendlyName.StartsWith($"{remoteName}/"))
                .Select(b => b.FriendlyName).ToList();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            _logger.LogWarning(ex, "Failed to get remote refs");
            return Enumerable.Empty<string>();
        }
    }

    /// <inheritdoc />
    public void CheckoutRemoteBranch(string repoPath, string remoteBranchName)
    {
        try
        {
            using var repo = OpenRepo(repoPath);

            // Parse remote name (e.g., "origin/main" -> remote="origin", branch="main")
            var slashIndex = remoteBranchName.IndexOf('/');
            var remoteName = slashIndex >= 0 ? remoteBranchName.Substring(0, slashIndex) : "origin";
            var localBranchName = slashIndex >= 0 ? remoteBranchName.Substring(slashIndex + 1) : remoteBranchName;

            var localBranch = repo.Branches[localBranchName];
            // An existing local branch of the same name is reused as is and is not moved to the
            // remote tip, so HEAD lands on whatever that local branch already points to.
            if (localBranch == null)
            {
                var remoteBranch = repo.Branches[remoteBranchName]
                    ?? throw new GitOperationException($"Remote branch '{remoteBranchName}' not found");

                localBranch = repo.CreateBranch(localBranchName, remoteBranch.Tip);
                repo.Branches.Update(localBranch,
                    b => b.Remote = remoteName,
                    b => b.UpstreamBranch = $"refs/heads/{localBranchName}");

                _logger.LogInformation("Created local tracking branch {Local} from {Remote}", localBranchName, remoteBranchName);
            }

            // Update HEAD to point to the local branch
            repo.Refs.UpdateTarget("HEAD", localBranch.CanonicalName);

            // Force checkout (hard reset) to update files
            repo.Reset(ResetMode.Hard, localBranch.Tip);

            _logger.LogInformation("Checked out branch: {Name}", localBranchName);
            NotifyRepositoryChanged();
        }
        catch (Exception ex) when (ex is not GitOperationException)
        {
            throw new GitOperationException($"Failed to checkout remote branch: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// A new handler, with its own one-attempt flag, is created for every operation, so each fetch,
    /// pull, push, clone or connection test gets exactly one try with the stored credentials.
    /// </summary>
    private static CredentialsHandler CreateCredentialsHandler(GitCredentials credentials)
    {
        // Credentials are supplied only once per handler: a second request means the first
        // attempt was rejected, and throwing stops libgit2 from retrying forever.
        var credentialsProvided = false;
        return (_, _, types) =>
        {
            if (credentialsProvided)
            {
                // Throwing from the callback aborts the operation, and the wrapping catch blocks
                // turn it into GitOperationException, or into an AuthenticationFailed result in
                // the connection test.
                throw new LibGit2SharpException("Authentication failed. Please check your credentials.");
            }
            credentialsProvided = true;

            if (types.HasFlag(SupportedCredentialTypes.UsernamePassword))
            {
                if (credentials.AuthType == GitAuthType.Pat && !string.IsNullOrEmpty(credentials.Pat))
                {
                    // With no username stored, "git" is sent alongside the token.
                    return new UsernamePasswordCredentials
                    {
                        Username = credentials.Username ?? "git",
                        Password = credentials.Pat
                    };
                }
                // Anonymous access answers a username/password request with empty values; a PAT
                // auth type with an empty token falls through to the checks below.
                if (credentials.AuthType == GitAuthType.None)
                {
                    return new UsernamePasswordCredentials { Username = "", Password = "" };
                }
            }
            if (types.HasFlag(SupportedCredentialTypes.Default))
            {
                // DefaultCredentials is used when the server accepts the platform's integrated
                // authentication.
                return new DefaultCredentials();
            }
            // Reached when neither branch above can supply credentials, for example when only SSH
            // key credentials are requested, so the operation fails with guidance instead of
            // hanging.
            throw new LibGit2SharpException("SSH authentication is not supported. Please use HTTPS with a personal access token, or configure your system's SSH agent and use the git command line.");
        };
    }
}
