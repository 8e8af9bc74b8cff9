/*
 * Checks an ontology design and then sends it to Fabric, creating the item or updating it, and
 * saves the returned ids back into the local file. Validate gathers every problem into one list
 * instead of stopping at the first, and the private helpers add to that same list. Entity types
 * are checked first so that their ids and property ids can be collected, and the relationship
 * checks then look those up. PublishAsync calls Validate before any remote call, so an invalid
 * design never reaches the service.
 */
using AldaNo.Core.Models.FabricOntology;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Creates or updates the Fabric Ontology item from a design and records where it landed.
/// The item's id is persisted after the call, so a failure before that point changes nothing
/// on disk.
/// </summary>
public class FabricOntologyPublisher
{
    /// <summary>
    /// These constants are compared with ordinal, case-sensitive equality, so a binding type of
    /// "timeseries" in lower case counts as unknown.
    /// </summary>
    private const string NonTimeSeries = "NonTimeSeries";
    private const string TimeSeries = "TimeSeries";
    private const string LakehouseTable = "LakehouseTable";
    private const string KustoTable = "KustoTable";

    private readonly IFabricOntologyService _fabric;
    private readonly FabricOntologyFileService _files;
    private readonly DebugLogService _debugLog;

    public FabricOntologyPublisher(
        IFabricOntologyService fabric,
        FabricOntologyFileService files,
        DebugLogService debugLog)
    {
        _fabric = fabric;
        _files = files;
        _debugLog = debugLog;
    }

    /// <summary>
    /// Creates the Fabric Ontology item on first publish, updates it afterwards, and records
    /// the workspace and item ids in the file.
    /// </summary>
    public async Task<FabricOntologyItem> PublishAsync(
        FabricOntology ontology,
        string filePath,
        Guid workspaceId,
        CancellationToken ct = default)
    {
        var problems = Validate(ontology);
        if (problems.Count > 0)
            throw new FabricOntologyException("The ontology can't be published yet:\n• " + string.Join("\n• ", problems));

        FabricOntologyItem item;
        // An update happens only when the file holds an item id and the stored workspace equals
        // the target one. For example, a file linked to an item in workspace A and published to
        // workspace B creates a new item in B, and the file then points at B.
        if (ontology.PublishedItemId is { } existingId && ontology.PublishedWorkspaceId == workspaceId)
        {
            await _fabric.UpdateDefinitionAsync(workspaceId, existingId, ontology, ct);
            // The result of the update call is not used, so the item is built from the design's
            // own name and description.
            item = new FabricOntologyItem(existingId, ontology.DisplayName, ontology.Description, workspaceId);
            _debugLog.Log("FabricOntologyPublisher", $"Updated Fabric ontology '{ontology.DisplayName}' ({existingId})", level: LogLevel.Debug);
        }
        else
        {
            item = await _fabric.CreateAsync(workspaceId, ontology, ct);
            _debugLog.Log("FabricOntologyPublisher", $"Created Fabric ontology '{ontology.DisplayName}' ({item.Id}) in workspace {workspaceId}", level: LogLevel.Debug);
        }

        // Persist the workspace and item ids once the item call has returned.
        ontology.PublishedWorkspaceId = item.WorkspaceId;
        // The caller's ontology object carries the new ids from here on, even if the save below
        // throws.
        ontology.PublishedItemId = item.Id;
        // SaveAsync logs and then rethrows, so a disk failure reaches the caller after the remote
        // item has already been created or updated.
        await _files.SaveAsync(ontology, filePath);
        return item;
    }

