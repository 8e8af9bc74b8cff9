namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Response from a group search operation.
/// </summary>
public record GroupSearchResponse(IReadOnlyList<GroupSearchResult> Groups, string? Error)
{
    /// <summary>
    /// Success depends only on Error; even an empty error string means failure.
    /// </summary>
    public bool Success => Error == null;
}
