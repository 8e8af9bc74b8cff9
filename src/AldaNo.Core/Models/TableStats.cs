/*
 * Holds an immutable per-table summary: the Analysis Services tabular storage mode, flags, counts
 * and a read-only list of FieldStats for the table's fields.
 */
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Models;

/// <summary>
/// RowCount may be null, and nothing here checks that the counts agree with Fields.
/// </summary>
public record TableStats(
    string     TableName,
    ModeType   StorageMode,
    bool       IsHidden,
    bool       IsDateTable,
    bool       HasMeasures,
    long?      RowCount,
    int        ColumnCount,
    int        CalculatedColumnCount,
    int        MeasureCount,
    int        HierarchyCount,
    int        RelationshipCount,
    int        VisibleFieldCount,
    int        FieldsWithDescription,
    int        FieldsWithoutDescription,
    IReadOnlyList<FieldStats> Fields
);
