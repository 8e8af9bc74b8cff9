using System.ClientModel;
using System.Text;
using OpenAI.Chat;
using AldaNo.Core.Services;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Shared OpenAI-wire-protocol body for providers that speak the OpenAI chat API,
/// which differ only in where the request is sent.
/// </summary>
internal static class OpenAiChatStreamHelper
{
    /// <summary>
    /// Streams a chat completion over an already-constructed client. An HTTP-level
    /// failure (bad API key, wrong endpoint, model not found, rate limit) is returned
    /// as a failed <see cref="CompletionResult"/> rather than thrown.
    /// </summary>
    /// <param name="json">
    /// When <see langword="true"/>, forces the provider into strict
    /// <c>response_format = json_object</c> mode; otherwise the response is free text.
    /// </param>
    public static async Task<CompletionResult> StreamAsync(
        ChatClient chat,
        string systemPrompt,
        string userMessage,
        int maxTokens,
        DebugLogService debugLog,
        string providerLabel,
        string model,
        string host,
        IProgress<int>? generated,
        CancellationToken cancellationToken,
        bool json = false)
    {
        // System prompt goes first and the user message second; there is no earlier conversation,
        // so each call is a fresh single-turn exchange.
        var messages = new OpenAI.Chat.ChatMessage[]
        {
            new SystemChatMessage(systemPrompt),
            new UserChatMessage(userMessage)
        };

        try
        {
            // Only ClientResultException becomes a failed result here; cancellation and any other
            // exception reach the caller.
            return await StreamOnceAsync(chat, messages, maxTokens, debugLog, providerLabel, model, generated, cancellationToken, json);
        }
        catch (ClientResultException ex)
        {
            return MapHttpError(ex, debugLog, providerLabel, model, host);
        }
    }

    private static async Task<CompletionResult> StreamOnceAsync(
        ChatClient chat,
        OpenAI.Chat.ChatMessage[] messages,
        int maxTokens,
        DebugLogService debugLog,
        string providerLabel,
        string model,
        IProgress<int>? generated,
        CancellationToken cancellationToken,
        bool json)
    {
        var options = new ChatCompletionOptions
        {
            MaxOutputTokenCount = maxTokens
        };
        if (json)
        {
            options.ResponseFormat = ChatResponseFormat.CreateJsonObjectFormat();
        }

        var text = new StringBuilder();
        var progress = new DescriptionProgressCounter();
        // The token is passed into the stream, so cancelling partway through throws rather than
        // returning the partial text.
        await foreach (var update in chat.CompleteChatStreamingAsync(messages, options, cancellationToken))
        {
            foreach (ChatMessageContentPart part in update.ContentUpdate)
            {
                // Updates with no text, such as role-only or finish-only chunks, are skipped so
                // they neither add to the text nor move the progress count.
                if (!string.IsNullOrEmpty(part.Text))
                {
                    text.Append(part.Text);
                    progress.Advance(part.Text, generated);
                }
            }
        }

        // A stream that completes without a single text part is reported as a failure.
        // Whitespace-only text is non-empty and still succeeds.
        if (text.Length == 0)
        {
            return CompletionResult.Fail("empty_response", "The AI provider returned an empty response.");
        }

        debugLog.LogInfo("AiDocs", $"{providerLabel} completion ({model})",
            $"chars={text.Length}, descriptions≈{progress.Count}, json={json}");
        return CompletionResult.Ok(text.ToString());
    }

    /// <summary>
    /// Maps an HTTP-level failure to a clear, actionable message. 404/400 are this
    /// provider's "bad endpoint URL" / "bad model name" signals respectively, so they
    /// get their own messages instead of a generic "endpoint returned an error".
    /// </summary>
    private static CompletionResult MapHttpError(ClientResultException ex, DebugLogService debugLog, string providerLabel, string model, string host)
    {
        // The raw exception message goes only to the debug log; none of the messages below include
        // it.
        debugLog.LogWarning("AiDocs", $"{providerLabel} error (HTTP {ex.Status})", ex.Message);

        // Arms are tried in order, so the ≥500 guard only sees codes not listed above. For
        // example, 503 gives server_error and 418 falls through to ai_unavailable.
        return ex.Status switch
        {
            401 or 403 => CompletionResult.Fail("unauthorized", "The API key was rejected (or this endpoint requires one). Check Settings → AI."),
            402 => CompletionResult.Fail("ai_unavailable", $"The AI endpoint returned an error (HTTP {ex.Status})."),
            404 => CompletionResult.Fail("not_found", $"'{host}' didn't answer as expected — check the endpoint and deployment/model name."),
            400 => CompletionResult.Fail("bad_request", $"The request was rejected — is model '{model}' available at this endpoint?"),
            429 => CompletionResult.Fail("rate_limit", "The provider rate-limited the request. Wait a moment and try again."),
            _ when ex.Status >= 500 => CompletionResult.Fail("server_error", $"The AI endpoint returned an error (HTTP {ex.Status}). Try again."),
            _ => CompletionResult.Fail("ai_unavailable", $"The AI endpoint returned an error (HTTP {ex.Status}).")
        };
    }
}
