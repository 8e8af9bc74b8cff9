using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Building blocks for the Direct Lake switch. Kept pure and UI-free: the
/// switch workflow itself is in <see cref="DirectLakeConverter"/>.
/// </summary>
public static class DirectLakeBinding
{
    /// <summary>
    /// Annotation on a converted partition holding its original import M,
    /// so the partition can be restored exactly.
    /// </summary>
    public const string OriginalExpressionAnnotation = "SME_OriginalMExpression";

    /// <summary>
    /// Pulls the connection expression (e.g. <c>Sql.Database("server", "db")</c>)
    /// out of the <c>Source = ...</c> step of an M partition expression.
    /// Bracket- and string-aware. Null when there's no source step to promote.
    /// </summary>
    public static string ExtractConnectionExpression(string mExpression)
    {
        // Null, empty or whitespace-only M has no source step to extract.
        if (string.IsNullOrWhiteSpace(mExpression))
            return null;

        // 1. Find the start of "Source =" (ignoring whitespace)
        var match = Regex.Match(mExpression, @"\bSource\b\s*=");
        if (!match.Success)
            return null;

        // A single forward pass that copies characters until a top-level comma or 'in' ends the
        // Source step.
        var sb = new System.Text.StringBuilder();
        int depth = 0;
        bool inString = false;

        // 2. Iterate character by character from the end of "Source ="
        for (int i = match.Index + match.Length; i < mExpression.Length; i++)
        {
            char c = mExpression[i];

            if (inString)
            {
                // Exit string parsing
                sb.Append(c);
                // In M a doubled quote "" is an escaped quote inside a string, so both are copied
                // and the string stays open.
                if (c == '"')
                {
                    // Check for escaped quote "" within M
                    if (i + 1 < mExpression.Length && mExpression[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inString = false;
                    }
                }
                continue;
            }

            // Commas, brackets and 'in' inside string literals are copied as text and never end
            // the step.
            if (c == '"')
            {
                // Enter string parsing
                inString = true;
                sb.Append(c);
                continue;
            }

            // Bracket awareness (protects nested commas in types, records, lists)
            if (c == '(' || c == '[' || c == '{')
            {
                depth++;
                sb.Append(c);
                continue;
            }
            if (c == ')' || c == ']' || c == '}')
            {
                // Depth may go negative on unbalanced input; stops then only happen at depth zero,
                // so extraction runs on to the end.
                depth--;
                sb.Append(c);
                continue;
            }

            // Stop condition: Comma or 'in' keyword at root depth
            if ((depth == 0 && c == ',') || (depth == 0 && IsInKeywordAt(mExpression, i)))
                break;

            sb.Append(c);
        }

        // A step with nothing after "Source =" gives an empty string, reported as null.
        string extracted = sb.ToString().Trim();
        return extracted.Length > 0 ? extracted : null;
    }

    /// <summary>Precisely matches an isolated 'in' keyword (e.g., preceded by whitespace/newlines).</summary>
    private static bool IsInKeywordAt(string s, int i)
    {
        if (i + 1 >= s.Length || s[i] != 'i' || s[i + 1] != 'n')
            return false;

        // Ensure it is not part of a larger word (e.g., "inner_join" or "joint")
        bool precedesWithBoundary = i == 0 || !IsIdentChar(s[i - 1]);
        bool followsWithBoundary = i + 2 >= s.Length || !IsIdentChar(s[i + 2]);

        return precedesWithBoundary && followsWithBoundary;
    }

    /// <summary>
    /// The dot counts as part of an identifier so qualified names such as "x.in" aren't read as the
    /// keyword.
    /// </summary>
    private static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '.';

    /// <summary>
    /// Wraps an extracted connection expression as the body of a shared
    /// NamedExpression — a <c>let ... in Source</c>.
    /// </summary>
    public static string BuildSharedExpressionBody(string connectionExpression) =>
        $"let\n    Source = {connectionExpression.Trim()}\nin\n    Source";

    /// <summary>
    /// Reuses an existing shared expression when its body already matches what
    /// we'd add; otherwise adds a new one. Existing expressions are never
    /// modified.
    /// </summary>
    public static NamedExpression EnsureSharedExpression(
        Model model, string connectionExpression)
    {
        var body = BuildSharedExpressionBody(connectionExpression);
        // Bodies are compared with every whitespace run collapsed to one space, so differences in
        // indentation or line breaks still reuse a match.
        var normalized = NormalizeWhitespace(body);

        foreach (var existing in model.Expressions)
        {
            if (existing.Kind == ExpressionKind.M
                && existing.Expression is not null
                && NormalizeWhitespace(existing.Expression) == normalized)
                return existing;
        }

        // Named "DatabaseQuery", then "DatabaseQuery 2", "DatabaseQuery 3" and so on when earlier
        // names are taken.
        var created = new NamedExpression
        {
            Name = UniqueName(model, "DatabaseQuery"),
            Kind = ExpressionKind.M,
            Expression = body
        };
        model.Expressions.Add(created);
        return created;
    }

    private static string NormalizeWhitespace(string s) =>
        Regex.Replace(s, @"\s+", " ").Trim();

    /// <summary>Records the pre-conversion import M on the partition (overwritten each time).</summary>
    public static void StashOriginalExpression(Partition partition, string expression)
    {
        // Removed and re-added so a partition holds at most one stashed expression, always the
        // latest one.
        var existing = partition.Annotations.Find(OriginalExpressionAnnotation);
        if (existing is not null)
            partition.Annotations.Remove(existing);
        partition.Annotations.Add(
            new Annotation { Name = OriginalExpressionAnnotation, Value = expression });
    }

    public static string GetOriginalExpression(Partition partition) =>
        partition.Annotations.Find(OriginalExpressionAnnotation)?.Value;

    public static void ClearOriginalExpression(Partition partition)
    {
        var existing = partition.Annotations.Find(OriginalExpressionAnnotation);
        if (existing is not null)
            partition.Annotations.Remove(existing);
    }

    /// <summary>
    /// Connection expression for a SQL warehouse/lakehouse (<c>Sql.Database</c>).
    /// </summary>
    public static string BuildConnectionExpression(string server, string database) =>
        $"Sql.Database(\"{EscapeM(server)}\", \"{EscapeM(database)}\")";

    /// <summary>
    /// M escapes a quote by doubling it: a server named a"b becomes "a""b".
    /// </summary>
    private static string EscapeM(string s) => s.Replace("\"", "\"\"");

    /// <summary>
    /// The import M for an <see cref="EntityPartitionSource"/>: the entity is
    /// bracket-navigated from the connection of its shared expression; null
    /// when we have no connection to navigate from.
    /// </summary>
    public static string BuildImportExpression(
        EntityPartitionSource entitySource, string fallbackEntityName, Model model = null)
    {
        // OneLake-bound shared expression: build the OneLake delta import instead.
        if (OneLakeSource.IsOneLakeExpression(entitySource.ExpressionSource?.Expression))
            return ImportPartitionMBuilder.OneLakeDelta(
                entitySource.ExpressionSource.Name,
                entitySource.SchemaName,
                string.IsNullOrWhiteSpace(entitySource.EntityName) ? fallbackEntityName : entitySource.EntityName);

        // The shared expression's Source step is the connection each entity is navigated from.
        var connection = ExtractConnectionExpression(entitySource.ExpressionSource?.Expression);
        if (string.IsNullOrWhiteSpace(connection))
            return null;

        // When a named data source on the model matches the inline connection,
        // reference it by name instead.
        if (model is not null
            && NamedSourceForInlineConnection(model, connection) is { } sourceName)
        {
            // Name references use M's #"..." quoted identifier form, with inner quotes doubled.
            connection = $"#\"{sourceName.Replace("\"", "\"\"")}\"";
        }

