/*
 * Runs one system-plus-user completion against an Azure AI Inference chat completions endpoint,
 * with the endpoint and default model taken from settings and the API key taken from the
 * credential store. Each call re-reads settings, picks the model through AiTaskRouting, validates
 * the inputs, then builds a fresh client, so settings changes apply on the next call. The reply is
 * streamed, and each content chunk goes to both the text buffer and DescriptionProgressCounter.
 * HTTP failures are turned into short error codes by status; other exceptions become
 * endpoint_unreachable.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.AI.Inference;
using AldaNo.Core.Connectors;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// "Azure AI Foundry" BYOK provider: any model hosted at an Azure AI Foundry / Azure AI
/// Services "models" endpoint behind one API-key credential, via the Azure.AI.Inference chat
/// completions API. DAX tasks can also route to a separate model; the default model serves
/// the rest.
/// </summary>
public partial class AzureFoundryInferenceCompletionClient : IAiCompletionClient
{
    private readonly ICredentialService _credentialService;
    private readonly ISettingsService _settingsService;
    private readonly DebugLogService _debugLog;

    public AzureFoundryInferenceCompletionClient(
        ICredentialService credentialService,
        ISettingsService settingsService,
        DebugLogService debugLog)
    {
        _credentialService = credentialService;
        _settingsService = settingsService;
        _debugLog = debugLog;
    }

    public AiProvider Provider => AiProvider.AzureFoundryInference;

    /// <summary>Nothing to configure yet (null) if the endpoint, model, and key are all set.</summary>
    public string? NotConfiguredReason
    {
        get
        {
            // Checks run in order endpoint, model, key, and the first missing one is the reason
            // returned, so a user with nothing set is asked for the endpoint first.
            if (string.IsNullOrWhiteSpace(_settingsService.Settings.AzureFoundryInferenceEndpoint))
                return "Enter your Azure AI Foundry models endpoint in Settings → AI.";
            if (string.IsNullOrWhiteSpace(_settingsService.Settings.AzureFoundryInferenceModel))
                return "Enter your Azure AI Foundry model/deployment name in Settings → AI.";
            // Only checks that a stored credential exists; CompleteAsync also rejects one whose
            // secret is null or empty.
            if (_credentialService.GetCredential("ai:azure-foundry-inference-key") == null)
                return "Enter and save your Azure AI Foundry API key in Settings → AI.";
            return null;
        }
    }

    public int MaxOutputTokens => 16_384;

    public async Task<CompletionResult> CompleteAsync(string systemPrompt, string userMessage, int maxTokens,
        string? feature = null, IProgress<int>? generated = null, CancellationToken cancellationToken = default)
    {
        // The value is trimmed so that surrounding whitespace neither passes the empty check nor
        // breaks URI parsing; it is null when the setting is null.
        var endpointText = _settingsService.Settings.AzureFoundryInferenceEndpoint?.Trim();
        // ModelFor receives the feature tag, the DAX model setting and the trimmed default
        // deployment, which is empty when unset; an empty result leads to not_configured below.
        var model = AiTaskRouting.ModelFor(feature,
            _settingsService.Settings.AiDaxModel,
            _settingsService.Settings.AzureFoundryInferenceModel?.Trim() ?? "");
        var apiKey = _credentialService.GetCredential("ai:azure-foundry-inference-key")?.Secret;

        // All three values must be present before any network work; one combined message covers
        // whichever is missing.
        if (string.IsNullOrEmpty(endpointText) || string.IsNullOrEmpty(model) || string.IsNullOrEmpty(apiKey))
            return CompletionResult.Fail("not_configured", "Set the Azure AI Foundry endpoint, model, and key in Settings → AI.");
        // Absolute URIs only: text such as "myresource.services.ai.azure.com/models" with no
        // scheme fails here and returns bad_endpoint.
        if (!Uri.TryCreate(endpointText, UriKind.Absolute, out var endpoint))
            return CompletionResult.Fail("bad_endpoint", $"'{endpointText}' isn't a valid URL. Expected https://<resource>.services.ai.azure.com/models.");

        // A new client is built per call from the current key, so nothing is cached between
        // requests.
        var client = new ChatCompletionsClient(endpoint, new AzureKeyCredential(apiKey));
        var options = new ChatCompletionsOptions
        {
            Messages =
            {
                new ChatRequestSystemMessage(systemPrompt),
                new ChatRequestUserMessage(userMessage),
            },
            Model = model,
            MaxTokens = maxTokens,
        };
        // JSON response format is requested only for features that AiJsonMode selects; other
        // requests keep the default format.
        if (AiJsonMode.Wants(feature))
            options.ResponseFormat = ChatCompletionsResponseFormat.CreateJsonFormat();

        try
        {
            var text = new StringBuilder();
            var progress = new DescriptionProgressCounter();
            // Awaited inside the try so that failures starting the stream reach the same status
            // mapping as failures mid-stream.
            var response = await client.CompleteStreamingAsync(options, cancellationToken);
            await foreach (var update in response)
            {
                // Updates that carry no content text are skipped, and only non-empty chunks count
                // toward the reply and progress.
                if (!string.IsNullOrEmpty(update.ContentUpdate))
                {
                    text.Append(update.ContentUpdate);
                    // Advance does nothing when generated is null, so counting costs nothing for
                    // callers without a progress sink.
                    progress.Advance(update.ContentUpdate, generated);
                }
            }

            // A stream that produced no text at all is a failure here rather than an Ok with an
            // empty string.
            if (text.Length == 0)
                return CompletionResult.Fail("empty_response", "The AI provider returned an empty response.");

            _debugLog.LogInfo("AiDocs", $"Azure AI Foundry completion ({model})", $"chars={text.Length}, descriptions≈{progress.Count}");
            return CompletionResult.Ok(text.ToString());
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller instead of becoming a failure result.
            throw;
        }
        catch (RequestFailedException e)
        {
            // Status mapping traced: 401 or 403 gives unauthorized, 404 gives not_found, 503 gives
            // server_error, and a status the arms do not list, such as 402 or 418, gives
            // ai_unavailable.
            _debugLog.LogWarning("AiDocs", $"Azure AI Foundry error (HTTP {e.Status})", e.Message);
            return e.Status switch
            {
                401 or 403 => CompletionResult.Fail("unauthorized", "The API key was rejected. Check Settings → AI."),
                // 404 might be a wrong endpoint path or a nonexistent model — the host in the
                // message is the first thing to check either way.
                404 => CompletionResult.Fail("not_found", $"Model/deployment '{model}' wasn't found at {endpoint.Host}."),
                // 402 is deliberately NOT here: it falls through to the generic error below
                // rather than being reported as a bad request.
                400 => CompletionResult.Fail("bad_request", $"The request was rejected — is model '{model}' deployed at this endpoint?"),
                429 => CompletionResult.Fail("rate_limit", "The provider rate-limited the request. Wait a moment and try again."),
                >= 500 => CompletionResult.Fail("server_error", $"Azure AI Foundry returned an error (HTTP {e.Status}). Try again."),
                _ => CompletionResult.Fail("ai_unavailable", $"Azure AI Foundry returned an error (HTTP {e.Status})."),
            };
        }
        catch (Exception e)
        {
            _debugLog.LogError("AiDocs", "Azure AI Foundry request failed", e.ToString());
            // endpoint was parsed before the try, so its Host is always set when this runs.
            return CompletionResult.Fail("endpoint_unreachable", $"Couldn't reach the AI endpoint at {endpoint.Host}.");
        }
    }
}
