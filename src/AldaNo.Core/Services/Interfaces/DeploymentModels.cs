namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Represents a semantic model deployed to a Fabric workspace.
/// </summary>
/// <param name="Id">The model ID in the workspace.</param>
/// <param name="Name">The model name.</param>
/// <param name="Description">Optional description.</param>
/// <param name="LastModified">When the model was last modified.</param>
/// <param name="Status">Current status of the model (if known).</param>
public record DeploymentModel(
    Guid Id,
    string Name,
    string? Description,
    DateTimeOffset? LastModified,
    DeploymentModelStatus Status);

/// <summary>
/// Detailed information about a deployed model.
/// </summary>
public record DeploymentModelDetails(
    Guid Id,
    string Name,
    string? Description,
    string? Culture,
    int? CompatibilityLevel,
    DateTimeOffset? LastModified);

/// <summary>
/// Request to deploy a semantic model to a workspace.
/// </summary>
/// <param name="LocalModel">The local Tabular model to deploy.</param>
/// <param name="WorkspaceId">Target workspace ID.</param>
/// <param name="TargetModelId">Target model ID (required for existing model updates).</param>
/// <param name="ModelName">Model name in the target workspace.</param>
/// <param name="Type">Type of deployment.</param>
/// <param name="OverwriteExisting">Allow overwriting an existing destination model during RECREATE deployment.</param>
/// <param name="SkipRefresh">For CREATE/RECREATE: skip automatic refresh after deployment.</param>
/// <param name="AllowDataLossClear">For RECREATE, allow a completed deployment when default table cleanup is blocked by data loss protection.</param>
public record DeploymentRequest(
    Microsoft.AnalysisServices.Tabular.Database LocalModel,
    Guid WorkspaceId,
    Guid? TargetModelId,
    string ModelName,
    DeploymentType Type,
    bool OverwriteExisting = false,
    bool SkipRefresh = false,
    bool AllowDataLossClear = false);

/// <summary>
/// Result of deployment validation.
/// </summary>
public record DeploymentValidationResult(bool IsValid, IReadOnlyList<DeploymentValidationIssue> Issues);

/// <summary>
/// Represents a validation issue during deployment.
/// </summary>
public record DeploymentValidationIssue(
    DeploymentValidationSeverity Severity,
    string Code,
    string Message,
    string? ObjectPath);
