/*
 * Enums for a deployed model's status, a deployment's phase and type, and the severity of a
 * validation message. None has aliases, so each value is distinct.
 */
namespace AldaNo.Core.Services.Interfaces;

public enum DeploymentModelStatus
{
    Unknown,
    Ready,
    Processing,
    Failed
}

public enum DeploymentPhase
{
    Initializing,
    Validating,
    Preparing,
    Deploying,
    Refreshing,
    Finalizing,
    Complete,
    Failed
}

public enum DeploymentType
{
    Full,
    Incremental,
    MetadataOnly
}

/// <summary>
/// Values rise in severity, so Error compares greater than Warning, which compares greater than
/// Information.
/// </summary>
public enum DeploymentValidationSeverity
{
    Information,
    Warning,
    Error
}
