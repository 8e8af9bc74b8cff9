/*
 * Sends one system prompt and one user message to whatever OpenAI-compatible endpoint the settings
 * name, and tells callers whether that provider is ready. CompleteAsync reads the base URL and
 * model on every call and picks the model per feature through AiTaskRouting. It rejects a missing
 * or non-absolute URL, builds an OpenAIClient with the stored key or a placeholder, then hands
 * streaming and HTTP error mapping to OpenAiChatStreamHelper. Configuration problems come back as
 * failed CompletionResult values, not exceptions.
 */
using System.ClientModel;
using OpenAI;
using OpenAI.Chat;
using AldaNo.Core.Connectors;
using AldaNo.Core.Models;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Completion client for OpenAI-compatible endpoints: api.openai.com and
/// user-supplied OpenAI-compatible local servers speak the same API, so the
/// configured base URL decides where requests go.
/// </summary>
public class OpenAiCompatibleCompletionClient : IAiCompletionClient
{
    private readonly ICredentialService _credentialService;
    private readonly ISettingsService _settingsService;
    private readonly DebugLogService _debugLog;

    public OpenAiCompatibleCompletionClient(
        ICredentialService credentialService,
        ISettingsService settingsService,
        DebugLogService debugLog)
    {
        _credentialService = credentialService;
        _settingsService = settingsService;
        _debugLog = debugLog;
    }

    public AiProvider Provider => AiProvider.OpenAI;

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_settingsService.Settings.AiOpenAiBaseUrl)
        && !string.IsNullOrWhiteSpace(_settingsService.Settings.AiOpenAiModel);

    /// <summary>
    /// The base URL is checked before the model, so when both are blank only the base-URL message
    /// is shown; null is returned exactly when IsConfigured is true.
    /// </summary>
    public string? NotConfiguredReason
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_settingsService.Settings.AiOpenAiBaseUrl))
                return "Enter a base URL for the OpenAI/Local provider (Settings → AI).";
            if (string.IsNullOrWhiteSpace(_settingsService.Settings.AiOpenAiModel))
                return "Choose a model for the OpenAI/Local provider — click Refresh in Settings → AI.";
            return null;
        }
    }

    public int MaxOutputTokens => 16384;

    public async Task<CompletionResult> CompleteAsync(
        string systemPrompt,
        string userMessage,
        int maxTokens,
        string? feature = null,
        IProgress<int>? generated = null,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = _settingsService.Settings.AiOpenAiBaseUrl?.Trim();
        // The model comes from AiTaskRouting using the feature, the DAX model setting and the
        // trimmed general model; an empty result fails the next check as not_configured.
        var model = AiTaskRouting.ModelFor(feature, _settingsService.Settings.AiDaxModel, _settingsService.Settings.AiOpenAiModel?.Trim() ?? "");
        if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(model))
            return CompletionResult.Fail("not_configured", "Set a base URL and model in Settings → AI.");

        // Only an absolute URI passes; a relative string such as "v1/chat" is returned as
        // bad_base_url before any client is built.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var endpoint))
            return CompletionResult.Fail("bad_base_url", $"'{baseUrl}' isn't a valid URL. Expected something like https://api.openai.com/v1.");

        // An OpenAI-compatible local server typically accepts any (or no) API key;
        // fall back to a placeholder rather than sending none, which most clients reject.
        var apiKeyCredential = _credentialService.GetCredential("ai:openai-key");
        // GetCredential yields a nullable tuple, and only its second item is used as the key.
        var apiKey = apiKeyCredential is null ? null : apiKeyCredential.Value.Item2;

        // A new client is built on every call, so changed settings or keys apply to the next
        // completion.
        var client = new OpenAIClient(
            new ApiKeyCredential(string.IsNullOrEmpty(apiKey) ? "not-needed" : apiKey),
            new OpenAIClientOptions { Endpoint = endpoint });

        var chat = client.GetChatClient(model);
        // host is used only in the helper's 404 message; JSON response mode is switched on when
        // AiJsonMode wants it for this feature.
        return await OpenAiChatStreamHelper.StreamAsync(
            chat, systemPrompt, userMessage, maxTokens, _debugLog,
            providerLabel: "OpenAI-compatible", model: model, host: endpoint.Host, generated: generated, cancellationToken: cancellationToken,
            json: AiJsonMode.Wants(feature));
    }
}
