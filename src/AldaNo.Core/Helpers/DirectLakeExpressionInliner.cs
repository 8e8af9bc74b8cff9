using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Removes the `#"DS"` source indirection from shared expressions used by Direct Lake entity partitions,
/// replacing it with an explicit `Sql.Database(server, database)` call to the underlying
/// warehouse SQL analytics endpoint. Companion to <see cref="DirectLakeHelper.CanSwitchToDirectLake"/>.
///
/// Inlining makes the model self-contained, so it doesn't depend on a separately named data source.
/// References that cannot be resolved to a server and database are left in place.
/// </summary>
public static class DirectLakeExpressionInliner
{
    /// <summary>
    /// One record per successful replacement; an expression with two resolved references yields two
    /// records with the same ExpressionName.
    /// </summary>
    public sealed record InlinedExpression(string ExpressionName, string DataSourceName);

    // `#"NAME"` where NAME is the reference target; doubled quotes inside the name are allowed.
    private static readonly Regex NamedSourceRef = new(@"#""(?<name>(?:[^""]|"""")*)""", RegexOptions.Compiled);

    /// <summary>
    /// Mutates model expressions in place and returns what was replaced; an empty list means
    /// nothing changed.
    /// </summary>
    public static IReadOnlyList<InlinedExpression> Inline(Model model)
    {
        // Only shared expressions that some entity partition names as its ExpressionSource are
        // rewritten; names compare case-insensitively.
        var entityDataSourceNames = model.Tables
            .SelectMany(t => t.Partitions)
            .Select(p => p.Source as EntityPartitionSource)
            .Where(e => e?.ExpressionSource != null)
            .Select(e => e!.ExpressionSource.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (entityDataSourceNames.Count == 0)
            return Array.Empty<InlinedExpression>();

        var inlined = new List<InlinedExpression>();

        foreach (var expression in model.Expressions)
        {
            if (expression.Kind != ExpressionKind.M) continue;
            if (string.IsNullOrWhiteSpace(expression.Expression)) continue;
            // Expressions used only by import or DirectQuery partitions are left untouched even if
            // they contain `#"..."` references.
            if (!entityDataSourceNames.Contains(expression.Name)) continue;

            var rewritten = NamedSourceRef.Replace(expression.Expression, match =>
            {
                // Undoes M quote doubling so the name matches the data source name, e.g. `#"A""B"`
                // resolves "A"B".
                var refName = match.Groups["name"].Value.Replace("\"\"", "\"");
                var address = ResolveSource(model, refName)?.ConnectionDetails?.Address;
                var server = address?.Server;
                var database = address?.Database;
                // A reference missing either server or database is returned unchanged and not
                // recorded.
                if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(database))
                    return match.Value; // can't inline — leave the ref alone for manual cleanup

                inlined.Add(new InlinedExpression(expression.Name, refName));
                // Quotes are doubled again so a server or database containing `"` stays a valid M
                // string literal.
                return $"Sql.Database(\"{EscapeM(server!)}\", \"{EscapeM(database!)}\")";
            });

            // The setter is reached only on an actual change, so untouched expressions are not
            // reassigned.
            if (rewritten != expression.Expression)
                expression.Expression = rewritten;
        }

        return inlined;
    }

    private static StructuredDataSource? ResolveSource(Model model, string name)
    {
        // 1. Exact name match.
        if (model.DataSources.Find(name) is StructuredDataSource exact)
            return exact;

        // Fuzzy matching applies only to "SQL/..." names; any other name that fails the exact
        // lookup is unresolved.
        if (!name.StartsWith("SQL/", StringComparison.OrdinalIgnoreCase))
            return null;

        var candidates = model.DataSources.OfType<StructuredDataSource>()
            .Where(d =>
            {
                var addr = d.ConnectionDetails?.Address;
                return addr is { Server.Length: > 0, Database.Length: > 0 };
            })
            .ToList();
        if (candidates.Count == 0)
            return null;

        // 2. "SQL/server..." → match by host or by database.
        // Strip the provider tag and split on the last space or semicolon (if present, separates host from database).
        var remainder = name[4..];
        // LastIndexOfAny keeps separators inside the host part, e.g. "SQL/h;x db" gives server
        // "h;x" and database "db". A separator at index 0 is ignored, so the whole remainder is
        // treated as the server.
        var spaceIdx = remainder.LastIndexOfAny(new[] { ' ', ';' });
        var refServer = spaceIdx > 0 ? remainder[..spaceIdx] : remainder;
        var refDatabase = spaceIdx > 0 ? remainder[(spaceIdx + 1)..] : null;

        // Matching server OR database takes the first candidate in collection order, which may
        // differ from a candidate matching both.
        var tight = candidates.FirstOrDefault(d =>
            string.Equals(d.ConnectionDetails.Address.Server, refServer, StringComparison.OrdinalIgnoreCase)
            || (refDatabase != null
                && string.Equals(d.ConnectionDetails.Address.Database, refDatabase, StringComparison.OrdinalIgnoreCase)));
        if (tight != null)
            return tight;

        // 3. Last resort — if there's exactly one structured source in the model, use it.
        return candidates.Count == 1 ? candidates[0] : null;
    }

    private static string EscapeM(string value) => value.Replace("\"", "\"\"");
}
