using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using AldaNo.Core.Helpers;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Thin client for the Microsoft Fabric REST API. Owns the <see cref="HttpClient"/> creation through the
/// host's <see cref="System.Net.Http.IHttpClientFactory"/>, bearer-token acquisition (always against the
/// project's tenant), debug logging on error responses, and the API's list envelope
/// (<c>{ value, continuationUri }</c>).
/// </summary>
public class FabricRestClient
{
    public const string BaseUrl = "https://api.fabric.microsoft.com/v1";
    /// Scopes requested for every Fabric call.
    private static readonly string[] FabricScopes = ["https://api.fabric.microsoft.com/.default"];

    /// Web + camel-case, case-insensitive on the way in. Writes ignore null properties.
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAuthService _authService;
    private readonly DebugLogService _debugLog;
    private readonly ProjectTenantContext? _tenantContext;

    public FabricRestClient(
        IHttpClientFactory httpClientFactory,
        IAuthService authService,
        DebugLogService debugLog,
        ProjectTenantContext? tenantContext = null)
    {
        _httpClientFactory = httpClientFactory;
        _authService = authService;
        _debugLog = debugLog;
        _tenantContext = tenantContext;
    }

    /// Sends an authenticated request. ``content`` (if any) is serialised with <see cref="Json"/>.
    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, CancellationToken ct, object? content = null)
    {
        // Fabric REST is tenant-scoped: the token is requested for the project's tenant.
        var resolved = await _authService.GetTokenAsync(
            FabricScopes,
            AuthScope.ForTenant(_tenantContext?.TenantId),
            ct);
        // A new request per call, since an HttpRequestMessage can only be sent once; the token is
        // fetched fresh each time rather than cached here.
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", resolved.AccessToken);
        if (content != null)
            request.Content = JsonContent.Create(content, options: Json);
        // The client comes from the factory on every send rather than being held, so handler
        // lifetime stays with the factory.
        var client = _httpClientFactory.CreateClient();
        return await client.SendAsync(request, ct);
    }

    /// Throws a FabricRestException with ``what`` + the status code + the API's `message` field on HTTP error.
    public async Task EnsureSuccessAsync(HttpResponseMessage response, string what, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;
        // The body is read before throwing because once the exception propagates the caller
        // disposes the response.
        var body = await response.Content.ReadAsStringAsync(ct);
        // Fallback order: the API's message, then the HTTP reason phrase, then a fixed text, so
        // the exception text is never empty.
        var message = ExtractErrorMessage(body) ?? response.ReasonPhrase ?? "request failed";
        // The raw body goes to the debug log only; the exception carries just the short message.
        _debugLog.LogError("FabricRest", $"Fabric {what} failed ({(int)response.StatusCode}): {message}", body);
        throw new FabricRestException($"Fabric {what} failed ({(int)response.StatusCode}): {message}");
    }

    /// Follows a paged ``{value, continuationUri}`` envelope to exhaustion, returning every item. ``items``
    /// and ``continuationUri`` adapt the caller's typed Json page (whose shape differs per endpoint). An
    /// empty-string continuationUri is treated as the last page.
    public async Task<List<TItem>> GetPagedAsync<TPage, TItem>(
        string url,
        string what,
        Func<TPage, IEnumerable<TItem>?> items,
        Func<TPage, string?> continuationUri,
        CancellationToken ct)
    {
        var all = new List<TItem>();
        var next = url;
        while (next != null)
        {
            // Each page's response is disposed at the end of its loop pass, so at most one page is
            // open at a time.
            using var response = await SendAsync(HttpMethod.Get, next, ct);
            await EnsureSuccessAsync(response, what, ct);
            var page = await response.Content.ReadFromJsonAsync<TPage>(Json, ct);
            // A literal JSON null page ends paging and keeps the items gathered so far.
            if (page == null)
                break;
            // A page whose items list is null adds nothing but does not stop paging.
            all.AddRange(items(page) ?? Array.Empty<TItem>());
            // Null or empty continuation both end the loop; any other value is requested as the
            // next URL unchanged.
            next = continuationUri(page) is { Length: > 0 } continuation ? continuation : null;
        }
        return all;
    }

    /// Reads the API's ``message`` field from an error body, or null when there is none.
    private string? ExtractErrorMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only a string-valued top-level message counts; a nested or non-string message gives
            // null.
            return doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() : null;
        }
        catch (JsonException)
        {
            // A non-JSON body (for example an HTML gateway page) is not an error here; the caller
            // falls back to the reason phrase.
            _debugLog.Log("FabricRest", "Error response body was not JSON", null, LogLevel.Debug);
            return null;
        }
    }
}

/// Thrown by FabricRestClient on a non-success HTTP response; the message is the already-formatted,
/// user-facing error string ("Fabric {what} failed ({status}): {message}").
public class FabricRestException : Exception
{
    public FabricRestException(string message) : base(message)
    {
    }

    public FabricRestException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
