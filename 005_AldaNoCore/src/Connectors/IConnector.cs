using System;
using System.Collections.Generic;
using System.Linq;
using SemanticScript.Core;

namespace AldaNo.Core.Connectors;

public record ConnectorTestResult(
    bool Success,
    string? Message = null,
    Exception? Error = null
);

public record TableSchema(
    string Name,
    string SchemaName,
    IEnumerable<ColumnSchema> Columns
);

public record ColumnSchema(
    string Name,
    string DataType,
    bool IsNullable = true
);

/// <summary>
/// TotalRowCount is -1 unless a count is passed, and Error leaves it at -1.
/// </summary>
public record DataPreviewResult(
    IEnumerable<ColumnSchema> Columns,
    IEnumerable<IEnumerable<object?>> Rows,
    int TotalRowCount = -1,
    string? ErrorMessage = null
)
{
    /// <summary>
    /// An empty message counts as no error, so Error with an empty string gives HasError false.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    
    public static DataPreviewResult Error(string message) => 
        new(Enumerable.Empty<ColumnSchema>(), 
            Enumerable.Empty<IEnumerable<object?>>(), 
            ErrorMessage: message);
}

public record ColumnProfile(
    string ColumnName,
    int DistinctCount,
    int NullCount,
    object? MinValue,
    object? MaxValue
);
