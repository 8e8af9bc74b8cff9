using System.Text.RegularExpressions;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Removes instance-specific data from error text before it is persisted to a project
/// <c>.log</c> file. The log only needs shape - which table/column failed and why - so the
/// data itself is masked.
///
/// Three independent mechanisms, in decreasing trust order:
///
/// 1. PII columns. Any <c>&lt;pii&gt;…&lt;/pii&gt;</c> tag in the source text is always
///    masked, because the annotation is an explicit assertion that the data itself
///    is personal.
///
/// 2. CCON columns. <c>&lt;ccon&gt;…&lt;/ccon&gt;</c> is masked unless the enclosed text
///    is the name of a real object in the model, as answered by the caller's lookup.
///
/// 3. Error-message shapes. The tagged data is not all the data in a log message:
///    "duplicate value '…'", "value '…'" followed by a type or conversion phrase, and the
///    text after "Details:" in a conversion failure are masked as well.
/// </summary>
public static partial class DataValueMasker
{
    public const string Placeholder = "<value>";

    [GeneratedRegex(@"(?:<|\\u003c)(?<tag>ccon|pii)(?:>|\\u003e)(?<inner>.*?)(?:<|\\u003c)/\k<tag>(?:>|\\u003e)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Tagged();

    /// <summary>
    /// The lookahead requires the closing quote to be followed by whitespace, punctuation or end of
    /// text, so an apostrophe inside the value does not end the match early.
    /// </summary>
    [GeneratedRegex(@"(?<lead>duplicate value\s+)'(?<v>.*?)'(?=[\s.,;)]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex DuplicateValue();

    /// <summary>
    /// Only a quoted value followed by one of these type or conversion phrases is masked, so other
    /// quoted text such as object names stays readable.
    /// </summary>
    [GeneratedRegex(@"(?<lead>\bvalue\s+)'(?<v>.*?)'(?=\s+(?:of type|is not|isn't|cannot|can't|could not|couldn't|was not|wasn't|does not|doesn't|to type|in column)\b)",
        RegexOptions.IgnoreCase)]
    private static partial Regex QuotedValue();

    /// <summary>
    /// Masks everything after "Details:" up to a line break or double quote, keeping the failure
    /// wording in the lead.
    /// </summary>
    [GeneratedRegex(@"(?<lead>(?:couldn't|could not)\s+(?:convert|parse)[^\r\n]*?Details:\s*)(?<v>[^\r\n""]+)", RegexOptions.IgnoreCase)]
    private static partial Regex PowerQueryDetails();

    /// <summary>
    /// Accepts [Col], Table[Col] and 'Table'[Col]; the column part cannot contain a closing
    /// bracket.
    /// </summary>
    [GeneratedRegex(@"^(?:'?(?<table>[^'\[\]]+)'?)?\[(?<column>[^\]]+)\]$")] private static partial Regex ColumnReference();

    /// <summary>
    /// Mask a string bound for a log file.
    /// </summary>
    /// <param name="isModelObjectName">
    /// True when a name is a real table, column or measure in the target model.
    ///
    /// Null degrades gracefully: <c>&lt;ccon&gt;</c> is then masked like <c>&lt;pii&gt;</c>,
    /// which is the safe direction for a repository that cannot hold data values.
    /// </param>
    public static string Mask(string? text, Func<string, bool>? isModelObjectName = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }

        // Tags are resolved first so later shape patterns see either the placeholder or the bare
        // name, never the tag markup.
        var masked = Tagged().Replace(text, m =>
        {
            var inner = m.Groups["inner"].Value;
            // A pii tag is masked whatever the lookup says; with no lookup every ccon tag is
            // masked too.
            if (m.Groups["tag"].Value.Equals("pii", StringComparison.OrdinalIgnoreCase)
                || isModelObjectName == null
                || !IsName(inner, isModelObjectName))
            {
                return Placeholder;
            }
            return inner;
        });

        masked = DuplicateValue().Replace(masked, m => m.Groups["lead"].Value + "'" + Placeholder + "'");
        masked = QuotedValue().Replace(masked, m => m.Groups["lead"].Value + "'" + Placeholder + "'");
        masked = PowerQueryDetails().Replace(masked, m => m.Groups["lead"].Value + Placeholder);
        return masked;
    }

    private static bool IsName(string inner, Func<string, bool> isModelObjectName)
    {
        var candidate = inner.Trim();
        // Whitespace-only content is never treated as a name, so it is masked.
        if (candidate.Length == 0)
        {
            return false;
        }

        // For a column reference every named part must be a model object, e.g. 'Sales'[Amount]
        // passes only if both "Sales" and "Amount" are names.
        var column = ColumnReference().Match(candidate);
        if (column.Success)
        {
            var table = column.Groups["table"];
            return isModelObjectName(column.Groups["column"].Value)
                && (!table.Success || isModelObjectName(table.Value));
        }

        // A lone quoted table name such as 'Sales' is looked up without its quotes; a single quote
        // character is left as is.
        if (candidate.Length >= 2 && candidate[0] == '\'' && candidate[^1] == '\'')
        {
            candidate = candidate[1..^1];
        }

        return isModelObjectName(candidate);
    }
}
