/*
 * Posts a debug log to the service and reports the outcome as a DebugLogUploadResult instead of
 * throwing. UploadAsync builds a JSON payload from the log and machine details, adds a bearer
 * token taken from the handshake service, and sends it. It then reads the response body with two
 * helpers that parse it on their own and return null on any problem. Failures are written to
 * DebugLogService before being returned as a user-facing message.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

// Uploads the captured debug log to the service and returns a reference code.
//
// Uses the "DebugLogUpload" named HttpClient with the handshake's app token, as the licence calls do.
public class DebugLogUploadService : IDebugLogUploadService
{
    // Response codes from the debug-log service API (code in the response body).
    private const int DebugLogStored = 5000;    // log stored, reference code returned
    private const int LogContentTooLarge = 5002; // log content too large
    private const int InvalidAppToken = 1002;    // app token validation failed

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly DebugLogService _debugLog;
    private readonly IAppHandshakeService _handshake;

    public DebugLogUploadService(IHttpClientFactory httpClientFactory, DebugLogService debugLog, IAppHandshakeService handshake)
    {
        _httpClientFactory = httpClientFactory;
        _debugLog = debugLog;
        _handshake = handshake;
    }

    public async Task<DebugLogUploadResult> UploadAsync(string logContent, CancellationToken ct = default)
    {
        // Empty or whitespace-only content returns before any token request or network call.
        if (string.IsNullOrWhiteSpace(logContent))
            return new DebugLogUploadResult(false, null, "There are no debug logs to upload yet.");

        try
        {
            // Property names are serialised exactly as written here, and logContent takes its name
            // from the parameter.
            var payload = new
            {
                machineFingerprint = MachineFingerprint.GetFingerprintHash(),
                logContent,
                appVersion = AppVersion.Get(),
                platform = OsInfo.GetPlatform(),
                buildInfo = OsInfo.Get(),
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/debug-logs/upload") { Content = JsonContent.Create(payload) };
            // The token call is not passed ct, so cancellation only takes effect from the send
            // onward.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _handshake.GetTokenAsync());
            using var response = await _httpClientFactory.CreateClient("DebugLogUpload").SendAsync(request, ct);

            // The body is read before the status check because both the failure and success paths
            // parse it.
            var body = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                // A null code (body not JSON, or no integer code) falls through to the default
                // message. For example, HTTP 503 gives "Upload failed (503)".
                var code = TryReadInt(body, "code");
                var message = code switch
                {
                    InvalidAppToken => "Could not authenticate with the server. Check your connection and try again.",
                    LogContentTooLarge => "The debug logs are too large to upload.",
                    _ => $"Upload failed ({(int)response.StatusCode}). Please try again later.",
                };
                _debugLog.LogError("DebugLogUpload", $"Upload failed: HTTP {(int)response.StatusCode}", body);
                return new DebugLogUploadResult(false, null, message);
            }

            var referenceCode = TryReadString(body, "referenceCode");
            // A 2xx response still counts as a failure unless code is exactly 5000 and
            // referenceCode is non-empty.
            if (TryReadInt(body, "code") != DebugLogStored || string.IsNullOrEmpty(referenceCode))
            {
                _debugLog.LogError("DebugLogUpload", "Upload returned an unexpected response", body);
                return new DebugLogUploadResult(false, null, "Upload succeeded but no reference code was returned.");
            }

            return new DebugLogUploadResult(true, referenceCode, null);
        }
        catch (Exception ex)
        {
            // OperationCanceledException is also caught here, so cancellation returns a failed
            // result rather than propagating.
            _debugLog.LogError("DebugLogUpload", "Upload failed: " + ex.Message, ex.ToString());
            return new DebugLogUploadResult(false, null, "Upload failed: " + ex.Message);
        }
    }

    /// <summary>
    /// A code sent as a string or a non-integer number, such as "5000" or 5000.5, yields null.
    /// </summary>
    private static int? TryReadInt(string body, string property)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            return root.TryGetProperty(property, out var prop) && prop.TryGetInt32(out var value)
                ? value
                : null;
        }
        catch { return null; }
    }

    private static string? TryReadString(string body, string property)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // GetString throws when the property is not a string; the catch turns that into null.
            return root.TryGetProperty(property, out var prop) ? prop.GetString() : null;
        }
        catch { return null; }
    }
}
