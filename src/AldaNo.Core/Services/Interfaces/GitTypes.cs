/*
 * Immutable records that carry file status, pull outcomes, credentials, commit details and per-day
 * commit counts between IGitService and its callers.
 */
using System;
using System.Collections.Generic;

namespace AldaNo.Core.Services.Interfaces;

public record GitFileStatus(string RelativePath, GitFileState State)
{
    /// <summary>
    /// Both flags come only from State, and the two state sets don't overlap, so a status is never
    /// both staged and unstaged; a state in neither set makes both false.
    /// </summary>
    public bool IsStaged => State is GitFileState.Added or GitFileState.Renamed or GitFileState.Copied or GitFileState.UpdatedInIndex or GitFileState.DeletedInIndex;
    public bool IsUnstaged => State is GitFileState.Modified or GitFileState.Deleted or GitFileState.Untracked or GitFileState.Conflicted;
}

public record GitPullResult(GitPullStatus Status, IReadOnlyList<string> ConflictedFiles);

public record GitCredentials(
    GitAuthType AuthType,
    string? Pat = null,
    string? SshKeyPath = null,
    string? SshPassphrase = null,
    string? Username = null);

public record GitCommitInfo(
    string ShortSha,
    string FullSha,
    string Author,
    string Email,
    DateTimeOffset When,
    string Message);

public record GitDayActivity(DateOnly Date, int Count);
