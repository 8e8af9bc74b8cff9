/*
 * Switches a table's partitions to Import mode, turning entity-bound partitions into M-expression
 * partitions. A partition whose earlier expression was stored by DirectLakeBinding gets that
 * expression back, and the stored copy is cleared. Any other entity partition gets a navigation
 * expression built from the given connection, schema and table. FirstUnrestorable backs
 * NeedsSource and Entity, which tell a caller whether Apply needs a source and which schema and
 * entity to suggest.
 */
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

public static class OneLakeImportSwitch
{
    public static bool NeedsSource(Table table)
    {
        return FirstUnrestorable(table) is not null;
    }

    public static (string Schema, string Entity)? Entity(Table table)
    {
        var entity = FirstUnrestorable(table);
        if (entity is null)
            return null;

        var schema = string.IsNullOrWhiteSpace(entity.SchemaName) ? null : entity.SchemaName;
        // A blank schema becomes null, and a blank entity name falls back to the table's own name.
        return (schema, string.IsNullOrWhiteSpace(entity.EntityName) ? table.Name : entity.EntityName);
    }

    public static void Apply(
        Table table,
        string connectionName,
        string connectorType,
        IReadOnlyDictionary<string, string> connectionProperties,
        string sourceSchema,
        string sourceTable)
    {
        // Connectors that can't navigate by schema and table are rejected before the model is
        // touched.
        if (!ImportPartitionMBuilder.NavigatesBySchemaAndTable(connectorType))
            throw new NotSupportedException($"Tables can't be switched to Import from a {connectorType} source.");

        var model = table.Model ?? throw new InvalidOperationException(
            $"Table '{table.Name}' is not in a model.");

        // An existing data source with this name is reused as it is, even if its properties
        // differ.
        if (model.DataSources.Find(connectionName) is null)
        {
            model.DataSources.Add(ModelDataSourceFactory.Create(
                connectionName, connectorType, connectionProperties));
        }

        var mExpression = ImportPartitionMBuilder.NamedSource(connectionName, sourceSchema, sourceTable);

        // Every partition becomes Import, including ones that aren't entity-bound, whose sources
        // stay unchanged.
        foreach (var partition in table.Partitions)
        {
            if (partition.Source is EntityPartitionSource)
            {
                partition.Source = new MPartitionSource
                {
                    Expression = DirectLakeBinding.GetOriginalExpression(partition) ?? mExpression
                };
                DirectLakeBinding.ClearOriginalExpression(partition);
            }

            partition.Mode = ModeType.Import;
        }
    }

    // Partitions with an original expression stored by DirectLakeBinding can be restored; the rest can't.
    static EntityPartitionSource? FirstUnrestorable(Table table)
        => table.Partitions
            .Where(p => DirectLakeBinding.GetOriginalExpression(p) is null)
            .Select(p => p.Source)
            .OfType<EntityPartitionSource>()
            .FirstOrDefault(e => OneLakeSource.IsOneLakeExpression(e.ExpressionSource?.Expression));
}
