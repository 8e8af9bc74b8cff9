/*
 * Produces data previews and simple column profiles for the tables of an open tabular model.
 * PreviewTableAsync checks the model and the table, and sends calculated tables to a fixed error.
 * Otherwise it reads the first partition's annotations to pick a connector from the registry and
 * build its configuration, merging in stored credentials when a credential service exists, then
 * delegates the query. ProfileColumnAsync builds on that preview and computes distinct, null,
 * minimum and maximum values in memory from up to 1000 rows.
 */
using Microsoft.AnalysisServices.Tabular;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Connectors;
using AldaNo.Core.Models;

namespace AldaNo.Core.Services;

/// <summary>
/// Coordinates table/column preview via connectors.
/// Preview reads partition annotations, hydrates credentials, and executes
/// the matching connector — returning a DataPreviewResult.
/// </summary>
public class PreviewService
{
    private readonly ILogger<PreviewService> _logger;
    private readonly DebugLogService _debugLog;
    private readonly ConnectorRegistry _connectorRegistry;
    /// <summary>
    /// Optional; when null, connector configs are built from the partition annotations alone, with
    /// no credential hydration.
    /// </summary>
    private readonly ICredentialService? _credentialService;

    public PreviewService(
        ILogger<PreviewService> logger,
        DebugLogService debugLog,
        ConnectorRegistry connectorRegistry,
        ICredentialService? credentialService = null)
    {
        _logger = logger;
        _debugLog = debugLog;
        _connectorRegistry = connectorRegistry;
        _credentialService = credentialService;
    }

    /// <summary>
    /// Preview data rows for a specific table by executing a connector query.
    /// </summary>
    public async Task<DataPreviewResult> PreviewTableAsync(
        OpenModelState model, string tableName, int rowLimit = 50)
    {
        // The null-conditional check covers both a missing TOM wrapper and a wrapper with no
        // loaded Model.
        if (model.TomModel?.Model == null)
        {
            return DataPreviewResult.Error("No model loaded");
        }

        var table = model.TomModel.Model.Tables.Find(tableName);
        if (table == null)
        {
            return DataPreviewResult.Error($"Table '{tableName}' not found");
        }

        // Check for calculated table — DAX evaluation not implemented locally
        if (table.Partitions.Count == 1 && table.Partitions[0].Source is CalculatedPartitionSource)
        {
            // This path is taken only when the table's single partition is calculated, and it
            // always returns the fixed error; the expression argument is unused by that method.
            return await PreviewCalculatedTableAsync("", model);
        }

        // Get the first partition's source to determine connector type
        var partition = table.Partitions.FirstOrDefault();
        // A table with zero partitions ends here; when a table has several partitions, only the
        // first one's annotations are used.
        if (partition == null)
        {
            return DataPreviewResult.Error("No partitions configured for this table");
        }

        // Resolve connector type from annotations
        var connectorType = GetPartitionConnectorType(partition);
        // A missing annotation and an empty value are both treated as an unconfigured source.
        if (string.IsNullOrEmpty(connectorType))
        {
            return DataPreviewResult.Error(
                "No data source configured for this table. Use 'Add Data Source' to configure a connector.");
        }

        var connector = _connectorRegistry.Get(connectorType);
        if (connector == null)
        {
            return DataPreviewResult.Error($"Connector '{connectorType}' not found");
        }

        // Build connector config from partition annotations
        var config = BuildConnectorConfig(partition, connectorType);

        try
        {
            // Only the connector call sits inside the try. Any exception is written to both the
            // logger and the debug log, then turned into an error result that carries the
            // exception message.
            return await connector.PreviewTableAsync(config, tableName, rowLimit);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to preview table {TableName}", tableName);
            _debugLog.LogError("Preview", $"Failed to preview table '{tableName}': {ex.Message}", ex.ToString());
            return DataPreviewResult.Error($"Preview failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Preview a calculated table by evaluating its DAX expression.
    /// Local DAX evaluation is not supported; this always returns an error.
    /// </summary>
    public Task<DataPreviewResult> PreviewCalculatedTableAsync(
        string daxExpression, OpenModelState model)
    {
        return Task.FromResult(DataPreviewResult.Error(
            "Connect to a workspace to preview calculated tables. Local DAX evaluation is not supported in Phase 2."));
    }

    /// <summary>
    /// Profile a column — returns basic profiling information.
    /// </summary>
    public async Task<ColumnProfile> ProfileColumnAsync(
        OpenModelState model, string tableName, string columnName)
    {
        // Profiling sees at most the first 1000 rows the connector returns, so every count
        // describes that sample, not the whole table.
        var previewResult = await PreviewTableAsync(model, tableName, rowLimit: 1000);

        if (previewResult.HasError)
        {
            // A preview error and an unknown column both produce the same zero profile with null
            // min and max.
            return new ColumnProfile(columnName, 0, 0, null, null);
        }

        var columns = previewResult.Columns.ToList();
        // Matching ignores case, so "Amount" matches "amount", and the first match wins.
        var columnIndex = columns.FindIndex(c =>
            c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));

        if (columnIndex < 0)
        {
            return new ColumnProfile(columnName, 0, 0, null, null);
        }

        // ElementAtOrDefault yields null for rows shorter than the column index, so those rows are
        // counted as nulls.
        var values = previewResult.Rows.Select(r => r.ElementAtOrDefault(columnIndex)).ToList();
        // Example: the values [3, null, 3, 5] give a distinctCount of 2 and a nullCount of 1.
        var distinctCount = values.Where(v => v != null).Distinct().Count();
        var nullCount = values.Count(v => v == null);

        object? minValue = null;
        object? maxValue = null;

        var nonNull = values.Where(v => v != null).ToList();
        if (nonNull.Count > 0)
        {
            try
            {
                // Only the first non-null value's type is checked. If mixed or non-comparable
                // values make OrderBy throw, the catch leaves min and max null.
                if (nonNull[0] is IComparable)
                {
                    var ordered = nonNull.OrderBy(v => v).ToList();
                    minValue = ordered.First();
                    maxValue = ordered.Last();
                }
            }
            catch
            {
                // Min/max not available for this type
            }
        }

        return new ColumnProfile(columnName, distinctCount, nullCount, minValue, maxValue);
    }

    private static string? GetPartitionConnectorType(Partition partition)
    {
        return partition.Annotations.Find("SME_ConnectorType")?.Value;
    }

    private ConnectorConfig BuildConnectorConfig(Partition partition, string connectorType)
    {
        var properties = new Dictionary<string, string>();

        foreach (var annotation in partition.Annotations)
        {
            // Each prefixed annotation becomes a property named by the rest of its name, so
            // SME_Prop_Server becomes Server; a null value is stored as an empty string.
            if (annotation.Name.StartsWith("SME_Prop_"))
            {
                var propName = annotation.Name.Substring("SME_Prop_".Length);
                properties[propName] = annotation.Value ?? "";
            }
        }

        // Hydrate credentials from the partition's credential key
        var credentialKey = partition.Annotations.Find("SME_CredentialKey")?.Value;
        // credentialKey may be null and is passed through unchanged; Hydrate's returned dictionary
        // replaces the properties gathered above.
        if (_credentialService != null)
        {
            properties = Helpers.ConnectionSecretVault.Hydrate(properties, credentialKey, _credentialService);
        }

        return new ConnectorConfig(connectorType, properties);
    }
}
