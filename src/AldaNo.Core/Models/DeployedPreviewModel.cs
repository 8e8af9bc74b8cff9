namespace AldaNo.Core.Models;

/// <summary>
/// Represents a deployed preview model entry with metadata.
/// </summary>
/// <param name="Name">The model name in the workspace.</param>
/// <param name="DeployedAt">Timestamp when the model was deployed (null if unknown).</param>
/// <param name="SourceModelName">The original model name that was deployed.</param>
/// <param name="ContentHash">Hash of the model DDL for comparison.</param>
public record DeployedPreviewModel(
    string Name,
    DateTimeOffset? DeployedAt,
    string? SourceModelName,
    string? ContentHash);
