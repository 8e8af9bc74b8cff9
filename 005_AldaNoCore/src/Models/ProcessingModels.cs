namespace AldaNo.Core.Models;

/// <summary>
/// Default is the first member, so an unset mode falls back to it.
/// </summary>
public enum ProcessingMode
{
    Default,
    Full,
    Clear,
    Calculate
}

/// <summary>
/// Status of a single step in a processing run.
/// </summary>
public enum ProcessingStepStatus
{
    Pending,
    InProgress,
    Completed,
    Failed,
    Skipped
}

/// <summary>
/// How the processing workspace connection signs in.
/// </summary>
public enum ProcessWorkspaceAuthType
{
    Windows,
    UsernamePassword,
    ServicePrincipal,
    EntraIdMfa
}
