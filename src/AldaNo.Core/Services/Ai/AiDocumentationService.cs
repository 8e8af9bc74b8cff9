using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Services.Ai;

/// <summary>
/// Asks the configured AI provider for descriptions of a model's tables, columns and measures. The
/// model's schema (names, types, measure expressions, existing descriptions — no data) is sent with
/// the user's business context; the reply is read back into suggestions for objects that exist.
/// </summary>
public class AiDocumentationService : IAiDocumentationService
{
    /// <summary>
    /// The feature tag sent with the request. AiJsonMode matches "Documentation" by name to ask for
    /// a JSON reply.
    /// </summary>
    private const string Feature = "Documentation";
    /// <summary>
    /// The request asks for the smaller of this and the client's own MaxOutputTokens.
    /// </summary>
    private const int MaxReplyTokens = 16000;
    /// <summary>
    /// Longer measure expressions are cut to 400 characters plus an ellipsis, which keeps the
    /// prompt small on models with long DAX.
    /// </summary>
    private const int MaxExpressionLength = 400;

    /// <summary>
    /// The reply shape set out here is what ParseReply and ToSuggestion read. A key renamed here
    /// must be renamed there too.
    /// </summary>
    private const string SystemPrompt = """
You write documentation for a Power BI / Analysis Services semantic model. You receive the model's schema as JSON (no data) and, optionally, business context from the user. Write a concise, plain-language description (one or two sentences) for every table, column and measure, saying what it holds or computes in business terms. Where an object already has a good description, you may improve it, but keep its meaning.

CRITICAL OUTPUT RULES:
- Your ENTIRE reply must be a single JSON object: {"descriptions":[{"kind":"Table"|"Column"|"Measure","table":string,"name":string,"description":string}, ...]}
- For a table, "name" is the table's name.
- No prose, no markdown, no code fences.
""";

    private readonly AiCompletionClientResolver _resolver;
    private readonly DebugLogService _debugLog;

    public AiDocumentationService(AiCompletionClientResolver resolver, DebugLogService debugLog)
    {
        _resolver = resolver;
        _debugLog = debugLog;
    }

    public async Task<AiDocumentationResult> GenerateAsync(Model model, string userContext,
        IProgress<AiDocProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var client = _resolver.Resolve(AiTaskRole.AnalysisDocs);
        // A missing client and an unconfigured one both stop here, before any schema is built.
        if (client is null || !client.IsConfigured)
            return AiDocumentationResult.Fail("not_configured",
                client?.NotConfiguredReason ?? "Choose an AI provider in Settings → AI.");

        progress?.Report(new AiDocProgress("Reading the model…"));
        var schema = BuildSchema(model);
        // A blank context sends the schema alone. Otherwise the trimmed context goes first and the
        // schema follows.
        var user = string.IsNullOrWhiteSpace(userContext)
            ? schema
            : $"Business context: {userContext.Trim()}\n\nModel schema:\n{schema}";

        progress?.Report(new AiDocProgress("Asking the AI provider…"));
        // The client counts the "description" keys as they stream in.
        var generated = progress is null ? null
            : new Progress<int>(n => progress.Report(new AiDocProgress($"Generated {n} description(s)…")));
        // For example, a client allowing 64,000 tokens is asked for 16,000, and one allowing 8,000
        // is asked for 8,000.
        var result = await client.CompleteAsync(SystemPrompt, user, Math.Min(MaxReplyTokens, client.MaxOutputTokens),
            Feature, generated, cancellationToken);
        if (!result.Success)
        {
            _debugLog.LogWarning("AiDocs", $"Generation failed: {result.ErrorMessage ?? result.ErrorCode}");
            return AiDocumentationResult.Fail(result.ErrorCode ?? "ai_error", result.ErrorMessage ?? "The AI provider returned an error.");
        }

        var items = ParseReply(result.Text);
        // A successful call can still return text with no usable JSON. That is reported as
        // bad_reply, apart from provider errors.
        if (items is null)
        {
            _debugLog.LogWarning("AiDocs", "The reply held no descriptions JSON");
            return AiDocumentationResult.Fail("bad_reply", "The AI provider's reply could not be read as descriptions. See Settings → Logging → AI Activity Log.");
        }

        var suggestions = new List<AiDocSuggestion>();
        var skipped = 0;
        // Items that name missing objects are counted, not fatal. The result still succeeds and
        // carries a note.
        foreach (var item in items)
        {
            if (ToSuggestion(model, item) is { } suggestion) suggestions.Add(suggestion);
            else skipped++;
        }
        _debugLog.Log("AiDocs", $"Generated {suggestions.Count} description(s), skipped {skipped} for unknown objects");
        return AiDocumentationResult.Ok(suggestions,
            skipped > 0 ? $"{skipped} description(s) named objects that are not in the model and were left out." : null);
    }

