using System.Text.RegularExpressions;
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Points a model's sources at an environment's connections: each named data source, each shared
/// OneLake expression and each shared expression holding an inline <c>Sql.Database</c> call is
/// matched by name to the environment's connection of that name and re-pointed at its server and
/// database, or workspace and item; each Web API parameter takes its value from the environment's
/// connection that owns it. Run it on a copy; the model is changed in place.
/// </summary>
public static class EnvironmentConnectionApplier
{
    /// <summary>
    /// The opening <c>Sql.Database(</c> of an inline call whose first two arguments are text
    /// literals. The match ends just after the opening parenthesis; the literals are captured as
    /// written (M-escaped) in the groups <c>server</c> and <c>db</c>.
    /// </summary>
    public static readonly Regex InlineSqlDatabase = new(
        @"Sql\.Database\s*\((?=\s*""(?<server>(?:[^""]|"""")*)""\s*,\s*""(?<db>(?:[^""]|"""")*)"")",
        RegexOptions.Compiled);

    /// <summary>The suffix on an unmatched OneLake source, which still needs a lakehouse.</summary>
    private const string OneLakeSuffix = " (OneLake)";

    /// <summary>
    /// Re-points every source that has a connection in <paramref name="connections"/>. Sources
    /// without one are listed in Unmatched, a OneLake source also when its connection names no
    /// workspace or item; both are left as they were.
    /// </summary>
    public static EnvironmentConnectionApplyResult Apply(Model model, IReadOnlyDictionary<string, DataSourceConnection> connections)
    {
        var swapped = new List<string>();
        var unmatched = new List<string>();

        foreach (var ds in model.DataSources)
        {
            if (!connections.TryGetValue(ds.Name, out var connection)) { unmatched.Add(ds.Name); continue; }
            var properties = connection.Properties;
            switch (ds)
            {
                case StructuredDataSource { ConnectionDetails.Address: { } address }:
                    // Server is preferred over SqlEndpoint, as in ModelDataSourceFactory.
                    var server = properties.GetValueOrDefault("Server") is { Length: > 0 } s ? s : properties.GetValueOrDefault("SqlEndpoint");
                    if (!string.IsNullOrEmpty(server)) address.Server = server;
                    if (properties.GetValueOrDefault("Database") is { Length: > 0 } database) address.Database = database;
                    break;
                case ProviderDataSource provider when properties.GetValueOrDefault("ConnectionString") is { Length: > 0 } connectionString:
                    provider.ConnectionString = connectionString;
                    break;
            }
            swapped.Add(ds.Name);
        }

        foreach (var expression in model.Expressions)
        {
            if (expression.Kind != ExpressionKind.M || string.IsNullOrWhiteSpace(expression.Expression)) continue;
            connections.TryGetValue(expression.Name, out var connection);

            if (OneLakeSource.IsOneLakeExpression(expression.Expression))
            {
                var workspace = connection?.Properties.GetValueOrDefault(OneLakeSource.WorkspaceIdProperty);
                var item = connection?.Properties.GetValueOrDefault(OneLakeSource.ItemIdProperty);
                if (string.IsNullOrWhiteSpace(workspace) || string.IsNullOrWhiteSpace(item))
                {
                    unmatched.Add(expression.Name + OneLakeSuffix);
                    continue;
                }
                expression.Expression = OneLakeSource.Retarget(expression.Expression, workspace, item)!;
                swapped.Add(expression.Name);
            }
            else if (InlineSqlDatabase.Match(expression.Expression) is { Success: true } call)
            {
                if (connection is null) { unmatched.Add(expression.Name); continue; }
                var server = connection.Properties.GetValueOrDefault("Server") is { Length: > 0 } s ? s : connection.Properties.GetValueOrDefault("SqlEndpoint");
                var database = connection.Properties.GetValueOrDefault("Database");
                // The later literal is replaced first, so the earlier one's position still holds.
                var text = expression.Expression;
                if (!string.IsNullOrEmpty(database)) text = ReplaceGroup(text, call.Groups["db"], database);
                if (!string.IsNullOrEmpty(server)) text = ReplaceGroup(text, call.Groups["server"], server);
                expression.Expression = text;
                swapped.Add(expression.Name);
            }
        }

        WebSourceParameters.ApplyEnvironment(model, connections, swapped, unmatched);
        return new EnvironmentConnectionApplyResult(swapped, unmatched);
    }

    /// <summary>The text with a captured literal's content replaced, M-escaping its quotes.</summary>
    private static string ReplaceGroup(string text, Group group, string value) =>
        text[..group.Index] + value.Replace("\"", "\"\"") + text[(group.Index + group.Length)..];
}
