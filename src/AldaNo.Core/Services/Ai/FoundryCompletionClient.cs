/*
 * Sends completions to Claude on the user's Azure AI Foundry resource, using a resource name from
 * settings and an API key from the credential store. The model comes from an optional override or
 * a built-in default, and AiTaskRouting then decides per feature. The request is built as
 * Anthropic message parameters and streamed through AnthropicStreamingHelper. Chat calls use the
 * interface's default CompleteChatAsync, which flattens the history into one user message and
 * passes no progress sink.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Anthropic.Foundry;
using Anthropic.Models.Messages;
using AldaNo.Core.Connectors;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// The "Azure Foundry BYOK" provider: Claude on the caller's own Azure AI Foundry resource
/// (Anthropic.Foundry), streamed incrementally via <see cref="AnthropicStreamingHelper"/>.
/// </summary>
public class FoundryCompletionClient : IAiCompletionClient
{
    public FoundryCompletionClient(
        ICredentialService credentialService,
        ISettingsService settingsService,
        DebugLogService debugLog)
    {
        _credentialService = credentialService;
        _settingsService = settingsService;
        _debugLog = debugLog;
    }

    public AiProvider Provider => AiProvider.AzureFoundry;

    /// <summary>
    /// The key must be non-empty and the resource name must be non-blank; NotConfiguredReason
    /// checks the same two conditions, resource first.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrEmpty(GetApiKey()) && !string.IsNullOrWhiteSpace(_settingsService.Settings.AiFoundryResourceName);

    public string? NotConfiguredReason
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_settingsService.Settings.AiFoundryResourceName))
                return "Enter your Azure AI Foundry (Claude) resource name in Settings → AI.";
            if (string.IsNullOrEmpty(GetApiKey()))
                return "Enter your Azure AI Foundry (Claude) API key in Settings → AI.";
            return null;
        }
    }

    public int MaxOutputTokens => 64_000;

    /// <summary>
    /// Read fresh on every call, so a key saved in Settings is picked up without rebuilding this
    /// object.
    /// </summary>
    private string? GetApiKey()
    {
        return _credentialService.GetCredential("ai:azure-foundry-key")?.Secret;
    }

    /// <summary>
    /// A blank override falls back to DefaultModel and a non-blank one is trimmed; ModelFor may
    /// then substitute the DAX model for matching features.
    /// </summary>
    private string ResolveModel(string? feature)
    {
        var baseModel = _settingsService.Settings.AiModelOverride;
        var baseModelStr = string.IsNullOrWhiteSpace(baseModel) ? DefaultModel : baseModel.Trim();

        return AiTaskRouting.ModelFor(feature, _settingsService.Settings.AiDaxModel, baseModelStr);
    }

    public async Task<CompletionResult> CompleteAsync(string systemPrompt, string userMessage, int maxTokens,
        string? feature = null, IProgress<int>? generated = null, CancellationToken cancellationToken = default)
    {
        // The key is checked before the resource name, so a user missing both sees no_api_key
        // first.
        var apiKey = GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
            return CompletionResult.Fail("no_api_key", "Enter your Azure Foundry API key in Settings to use this provider.");

        var resource = _settingsService.Settings.AiFoundryResourceName?.Trim();
        if (string.IsNullOrWhiteSpace(resource))
            return CompletionResult.Fail("no_resource", "Enter your Azure Foundry resource name in Settings.");

        var model = ResolveModel(feature);
        // A new client is built on each call from the current key and trimmed resource name.
        var client = new AnthropicFoundryClient(new AnthropicFoundryApiKeyCredentials(apiKey, resource));
        var parameters = new MessageCreateParams
        {
            Model = model,
            MaxTokens = maxTokens,
            System = systemPrompt,
            Messages = [new UserMessageParam(userMessage)],
        };

        // The lambda defers CreateStreaming so that the helper starts the request inside its own
        // try and maps failures to its error codes.
        return await AnthropicStreamingHelper.StreamAsync(
            (p, ct) => client.Messages.CreateStreaming(p, ct),
            parameters, _debugLog, "Azure Foundry BYOK", model,
            generated, cancellationToken);
    }

    private readonly ICredentialService _credentialService;
    private readonly ISettingsService _settingsService;
    private readonly DebugLogService _debugLog;

    private const string DefaultModel = "claude-opus-4-8";
}
