/*
 * Finds directory groups whose display name starts with a typed term by querying Microsoft Graph
 * with a bearer token from the auth service, then maps the JSON reply to id, name and mail
 * results. Failures other than caller cancellation come back as an empty list with a user-facing
 * message that suggests entering the object ID by hand. The technical detail goes to the optional
 * debug log.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

public class GroupDirectoryService : IGroupDirectoryService
{
    /// <summary>
    /// The .default scope requests the Graph permissions the app has already been granted, without
    /// naming them one by one.
    /// </summary>
    private static readonly string[] GraphScopes = new[] { "https://graph.microsoft.com/.default" };

    private readonly IAuthService _authService;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Every use goes through ?., so a null logger just skips logging.
    /// </summary>
    private readonly DebugLogService? _debugLog;

    public GroupDirectoryService(IAuthService authService, IHttpClientFactory httpClientFactory, DebugLogService? debugLog = null)
    {
        _authService = authService;
        _httpClientFactory = httpClientFactory;
        _debugLog = debugLog;
    }

    public async Task<GroupSearchResponse> SearchGroupsAsync(string term, CancellationToken ct = default)
    {
        // Null or whitespace-only terms become empty and return an empty list with no message and
        // no network call.
        term = term?.Trim() ?? "";
        if (term.Length == 0)
        {
            return new GroupSearchResponse(Array.Empty<GroupSearchResult>(), null);
        }

        try
        {
            var auth = await _authService.GetTokenAsync(GraphScopes, ct);

            // Single quotes are doubled for the OData string literal, so O'Brien becomes
            // 'O''Brien'. The whole filter is then percent-escaped for the query string.
            var filter = "startswith(displayName,'" + term.Replace("'", "''") + "')";
            // $top=25 caps the page, and no next-page link is followed, so at most 25 groups come
            // back.
            var url = "https://graph.microsoft.com/v1.0/groups?$filter=" + Uri.EscapeDataString(filter)
                    + "&$select=id,displayName,mail&$top=25";

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);

            var client = _httpClientFactory.CreateClient();
            var response = await client.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                var detail = await response.Content.ReadAsStringAsync(ct);
                _debugLog?.LogError("ModelSecurity", $"Group search failed ({(int)response.StatusCode}). {detail}");
                // 401 and 403 get a permission-specific message; other statuses report their
                // numeric code.
                var msg = response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    ? "Your account can't search the directory (no group-read permission). Enter the group's object ID manually."
                    : $"Group search failed ({(int)response.StatusCode}). Enter the group's object ID manually.";
                return new GroupSearchResponse(Array.Empty<GroupSearchResult>(), msg);
            }

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);

            var results = new List<GroupSearchResult>();
            if (doc.RootElement.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in value.EnumerateArray())
                {
                    var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    var name = item.TryGetProperty("displayName", out var nameEl) ? nameEl.GetString() : null;
                    var mail = item.TryGetProperty("mail", out var mailEl) ? mailEl.GetString() : null;
                    // Items lacking an id or display name are dropped, while mail may stay null.
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
                    {
                        results.Add(new GroupSearchResult(id, name, mail));
                    }
                }
            }
            return new GroupSearchResponse(results, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token propagates; a cancellation not tied to ct,
            // such as an HttpClient timeout, falls through to the general catch.
            throw;
        }
        catch (Exception ex)
        {
            _debugLog?.LogError("ModelSecurity", "Group search errored: " + ex.Message, ex.ToString());
            return new GroupSearchResponse(Array.Empty<GroupSearchResult>(),
                "Couldn't search for groups. Enter the group's object ID manually.");
        }
    }
}
