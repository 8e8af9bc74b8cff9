namespace AldaNo.Core.Services.Ai;

/// <summary>
/// One row of pending AI-generated documentation. Carries both the existing description
/// and the coordinates (<see cref="TableName"/>, optional <see cref="ChildName"/>) needed
/// to apply it back to the live model.
/// </summary>
public sealed record AiDocSuggestion(AiDocTargetKind Kind, string TableName, string? ChildName, string ExistingDescription, string SuggestedDescription);

public sealed record AiDocProgress(string Message);

public sealed record AiDocumentationResult(bool Success, IReadOnlyList<AiDocSuggestion> Suggestions, string? ErrorCode = null, string? ErrorMessage = null, string? Warning = null)
{
    /// <summary>
    /// An empty suggestion list is still a success. A warning can accompany it.
    /// </summary>
    public static AiDocumentationResult Ok(IReadOnlyList<AiDocSuggestion> suggestions, string? warning = null) =>
        new(true, suggestions, Warning: warning);

    /// <summary>
    /// Failures always carry an empty array rather than null, so callers can iterate Suggestions
    /// without checking Success.
    /// </summary>
    public static AiDocumentationResult Fail(string code, string message) =>
        new(false, Array.Empty<AiDocSuggestion>(), code, message);
}
