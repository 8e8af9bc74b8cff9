namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Outcome of one completion: the reply text, or a short error code with a message the user can
/// act on. Providers return failures as results rather than throwing.
/// </summary>
public sealed record CompletionResult(bool Success, string? Text, string? ErrorCode = null, string? ErrorMessage = null)
{
    public static CompletionResult Ok(string text) => new(true, text);

    public static CompletionResult Fail(string errorCode, string errorMessage) => new(false, null, errorCode, errorMessage);
}
