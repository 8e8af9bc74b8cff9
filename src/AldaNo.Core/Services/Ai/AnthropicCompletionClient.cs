using Anthropic;
using Anthropic.Models.Messages;
using AldaNo.Core.Connectors;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// The "Anthropic" provider, the default: Claude through the Anthropic API with the user's own
/// API key (Anthropic SDK), streamed incrementally via <see cref="AnthropicStreamingHelper"/>.
/// </summary>
public class AnthropicCompletionClient : IAiCompletionClient
{
    public AnthropicCompletionClient(
        ICredentialService credentialService,
        ISettingsService settingsService,
        DebugLogService debugLog)
    {
        _credentialService = credentialService;
        _settingsService = settingsService;
        _debugLog = debugLog;
    }

    public AiProvider Provider => AiProvider.Anthropic;

    /// <summary>A saved key with a non-empty secret is all this provider needs.</summary>
    public bool IsConfigured => !string.IsNullOrEmpty(GetApiKey());

    public string? NotConfiguredReason =>
        IsConfigured ? null : "Enter your Anthropic API key in Settings → AI.";

    public int MaxOutputTokens => 64_000;

    private string? GetApiKey() => _credentialService.GetCredential("ai:anthropic-key")?.Secret;

    private string ResolveModel(string? feature)
    {
        var baseModel = _settingsService.Settings.AiModelOverride;
        var baseModelStr = string.IsNullOrWhiteSpace(baseModel) ? DefaultModel : baseModel.Trim();
        return AiTaskRouting.ModelFor(feature, _settingsService.Settings.AiDaxModel, baseModelStr);
    }

    public async Task<CompletionResult> CompleteAsync(string systemPrompt, string userMessage, int maxTokens,
        string? feature = null, IProgress<int>? generated = null, CancellationToken cancellationToken = default)
    {
        var apiKey = GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
            return CompletionResult.Fail("no_api_key", "Enter your Anthropic API key in Settings to use this provider.");

        var model = ResolveModel(feature);
        // A new client per call, so a key changed in Settings applies on the next request.
        using var client = new AnthropicClient { ApiKey = apiKey };
        var parameters = new MessageCreateParams
        {
            Model = model,
            MaxTokens = maxTokens,
            System = systemPrompt,
            Messages = [new UserMessageParam(userMessage)],
        };

        return await AnthropicStreamingHelper.StreamAsync(
            (p, ct) => client.Messages.CreateStreaming(p, ct),
            parameters, _debugLog, "Anthropic", model,
            generated, cancellationToken);
    }

    private readonly ICredentialService _credentialService;
    private readonly ISettingsService _settingsService;
    private readonly DebugLogService _debugLog;

    private const string DefaultModel = "claude-opus-4-8";
}
