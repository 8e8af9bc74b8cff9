/*
 * Lists, reads, creates and updates ontology items in a Fabric workspace over REST, converting
 * between FabricOntology models and definition parts through FabricOntologySerializer. The
 * getDefinition, create and updateDefinition calls each send one POST through FabricRestClient,
 * and a 202 Accepted reply hands control to the polling helpers. Those helpers follow the
 * operation URL from the response headers until a Succeeded or Failed status, and for
 * getDefinition they then fetch the operation's /result payload. The static parsers turn response
 * JSON into parts, status envelopes and ids without any HTTP, so they work on plain strings.
 * PollDelay and MaxPollAttempts together bound how long a wait can last.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AldaNo.Core.Models.FabricOntology;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// <see cref="IFabricOntologyService"/> implementation backed by the Fabric REST API
/// (ontology items, get/update definition). Long-running create/update calls are polled
/// via the standard Fabric lro Operation-Location contract.
/// </summary>
public class FabricOntologyService : IFabricOntologyService
{
    private readonly FabricRestClient _rest;
    private readonly DebugLogService _debugLog;

    /// <summary>Delay between long-running-operation polls.</summary>
    internal TimeSpan PollDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// With the default 2-second PollDelay, 150 attempts add up to about 300 seconds of delay, plus
    /// request time, before the wait gives up.
    /// </summary>
    private const int MaxPollAttempts = 150;

    public FabricOntologyService(FabricRestClient rest, DebugLogService debugLog)
    {
        _rest = rest;
        _debugLog = debugLog;
    }

    public async Task<IReadOnlyList<FabricOntologyItem>> ListAsync(Guid workspaceId, CancellationToken ct = default)
    {
        // The selectors pick each page's item array and its continuation URI. ContinuationToken is
        // not read here.
        var dtos = await _rest.GetPagedAsync<ListResponse, ItemDto>(
            $"https://api.fabric.microsoft.com/v1/workspaces/{workspaceId}/ontologies",
            "list ontologies",
            r => r.Value,
            r => r.ContinuationUri,
            ct);

        // Items without an id are dropped. A missing display name becomes an empty string, and a
        // missing workspace id falls back to the workspace that was queried.
        return dtos
            .Where(d => d.Id != null)
            .Select(d => new FabricOntologyItem(
                d.Id!.Value,
                d.DisplayName ?? "",
                d.Description,
                d.WorkspaceId ?? workspaceId))
            .ToList();
    }

    public async Task<FabricOntology> GetDefinitionAsync(Guid workspaceId, Guid ontologyId, CancellationToken ct = default)
    {
        // POST getDefinition may return the definition inline (200) or asynchronously (202).
        using var response = await _rest.SendAsync(
            HttpMethod.Post,
            $"https://api.fabric.microsoft.com/v1/workspaces/{workspaceId}/ontologies/{ontologyId}/getDefinition",
            ct);

        string body;
        // A 202 means the definition is not inline. The body then comes from the operation's
        // /result endpoint and is parsed the same way as an inline reply.
        if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
        {
            body = await WaitForLroResultAsync(response, "getDefinition", ct);
        }
        else
        {
            // Every status other than 202 goes through the success check before its body is read,
            // so error replies never reach ParseParts.
            await _rest.EnsureSuccessAsync(response, "getDefinition", ct);
            body = await response.Content.ReadAsStringAsync(ct);
        }

        return FabricOntologySerializer.FromParts(ParseParts(body));
    }

    public async Task<FabricOntologyItem> CreateAsync(Guid workspaceId, FabricOntology ontology, CancellationToken ct = default)
    {
        // The body carries the name and description together with the definition, which ToParts
        // splits into parts.
        var request = new
        {
            displayName = ontology.DisplayName,
            description = ontology.Description,
            definition = new { parts = FabricOntologySerializer.ToParts(ontology) }
        };

        using var response = await _rest.SendAsync(
            HttpMethod.Post,
            $"https://api.fabric.microsoft.com/v1/workspaces/{workspaceId}/ontologies",
            ct,
            request);

        // Fabric accepts ontology creation asynchronously: 202 + Location header, then the item
        // id is surfaced in resourceLocation once the LRO completes.
        if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
        {
            var lro = await WaitForLroStatusAsync(response, "create ontology", ct);
            // The id is taken from the status envelope first, then parsed out of resourceLocation.
            // If neither yields one, the call throws even though the item may already exist on the
            // service.
            var createdId = lro.Id
                ?? ExtractIdFromResourceLocation(lro.ResourceLocation)
                ?? throw new FabricOntologyException(
                    "Fabric created the ontology but returned no item id.");

            // No item body is read on this path, so the returned name and description are the
            // caller's own values.
            _debugLog.Log("FabricOntology", $"Created ontology '{ontology.DisplayName}' ({createdId}) in workspace {workspaceId}", null, LogLevel.Debug);
            return new FabricOntologyItem(createdId, ontology.DisplayName, ontology.Description, workspaceId);
        }

        // Synchronous completion (200/201) — deserialize the item directly.
        await _rest.EnsureSuccessAsync(response, "create ontology", ct);
        // A JSON null body gives a null dto, and the id check below then throws.
        var dto = await response.Content.ReadFromJsonAsync<ItemDto>(FabricRestClient.Json, ct);
        var id = dto?.Id
            ?? throw new FabricOntologyException("Fabric returned no item id for the created ontology.");

        _debugLog.Log("FabricOntology", $"Created ontology '{ontology.DisplayName}' ({id}) in workspace {workspaceId}", null, LogLevel.Debug);
        // Values from the service take precedence, and the caller's input fills any field the
        // service left out.
        return new FabricOntologyItem(id, dto!.DisplayName ?? ontology.DisplayName, dto.Description ?? ontology.Description, dto.WorkspaceId ?? workspaceId);
    }

    /// <summary>
    /// Only the definition is sent, so the item's display name and description are left as they
    /// are.
    /// </summary>
    public async Task UpdateDefinitionAsync(Guid workspaceId, Guid ontologyId, FabricOntology ontology, CancellationToken ct = default)
    {
        var request = new
        {
            definition = new { parts = FabricOntologySerializer.ToParts(ontology) }
        };

        using var response = await _rest.SendAsync(
            HttpMethod.Post,
            $"https://api.fabric.microsoft.com/v1/workspaces/{workspaceId}/ontologies/{ontologyId}/updateDefinition",
            ct,
            request);

        // An accepted update returns after polling without writing the debug entry. Only a
        // synchronous success is logged here.
        if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
        {
            await WaitForLroStatusAsync(response, "updateDefinition", ct);
            return;
        }

        await _rest.EnsureSuccessAsync(response, "updateDefinition", ct);
        _debugLog.Log("FabricOntology", $"Updated ontology {ontologyId} in workspace {workspaceId}", null, LogLevel.Debug);
    }

    // ===== Long-running operation helpers =====

    /// <summary>
    /// Polls a Fabric long-running operation until it completes, returning the terminal
    /// status. The operation URL comes from the 202 response's Operation-Location / Location
    /// header; subsequent polls GET that URL and read the standard LRO status envelope.
    /// </summary>
    private async Task<LroStatus> WaitForLroStatusAsync(HttpResponseMessage accepted, string what, CancellationToken ct)
    {
        // Operation-Location takes precedence over Location, and only the first value of the
        // chosen header is used.
        string? location =
            accepted.Headers.TryGetValues("Operation-Location", out var opValues) ? opValues.FirstOrDefault() :
            accepted.Headers.TryGetValues("Location", out var locValues) ? locValues.FirstOrDefault() :
            null;

        if (string.IsNullOrEmpty(location))
        {
            throw new FabricOntologyException(
                $"Fabric accepted the {what} request but returned no operation URL.");
        }

        for (var attempt = 0; attempt < MaxPollAttempts; attempt++)
        {
            // The delay runs before the first poll as well, so the earliest status check comes one
            // PollDelay after the 202. Cancelling ct ends the wait here with an exception.
            await Task.Delay(PollDelay, ct);

            using var poll = await _rest.SendAsync(HttpMethod.Get, location, ct);
            // A failed poll request is not an error. It just uses up one attempt.
            if (!poll.IsSuccessStatusCode) continue;

            var body = await poll.Content.ReadAsStringAsync(ct);
            // The poll URL is stored in the status so that WaitForLroResultAsync can build the
            // /result URL from it. Any status other than Succeeded or Failed, including a missing
            // one, keeps the loop going.
            var status = ParseLroStatus(body) with { Location = location };
            if (string.Equals(status.Status, "Succeeded", StringComparison.OrdinalIgnoreCase))
            {
                return status;
            }
            if (string.Equals(status.Status, "Failed", StringComparison.OrdinalIgnoreCase))
            {
                _debugLog.LogError("FabricOntology", $"Fabric {what} operation failed: {status.ErrorMessage ?? "no error message"}");
                throw new FabricOntologyException($"Fabric {what} failed: {status.ErrorMessage ?? "operation failed"}");
            }
        }

        // This line is reached only when every attempt ended without a terminal status. It signals
        // the timeout as a TimeoutException, not as a FabricOntologyException.
        throw new TimeoutException($"Timed out waiting for the Fabric {what} operation.");
    }

    /// <summary>
    /// Polls a long-running operation like <see cref="WaitForLroStatusAsync"/> then GETs the
    /// operation's <c>/result</c> endpoint, returning the result payload JSON.
    /// </summary>
    private async Task<string> WaitForLroResultAsync(HttpResponseMessage accepted, string what, CancellationToken ct)
    {
        var status = await WaitForLroStatusAsync(accepted, what, ct);

        // Location is always set by the poll loop. Trimming a trailing slash turns
        // ".../operations/x/" into ".../operations/x/result" rather than a path with a double
        // slash.
        using var result = await _rest.SendAsync(HttpMethod.Get, status.Location!.TrimEnd('/') + "/result", ct);
        await _rest.EnsureSuccessAsync(result, $"{what} result", ct);
        return await result.Content.ReadAsStringAsync(ct);
    }

    // ===== Response parsing (internal, without HTTP) =====

    /// <summary>
    /// Read the <c>definition.parts</c> array from a <c>getDefinition</c> response body.
    /// Missing/malformed parts converge to empty/default values rather than throwing.
    /// </summary>
    internal static List<FabricDefinitionPart> ParseParts(string body)
    {
        var parts = new List<FabricDefinitionPart>();
        // Invalid JSON still throws here. Only a missing or wrongly shaped definition.parts is
        // tolerated, and it yields an empty list.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        if (root.TryGetProperty("definition", out var definition)
            && definition.TryGetProperty("parts", out var partsEl)
            && partsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in partsEl.EnumerateArray())
            {
                // A missing path or payload becomes an empty string, and a missing payloadType
                // defaults to InlineBase64.
                parts.Add(new FabricDefinitionPart
                {
                    Path = p.TryGetProperty("path", out var path) ? path.GetString() ?? "" : "",
                    Payload = p.TryGetProperty("payload", out var payload) ? payload.GetString() ?? "" : "",
                    PayloadType = p.TryGetProperty("payloadType", out var ptype) ? ptype.GetString() ?? "InlineBase64" : "InlineBase64"
                });
            }
        }

        return parts;
    }

    /// <summary>Read the Fabric LRO status envelope (status/id/resourceLocation/error).</summary>
    internal static LroStatus ParseLroStatus(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // The id is kept only when it is a string that parses as a GUID. Otherwise it is null.
        Guid? id = Guid.TryParse(GetString(root, "id"), out var guid) ? guid : null;
        // An error message is read only when error is an object whose message is a string. Any
        // other shape leaves it null.
        var error = root.TryGetProperty("error", out var errEl)
            && errEl.ValueKind == JsonValueKind.Object
            && errEl.TryGetProperty("message", out var msgEl)
            && msgEl.ValueKind == JsonValueKind.String
                ? msgEl.GetString()
                : null;

        // Location is left null here and filled in by the poll loop, which knows the URL it
        // queried.
        return new LroStatus(
            GetString(root, "status"),
            id,
            GetString(root, "resourceLocation"),
            error,
            Location: null);
    }

    /// <summary>
    /// Parse the created item id out of a resourceLocation URL of the form
    /// <c>.../ontologies/{guid}</c>. Returns null when no valid guid follows a <c>ontologies</c> segment.
    /// </summary>
    internal static Guid? ExtractIdFromResourceLocation(string? resourceLocation)
    {
        // An empty, null or relative URL yields null, so the caller falls through to its own
        // error.
        if (string.IsNullOrEmpty(resourceLocation) || !Uri.TryCreate(resourceLocation, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var segments = uri.Segments;
        for (var i = 0; i < segments.Length - 1; i++)
        {
            // If the segment after "ontologies" is not a GUID, the search moves on, and the first
            // valid pair wins.
            if (segments[i].TrimEnd('/').Equals("ontologies", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParse(segments[i + 1].TrimEnd('/'), out var guid))
            {
                return guid;
            }
        }

        return null;
    }

    /// <summary>Return a JSON property as a string, or null when missing/not a string.</summary>
    private static string? GetString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // ===== Terminal LRO status envelope =====

    /// <summary>Terminal Fabric long-running operation status. <see cref="Location"/> is the poll URL.</summary>
    internal record LroStatus(string? Status, Guid? Id, string? ResourceLocation, string? ErrorMessage, string? Location);

    // ===== DTOs =====

    private record ListResponse(
        List<ItemDto> Value,
        string? ContinuationToken,
        string? ContinuationUri);

    /// <summary>
    /// Every field is nullable, so partial items still deserialize, and each caller picks its own
    /// fallback for missing values.
    /// </summary>
    private record ItemDto(
        Guid? Id,
        string? DisplayName,
        string? Description,
        Guid? WorkspaceId,
        string? Type);
}
