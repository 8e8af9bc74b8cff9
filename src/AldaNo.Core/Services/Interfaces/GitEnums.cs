/*
 * Git enums for the auth method, the result of a remote connection check, the state of each file
 * and the outcome of a pull. Several members are aliases that share a value, so a switch may list
 * only one name of each pair.
 */
namespace AldaNo.Core.Services.Interfaces;

public enum GitAuthType
{
    None,
    Pat,
    Ssh
}

public enum GitConnectionStatus
{
    Ok,
    AuthenticationFailed,
    NoRemote,
    NetworkUnreachable,
    Unknown,
    Connected = Ok,
    AuthFailed = AuthenticationFailed,
    Unreachable = NetworkUnreachable
}

public enum GitFileState
{
    Unmodified,
    Modified,
    Added,
    Deleted,
    Renamed,
    Untracked,
    Conflicted,
    Staged,
    StagedModified,
    StagedDeleted,
    Copied,
    Typechanged,
    Missing,
    Unreadable,
    /// <summary>
    /// Enum.ToString on a shared value may return either name, such as Renamed or StagedRenamed.
    /// </summary>
    StagedRenamed = Renamed,
    Conflict = Conflicted,
    UpdatedInIndex = StagedModified,
    DeletedInIndex = StagedDeleted
}

public enum GitPullStatus
{
    UpToDate,
    FastForward,
    Merged,
    Conflicts
}