    /// <summary>The model's tables, columns and measures with their current descriptions, as JSON.</summary>
    private static string BuildSchema(Model model)
    {
        // Blank descriptions are sent as JSON null rather than as empty or whitespace strings.
        static string? Text(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
        var tables = new JsonArray();
        foreach (var table in model.Tables)
        {
            var columns = new JsonArray();
            // Row-number columns are left out, as in OntologySchema.FromTom.
            foreach (var column in table.Columns.Where(c => c.Type != ColumnType.RowNumber))
                columns.Add(new JsonObject { ["name"] = column.Name, ["dataType"] = column.DataType.ToString(), ["description"] = Text(column.Description) });
            var measures = new JsonArray();
            foreach (var measure in table.Measures)
            {
                // A null expression is sent as an empty string.
                var expression = measure.Expression ?? "";
                measures.Add(new JsonObject
                {
                    ["name"] = measure.Name,
                    ["expression"] = expression.Length > MaxExpressionLength ? expression[..MaxExpressionLength] + "…" : expression,
                    ["description"] = Text(measure.Description),
                });
            }
            tables.Add(new JsonObject { ["name"] = table.Name, ["description"] = Text(table.Description), ["columns"] = columns, ["measures"] = measures });
        }
        return new JsonObject { ["tables"] = tables }.ToJsonString();
    }

    /// <summary>The reply's description items; null when no JSON object with a descriptions array is found.</summary>
    private static JsonArray? ParseReply(string? reply)
    {
        if (string.IsNullOrWhiteSpace(reply)) return null;
        // Models sometimes wrap the object in prose or fences; the outermost braces are taken.
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        // With no opening brace, or no closing brace after it, there is no object to read.
        if (start < 0 || end <= start) return null;
        try
        {
            // A descriptions value that is missing or is not an array also gives null.
            return JsonNode.Parse(reply[start..(end + 1)])?["descriptions"] as JsonArray;
        }
        catch (JsonException)
        {
            // Malformed JSON between the braces counts the same as no JSON found.
            return null;
        }
    }

    /// <summary>A suggestion for an object that exists in the model, else null.</summary>
    private static AiDocSuggestion? ToSuggestion(Model model, JsonNode? item)
    {
        var tableName = (string?)item?["table"];
        var name = (string?)item?["name"];
        var description = ((string?)item?["description"])?.Trim();
        // The description is trimmed first, so one of only whitespace is dropped along with a
        // missing table name.
        if (string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(description) || !model.Tables.ContainsName(tableName))
            return null;
        var table = model.Tables[tableName];
        // Kind is matched ignoring case. An unknown kind drops the item.
        if (!Enum.TryParse<AiDocTargetKind>((string?)item?["kind"], ignoreCase: true, out var kind)) return null;

        // ExistingDescription is null for an object without one, which the review dialog
        // pre-selects.
        string? existing;
        switch (kind)
        {
            case AiDocTargetKind.Table: existing = table.Description; break;
            // Column and measure items need a name that exists in that table. Otherwise they reach
            // the default case and are dropped.
            case AiDocTargetKind.Column when name != null && table.Columns.ContainsName(name): existing = table.Columns[name].Description; break;
            case AiDocTargetKind.Measure when name != null && table.Measures.ContainsName(name): existing = table.Measures[name].Description; break;
            default: return null;
        }
        // The table name is taken from the model object, not from the reply. A table suggestion
        // carries no object name.
        return new AiDocSuggestion(kind, table.Name, kind == AiDocTargetKind.Table ? null : name,
            string.IsNullOrWhiteSpace(existing) ? null! : existing, description);
    }
}