        var entity = string.IsNullOrWhiteSpace(entitySource.EntityName)
            ? fallbackEntityName
            : entitySource.EntityName;
        var schemaPart = string.IsNullOrWhiteSpace(entitySource.SchemaName)
            ? ""
            : $"Schema=\"{EscapeM(entitySource.SchemaName)}\",";

        // With schema "dbo" and entity "Sales" this gives
        // Source{[Schema="dbo",Item="Sales"]}[Data].
        return $"let\n    Source = {connection},\n" +
               $"    Data = Source{{[{schemaPart}Item=\"{EscapeM(entity)}\"]}}[Data]\nin\n    Data";
    }

    /// <summary>
    /// The Model-level named data source whose structured connection details
    /// match an inline <c>Sql.Database("server", "db")</c> expression, if any.
    /// </summary>
    internal static string NamedSourceForInlineConnection(Model model, string connectionExpression)
    {
        var m = EnvironmentConnectionApplier.InlineSqlDatabase.Match(connectionExpression);
        if (!m.Success)
            return null;

        // The regex captures escaped text, so doubled quotes are collapsed before comparing with
        // the stored address.
        var server = m.Groups["server"].Value.Replace("\"\"", "\"");
        var db = m.Groups["db"].Value.Replace("\"\"", "\"");

        foreach (var ds in model.DataSources)
        {
            if (ds is not StructuredDataSource structured
                || structured.ConnectionDetails?.Address is not { } address
                || address.Server is null || address.Database is null)
                continue;

            // Server and database are matched without regard to case; the first data source that
            // matches wins.
            if (string.Equals(address.Server, server, StringComparison.OrdinalIgnoreCase)
                && string.Equals(address.Database, db, StringComparison.OrdinalIgnoreCase))
                return ds.Name;
        }

        return null;
    }

    private static string UniqueName(Model model, string baseName)
    {
        if (model.Expressions.Find(baseName) is null)
            return baseName;

        // Suffixes start at 2, so the base name counts as the first.
        int i = 2;
        while (model.Expressions.Find($"{baseName} {i}") is not null)
            i++;
        return $"{baseName} {i}";
    }
}
