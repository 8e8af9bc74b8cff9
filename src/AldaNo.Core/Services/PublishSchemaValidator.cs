using Microsoft.AnalysisServices.Tabular;
using AldaNo.Core.Connectors;
using AldaNo.Core.Helpers;

namespace AldaNo.Core.Services;

/// <summary>
/// The full publish-time schema check: walks every model table, resolves the
/// physical source it actually reads from, pulls that source's CURRENT columns live via the
/// connector, and diffs against what the table declares.
///
/// The check has two explicit safety properties, both load-bearing:
///   * <b>No writes.</b> Nothing here — or anywhere on a validation path — ever touches the model,
///     a connection, or anything downstream. The result is only ever returned to the caller.
///   * <b>Never wrongly blocks a solid refresh path.</b> Any inability to inspect a source at all
///     (unbound environment, unregistered connector type, the source itself unreachable) reports a
///     <see cref="SchemaIssueKind.Infrastructure"/> WARNING, never an error. Only a classification
///     the source positively contradicted produces an <see cref="SchemaIssueSeverity.Error"/>.
/// </summary>
public static class PublishSchemaValidator
{
    /// <param name="resolveConnection">DataSource name → connection settings for the VALIDATION
    /// environment. Null result = that connection has no settings in the environment being validated.</param>
    /// <param name="resolveConnector">Connector TYPE name → connector. Null result = not registered.</param>
    /// <param name="ct">
    /// An aborted pre-flight (e.g. the environment re-check moved) throws
    /// <see cref="OperationCanceledException"/> rather than returning an issue, so a stale result
    /// can't reach <see cref="PublishViewModel.ApplyValidationIssuesAsync"/>.
    /// </param>
    public static async Task<PublishValidationResult> ValidateAsync(
        Model model,
        Func<string, ConnectorConfig?> resolveConnection,
        Func<string, IConnector?> resolveConnector,
        CancellationToken ct = default)
    {
        var issues = new List<SchemaIssue>();
        var tablesChecked = 0;
        var sourcesChecked = 0;

        // Known data-source names for definitions that still reference the model by NAME (the
        // SQL/legacy path) rather than by named reference — same resolver the rest of the app uses.
        var knownNames = model.DataSources.Select(d => d.Name).ToList();

        // Group tables by the physical source that defines them. A source connection is fetched
        // ONCE and shared across every table that reads it, not once per table.
        var tablesBySource = new Dictionary<string, List<Table>>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in model.Tables)
        {
            var partition = table.Partitions?.FirstOrDefault();
            // Only the first partition is inspected; tables whose first partition is neither an M
            // nor an entity source, or which have no partitions, are skipped.
            var definition = partition?.Source switch
            {
                MPartitionSource m => m.Expression,
                EntityPartitionSource e => e.ExpressionSource?.Expression,
                _ => null
            };
            if (definition is null) continue;

            // Prefer the definition's OWN OneLake named reference — the same derivation
            // ModelImportService uses. Going through DataSourceFormat's index instead would key
            // this lookup to a different lane in a mixed model.
            var sourceName = partition!.Source is EntityPartitionSource ds && ds.ExpressionSource is not null
                && OneLakeSource.IsOneLakeExpression(definition)
                ? ds.ExpressionSource.Name
                : DataSourceNameResolver.Resolve(knownNames, [definition]);
            // Tables whose definition names no known data source are skipped silently and count
            // toward neither total.
            if (sourceName is null) continue;

            if (!tablesBySource.TryGetValue(sourceName, out var bucket))
                tablesBySource[sourceName] = bucket = new List<Table>();
            bucket.Add(table);
        }

