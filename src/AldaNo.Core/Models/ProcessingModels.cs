namespace AldaNo.Core.Models;

/// <summary>
/// Default is the first member, so an unset mode falls back to it.
/// </summary>
public enum ProcessingMode
{
    Default,
    Full,
    Clear,
    Calculate,
    DataOnly,
    Automatic = Default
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
    Skipped,
    Running = InProgress,
    Success = Completed,
    Error = Failed
}

/// <summary>
/// How the processing workspace connection signs in.
/// </summary>
public enum ProcessWorkspaceAuthType
{
    Windows,
    UsernamePassword,
    ServicePrincipal,
    EntraIdMfa,
    /// <summary>An access token of the signed-in account, passed with the connection.</summary>
    Token,

    // Other names the callers use for the same modes.
    WindowsAuth = Windows,
    EntraIDServicePrincipal = ServicePrincipal,
    EntraIDMFA = EntraIdMfa,
    EntraIDInteractive = EntraIdMfa,
    AzureADInteractive = EntraIdMfa,
    Browser = EntraIdMfa
}