    /// <summary>
    /// Pre-flight checks — ids, names, value types and data bindings. Returns human-readable
    /// problems; empty means the design is ready to send.
    /// </summary>
    public static IReadOnlyList<string> Validate(FabricOntology ontology)
    {
        // No check returns early, so the user sees every problem at once.
        var problems = new List<string>();

        if (string.IsNullOrWhiteSpace(ontology.DisplayName)) problems.Add("The ontology needs a display name.");
        else if (ontology.DisplayName.Length >= 100) problems.Add("The ontology display name must be under 100 characters.");

        // Ids are compared exactly but names ignore case, so "Pump" and "pump" clash as entity
        // names while ids "a1" and "A1" are distinct.
        var entityIds = new HashSet<string>(StringComparer.Ordinal);
        var entityNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var propertyIdsByEntity = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        foreach (var entity in ontology.EntityTypes)
        {
            var label = string.IsNullOrEmpty(entity.Name) ? "(unnamed entity type)" : entity.Name;
            // An invalid id is never added to the set, so it is reported once as invalid and not
            // also as a duplicate.
            if (!FabricOntologyIds.IsValid(entity.Id)) problems.Add($"Entity type '{label}' has no valid id.");
            else if (!entityIds.Add(entity.Id)) problems.Add($"Entity type id '{entity.Id}' is used more than once.");
            if (!FabricOntologyNames.IsValid(entity.Name))
                problems.Add($"Entity type name '{label}' is invalid — use letters, digits, '_' or '-', starting with a letter (no spaces).");
            else if (!entityNames.Add(entity.Name)) problems.Add($"Entity type name '{entity.Name}' is used more than once.");

            var propertyIds = new HashSet<string>(StringComparer.Ordinal);
            // Plain and time-series properties share one id set, so an id that appears in both
            // lists is reported as used more than once. Duplicate property names are not checked.
            foreach (var property in entity.Properties.Concat(entity.TimeseriesProperties))
            {
                var plabel = string.IsNullOrEmpty(property.Name) ? "(unnamed property)" : property.Name;
                if (!FabricOntologyIds.IsValid(property.Id)) problems.Add($"Property '{plabel}' on '{label}' has no valid id.");
                else if (!propertyIds.Add(property.Id)) problems.Add($"Property id '{property.Id}' on '{label}' is used more than once.");
                if (!FabricOntologyNames.IsValid(property.Name)) problems.Add($"Property name '{plabel}' on '{label}' is invalid — letters, digits, '_' or '-', starting with a letter.");
                if (!ValueTypes.Contains(property.ValueType)) problems.Add($"Property '{plabel}' on '{label}' has unknown value type '{property.ValueType}' (String, Boolean, DateTime, Object, BigInt, Double).");
            }
            // An entity with an empty id is not recorded, and when an id repeats, the later
            // entity's property set replaces the earlier one.
            if (!string.IsNullOrEmpty(entity.Id)) propertyIdsByEntity[entity.Id] = propertyIds;

            // Identity parts and the display-name property must name property ids of this same
            // entity, and time-series properties count.
            foreach (var idPart in entity.EntityIdParts)
                if (!propertyIds.Contains(idPart)) problems.Add($"Entity type '{label}' identity references unknown property id '{idPart}'.");

            if (!string.IsNullOrEmpty(entity.DisplayNamePropertyId) && !propertyIds.Contains(entity.DisplayNamePropertyId))
                problems.Add($"Entity type '{label}' display-name property '{entity.DisplayNamePropertyId}' doesn't exist.");

            foreach (var binding in entity.DataBindings)
                ValidateDataBinding(binding, label, propertyIds, problems);
        }

        // Relationships are checked only after all entity types have been seen, so a relationship
        // may refer to an entity declared anywhere in the list. Relationship names are not checked
        // for duplicates.
        var relationshipIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rel in ontology.RelationshipTypes)
        {
            var label = string.IsNullOrEmpty(rel.Name) ? "(unnamed relationship)" : rel.Name;
            if (!FabricOntologyIds.IsValid(rel.Id)) problems.Add($"Relationship '{label}' has no valid id.");
            else if (!relationshipIds.Add(rel.Id)) problems.Add($"Relationship id '{rel.Id}' is used more than once.");
            if (!FabricOntologyNames.IsValid(rel.Name))
                problems.Add($"Relationship name '{label}' is invalid — letters, digits, '_' or '-', starting with a letter (no spaces).");
            if (!entityIds.Contains(rel.Source.EntityTypeId)) problems.Add($"Relationship '{label}' source references unknown entity type id '{rel.Source.EntityTypeId}'.");
            if (!entityIds.Contains(rel.Target.EntityTypeId)) problems.Add($"Relationship '{label}' target references unknown entity type id '{rel.Target.EntityTypeId}'.");

            // For an unknown entity id, TryGetValue leaves the set null, and the contextualization
            // check then skips property lookups for that side; the unknown entity has already been
            // reported above.
            propertyIdsByEntity.TryGetValue(rel.Source.EntityTypeId, out var sourceProps);
            propertyIdsByEntity.TryGetValue(rel.Target.EntityTypeId, out var targetProps);
            foreach (var ctx in rel.Contextualizations)
                ValidateContextualization(ctx, label, sourceProps, targetProps, problems);
        }

