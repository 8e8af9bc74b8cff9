using AldaNo.Core.Connectors;

namespace AldaNo.Core.Models;

/// <summary>
/// Result of a DAX query execution.
/// </summary>
/// <param name="IsSuccess">Whether the query succeeded.</param>
/// <param name="IsScalar">Whether this is a scalar (single value) result.</param>
/// <param name="ScalarValue">The scalar value if IsScalar is true.</param>
/// <param name="Columns">Column schema for table results.</param>
/// <param name="Rows">Row data for table results.</param>
/// <param name="ErrorMessage">Error message if IsSuccess is false.</param>
/// <param name="ExecutionTime">Time taken to execute the query.</param>
public record DaxQueryResult(
    bool IsSuccess,
    bool IsScalar,
    object? ScalarValue,
    IEnumerable<ColumnSchema>? Columns,
    IEnumerable<IEnumerable<object?>>? Rows,
    string? ErrorMessage,
    TimeSpan ExecutionTime)
{
    /// <summary>
    /// Creates a successful table result.
    /// </summary>
    public static DaxQueryResult TableResult(
        IEnumerable<ColumnSchema> columns,
        IEnumerable<IEnumerable<object?>> rows,
        TimeSpan executionTime) =>
        new(true, false, null, columns, rows, null, executionTime);

    /// <summary>
    /// Creates a successful scalar result.
    /// </summary>
    public static DaxQueryResult ScalarResult(object? value, TimeSpan executionTime) =>
        new(true, true, value, null, null, null, executionTime);

    /// <summary>
    /// Creates an error result.
    /// </summary>
    public static DaxQueryResult Error(string message, TimeSpan executionTime) =>
        new(false, false, null, null, null, message, executionTime);
}
