using AldaNo.Core.Models;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Information about an ontology file found in the project.
/// </summary>
public record OntologyInfo(
    string FilePath,     // Path to .ttl file
    string Id,           // Ontology ID
    string Label         // Human-readable label
);

/// <summary>
/// Perspective column/measure/table/hierarchy selection for TmdlBuilderAgent.
/// </summary>
public record PerspectiveSelection(
    IEnumerable<string> TableNames,
    IEnumerable<(string TableName, string ColumnName)> Columns,
    IEnumerable<(string TableName, string MeasureName)> Measures,
    IEnumerable<(string TableName, string HierarchyName)> Hierarchies
);

/// <summary>
/// Relationship removed from the model for a technical reason (direction or ambiguity path).
/// </summary>
public record RemovedRelationshipInfo(
    string? Name,
    string? FromTable,
    string? FromColumn,
    string? ToTable,
    string? ToColumn,
    Microsoft.AnalysisServices.Tabular.CrossFilteringBehavior CrossFilteringBehavior,
    string Reason
)
{
    /// <summary>
    /// Only BothDirections gives true. Every other filtering value gives false.
    /// </summary>
    public bool IsBothDirections => CrossFilteringBehavior == Microsoft.AnalysisServices.Tabular.CrossFilteringBehavior.BothDirections;

    /// <summary>
    /// Missing endpoints show as "?", for example 'Sales'[CustomerId] → 'Customer'[Id]
    /// (bothDirections). Reason is not included.
    /// </summary>
    public string Description =>
        $"'{FromTable ?? "?"}'[{FromColumn ?? "?"}] → '{ToTable ?? "?"}'[{ToColumn ?? "?"}]" +
        (IsBothDirections ? " (bothDirections)" : "");
}

/// <summary>
/// Result of connector schema extraction. Both success and failure are explicit.
/// </summary>
public sealed record SourceSchemaResult(
    IReadOnlyList<Core.Connectors.TableSchema>? Tables,
    string? Error
)
{
    /// <summary>
    /// Success depends only on Tables being non-null. An empty list still counts as success, and
    /// Error is never checked.
    /// </summary>
    public bool Success => Tables is not null;

    public static SourceSchemaResult Ok(IReadOnlyList<Core.Connectors.TableSchema> tables) =>
        new(tables, null);

    public static SourceSchemaResult Fail(string reason) =>
        new(null, reason);
}

/// <summary>
/// Result of tenant discovery operation.
/// </summary>
public record TenantDiscoveryResult(
    bool Found,
    string? TenantId,
    string? Domain,
    string? Error
)
{
    public static TenantDiscoveryResult Success(string tenantId, string domain) =>
        new(true, tenantId, domain, null);

    /// <summary>
    /// The searched domain is kept so callers can report it, while TenantId stays null.
    /// </summary>
    public static TenantDiscoveryResult NotFound(string domain, string error) =>
        new(false, null, domain, error);
}
