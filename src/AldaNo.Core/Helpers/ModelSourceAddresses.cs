using System.Collections.Generic;
using System.Linq;
using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Models;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Where a model's sources point ("server + database" or "workspace + item"), read from the model's own
/// data sources and expressions for both SQL-connected and OneLake-connected models.
/// </summary>
public sealed record SourceAddress(string Name, string Kind, string Location, string Target);

public static class ModelSourceAddresses
{
    public const string OneLake = "OneLake";
    public const string Sql = "SQL";

    public static IReadOnlyList<SourceAddress> Describe(Model model)
    {
        var rows = new List<SourceAddress>();
        // Only structured sources with a non-empty server are listed, and a missing database
        // becomes "".
        foreach (var ds in model.DataSources.OfType<StructuredDataSource>())
        {
            var address = ds.ConnectionDetails?.Address;
            if (address != null && !string.IsNullOrEmpty(address.Server))
                rows.Add(new SourceAddress(ds.Name, Sql, address.Server, address.Database ?? ""));
        }
        foreach (var named in model.Expressions)
        {
            // Only M expressions with text are parsed, and OneLake parsing is tried before inline
            // SQL.
            if (named.Kind != ExpressionKind.M || string.IsNullOrWhiteSpace(named.Expression)) continue;
            if (OneLakeSource.TryParse(named.Expression, out var loc))
                rows.Add(new SourceAddress(named.Name, OneLake, loc.Workspace, loc.Item));
            else
            {
                // Otherwise an inline SQL database connection, if the expression holds one.
                var m = EnvironmentConnectionApplier.InlineSqlDatabase.Match(named.Expression);
                if (m.Success)
                    rows.Add(new SourceAddress(named.Name, Sql,
                        m.Groups["server"].Value.Replace("\"\"", "\""), m.Groups["db"].Value.Replace("\"\"", "\"")));
            }
        }
        return rows;
    }

    /// One entry per source, joined with "; "; when an environment is given, OneLake sources whose ids
    /// match the bound connection also show its workspace and item names.
    public static string Format(IEnumerable<SourceAddress> addresses,
        IReadOnlyDictionary<string, DataSourceConnection>? environment = null)
    {
        var rows = addresses.Select(a =>
        {
            // Every non-OneLake kind is labelled as SQL with server and database.
            if (a.Kind != OneLake)
                return $"{a.Name} ({Sql}): server {a.Location}, database {a.Target}";
            var line = $"{a.Name} ({OneLake}): workspace {a.Location}, item {a.Target}";
            // Friendly names are appended only when the bound connection's WorkspaceId and ItemId
            // both match this source, so stale names from another workspace are never shown.
            if (environment != null && environment.TryGetValue(a.Name, out var conn) &&
                Same(conn.Properties.GetValueOrDefault("WorkspaceId"), a.Location) &&
                Same(conn.Properties.GetValueOrDefault("ItemId"), a.Target))
            {
                var workspace = conn.Properties.GetValueOrDefault("WorkspaceName");
                var item = conn.Properties.GetValueOrDefault("ItemName");
                // Nothing is appended when both names are empty, but one of them alone still
                // prints, e.g. " (Sales / )".
                if (!string.IsNullOrEmpty(workspace) || !string.IsNullOrEmpty(item))
                    line += $" ({workspace} / {item})";
            }
            return line;
        }).ToList();
        return rows.Count == 0 ? "(no sources)" : string.Join("; ", rows);
    }

    /// Per shared source (same name and kind), "sent X, Fabric has Y" wherever the stored addresses
    /// differ. A sent source without a stored counterpart is not reported.
    public static IReadOnlyList<string> Mismatches(IReadOnlyList<SourceAddress> sent,
        IReadOnlyList<SourceAddress> stored)
    {
        var messages = new List<string>();
        foreach (var s in sent)
        {
            // Names match case-insensitively but Kind must match exactly. When several stored
            // entries match, only the first is used.
            var t = stored.FirstOrDefault(x =>
                string.Equals(x.Name, s.Name, System.StringComparison.OrdinalIgnoreCase) && x.Kind == s.Kind);
            if (t == null) continue;
            if (!Same(t.Location, s.Location) || !Same(t.Target, s.Target))
                messages.Add($"{s.Name} ({s.Kind}): sent {s.Location} / {s.Target}, Fabric has {t.Location} / {t.Target}");
        }
        return messages;
    }

    /// <summary>
    /// Leading and trailing spaces and trailing slashes are ignored, along with case, so "srv/ "
    /// equals "SRV". Two nulls also count as the same.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        string.Equals(a?.Trim().TrimEnd('/'), b?.Trim().TrimEnd('/'), System.StringComparison.OrdinalIgnoreCase);
}
