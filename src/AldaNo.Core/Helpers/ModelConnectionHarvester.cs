/*
 * Scans the M code of a tabular model and groups its data sources by provider and endpoint.
 * Harvest runs three passes in order: OneLake-bound shared expressions, then partition queries,
 * then the remaining M expressions. Each pass sends work through HarvestExpression, which shares
 * byKey, takenNames and unparsed across every call. The first query to reach an endpoint creates
 * its connection and claims a name, and later queries only add their site to it. TryParse tries
 * inline SQL, PostgreSQL, Snowflake and OData in that order, and the first match wins.
 */
using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Collects the distinct sources a model's M queries connect to, as candidates for the connection
/// list. Each shared OneLake expression becomes one connection; partition queries and the remaining
/// M expressions are parsed for SQL, PostgreSQL, Snowflake and OData sources. Queries that can't be
/// parsed are reported by where they occur.
/// </summary>
public static class ModelConnectionHarvester
{
    public static HarvestResult Harvest(Model model)
    {
        // Keys have the form "provider|endpoint" and compare case-insensitively, so spellings of
        // the same endpoint that differ only in case merge into one connection.
        var byKey = new Dictionary<string, HarvestedConnection>(StringComparer.OrdinalIgnoreCase);
        // Each pass claims names from this set, so an earlier pass keeps the bare name and a later
        // clash gets a numeric suffix.
        var takenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unparsed = new List<string>();

        // Shared OneLake expressions first; they are remembered so the later pass skips them.
        var expressionEndpoints = new HashSet<string>(StringComparer.Ordinal);
        foreach (var expression in model.Expressions)
        {
            // Non-M expressions and M expressions that are not OneLake sources are skipped here
            // and picked up by the last loop.
            if (expression.Kind != ExpressionKind.M
                || !OneLakeSource.TryParse(expression.Expression, out var oneLake)) continue;
            expressionEndpoints.Add(expression.Name);
            takenNames.Add(expression.Name);
            // The key uses the expression name rather than the workspace and item, so two
            // expressions pointing at the same item remain separate connections.
            byKey[$"FabricOneLake|{expression.Name}"] = new HarvestedConnection(
                expression.Name,
                "FabricOneLake",
                new Dictionary<string, string>
                {
                    ["WorkspaceId"] = oneLake.Workspace,
                    ["ItemId"] = oneLake.Item,
                },
                [$"Expression '{expression.Name}'"]);
        }

        // Partition queries, then the remaining M expressions.
        foreach (var table in model.Tables)
            foreach (var partition in table.Partitions)
            {
                // Non-M partitions and blank queries are neither harvested nor reported as
                // unparsed.
                if (partition.Source is not MPartitionSource mSource
                    || string.IsNullOrWhiteSpace(mSource.Expression)) continue;
                HarvestExpression(mSource.Expression, $"{table.Name}/{partition.Name}",
                                  byKey, takenNames, unparsed);
            }

        foreach (var expression in model.Expressions)
        {
            // Expressions already recorded as OneLake connections are excluded so they do not also
            // land in unparsed.
            if (expression.Kind != ExpressionKind.M
                || string.IsNullOrWhiteSpace(expression.Expression)
                || expressionEndpoints.Contains(expression.Name)) continue;

            HarvestExpression(expression.Expression, $"Expression '{expression.Name}'",
                              byKey, takenNames, unparsed);
        }

        return new HarvestResult(byKey.Values.ToList(), unparsed);
    }

    private static void HarvestExpression(string mExpression, string site,
        Dictionary<string, HarvestedConnection> byKey, HashSet<string> takenNames, List<string> unparsed)
    {
        // When no connection expression is extracted, the whole query text is parsed.
        var connection = DirectLakeBinding.ExtractConnectionExpression(mExpression) ?? mExpression;

        // A query that starts from another query's step has no connection of its own.
        if (connection.TrimStart().StartsWith("#\"", StringComparison.Ordinal)) return;

        // A null result means no known source pattern matched, and the site is reported instead of
        // creating a connection.
        if (TryParse(connection) is not (var provider, var props, var endpointKey, var folderName))
        {
            unparsed.Add(site);
            return;
        }

        if (byKey.TryGetValue($"{provider}|{endpointKey}", out var hit))
        {
            // Same endpoint seen before: record where else it is used.
            hit.Sites.Add(site);
            return;
        }

        // The name drops the port while the key keeps it. For example, "srv,1433" and "srv,1444"
        // with database Sales become "SQL/srv Sales" and "SQL/srv Sales (2)".
        var name = UniqueName(takenNames, folderName);
        takenNames.Add(name);
        byKey[$"{provider}|{endpointKey}"] = new HarvestedConnection(name, provider, props, [site]);
    }

