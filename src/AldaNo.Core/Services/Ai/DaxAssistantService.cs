/*
 * Runs the DAX chat assistant. A system prompt is built from the tabular model's JSON schema
 * projection, and the conversation is sent to whichever client the resolver returns for the DAX
 * role. Helper methods format a fix request for a failed query and pull the first fenced code
 * block out of a reply, so the UI can load it back into the editor.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// AI chat grounded in the live model schema: helps the user write, fix, and explain DAX
/// queries. Routes through <see cref="AiCompletionClientResolver"/> with its own
/// <see cref="AiTaskRole.Dax"/> role.
/// </summary>
public class DaxAssistantService
{
    private readonly AiCompletionClientResolver _resolver;
    private readonly DebugLogService _debugLog;

    public DaxAssistantService(AiCompletionClientResolver resolver, DebugLogService debugLog)
    {
        _resolver = resolver;
        _debugLog = debugLog;
    }

    public bool IsAvailable => _resolver.IsConfiguredFor(AiTaskRole.Dax);

    /// <summary>
    /// Falls back to a generic Settings hint when the resolver gives no specific reason for the DAX
    /// role.
    /// </summary>
    public string? UnavailableReason => IsAvailable
        ? null
        : (_resolver.NotConfiguredReasonFor(AiTaskRole.Dax) ?? "Set up an AI provider in Settings → AI.");

    /// <summary>
    /// Rebuilt on each AskAsync call, so the schema always matches the model passed in at that
    /// moment.
    /// </summary>
    public static string BuildSystemPrompt(Model model)
    {
        var schema = ModelProjectionBuilder.BuildModelJson(model);
        return $"""
            You are a DAX query assistant for a Power BI / tabular model. You help the user write, fix, and understand DAX queries against ONLY the model described below.
            Rules:
            - Use ONLY the tables, columns, and measures in the schema — never invent names.
            - When asked to build a query, return a complete query starting with EVALUATE, in ONE ```dax fenced block.
            - When fixing a failing query, return the corrected full query in a ```dax block, then one short sentence on what was wrong.
            - When asked to explain, answer in plain English; include code only if asked.
            - Be concise — no preamble.
            - The user may switch models or environments mid-conversation. User messages begin with a [Current context] block naming the active model, run target, and query editor content — always answer against that CURRENT context; earlier turns are history and may refer to a different model.

            Model schema (JSON):
            {schema}
            """;
    }

    public async System.Threading.Tasks.Task<CompletionResult> AskAsync(Model model,
        IReadOnlyList<AiChatMessage> conversation, System.Threading.CancellationToken ct = default)
    {
        // A client that resolves but is not configured is treated the same as no client.
        var client = _resolver.Resolve(AiTaskRole.Dax);
        if (client == null || !client.IsConfigured)
            return CompletionResult.Fail("not_configured", "Set up an AI provider in Settings → AI to use the assistant.");
        if (conversation.Count == 0)
            return CompletionResult.Fail("empty", "Ask a question first.");

        try
        {
            // Uses a fixed 4000-token cap and the "Chat" feature tag, and asks for prompt caching
            // because the schema prompt repeats on every turn.
            var result = await client.CompleteChatAsync(BuildSystemPrompt(model), conversation,
                maxTokens: 4000, feature: "Chat", cache: true, cancellationToken: ct);
            // Failed results are logged but still returned unchanged, so the caller sees the
            // provider's error code.
            if (!result.Success) _debugLog.LogWarning("DaxAssistant", $"Chat failed: {result.ErrorMessage ?? result.ErrorCode}");
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _debugLog.LogError("DaxAssistant", $"Chat failed: {ex.Message}", ex.ToString());
            // Unexpected exceptions become a result with code "error" that carries the exception
            // message as the user-facing text.
            return CompletionResult.Fail("error", ex.Message);
        }
    }

    /// <summary>
    /// Puts the query in a dax fence so the reply and the prompt rules use the same fenced format.
    /// </summary>
    public static string BuildFixMessage(string query, string error)
        => "This DAX query failed. Fix it and return the corrected query.\n\n"
         + $"Query:\n```dax\n{query}\n```\n\nError:\n{error}";

    /// <summary>Pulls the first ```dax fenced block out of the reply, or null if there isn't one.</summary>
    public static string? ExtractDax(string? reply)
    {
        if (string.IsNullOrEmpty(reply)) return null;
        // The dax tag is optional and case-insensitive, so an untagged fence matches too; the lazy
        // match stops at the first closing fence, so a reply "```dax\nEVALUATE T\n```" yields
        // "EVALUATE T".
        var match = FencedDax.Match(reply);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static readonly Regex FencedDax = new("```(?:dax)?\\s*\\n?(.*?)```",
        RegexOptions.Singleline | RegexOptions.IgnoreCase);
}
