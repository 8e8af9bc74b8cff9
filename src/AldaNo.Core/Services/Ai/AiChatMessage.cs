namespace AldaNo.Core.Services.Ai;

/// <summary>One turn of a chat with the assistant.</summary>
public sealed record AiChatMessage(AiChatRole Role, string Content)
{
    /// <summary>
    /// The conversation as one user message, for providers that take a single message: each turn
    /// is labelled with its speaker, oldest first. A single turn is passed on as it is.
    /// </summary>
    public static string Flatten(IReadOnlyList<AiChatMessage> messages) =>
        messages.Count == 1
            ? messages[0].Content
            : string.Join("\n\n", messages.Select(m => $"{m.Role}: {m.Content}"));
}