        foreach (var (sourceName, tables) in tablesBySource)
        {
            // Cancellation is checked before each source so an aborted run throws instead of
            // returning a partial result.
            ct.ThrowIfCancellationRequested();
            var config = resolveConnection(sourceName);
            if (config is null)
            {
                // No settings in the environment being validated — the validation analogue of the
                // import-settings gate. Say so rather than silently skipping.
                issues.Add(new SchemaIssue(SchemaIssueSeverity.Warning, sourceName,
                    $"Connection '{sourceName}' has no settings in the selected environment — {tables.Count} table(s) not validated.",
                    SchemaIssueKind.Infrastructure));
                continue;
            }

            var connector = resolveConnector(config.ConnectorType);
            if (connector is null)
            {
                issues.Add(new SchemaIssue(SchemaIssueSeverity.Warning, sourceName,
                    $"Connector '{config.ConnectorType}' is not available — {tables.Count} table(s) not validated.",
                    SchemaIssueKind.Infrastructure));
                continue;
            }

            List<TableSchema> sourceTables;
            try
            {
                // A failed test, or any exception from testing or reading the schema, turns into
                // an Infrastructure warning for the whole source, so an unreachable source never
                // yields an error.
                var test = await connector.TestConnectionAsync(config);
                if (!test.Success)
                {
                    issues.Add(new SchemaIssue(SchemaIssueSeverity.Warning, sourceName,
                        $"Could not reach '{sourceName}' ({test.Message ?? "connection failed"}) — {tables.Count} table(s) not validated.",
                        SchemaIssueKind.Infrastructure));
                    continue;
                }
                // The source's table list is fetched once here and reused for every table in the
                // bucket.
                sourceTables = (await connector.GetTablesAsync(config)).ToList();
            }
            catch (Exception ex)
            {
                issues.Add(new SchemaIssue(SchemaIssueSeverity.Warning, sourceName,
                    $"Could not read the schema of '{sourceName}' ({ex.Message}) — {tables.Count} table(s) not validated.",
                    SchemaIssueKind.Infrastructure));
                continue;
            }
            // Only sources whose schema was read count toward sourcesChecked; skipped ones leave
            // only their warning.
            sourcesChecked++;

            foreach (var table in tables)
            {
                ct.ThrowIfCancellationRequested();
                // tablesChecked counts each table that got as far as a lookup, including ones
                // reported missing or with no column information.
                tablesChecked++;
                var sourceTable = SchemaDiff.FindSourceTable(table, sourceTables);
                if (sourceTable is null)
                {
                    var (db, obj) = SchemaDiff.GetSourceRef(table);
                    // Builds the name shown in the message: "db.obj" when both parts are known,
                    // just obj when db is null, and the model table name when obj is null.
                    var desc = obj is null ? table.Name : (db is null ? "" : db + ".") + obj;
                    issues.Add(new SchemaIssue(SchemaIssueSeverity.Error, table.Name,
                        $"Source table '{desc}' was not found in '{sourceName}'.",
                        SchemaIssueKind.MissingTable));
                    continue;
                }

                // This check comes before the diff because with zero source columns every model
                // column would be reported missing as an Error.
                if (!sourceTable.Columns.Any())
                {
                    // A provider that can't enumerate a table's columns returns none — not
                    // "the table is empty". Diffing that would blame every column on it.
                    issues.Add(new SchemaIssue(SchemaIssueSeverity.Warning, table.Name,
                        $"The source returned no column information for '{sourceTable.Name}' — table not validated.",
                        SchemaIssueKind.Infrastructure));
                    continue;
                }

                var diff = SchemaDiff.DiffColumns(table, sourceTable);

                // Missing columns and type mismatches are Errors because the source positively
                // contradicts the model; extra source columns below are only warnings.
                foreach (var c in diff.MissingFromSource)
                    issues.Add(new SchemaIssue(SchemaIssueSeverity.Error, table.Name,
                        $"Column '{c.SourceColumn ?? c.Name}' does not exist in the data source.",
                        SchemaIssueKind.MissingColumn));

                foreach (var tc in diff.TypeChanged)
                    issues.Add(new SchemaIssue(SchemaIssueSeverity.Error, table.Name,
                        $"Column '{tc.ColumnName}' type mismatch — model: {tc.ModelType}, source: {tc.SourceRawType} (maps to {tc.SourceMappedType}).",
                        SchemaIssueKind.TypeMismatch));

                foreach (var c in diff.AddedInSource)
                    issues.Add(new SchemaIssue(SchemaIssueSeverity.Warning, table.Name,
                        $"Source has column '{c.Name}' ({c.DataType}) that is not in the model.",
                        SchemaIssueKind.ExtraColumn));
            }
        }

        // The issue list is returned as collected, in source-then-table order, and nothing in the
        // model is modified.
        return new PublishValidationResult(issues, tablesChecked, sourcesChecked);
    }
}
