#nullable enable

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Result of a Git connection test.
/// </summary>
/// <param name="Status">Overall connection status.</param>
/// <param name="Message">Optional human-readable detail.</param>
public record GitConnectionTestResult(
    GitConnectionStatus Status,
    string? Message = null);

/// <summary>
/// Base exception for failures of Git operations.
/// </summary>
public class GitOperationException : Exception
{
    /// <summary>
    /// Catching this type also catches both repository exceptions below, which derive from it.
    /// </summary>
    public GitOperationException(string message) : base(message) { }
    public GitOperationException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Thrown when the target repository is owned by a different user
/// (Git's dubious-ownership protection).
/// </summary>
public class GitRepositoryOwnershipException : GitOperationException
{
    /// <summary>
    /// Kept apart from the message so handlers can use the path without parsing text.
    /// </summary>
    public string RepoPath { get; }
    public GitRepositoryOwnershipException(string repoPath, Exception innerException)
        : base($"Repository at '{repoPath}' is owned by a different user (Git dubious-ownership protection).", innerException)
    {
        RepoPath = repoPath;
    }
}

/// <summary>
/// Thrown when a repository on disk is incomplete and can't be opened.
/// </summary>
public class GitRepositoryIncompleteException : GitOperationException
{
    public string RepoPath { get; }
    /// <summary>
    /// The message doesn't change with this flag, so callers must read it to tell a repository
    /// without history apart.
    /// </summary>
    public bool HasNoHistory { get; }
    public GitRepositoryIncompleteException(string repoPath, bool hasNoHistory, Exception innerException)
        : base($"The Git repository at '{repoPath}' is incomplete and can't be opened.", innerException)
    {
        RepoPath = repoPath;
        HasNoHistory = hasNoHistory;
    }
}
