/*
 * Holds one immutable snapshot of model metrics, namely counts, flags and per-item lists, built
 * elsewhere and read as a single value.
 */
namespace AldaNo.Core.Models;

/// <summary>
/// As a positional record it has value equality, but the list members compare by reference, so two
/// snapshots with equal contents in separate lists are unequal. Several counts sit beside matching
/// lists, such as BridgeTableCount and BridgeTables, and nothing here makes them agree, so whoever
/// builds the record keeps them in step.
/// </summary>
public record ModelHealthStats(
    string ModelName,
    string Source,
    DateTime ComputedAt,
    bool HasSchemaDrift,
    IReadOnlyList<SchemaDriftItem> DriftItems,
    int TotalTables,
    int HiddenTables,
    int DateTableCount,
    int OrphanedTables,
    IReadOnlyList<TableStats> Tables,
    int TotalColumns,
    int TotalCalculatedColumns,
    int TotalMeasures,
    int TotalHierarchies,
    int TotalVisibleFields,
    int FieldsWithDescription,
    int FieldsWithoutDescription,
    int MeasuresWithFormatString,
    int MeasuresWithoutFormatString,
    int ObjectsWithSynonyms,
    int TotalSynonymableObjects,
    int VisibleNumericColumns,
    int NumericColumnsDefaultSummarization,
    int MeasuresInDisplayFolders,
    // Relationship-derived metrics
    int TotalRelationships,
    int ActiveRelationships,
    int InactiveRelationships,
    int UnusedInactiveRelationships,
    int ManyToManyRelationships,
    int BidirectionalRelationships,
    IReadOnlyList<RelationshipStats> Relationships,
    IReadOnlyList<DateDimensionStats> DateDimensions,
    int BridgeTableCount,
    int MeasuresOnDimensionTableCount,
    int GrainMismatchDimensionCount,
    int AmbiguousColumnNameCount,
    int HiddenFilterColumnCount,
    IReadOnlyList<string> BridgeTables,
    IReadOnlyList<string> MeasuresOnDimensionTables,
    IReadOnlyList<GrainMismatch> GrainMismatches,
    IReadOnlyList<string> AmbiguousColumnNames,
    IReadOnlyList<OntologyMembership> OntologyMemberships
);