    /// <summary>A provider, its deploy properties, a dedup key, and a friendly name.</summary>
    private static (string Provider, Dictionary<string, string> Properties, string Key, string Name)? TryParse(string connection)
    {
        var sql = EnvironmentConnectionApplier.InlineSqlDatabase.Match(connection);
        if (sql.Success)
        {
            // A doubled quote is how M escapes a quote inside a string literal, so it is turned
            // back into one quote.
            var server = sql.Groups["server"].Value.Replace("\"\"", "\"");
            var db = sql.Groups["db"].Value.Replace("\"\"", "\"");
            var host = HostWithoutPort(server);

            var props = new Dictionary<string, string> { ["Database"] = db };
            string provider;
            // Fabric hosts store the address under SqlEndpoint and all other hosts under Server,
            // which keeps the connector types apart.
            if (IsFabricHost(host)) { provider = "FabricWarehouse"; props["SqlEndpoint"] = server; }
            else { provider = "SqlServer"; props["Server"] = server; }
            // On-premises hosts get no AuthType entry at all.
            if (IsCloudHost(host)) props["AuthType"] = "Entra ID MFA";

            // The dedup key holds the full server, port included, lowercased together with the
            // database.
            return (provider, props, $"{server}|{db}".ToLowerInvariant(), $"SQL/{host} {db}");
        }

        var postgres = Regex.Match(connection, @"PostgreSQL\.Database\s*\(\s*""([^""]+)""\s*,\s*""([^""]+)""");
        if (postgres.Success)
            return ("PostgreSql",
                    new Dictionary<string, string> { ["Server"] = postgres.Groups[1].Value, ["Database"] = postgres.Groups[2].Value },
                    $"{postgres.Groups[1].Value}|{postgres.Groups[2].Value}".ToLowerInvariant(),
                    $"PostgreSQL/{HostWithoutPort(postgres.Groups[1].Value)} {postgres.Groups[2].Value}");

        // Only the account argument is captured, so every Snowflake query against the same account
        // shares one connection.
        var snowflake = Regex.Match(connection, @"Snowflake\.Databases\s*\(\s*""([^""]+)""");
        if (snowflake.Success)
            return ("Snowflake",
                    new Dictionary<string, string> { ["Server"] = snowflake.Groups[1].Value },
                    snowflake.Groups[1].Value.ToLowerInvariant(),
                    $"Snowflake/{snowflake.Groups[1].Value}");

        // The whole feed URL, lowercased, is the dedup key, so different paths on one host stay
        // separate.
        var feed = Regex.Match(connection, @"OData\.Feed\s*\(\s*""([^""]+)""");
        if (feed.Success)
            return ("OData",
                    new Dictionary<string, string> { ["Url"] = feed.Groups[1].Value },
                    feed.Groups[1].Value.ToLowerInvariant(),
                    $"OData/{feed.Groups[1].Value}");

        return null;
    }

    private static string HostWithoutPort(string server)
    {
        // This handles the SQL Server "host,port" form. With no comma, or a comma in first
        // position, the input is returned unchanged.
        var comma = server.IndexOf(',');
        return comma > 0 ? server[..comma] : server;
    }

    private static bool IsFabricHost(string host) =>
        host.EndsWith(".fabric.microsoft.com", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".pbidedicated.windows.net", StringComparison.OrdinalIgnoreCase);

    private static bool IsCloudHost(string host) =>
        IsFabricHost(host) ||
        host.EndsWith(".database.windows.net", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".azuresynapse.net", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".sql.azuresynapse.net", StringComparison.OrdinalIgnoreCase);

    private static string UniqueName(HashSet<string> taken, string desired)
    {
        // Suffixes start at 2, so with "Foo" taken the result is "Foo (2)", then "Foo (3)". The
        // loop always ends because the set is finite.
        if (!taken.Contains(desired)) return desired;
        for (var n = 2; ; n++)
        {
            var candidate = $"{desired} ({n})";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    /// <summary>
    /// One distinct source: its display name, connector type (FabricOneLake, FabricWarehouse,
    /// SqlServer, PostgreSql, Snowflake, OData), deploy properties, and the queries that use it.
    /// </summary>
    public sealed record HarvestedConnection(
        string Name,
        string ConnectorType,
        Dictionary<string, string> Properties,
        List<string> Sites);

    public sealed record HarvestResult(IReadOnlyList<HarvestedConnection> Connections, IReadOnlyList<string> Unparsed);
}
