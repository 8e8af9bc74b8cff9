using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// The one-switch Direct Lake workflow: convert a table to DirectLake by
/// binding its data source connection to an entity partition + shared M
/// expression.
///
/// The switch replaces the whole partition list with one entity partition.
/// </summary>
public static class DirectLakeConverter
{
    public sealed record ConversionResult(bool Success, string Reason);

    public static ConversionResult ToDirectLake(Table table, Model model)
    {
        if (table.Partitions.Count == 0)
            return new ConversionResult(false, $"'{table.Name}' has no partitions.");

        // Only the first partition is checked; an entity source there is taken to mean the table
        // is already converted.
        if (table.Partitions[0].Source is EntityPartitionSource)
            return new ConversionResult(false, $"'{table.Name}' is already Direct Lake.");

        if (!DirectLakeHelper.CanSwitchToDirectLake(table, model, out var skipReason))
            return new ConversionResult(false, skipReason);

        // Removes partitions from the end so index 0 survives as the one kept partition; this runs
        // before the connection checks, so a later failure leaves the extra partitions already
        // removed.
        while (table.Partitions.Count > 1)
            table.Partitions.Remove(table.Partitions[table.Partitions.Count - 1].Name);

        var partition = table.Partitions[0];
        var existingM = (partition.Source as MPartitionSource)?.Expression;

        // Schema and entity the import M navigates to, if it names them.
        var (schemaName, entityName) = SourceTableRef.Parse(existingM ?? "");

        // A OneLake-bound import reuses its existing connection; otherwise the connection is
        // pulled from the Source step.
        NamedExpression sharedExpression = OneLakeSource.ImportConnection(model, existingM);
        if (sharedExpression is null)
        {
            var connectionExpression = DirectLakeBinding.ExtractConnectionExpression(existingM);
            if (string.IsNullOrWhiteSpace(connectionExpression))
                return new ConversionResult(false,
                    $"'{table.Name}' has no readable data source connection in its query.");

            sharedExpression = DirectLakeBinding.EnsureSharedExpression(model, connectionExpression);
        }

        // The original M is stashed before the source is replaced, so the import query can be
        // restored later.
        if (!string.IsNullOrWhiteSpace(existingM))
            DirectLakeBinding.StashOriginalExpression(partition, existingM);

        partition.Mode = ModeType.DirectLake;
        partition.Source = new EntityPartitionSource
        {
            EntityName = string.IsNullOrWhiteSpace(entityName) ? table.Name : entityName,
            SchemaName = string.IsNullOrWhiteSpace(schemaName) ? null : schemaName,
            ExpressionSource = sharedExpression
        };

        return new ConversionResult(true, null);
    }
}
