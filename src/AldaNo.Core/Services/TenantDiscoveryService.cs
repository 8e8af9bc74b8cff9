/*
 * Turns a domain or email address typed by the user into an Entra ID tenant GUID. ResolveAsync
 * cleans the input with NormalizeDomain, fetches the tenant's public OpenID Connect discovery
 * document, and takes the GUID from its issuer through ExtractTenantId. Each failure, whether
 * blank input, an HTTP error, a missing GUID or a network exception, becomes a NotFound result
 * with a message for the user. Cancellation is rethrown instead.
 */
using System.Net.Http;
using System.Text.Json;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Resolves a tenant verified domain to the tenant's GUID via the standard Entra ID
/// OpenID Connect discovery endpoint. The endpoint is unauthenticated and
/// returns the tenant's GUID for any specific domain — no sign-in against the tenant.
/// </summary>
public class TenantDiscoveryService : ITenantDiscoveryService
{
    private const string AuthorityBase = "https://login.microsoftonline.com";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly DebugLogService _debugLog;

    public TenantDiscoveryService(IHttpClientFactory httpClientFactory, DebugLogService debugLog)
    {
        _httpClientFactory = httpClientFactory;
        _debugLog = debugLog;
    }

    public async Task<TenantDiscoveryResult> ResolveAsync(string domain, CancellationToken ct = default)
    {
        var normalized = NormalizeDomain(domain);
        // Blank input is answered without any HTTP request.
        if (string.IsNullOrEmpty(normalized))
        {
            return TenantDiscoveryResult.NotFound(normalized,
                "Enter a tenant domain (e.g. contoso.com).");
        }

        // EscapeDataString encodes characters such as / and ?, so the domain stays a single path
        // segment of the authority URL.
        var url = $"{AuthorityBase}/{Uri.EscapeDataString(normalized)}/v2.0/.well-known/openid-configuration";

        try
        {
            using var response = await _httpClientFactory.CreateClient().GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
            {
                _debugLog.LogInfo("TenantDiscovery", $"'{normalized}' did not resolve to a tenant (HTTP {(int)response.StatusCode})");
                return TenantDiscoveryResult.NotFound(normalized,
                    $"“{normalized}” is not associated with a Microsoft (Entra) tenant.");
            }

            var body = await response.Content.ReadAsStringAsync(ct);
            var tenantId = ExtractTenantId(body);
            if (tenantId is null)
            {
                _debugLog.LogError("TenantDiscovery", $"Discovery for '{normalized}' returned no tenant GUID", body);
                return TenantDiscoveryResult.NotFound(normalized,
                    $"“{normalized}” did not resolve to a specific Microsoft tenant.");
            }

            _debugLog.LogInfo("TenantDiscovery", $"'{normalized}' resolved to tenant {tenantId}");
            return TenantDiscoveryResult.Success(tenantId, normalized);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as a connection failure, which the
            // broader catch below would otherwise do.
            throw;
        }
        catch (Exception ex)
        {
            _debugLog.LogError("TenantDiscovery", $"Could not verify domain '{normalized}': {ex.Message}", ex.ToString());
            return TenantDiscoveryResult.NotFound(normalized,
                $"Couldn’t verify “{normalized}” — check your connection and try again.");
        }
    }

    internal static string NormalizeDomain(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "";

        var value = input.Trim();

        // Pasting an email address instead of a domain is a common mistake — take what
        // follows the last @, then trim any trailing slash.
        var atIndex = value.LastIndexOf('@');
        if (atIndex >= 0) value = value[(atIndex + 1)..];

        return value.Trim().TrimEnd('/');
    }

    /// <summary>
    /// The discovery document's "issuer" is the tenant authority, e.g.
    /// https://login.microsoftonline.com/{tenant}/v2.0.
    /// </summary>
    internal static string? ExtractTenantId(string discoveryJson)
    {
        // Returns null instead of throwing for malformed JSON or for a missing or empty issuer.
        try
        {
            using var doc = JsonDocument.Parse(discoveryJson);
            if (!doc.RootElement.TryGetProperty("issuer", out var issuerEl)) return null;
            var issuer = issuerEl.GetString();
            if (string.IsNullOrEmpty(issuer)) return null;

            foreach (var part in issuer.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (Guid.TryParse(part, out _)) return part;
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
