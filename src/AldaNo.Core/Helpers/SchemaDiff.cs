/*
 * Compares a Tabular model table's data columns against an introspected source table schema.
 * GetSourceRef reads the table's first partition to find the source schema and table it points at.
 * FindSourceTable uses that reference to pick the matching TableSchema. DiffColumns then sorts
 * columns into added, missing and type-changed lists. All name matching is case-insensitive.
 */
using AldaNo.Core.Connectors;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Pure diff logic between a model table's current columns and the
/// freshly-introspected source-of-truth columns.
///
/// Scope is intentionally narrow: column-only diff. Measure changes, relationship
/// changes, and partition-source-string changes are out of scope here.
/// </summary>
public static class SchemaDiff
{
    /// <summary>
    /// Resolves the source schema and table referenced by the table's first
    /// partition (M expression or entity source).
    /// </summary>
    public static (string? SchemaName, string? TableName) GetSourceRef(Table table)
    {
        // Only the first partition is consulted; a table with no partitions, or with another
        // source kind, falls through to (null, null).
        if (table.Partitions.FirstOrDefault()?.Source is MPartitionSource mSource)
            return SourceTableRef.Parse(mSource.Expression);

        if (table.Partitions.FirstOrDefault()?.Source is EntityPartitionSource entitySource)
        {
            // A blank or whitespace entity name falls back to the model table's own name.
            var tableName = string.IsNullOrWhiteSpace(entitySource.EntityName) ? table.Name : entitySource.EntityName;
            return (entitySource.SchemaName, tableName);
        }

        return (null, null);
    }

    public static TableSchema? FindSourceTable(Table table, IEnumerable<TableSchema> sourceTables)
    {
        var (srcSchema, srcTable) = GetSourceRef(table);
        // The sequence is materialised once so that a lazy enumerable is not enumerated again by
        // the lookup.
        var list = sourceTables as IReadOnlyList<TableSchema> ?? sourceTables.ToList();

        if (srcTable != null)
        {
            // A null schema on either side matches any schema, so a partition reference with no
            // schema matches the first source table with that name in list order.
            return list.FirstOrDefault(t =>
                string.Equals(t.Name, srcTable, StringComparison.OrdinalIgnoreCase) &&
                (srcSchema == null || t.SchemaName == null || string.Equals(t.SchemaName, srcSchema, StringComparison.OrdinalIgnoreCase)));
        }

        // When no source table name can be resolved, the model table's own name is used instead.
        return list.FirstOrDefault(t => string.Equals(t.Name, table.Name, StringComparison.OrdinalIgnoreCase));
    }

    public static TableColumnDiff DiffColumns(Table table, TableSchema source)
    {
        // Columns are keyed by SourceColumn, else by Name, and the OfType filter drops every
        // column that is not a DataColumn. ToDictionary throws if two columns share a key ignoring
        // case, such as "ID" and "id".
        var existingDataColumns = table.Columns
            .OfType<DataColumn>()
            .ToDictionary(c => c.SourceColumn ?? c.Name, c => c, StringComparer.OrdinalIgnoreCase);

        var sourceColumnMap = source.Columns
            .ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase);

        // A source column counts as added when no model column is bound to its name.
        var added = source.Columns.Where(c => !existingDataColumns.ContainsKey(c.Name)).ToList();
        var missing = existingDataColumns
            .Where(kv => !sourceColumnMap.ContainsKey(kv.Key))
            .Select(kv => kv.Value)
            .ToList();
        // Only columns present on both sides are checked, and a change is recorded only when
        // IsCompatible rejects the pair.
        var typeChanged = existingDataColumns
            .Where(kv => sourceColumnMap.TryGetValue(kv.Key, out var srcCol)
                && !ConnectorTypeMapper.IsCompatible(srcCol.DataType, kv.Value.DataType))
            .Select(kv =>
            {
                var srcCol = sourceColumnMap[kv.Key];
                return new ColumnTypeChange(kv.Value.Name, kv.Value.DataType,
                    ConnectorTypeMapper.MapDataType(srcCol.DataType), srcCol.DataType, srcCol.IsNullable);
            })
            .ToList();

        return new TableColumnDiff(added, missing, typeChanged);
    }

    public sealed record TableColumnDiff(
        IReadOnlyList<ColumnSchema> AddedInSource,
        IReadOnlyList<DataColumn> MissingFromSource,
        IReadOnlyList<ColumnTypeChange> TypeChanged)
    {
        /// <summary>
        /// This is true only when there are no added, missing or type-changed columns.
        /// </summary>
        public bool IsEmpty => AddedInSource.Count == 0 && MissingFromSource.Count == 0 && TypeChanged.Count == 0;
    }

    public sealed record ColumnTypeChange(
        string ColumnName,
        DataType ModelType,
        DataType SourceMappedType,
        string SourceRawType,
        bool SourceNullable);
}
