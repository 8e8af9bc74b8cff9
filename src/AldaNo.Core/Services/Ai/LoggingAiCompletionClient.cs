using System.Diagnostics;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Wraps a completion client so that every request, its reply or error and its duration are
/// recorded in the AI activity log (Settings → AI Activity). Everything else is the inner
/// client's.
/// </summary>
public sealed class LoggingAiCompletionClient : IAiCompletionClient
{
    private readonly IAiCompletionClient _inner;
    private readonly AiActivityLogService _log;

    public LoggingAiCompletionClient(IAiCompletionClient inner, AiActivityLogService log)
    {
        _inner = inner;
        _log = log;
    }

    public AiProvider Provider => _inner.Provider;
    public bool IsConfigured => _inner.IsConfigured;
    public string? NotConfiguredReason => _inner.NotConfiguredReason;
    public int MaxOutputTokens => _inner.MaxOutputTokens;

    public Task<CompletionResult> CompleteAsync(string systemPrompt, string userMessage, int maxTokens,
        string? feature = null, IProgress<int>? generated = null, CancellationToken cancellationToken = default) =>
        RecordAsync(feature, $"[System]\n{systemPrompt}\n\n[User]\n{userMessage}",
            () => _inner.CompleteAsync(systemPrompt, userMessage, maxTokens, feature, generated, cancellationToken));

    /// <summary>Passed on as a chat, so a client that keeps the turns apart (and caches) still can.</summary>
    public Task<CompletionResult> CompleteChatAsync(string systemPrompt, IReadOnlyList<AiChatMessage> messages,
        int maxTokens, string? feature = null, bool cache = false, CancellationToken cancellationToken = default) =>
        RecordAsync(feature, $"[System]\n{systemPrompt}\n\n[Conversation]\n{AiChatMessage.Flatten(messages)}",
            () => _inner.CompleteChatAsync(systemPrompt, messages, maxTokens, feature, cache, cancellationToken));

    /// <summary>
    /// A cancelled request is not recorded; any other exception is recorded as a failure and
    /// rethrown.
    /// </summary>
    private async Task<CompletionResult> RecordAsync(string? feature, string request, Func<Task<CompletionResult>> call)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            var result = await call();
            _log.Record(feature, Provider.ToString(), request,
                result.Success ? result.Text ?? "" : $"{result.ErrorCode}: {result.ErrorMessage}",
                result.Success, watch.ElapsedMilliseconds);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Record(feature, Provider.ToString(), request, ex.Message, false, watch.ElapsedMilliseconds);
            throw;
        }
    }
}
