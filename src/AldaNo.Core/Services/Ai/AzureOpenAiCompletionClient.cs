/*
 * Sends a completion to the user's Azure OpenAI resource, with the endpoint and deployment taken
 * from settings and the API key taken from the credential store. CompleteAsync validates the
 * inputs, builds an Azure OpenAI chat client for the chosen model, and hands the streaming,
 * progress counting and error mapping to OpenAiChatStreamHelper.
 */
using System;
using System.ClientModel;
using System.Threading;
using System.Threading.Tasks;
using Azure.AI.OpenAI;
using OpenAI.Chat;
using AldaNo.Core.Connectors;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// "Azure OpenAI" BYOK provider: chat completions against the caller's own Azure OpenAI
/// resource (Azure.AI.OpenAI), streamed incrementally. DAX tasks can also route to a
/// separate model via AiDaxModel; the default model comes from the user's deployment name.
/// </summary>
public partial class AzureOpenAiCompletionClient : IAiCompletionClient
{
    private readonly ICredentialService _credentialService;
    private readonly ISettingsService _settingsService;
    private readonly DebugLogService _debugLog;

    public AzureOpenAiCompletionClient(
        ICredentialService credentialService,
        ISettingsService settingsService,
        DebugLogService debugLog)
    {
        _credentialService = credentialService;
        _settingsService = settingsService;
        _debugLog = debugLog;
    }

    public AiProvider Provider => AiProvider.AzureOpenAI;

    public string? NotConfiguredReason
    {
        get
        {
            // Checks run in order endpoint, deployment, key; the first missing one is reported.
            if (string.IsNullOrWhiteSpace(_settingsService.Settings.AzureOpenAiEndpoint))
                return "Enter your Azure OpenAI endpoint in Settings → AI.";
            if (string.IsNullOrWhiteSpace(_settingsService.Settings.AzureOpenAiDeployment))
                return "Enter your Azure OpenAI deployment name in Settings → AI.";
            // Only the presence of the stored credential is checked here; CompleteAsync
            // additionally rejects an empty secret.
            if (_credentialService.GetCredential("ai:azure-openai-key") == null)
                return "Enter and save your Azure OpenAI API key in Settings → AI.";
            return null;
        }
    }

    /// <summary>The most generous this provider accepts.</summary>
    public int MaxOutputTokens => 16_384;

    public async Task<CompletionResult> CompleteAsync(string systemPrompt, string userMessage, int maxTokens,
        string? feature = null, IProgress<int>? generated = null, CancellationToken cancellationToken = default)
    {
        // Trimmed before validation so that stray whitespace neither passes the empty check nor
        // breaks URI parsing.
        var endpointText = _settingsService.Settings.AzureOpenAiEndpoint?.Trim();
        // The deployment name is the fallback model; AiTaskRouting can replace it with the DAX
        // model for matching features.
        var model = AiTaskRouting.ModelFor(feature,
            _settingsService.Settings.AiDaxModel,
            _settingsService.Settings.AzureOpenAiDeployment?.Trim() ?? "");
        var apiKey = _credentialService.GetCredential("ai:azure-openai-key")?.Secret;

        // Returns before any client is built when the endpoint, model or key is empty.
        if (string.IsNullOrEmpty(endpointText) || string.IsNullOrEmpty(model) || string.IsNullOrEmpty(apiKey))
            return CompletionResult.Fail("not_configured", "Set the Azure OpenAI endpoint, deployment, and key in Settings → AI.");
        // Relative text such as "myresource.openai.azure.com" with no scheme fails to parse and
        // returns bad_endpoint.
        if (!Uri.TryCreate(endpointText, UriKind.Absolute, out var endpoint))
            return CompletionResult.Fail("bad_endpoint", $"'{endpointText}' isn't a valid URL. Expected https://<resource>.openai.azure.com/.");

        // Client and chat client are built per call, so a changed key or deployment takes effect
        // on the next request.
        var client = new AzureOpenAIClient(endpoint, new ApiKeyCredential(apiKey));
        var chat = client.GetChatClient(model);
        // The host is passed for error messages, and the final flag asks the helper for JSON
        // output when AiJsonMode selects this feature.
        return await OpenAiChatStreamHelper.StreamAsync(
            chat, systemPrompt, userMessage, maxTokens,
            _debugLog, "Azure OpenAI", model, endpoint.Host, generated, cancellationToken,
            AiJsonMode.Wants(feature));
    }
}
