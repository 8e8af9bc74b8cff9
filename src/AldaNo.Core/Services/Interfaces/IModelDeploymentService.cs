using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Defines the result of a model deployment operation.
/// </summary>
/// <param name="Success">Whether the deployment succeeded.</param>
/// <param name="DeployedModelId">The ID of the deployed model (new or overwritten).</param>
/// <param name="Message">A human-readable summary of the deployment result.</param>
/// <param name="Errors">Collection of error messages if deployment failed.</param>
/// <param name="Duration">How long the deployment operation took.</param>
/// <param name="WorkspaceId">The GUID of the Fabric workspace, when deployed to Fabric.</param>
public record DeploymentResult(
    bool Success,
    Guid? DeployedModelId,
    string Message,
    IReadOnlyList<string> Errors,
    TimeSpan Duration,
    Guid? WorkspaceId = null);

/// <summary>
/// Represents progress information during a deployment operation.
/// </summary>
/// <param name="Phase">The current phase of deployment.</param>
/// <param name="PercentComplete">Overall completion percentage (0-100).</param>
/// <param name="CurrentOperation">Description of the current operation.</param>
public record DeploymentProgress(
    DeploymentPhase Phase,
    int PercentComplete,
    string CurrentOperation);

/// <summary>
/// Represents an entry in the deployment history.
/// </summary>
/// <param name="DeploymentId">Unique identifier for this deployment.</param>
/// <param name="Timestamp">When the deployment occurred (UTC).</param>
/// <param name="DeployedBy">The OS username of the person who deployed.</param>
/// <param name="Type">The type of deployment that was performed.</param>
/// <param name="Success">Whether the deployment succeeded.</param>
/// <param name="Message">A summary message about the deployment.</param>
public record DeploymentHistoryEntry(
    Guid DeploymentId,
    DateTimeOffset Timestamp,
    string DeployedBy,
    DeploymentType Type,
    bool Success,
    string Message);

/// <summary>
/// Represents the result of binding connections during deployment.
/// </summary>
/// <param name="AllBound">Whether all unbound connections were successfully bound based on matching strategy.</param>
/// <param name="BoundConnections">Names of connections that were successfully bound.</param>
/// <param name="UnboundDataSources">Data sources that could not be automatically bound.</param>
/// <param name="Error">Error message if connection binding failed.</param>
public record ConnectionBindingResult(
    bool AllBound,
    IReadOnlyList<string> BoundConnections,
    IReadOnlyList<string> UnboundDataSources,
    string? Error = null);

/// <summary>
/// Exception thrown when a deployment operation fails with a specific error.
/// </summary>
public class DeploymentException : Exception
{
    /// <summary>
    /// Gets the specific error code for this exception.
    /// </summary>
    public string? ErrorCode { get; }

    /// <summary>
    /// Gets additional details about the error.
    /// </summary>
    public IReadOnlyList<string>? Details { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeploymentException"/> class.
    /// </summary>
    /// <param name="message">The error message.</param>
    public DeploymentException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeploymentException"/> class with an error code.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="errorCode">The specific error code.</param>
    /// <param name="details">Additional error details.</param>
    public DeploymentException(string message, string errorCode, IReadOnlyList<string>? details = null)
        : base(message)
    {
        // Only this constructor sets ErrorCode, so an exception built with just a message or with
        // an inner exception has a null ErrorCode, and readers must handle that. The code is
        // stored exactly as passed, so an empty string stays empty rather than becoming null.
        ErrorCode = errorCode;
        // Details stays null when the argument is omitted, and it is always null from the other
        // two constructors, so null means "no details given" and is not the same as an empty list.
        // The caller's list instance is kept as is, so any later change the caller makes to that
        // list will show through this property.
        Details = details;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeploymentException"/> class with an inner exception.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="innerException">The inner exception.</param>
    public DeploymentException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
