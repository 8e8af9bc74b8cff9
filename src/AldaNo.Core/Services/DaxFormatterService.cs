/*
 * Sends a DAX expression to the DAX Formatter web service and returns the formatted text, or the
 * input unchanged when no formatted text comes back. FormatAsync builds a DaxFormatRequest and
 * posts it as JSON through a named HttpClient with a five-second timeout. It reads the reply into
 * DaxFormatResponse and returns its Formatted value when present. Timeouts, connection failures
 * and unparseable replies are caught and logged to both the ILogger and DebugLogService, while a
 * non-success status is logged to the ILogger only; any other exception propagates to the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace AldaNo.Core.Services;

/// <summary>
/// Service for formatting DAX expressions using the DAX Formatter API.
/// </summary>
public class DaxFormatterService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DaxFormatterService> _logger;
    private readonly DebugLogService _debugLog;
    private const string DaxFormatterUrl = "https://www.daxformatter.com/api/dax/format";
    /// <summary>
    /// Applied to every client this service creates, and also quoted in the timeout log messages so
    /// they report the real limit.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public DaxFormatterService(
        IHttpClientFactory httpClientFactory,
        ILogger<DaxFormatterService> logger,
        DebugLogService debugLog)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _debugLog = debugLog;
    }

    /// <summary>
    /// Formats a DAX expression using the DAX Formatter API.
    /// Returns the original expression if formatting fails.
    /// </summary>
    /// <param name="daxExpression">The DAX expression to format.</param>
    /// <returns>The formatted expression, or the original if formatting fails.</returns>
    public async Task<string> FormatAsync(string daxExpression)
    {
        // Blank or whitespace input is handed back as is (null stays null) without any network
        // call.
        if (string.IsNullOrWhiteSpace(daxExpression))
        {
            return daxExpression;
        }

        try
        {
            var httpClient = _httpClientFactory.CreateClient("DaxFormatter");
            // Set on each created client so that a stalled request ends in a TaskCanceledException
            // after five seconds, which the first catch handles.
            httpClient.Timeout = Timeout;

            // Only the expression and the caller name carry content; the server, database and
            // document fields are sent as empty strings.
            var request = new DaxFormatRequest
            {
                Dax = daxExpression,
                ServerName = "",
                DatabaseName = "",
                DaxDoc = "",
                CallerApp = "AldaNo"
            };

            var response = await httpClient.PostAsJsonAsync(DaxFormatterUrl, request);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<DaxFormatResponse>();
                // A success reply with no body or no Formatted value falls through to returning
                // the original expression.
                if (result?.Formatted != null)
                {
                    _logger.LogDebug("Successfully formatted DAX expression");
                    return result.Formatted;
                }
            }
            else
            {
                _logger.LogWarning("DAX Formatter returned status code: {StatusCode}", response.StatusCode);
            }
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports an elapsed Timeout as TaskCanceledException, so this branch
            // covers the five-second limit.
            _logger.LogWarning("DAX Formatter request timed out after {Timeout}s", Timeout.TotalSeconds);
            _debugLog.LogWarning("DaxFormatter", $"Request timed out after {Timeout.TotalSeconds}s");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Failed to connect to DAX Formatter service");
            _debugLog.LogWarning("DaxFormatter", $"Connection failed: {ex.Message}");
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse DAX Formatter response");
            _debugLog.LogWarning("DaxFormatter", $"Failed to parse response: {ex.Message}");
        }

        // Reached on every path that did not return formatted text: failure status, missing
        // Formatted value, or one of the caught exceptions.
        return daxExpression;
    }

    private sealed class DaxFormatRequest
    {
        public string Dax { get; set; } = "";
        public string ServerName { get; set; } = "";
        public string DatabaseName { get; set; } = "";
        public string DaxDoc { get; set; } = "";
        public string CallerApp { get; set; } = "";
    }

    /// <summary>
    /// Only Formatted is read from the reply; any other JSON properties are ignored during
    /// deserialization.
    /// </summary>
    private sealed class DaxFormatResponse
    {
        public string? Formatted { get; set; }
    }
}