        return problems;
    }

    private static void ValidateDataBinding(FabricDataBinding binding, string entityLabel, HashSet<string> propertyIds, List<string> problems)
    {
        var where = $"Data binding on '{entityLabel}'";
        // Binding ids must parse as a GUID, a stricter rule than the FabricOntologyIds check used
        // for entity and property ids.
        if (!Guid.TryParse(binding.Id, out _)) problems.Add($"{where} has no valid id.");

        var config = binding.DataBindingConfiguration;
        var timeSeries = string.Equals(config.DataBindingType, TimeSeries, StringComparison.Ordinal);
        if (!timeSeries && !string.Equals(config.DataBindingType, NonTimeSeries, StringComparison.Ordinal))
            problems.Add($"{where} has unknown binding type '{config.DataBindingType}' (NonTimeSeries, TimeSeries).");
        // A binding of unknown type counts as not time series here, so it needs no timestamp
        // column and may not use a Kusto source.
        if (timeSeries && string.IsNullOrWhiteSpace(config.TimestampColumnName))
            problems.Add($"{where} is TimeSeries but has no timestamp column.");

        // Only TimeSeries bindings may read from a KustoTable source.
        ValidateSourceTable(config.SourceTableProperties, where, allowKusto: timeSeries, problems);

        // Each mapping must target a property id of the entity that owns the binding.
        if (config.PropertyBindings.Count == 0) problems.Add($"{where} maps no columns to properties.");
        foreach (var map in config.PropertyBindings)
        {
            if (string.IsNullOrWhiteSpace(map.SourceColumnName)) problems.Add($"{where} has a column mapping with no source column.");
            if (!propertyIds.Contains(map.TargetPropertyId))
                problems.Add($"{where} maps column '{map.SourceColumnName}' to unknown property id '{map.TargetPropertyId}'.");
        }
    }

    private static void ValidateContextualization(FabricContextualization ctx, string relLabel, HashSet<string>? sourceProps, HashSet<string>? targetProps, List<string> problems)
    {
        var where = $"Relationship '{relLabel}' data binding";
        if (!Guid.TryParse(ctx.Id, out _)) problems.Add($"{where} has no valid id.");

        // Relationship bindings are not TimeSeries bindings, so a Kusto source is reported.
        ValidateSourceTable(ctx.DataBindingTable, where, allowKusto: false, problems);

        // A single message covers the case where either key list is empty, or both are.
        if (ctx.SourceKeyRefBindings.Count == 0 || ctx.TargetKeyRefBindings.Count == 0)
            problems.Add($"{where} needs key columns for both the source and the target entity.");
        foreach (var k in ctx.SourceKeyRefBindings)
        {
            if (string.IsNullOrWhiteSpace(k.SourceColumnName)) problems.Add($"{where} has a source key with no column.");
            if (sourceProps is not null && !sourceProps.Contains(k.TargetPropertyId))
                problems.Add($"{where} source key '{k.SourceColumnName}' references unknown property id '{k.TargetPropertyId}'.");
        }
        foreach (var k in ctx.TargetKeyRefBindings)
        {
            if (string.IsNullOrWhiteSpace(k.SourceColumnName)) problems.Add($"{where} has a target key with no column.");
            if (targetProps is not null && !targetProps.Contains(k.TargetPropertyId))
                problems.Add($"{where} target key '{k.SourceColumnName}' references unknown property id '{k.TargetPropertyId}'.");
        }
    }

    private static void ValidateSourceTable(FabricSourceTable table, string what, bool allowKusto, List<string> problems)
    {
        var lakehouse = string.Equals(table.SourceType, LakehouseTable, StringComparison.Ordinal);
        var kusto = string.Equals(table.SourceType, KustoTable, StringComparison.Ordinal);
        // Returning here keeps a table of unknown source type from also producing messages about
        // its other fields.
        if (!lakehouse && !kusto)
        {
            problems.Add($"{what} has unknown source type '{table.SourceType}' (LakehouseTable, KustoTable).");
            return;
        }
        if (kusto && !allowKusto) problems.Add($"{what} uses an Eventhouse (KustoTable) source, which is only allowed for TimeSeries bindings.");

        if (!Guid.TryParse(table.WorkspaceId, out _)) problems.Add($"{what} has no source workspace.");
        // The message names an eventhouse or a lakehouse according to the source type, which is
        // already known to be one of the two.
        if (!Guid.TryParse(table.ItemId, out _)) problems.Add($"{what} has no source {(kusto ? "eventhouse" : "lakehouse")}.");
        if (string.IsNullOrWhiteSpace(table.SourceTableName)) problems.Add($"{what} has no source table.");
        if (kusto)
        {
            // Cluster URI and database are required only for Kusto sources; for Lakehouse tables
            // their values are never looked at.
            if (string.IsNullOrWhiteSpace(table.ClusterUri)) problems.Add($"{what} has no Kusto cluster URI.");
            if (string.IsNullOrWhiteSpace(table.DatabaseName)) problems.Add($"{what} has no Kusto database.");
        }
    }

    /// <summary>
    /// Value types are matched exactly, so "string" in lower case is reported as unknown; the list
    /// in the message at the property check repeats these same six names.
    /// </summary>
    private static readonly HashSet<string> ValueTypes = new(StringComparer.Ordinal)
    {
        "String", "Boolean", "DateTime", "Object", "BigInt", "Double",
    };
}
