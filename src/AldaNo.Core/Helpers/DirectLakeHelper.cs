/*
 * Decides whether a tabular model, or a single table in it, can be served by Direct Lake, using
 * one read-only list of Fabric host suffixes for every host test. HasFabricSource is a model-wide
 * check that CanSwitchToDirectLake calls after ruling out calculated columns. After that,
 * CanSwitchToDirectLake checks the first partition's query. CanImportAsDirectLake works only from
 * a connector type and its properties, with no model.
 */
using System.Text.Json;
using Microsoft.AnalysisServices.Tabular;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace AldaNo.Core.Helpers;

public static class DirectLakeHelper
{
    // Host suffixes of Fabric warehouse / lakehouse SQL analytics endpoints.
    private static readonly string[] FabricUrlPatterns =
    {
        ".datawarehouse.fabric.microsoft.com",
        ".dfs.fabric.microsoft.com",
        ".pbidedicated.windows.net"
    };

    /// <summary>
    /// Returns true at the first check that succeeds: a partition with an EntityPartitionSource or
    /// DirectLake mode, then OneLakeSource.HasImportTables, then a Fabric host suffix in a
    /// structured source's connection details.
    /// </summary>
    public static bool HasFabricSource(Model model)
    {
        // Already Direct Lake — any table with an EntityPartitionSource counts.
        if (model.Tables.Any(t => t.Partitions.Any(p => p.Source is EntityPartitionSource || p.Mode == ModeType.DirectLake)))
            return true;

        // Import tables whose connection points at OneLake storage.
        if (OneLakeSource.HasImportTables(model))
            return true;

        // Look at every structured data source's JSON for a Fabric hostname.
        foreach (var ds in model.DataSources)
        {
            if (ds is not StructuredDataSource sds || sds.ConnectionDetails == null)
                continue;
            try
            {
                // Searching the whole serialized JSON matches a suffix in any property, not only
                // the server. An exception skips that source instead of failing the check.
                var json = JsonSerializer.Serialize(sds.ConnectionDetails);
                if (FabricUrlPatterns.Any(pattern => json.Contains(pattern, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            catch
            {
                // ignore serialization errors
            }
        }

        return false;
    }

    public static List<CalculatedColumn> GetCalculatedColumns(Table table)
    {
        return table.Columns.OfType<CalculatedColumn>().ToList();
    }

    /// <summary>
    /// Calculated columns are checked first, so their names are reported even when the model has no
    /// Fabric source. Only the first partition is inspected; a non-null OneLake import connection
    /// succeeds before the partition checks.
    /// </summary>
    public static bool CanSwitchToDirectLake(Table table, Model model, out string? reason)
    {
        var calcColumns = GetCalculatedColumns(table);
        if (calcColumns.Count > 0)
        {
            var names = string.Join(", ", calcColumns.Select(c => c.Name));
            reason = $"Direct Lake does not support calculated columns. Remove the following calculated columns before switching: {names}";
            return false;
        }

        if (!HasFabricSource(model))
        {
            reason = "Direct Lake requires a Microsoft Fabric Warehouse or Lakehouse as the data source. No compatible data source was detected in this model.";
            return false;
        }

        var imp = OneLakeSource.ImportConnection(model, (table.Partitions.FirstOrDefault()?.Source as MPartitionSource)?.Expression);
        if (imp != null)
        {
            reason = null;
            return true;
        }

        var partition = table.Partitions.FirstOrDefault();
        // A table already on an EntityPartitionSource skips the connection checks and succeeds.
        if (partition?.Source is not EntityPartitionSource)
        {
            var expression = DirectLakeBinding.ExtractConnectionExpression((partition?.Source as MPartitionSource)?.Expression);
            if (string.IsNullOrWhiteSpace(expression))
            {
                reason = $"'{table.Name}' has no readable data source connection in its query (a standard 'Source = …' import partition is required), so a Direct Lake binding can't be created for it.";
                return false;
            }
            if (!IsSqlEndpointConnection(expression))
            {
                reason = $"'{table.Name}' reads from a non-warehouse source ({Truncate(expression, 60)}). Direct Lake tables must come from a Fabric Warehouse or Lakehouse SQL endpoint.";
                return false;
            }
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// True when the connector type is a Fabric warehouse, or when the "Server" (or else "SqlEndpoint")
    /// property names a Fabric SQL endpoint host.
    /// </summary>
    public static bool CanImportAsDirectLake(string? connectorType, IReadOnlyDictionary<string, string>? properties)
    {
        // The connector type wins outright; otherwise an empty or missing "Server" falls back to
        // "SqlEndpoint", and null properties give false.
        if (string.Equals(connectorType, "FabricWarehouse", StringComparison.OrdinalIgnoreCase))
            return true;
        if (properties == null)
            return false;
        var host = properties.GetValueOrDefault("Server");
        if (string.IsNullOrEmpty(host))
            host = properties.GetValueOrDefault("SqlEndpoint");
        return !string.IsNullOrEmpty(host) && FabricUrlPatterns.Any(pattern =>
            host.Contains(pattern, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSqlEndpointConnection(string connection)
    {
        // A Sql.Database call, a `#"..."` named reference, or a Fabric endpoint host counts as a SQL endpoint.
        if (connection.Contains("Sql.Database", StringComparison.OrdinalIgnoreCase))
            return true;
        // TrimStart lets leading whitespace before a `#"` reference still count.
        if (connection.TrimStart().StartsWith("#\"", StringComparison.Ordinal))
            return true;
        return FabricUrlPatterns.Any(pattern =>
            connection.Contains(pattern, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For a 70-character string and max 60, this returns the first 60 characters plus "…", 61
    /// characters in all.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
