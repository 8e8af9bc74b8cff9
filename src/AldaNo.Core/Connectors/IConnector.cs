using System;
using System.Collections.Generic;
using System.Linq;
using SemanticScript.Core;

namespace AldaNo.Core.Connectors;

/// <summary>
/// A data source the app can connect to: the fields its connection needs, a connection test,
/// its tables and their columns, and a preview of a table's rows.
/// </summary>
public interface IConnector
{
    /// <summary>Key stored on connections and matched by <see cref="ConnectorRegistry.Get"/>.</summary>
    string ConnectorType { get; }
    string DisplayName { get; }
    IEnumerable<ConnectorProperty> GetProperties();
    Task<ConnectorTestResult> TestConnectionAsync(ConnectorConfig config);
    Task<IEnumerable<TableSchema>> GetTablesAsync(ConnectorConfig config);
    Task<DataPreviewResult> PreviewTableAsync(ConnectorConfig config, string tableName, int rowLimit);
}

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
