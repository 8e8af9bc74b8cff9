/*
 * Builds the user-message text for one assistant turn. It puts a labelled block with the active
 * model, the run target and, optionally, the query editor text ahead of the question, or returns
 * the question unchanged when there is nothing to add.
 */
using System.Text;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Prefixes a chat turn with a [Current context] block so the assistant answers against the
/// model, target, and query that are active right now.
/// </summary>
public static class DaxAssistantContextBuilder
{
    public const int MaxQueryChars = 4000;

    public static string BuildTurn(DaxAssistantContext? context, string question, bool includeQuery = true)
    {
        // The query is included only when the caller allows it and the editor text is not blank.
        var withQuery = includeQuery && !string.IsNullOrWhiteSpace(context?.QueryText);
        // A null context, or one with a blank model, a blank target and no query, sends the bare
        // question with no header.
        if (context == null
            || (string.IsNullOrWhiteSpace(context.ModelName) && string.IsNullOrWhiteSpace(context.TargetLabel) && !withQuery))
            return question;

        var sb = new StringBuilder();
        sb.AppendLine("[Current context — not part of the question]");
        if (!string.IsNullOrWhiteSpace(context.ModelName))
            sb.AppendLine($"Active model: {context.ModelName}");
        if (!string.IsNullOrWhiteSpace(context.TargetLabel))
            sb.AppendLine($"Run target / environment: {context.TargetLabel}");
        if (withQuery)
        {
            var query = context.QueryText.Trim();
            // The limit applies after trimming; for example, a 5000-character query keeps its
            // first 4000 characters followed by the truncated marker line.
            var truncated = query.Length > MaxQueryChars;
            if (truncated)
                query = query[..MaxQueryChars];
            var tab = string.IsNullOrWhiteSpace(context.QueryTabName) ? "" : $" (tab \"{context.QueryTabName}\")";
            sb.AppendLine($"Query editor content{tab}:");
            sb.AppendLine("```dax");
            sb.AppendLine(query);
            if (truncated)
                sb.AppendLine("… (truncated)");
            sb.AppendLine("```");
        }
        sb.AppendLine();
        sb.AppendLine("[Question]");
        sb.Append(question);
        return sb.ToString();
    }
}
