namespace AldaNo.Core.Models;

/// <summary>
/// Result of a processing test connection.
/// </summary>
/// <param name="Success">Whether the connection succeeded.</param>
/// <param name="Message">Error message if the connection failed, or success details.</param>
/// <param name="ServerVersion">Server version if connection succeeded.</param>
public record ProcessingTestResult(
    bool Success,
    string? Message = null,
    string? ServerVersion = null);
