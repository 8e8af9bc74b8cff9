using System.Net.Http.Headers;
using System.Text.Json;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Lists the models behind the configured OpenAI-compatible endpoint by calling
/// its <c>GET .../models</c> — OpenAI-wire servers expose the ids they serve
/// there. This one call is both the discovery tool (what models exist) and the
/// connection test/refresh (is this URL serving this wire protocol).
///
/// <para><c>{base}/models</c> is tried first; <c>{base}/v1/models</c> is tried second,
/// for servers whose configured base is the bare origin.</para>
/// </summary>
public class OpenAiModelDiscoveryService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly DebugLogService _debugLog;

    public OpenAiModelDiscoveryService(IHttpClientFactory httpClientFactory, DebugLogService debugLog)
    {
        _httpClientFactory = httpClientFactory;
        _debugLog = debugLog;
    }

    /// <summary>The candidate <c>.../models</c> URLs <see cref="DiscoverAsync"/> tries,
    /// in order — see the class-level doc for why there are two.</summary>
    public static IReadOnlyList<string> CandidateModelUrls(string baseUrl)
    {
        var trimmed = baseUrl.TrimEnd('/');
        return new[]
        {
            $"{trimmed}/models",
            $"{trimmed}/v1/models"
        }.Distinct().ToList();
    }

    /// <summary>
    /// Convenience wrapper over <see cref="ListModelsWithDetailsAsync"/> that discards
    /// everything but the ids. Kept so callers that only need to show a picklist
    /// don't have to know the difference.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(string baseUrl, string? apiKey, CancellationToken ct = default)
    {
        var details = await ListModelsWithDetailsAsync(baseUrl, apiKey, ct);
        // Keeps the id order of the detailed list, which is sorted case-insensitively.
        return details.Select(m => m.Id).ToList();
    }

    /// <summary>
    /// Lists the models the endpoint serves, along with whatever per-model detail it
    /// volunteered (Ollama's native payload has it; OpenAI's <c>{id, object, created,
    /// owned_by}</c> has none of it). Throws when no candidate URL listed any models.
    /// </summary>
    public async Task<IReadOnlyList<OpenAiModelInfo>> ListModelsWithDetailsAsync(string baseUrl, string? apiKey, CancellationToken ct = default)
    {
        return (await DiscoverAsync(baseUrl, apiKey, ct)).Models;
    }

    /// <summary>
    /// Lists the models <em>and</em> reports which URL answered and what it returned.
    ///
    /// <para>A candidate that answers but yields no models is skipped in favour of the
    /// next candidate, exactly as an unreachable one is. When every candidate has
    /// failed or answered empty, the last error is rethrown, or an
    /// <see cref="HttpRequestException"/> if none failed outright.</para>
    /// </summary>
    public async Task<ModelDiscoveryResult> DiscoverAsync(string baseUrl, string? apiKey, CancellationToken ct = default)
    {
        Exception? lastError = null;
        // Candidates are tried in order, and the first that yields at least one model wins; later
        // ones are never requested.
        foreach (var url in CandidateModelUrls(baseUrl))
        {
            try
            {
                var body = await FetchBodyAsync(url, apiKey, ct);
                var models = ParseModels(body);
                // An answer with no models leaves lastError untouched. If the first candidate
                // fails and the second answers empty, the first candidate's error is the one
                // thrown.
                if (models.Count > 0) return new ModelDiscoveryResult(models, url, body);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is never treated as a candidate failure. HttpClient reports its own
                // timeout as a TaskCanceledException, so a timed-out candidate also ends discovery
                // here.
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
                _debugLog.LogWarning("AiModels", $"List models failed at {url}: {ex.Message}");
            }
        }

        throw lastError
            ?? new HttpRequestException("The endpoint returned no models.");
    }

    private async Task<string> FetchBodyAsync(string url, string? apiKey, CancellationToken ct)
    {
        // The timeout is set on each freshly created client and, with the default buffered send,
        // covers reading the body too.
        var client = _httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(20);

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Without a key, no Authorization header is sent at all, unlike the completion client's
        // placeholder key.
        if (!string.IsNullOrEmpty(apiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using var response = await client.SendAsync(request, ct);
        // The body is read before the status check, but a failure message carries only the status
        // code and reason phrase.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        return body;
    }

    /// <summary>
    /// Parses ids out of an OpenAI-style <c>{"data":[{"id":"..."},…]}</c> body.
    /// Returns empty on a payload that isn't that shape rather than throwing — some
    /// providers nest differently (or gate <c>/models</c>), and that shouldn't present
    /// as a crash. Exposed separately so the parse is unit-testable without a server.
    /// </summary>
    public static IReadOnlyList<string> ParseModelIds(string json)
    {
        var ids = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in data.EnumerateArray())
                {
                    if (entry.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                        ids.Add(id.GetString()!);
                }
            }
        }
        catch (JsonException)
        {
            // Fall through to an empty list — see the doc comment above.
        }
        // Sorted case-insensitively for display; duplicate ids are kept.
        ids.Sort(StringComparer.OrdinalIgnoreCase);
        return ids;
    }

    /// <summary>
    /// The same walk as <see cref="ParseModelIds"/>, but keeps each model's advertised
    /// size, parameter size, quantization, context length and capabilities when present.
    /// None of this is required: an OpenAI-style body reports only the ids, and every
    /// detail field is absent rather than guessed (<see cref="OpenAiModelInfo"/>).
    /// </summary>
    public static IReadOnlyList<OpenAiModelInfo> ParseModels(string json)
    {
        var models = new List<OpenAiModelInfo>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in data.EnumerateArray())
                {
                    // Non-object entries are skipped, since TryGetProperty throws on them.
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    if (!entry.TryGetProperty("id", out var idElement) || idElement.ValueKind != JsonValueKind.String)
                        continue;

                    var id = idElement.GetString()!;
                    string? parameterSize = null, quantization = null;
                    long? sizeBytes = null;
                    int? contextLength = null;
                    var capabilities = new List<string>();

                    // Fields already read before an exception keep their values; only those after
                    // it stay null or empty.
                    try
                    {
                        // Ollama's native entries nest everything worth having under an
                        // "ollama" object; the OpenAI-compatible shape has none of it.
                        if (entry.TryGetProperty("ollama", out var ollama) &&
                            ollama.ValueKind == JsonValueKind.Object)
                        {
                            // TryGetInt64 rejects fractional or out-of-range sizes, leaving the
                            // size null.
                            if (ollama.TryGetProperty("size", out var size) &&
                                size.ValueKind == JsonValueKind.Number && size.TryGetInt64(out var bytes))
                                sizeBytes = bytes;

                            if (ollama.TryGetProperty("details", out var details) &&
                                details.ValueKind == JsonValueKind.Object)
                            {
                                if (details.TryGetProperty("parameter_size", out var ps) &&
                                    ps.ValueKind == JsonValueKind.String)
                                    parameterSize = ps.GetString();
                                if (details.TryGetProperty("quantization_level", out var q) &&
                                    q.ValueKind == JsonValueKind.String)
                                    quantization = q.GetString();
                                // A context length that is fractional or larger than int.MaxValue
                                // stays null.
                                if (details.TryGetProperty("context_length", out var ctx) &&
                                    ctx.ValueKind == JsonValueKind.Number && ctx.TryGetInt32(out var n))
                                    contextLength = n;
                            }

                            if (ollama.TryGetProperty("capabilities", out var caps) &&
                                caps.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var cap in caps.EnumerateArray())
                                {
                                    // Non-string capability entries are dropped individually; the
                                    // rest are kept.
                                    if (cap.ValueKind == JsonValueKind.String)
                                        capabilities.Add(cap.GetString()!);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Unexpected shape under "ollama": keep the id, drop the detail
                        // rather than failing the whole listing on one odd field.
                    }

                    models.Add(new OpenAiModelInfo(id, parameterSize, quantization, sizeBytes, contextLength, capabilities));
                }
            }
        }
        catch (JsonException)
        {
            // Same as ParseModelIds: an unparseable body yields an empty list, not a crash.
        }

        // OrderBy is stable, so ids that differ only by case keep their order from the body;
        // duplicates are kept.
        return models.OrderBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
