using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// A pluggable single-shot / chat completion backend for the AI features.
/// </summary>
public interface IAiCompletionClient
{
    AiProvider Provider { get; }
    bool IsConfigured { get; }

    /// <summary>Friendly reason when not configured, or null if it is.</summary>
    string? NotConfiguredReason => IsConfigured ? null : "Set up this provider in Settings → AI.";

    /// <summary>The largest `maxTokens` this provider accepts.</summary>
    int MaxOutputTokens { get; }

    /// <summary>
    /// Runs a single system+user message completion and returns the text reply.
    /// <paramref name="feature"/> tags the request so the client can pick a different
    /// model for this task — see <see cref="AiTaskRouting"/>.
    /// <paramref name="generated"/>, when non-null, receives coarse progress — roughly how many
    /// descriptions have streamed in so far (counted from `"description"` markers in the
    /// output). <paramref name="cancellationToken"/> cancels the request.
    /// </summary>
    Task<CompletionResult> CompleteAsync(string systemPrompt, string userMessage, int maxTokens,
        string? feature = null, IProgress<int>? generated = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Multi-turn completion over a chat history. The default flattens the conversation
    /// into a single user message via <see cref="AiChatMessage.Flatten"/>.
    /// <paramref name="cache"/> opts a reused system prompt into provider prompt caching
    /// where supported (ignored by the default).
    /// </summary>
    Task<CompletionResult> CompleteChatAsync(string systemPrompt, IReadOnlyList<AiChatMessage> messages,
        int maxTokens, string? feature = null, bool cache = false,
        CancellationToken cancellationToken = default)
        => CompleteAsync(systemPrompt, AiChatMessage.Flatten(messages), maxTokens, feature,
            cancellationToken: cancellationToken);
}
