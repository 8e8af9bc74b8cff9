/*
 * Mutable classes describing an ontology for JSON serialization: a FabricOntology holds entity
 * types and relationship types, each addressed by string ids. Entity types carry properties and
 * data bindings that map source table columns to property ids. Relationship types name source and
 * target entity type ids and carry contextualizations that bind key columns from a source table.
 * FabricDefinitionPart holds a path and payload, and FabricOntologyIds creates and validates the
 * numeric string ids.
 */
using System.Text.Json.Serialization;

namespace AldaNo.Core.Models.FabricOntology;

/// <summary>
/// Every list and nested object in this model starts non-null, so a freshly built instance
/// serializes with empty arrays, while the nullable members stay null until set.
/// </summary>
public class FabricOntology
{
    public string DisplayName { get; set; } = "";
    public string? Description { get; set; }
    public System.Guid? PublishedWorkspaceId { get; set; }
    public System.Guid? PublishedItemId { get; set; }
    public List<FabricEntityType> EntityTypes { get; set; } = [];
    public List<FabricRelationshipType> RelationshipTypes { get; set; } = [];
}

public class FabricEntityType
{
    public string Id { get; set; } = "";
    public string Namespace { get; set; } = "usertypes";
    public string Name { get; set; } = "";
    public List<string> EntityIdParts { get; set; } = [];
    public string? BaseEntityTypeId { get; set; }
    public string NamespaceType { get; set; } = "Custom";
    public string Visibility { get; set; } = "Visible";
    public string? DisplayNamePropertyId { get; set; }
    public List<FabricProperty> Properties { get; set; } = [];
    public List<FabricProperty> TimeseriesProperties { get; set; } = [];

    [FabricSeparatePart]
    public List<FabricDataBinding> DataBindings { get; set; } = [];

    public FabricSemanticEnrichment? SemanticEnrichment { get; set; }
}

public class FabricProperty
{
    public string Id { get; set; } = "";
    public string? Redefines { get; set; }
    public string? BaseTypeNamespaceType { get; set; }
    public string Name { get; set; } = "";
    public string ValueType { get; set; } = "String";
    public FabricSemanticEnrichment? SemanticEnrichment { get; set; }
}

public class FabricSemanticEnrichment
{
    public string? Description { get; set; }
    public List<string>? Synonyms { get; set; }
    public Dictionary<string, object>? CustomAttributes { get; set; }
}

public class FabricRelationshipType
{
    public string Id { get; set; } = "";
    public string Namespace { get; set; } = "usertypes";
    public string Name { get; set; } = "";
    public string NamespaceType { get; set; } = "Custom";
    public FabricRelationshipEnd Source { get; set; } = new();
    public FabricRelationshipEnd Target { get; set; } = new();

    [FabricSeparatePart]
    public List<FabricContextualization> Contextualizations { get; set; } = [];

    public FabricSemanticEnrichment? SemanticEnrichment { get; set; }
}

public class FabricRelationshipEnd
{
    public string EntityTypeId { get; set; } = "";
}

/// <summary>
/// Has no members and may only be applied to properties, at most once each by AttributeUsage
/// defaults; it marks the DataBindings and Contextualizations lists so that code reading the
/// attribute can find them.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FabricSeparatePartAttribute : Attribute;

public class FabricDataBinding
{
    /// <summary>
    /// A new hyphenated GUID string is assigned at construction; System.Text.Json replaces it only
    /// when the JSON supplies an Id.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public FabricDataBindingConfiguration DataBindingConfiguration { get; set; } = new();
}

public class FabricDataBindingConfiguration
{
    public string DataBindingType { get; set; } = "NonTimeSeries";
    public List<FabricPropertyBinding> PropertyBindings { get; set; } = [];
    public FabricSourceTable SourceTableProperties { get; set; } = new();
    public string? TimestampColumnName { get; set; }
}

public class FabricPropertyBinding
{
    public string SourceColumnName { get; set; } = "";
    public string TargetPropertyId { get; set; } = "";
}

public class FabricSourceTable
{
    public string SourceType { get; set; } = "LakehouseTable";
    public string? WorkspaceId { get; set; }
    public string? ItemId { get; set; }
    public string? SourceTableName { get; set; }
    public string? SourceSchema { get; set; }
    public string? ClusterUri { get; set; }
    public string? DatabaseName { get; set; }
}

public class FabricContextualization
{
    /// <summary>
    /// Gets the same construction-time GUID default as FabricDataBinding.Id.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public FabricSourceTable DataBindingTable { get; set; } = new();
    public List<FabricPropertyBinding> SourceKeyRefBindings { get; set; } = [];
    public List<FabricPropertyBinding> TargetKeyRefBindings { get; set; } = [];
}

public class FabricDefinitionPart
{
    public string Path { get; set; } = "";
    public string Payload { get; set; } = "";
    public string PayloadType { get; set; } = "InlineBase64";

    /// <summary>
    /// Not serialized; the comparison ignores case, so "inlinebase64" counts, and a null
    /// PayloadType gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsInlineBase64 => string.Equals(PayloadType, "InlineBase64", System.StringComparison.OrdinalIgnoreCase);
}

public static class FabricOntologyIds
{
    /// <summary>
    /// NextInt64(1, long.MaxValue) excludes its upper bound, so ids range from 1 to long.MaxValue −
    /// 1 and always satisfy IsValid.
    /// </summary>
    public static string NewId() => Random.Shared.NextInt64(1L, long.MaxValue).ToString();

    /// <summary>
    /// Default long.TryParse accepts surrounding whitespace and a leading sign, so " 7" and "+7"
    /// pass, while "0", "-3", null, non-digits and values beyond long.MaxValue fail.
    /// </summary>
    public static bool IsValid(string id)
        => long.TryParse(id, out var v) && v > 0;
}
