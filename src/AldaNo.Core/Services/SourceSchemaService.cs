using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>Reads the source tables behind a model table by connecting to its data source
/// through an environment connection.</summary>
public class SourceSchemaService : ISourceSchemaService
{
    private const string ConnectorTypeAnnotation = "SME_ConnectorType";
    private const string PropertyAnnotationPrefix = "SME_Prop_";
    private const string CredentialKeyAnnotation = "SME_CredentialKey";

    private readonly IEnvironmentService _environments;
    private readonly ConnectorRegistry _connectors;
    private readonly ICredentialService _credentials;
    private readonly DebugLogService _debugLog;

    public SourceSchemaService(IEnvironmentService environments, ConnectorRegistry connectors, ICredentialService credentials, DebugLogService debugLog)
    {
        _environments = environments;
        _connectors = connectors;
        _credentials = credentials;
        _debugLog = debugLog;
    }

    /// <summary>
    /// Precedence: a OneLake expression on the first partition wins, then a named data source via
    /// the environment, then the partition's own connector annotations. Every failure returns a
    /// Fail result; only OperationCanceled-free connector calls are caught below.
    /// </summary>
    public async Task<SourceSchemaResult> GetSourceTablesAsync(OpenModelState model, Microsoft.AnalysisServices.Tabular.Table table)
    {
        var tom = model.TomModel?.Model;
        if (tom == null) return SourceSchemaResult.Fail("No model is loaded.");

        // Only the first partition is consulted for the source; other partitions are ignored here.
        var partition = table.Partitions.FirstOrDefault();
        if (partition == null) return SourceSchemaResult.Fail($"'{table.Name}' has no partition to read a source from.");

        var dataSourceName = ResolveDataSourceName(table, tom);
        // Checked before the named data source so a DirectLake table is never routed through an
        // environment lookup.
        var oneLake = OneLakeConfig(model, partition);
        ConnectorConfig config;
        if (oneLake != null)
        {
            config = oneLake;
        }
        else if (dataSourceName != null)
        {
            try
            {
                config = _environments.GetEffectiveConnection(model, dataSourceName);
            }
            catch (Exception ex)
            {
                // Any lookup failure, not only a missing name, is reported as an unconfigured
                // connection with the underlying message appended.
                return SourceSchemaResult.Fail($"'{dataSourceName}' has no connection configured in the active environment ({ex.Message}).");
            }
        }
        else
        {
            // No named data source: the connector type and properties come from the partition's
            // annotations, and the credential key tells where the connection's secrets live.
            var annotations = partition.Annotations;
            var type = annotations.Find(ConnectorTypeAnnotation)?.Value;
            if (string.IsNullOrEmpty(type))
                return SourceSchemaResult.Fail($"Couldn't determine the data source for '{table.Name}' — it isn't linked to an environment connection.");

            // ToDictionary throws on duplicate keys, so two annotations with the same suffix after
            // "SME_Prop_" fail the whole call. Example: "SME_Prop_Server" becomes key "Server".
            var properties = annotations
                .Where(a => a.Name.StartsWith(PropertyAnnotationPrefix))
                .ToDictionary(a => a.Name.Substring(PropertyAnnotationPrefix.Length), a => a.Value);
            var credentialKey = annotations.Find(CredentialKeyAnnotation)?.Value;
            // Secrets are merged in from the credential store keyed by the annotation; the
            // annotations themselves hold only the non-secret properties.
            properties = ConnectionSecretVault.Hydrate(properties, credentialKey, _credentials);
            config = new ConnectorConfig(type, properties);
        }

        var connector = _connectors.Get(config.ConnectorType);
        if (connector == null) return SourceSchemaResult.Fail($"Connector '{config.ConnectorType}' is not available.");

        try
        {
            // The connection is tested first so a failure surfaces the connector's own message
            // instead of an exception from table listing.
            var test = await connector.TestConnectionAsync(config);
            if (!test.Success) return SourceSchemaResult.Fail(test.Message ?? "Couldn't connect to the data source.");

            var tables = await connector.GetTablesAsync(config);
            return SourceSchemaResult.Ok(tables.ToList());
        }
        catch (Exception ex)
        {
            _debugLog.LogError("SourceSchemaService", $"Failed to read source schema for '{table.Name}': {ex.Message}", ex.ToString());
            return SourceSchemaResult.Fail(ex.Message);
        }
    }

    // DirectLake is driven by the workspace guid and item guid baked into the partition's
    // OneLake expression — not a named connection, so no environment wiring is needed. When
    // the expression names a connection, the environment's current config wins, so switching
    // environments retargets the intake.
    internal ConnectorConfig? OneLakeConfig(OpenModelState model, Partition partition)
    {
        // Returns null for anything other than an entity partition with a parseable OneLake
        // expression, which sends the caller on to the other resolution paths.
        if (partition.Source is not EntityPartitionSource es || es.ExpressionSource is not { } ns
            || !OneLakeSource.TryParse(ns.Expression, out var addr)) return null;

        try
        {
            var named = _environments.GetEffectiveConnection(model, ns.Name);
            // A named connection of another connector type is ignored and the expression's
            // workspace and item are used instead.
            if (named.ConnectorType == "FabricOneLake") return named;
        }
        catch (Exception ex)
        {
            // Lookup failure is expected for DirectLake without environment wiring, so it is
            // logged at Debug and not surfaced.
            _debugLog.Log("SourceSchemaService", $"No environment connection named '{ns.Name}'; using the workspace and item in its expression ({ex.Message})", null, LogLevel.Debug);
        }

        return new ConnectorConfig("FabricOneLake", new Dictionary<string, string?>
        {
            ["WorkspaceId"] = addr.Workspace,
            ["ItemId"] = addr.Item,
        });
    }

    /// <summary>Resolves a table to an environment connection name by matching the M
    /// expressions of its partitions against the model's DataSource names.</summary>
    private static string? ResolveDataSourceName(Microsoft.AnalysisServices.Tabular.Table table, Model tom)
    {
        // Null means no named data source, which makes the caller fall back to partition
        // annotations.
        if (tom.DataSources.Count == 0) return null;

        var names = tom.DataSources.Select(d => d.Name).ToList();
        // Non-M partitions contribute a null expression rather than being dropped.
        var partitions = table.Partitions.Select(p => (p.Source as MPartitionSource)?.Expression);
        return DataSourceNameResolver.Resolve(names, partitions);
    }
}
