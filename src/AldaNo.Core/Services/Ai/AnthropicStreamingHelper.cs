/*
 * Streams a Claude message through a caller-supplied factory, so the same loop serves any
 * Anthropic client, and collects the text deltas into one reply string. While streaming, it can
 * report a running count of "description" markers as coarse progress. The factory call and the
 * enumeration both sit inside one try, so errors from starting the request and errors mid-stream
 * map to the same CompletionResult failures. Cancellation is the exception: it is rethrown rather
 * than turned into a result.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Anthropic.Core;
using Anthropic.Exceptions;
using Anthropic.Models.Messages;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Helper for streaming Anthropic API responses.
/// Reports incremental progress by counting "description" fields as tokens stream in.
/// </summary>
internal static class AnthropicStreamingHelper
{
    /// <summary>
    /// Includes the surrounding quotes, so it matches a JSON key named description and not the bare
    /// word in prose; its length is 13 characters.
    /// </summary>
    private const string DescriptionMarker = "\"description\"";

    /// <summary>
    /// Streams a message from the Anthropic API, accumulates the text, and maps common
    /// failure modes to structured CompletionResult errors.
    /// </summary>
    public static async Task<CompletionResult> StreamAsync(
        Func<MessageCreateParams, CancellationToken, IAsyncEnumerable<RawMessageStreamEvent>> createStreaming,
        MessageCreateParams parameters,
        DebugLogService debugLog,
        string providerLabel,
        string model,
        IProgress<int>? generated,
        CancellationToken cancellationToken)
    {
        try
        {
            var text = new StringBuilder();
            int descriptionCount = 0;
            int lastReported = 0;
            string carry = ""; // keep the tail so a marker split across two deltas still matches

            // Enumeration is what drives the request; an exception thrown while reading the stream
            // lands in the catch clauses below just as one thrown at start-up does.
            await foreach (var evt in createStreaming(parameters, cancellationToken))
            {
                // Only text deltas inside content blocks are kept; every other event type falls
                // through without changing text or counts.
                if (evt.TryPickContentBlockDelta(out var delta) && delta.Delta.TryPickText(out var textDelta))
                {
                    // textDelta.Text is only the newly streamed piece
                    text.Append(textDelta.Text);

                    // Only count descriptions if we're tracking progress
                    if (generated != null)
                    {
                        // The carry keeps 12 characters, one fewer than the marker. For example,
                        // if one delta ends in "descr and the next begins iption", the joined
                        // window contains the full marker and it counts once; when the window is
                        // longer than 13 characters, a tail of 12 cannot hold a marker that was
                        // already counted.
                        string window = carry + textDelta.Text;
                        int at = 0;
                        // Advancing past each match means back-to-back markers in one window are
                        // each counted, and a match is never found twice in the same pass.
                        while ((at = window.IndexOf(DescriptionMarker, at, StringComparison.Ordinal)) >= 0)
                        {
                            descriptionCount++;
                            at += DescriptionMarker.Length;
                        }

                        // Keep only the last (DescriptionMarker.Length - 1) chars as carry window
                        carry = window.Length > DescriptionMarker.Length
                            ? window[^(DescriptionMarker.Length - 1)..]
                            : window;

                        // Report is called only when the count changes, so a delta with no new
                        // marker sends no progress update.
                        if (descriptionCount != lastReported)
                        {
                            lastReported = descriptionCount;
                            generated.Report(descriptionCount);
                        }
                    }
                }
            }

            // The logged count is 0 when no progress sink was given, because counting is skipped
            // in that case.
            debugLog.LogInfo("AiDocs", $"{providerLabel} completion ({model})", $"chars={text.Length}, descriptions≈{descriptionCount}");
            return CompletionResult.Ok(text.ToString());
        }
        catch (OperationCanceledException)
        {
            // Rethrown first so the broad Exception clause below cannot turn a cancellation into
            // an ai_unavailable result.
            throw;
        }
        catch (AnthropicUnauthorizedException e)
        {
            // Catch clauses are tried in order, so the 401 and 429 cases are matched before the
            // general API exception.
            debugLog.LogWarning("AiDocs", $"{providerLabel}: invalid credentials (401)", e.Message);
            return CompletionResult.Fail("invalid_key", "Your API key/credentials were rejected. Check them in Settings.");
        }
        catch (AnthropicRateLimitException e)
        {
            debugLog.LogWarning("AiDocs", $"{providerLabel}: rate limited (429)", e.Message);
            return CompletionResult.Fail("rate_limit", "The provider rate-limited the request. Please wait a moment and try again.");
        }
        catch (AnthropicApiException e)
        {
            debugLog.LogError("AiDocs", $"{providerLabel} API error (HTTP {e.StatusCode})", e.Message);
            return CompletionResult.Fail("ai_unavailable", $"The provider returned an error (HTTP {e.StatusCode}). Please try again.");
        }
        catch (Exception e)
        {
            debugLog.LogError("AiDocs", $"{providerLabel} request failed", e.ToString());
            return CompletionResult.Fail("ai_unavailable", "Couldn't reach the AI provider. Check your connection and try again.");
        }
    }
}
