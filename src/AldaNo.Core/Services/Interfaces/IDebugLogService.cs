using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Service for uploading debug logs to the DebugLogConsumer service.
/// </summary>
public interface IDebugLogService
{
    /// <summary>
    /// Uploads debug logs for a specific session (including TabularConnection and TomSerialization logs).
    /// </summary>
    /// <param name="sessionId">The session ID to upload logs for.</param>
    /// <param name="additionalJson">Optional JSON to include (e.g., compare or scan file contents).</param>
    /// <returns>Upload result with reference code if successful.</returns>
    Task<DebugLogUploadResult> UploadSessionLogsAsync(int sessionId, string? additionalJson = null);
}

/// <summary>
/// Result of uploading debug logs.
/// </summary>
public record DebugLogUploadResult(bool Success, string? ReferenceCode, string? Error);
