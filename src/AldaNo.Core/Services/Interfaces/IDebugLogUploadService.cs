namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Uploads a diagnostic log for support.
/// </summary>
public interface IDebugLogUploadService
{
    /// <summary>
    /// Uploads the log text as given, so the caller decides what the log contains.
    /// </summary>
    Task<DebugLogUploadResult> UploadAsync(string logContent, CancellationToken ct = default);
}
