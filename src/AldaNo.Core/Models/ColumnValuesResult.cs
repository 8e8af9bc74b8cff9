namespace AldaNo.Core.Models;

/// <summary>
/// A single column value with its count.
/// </summary>
public record ColumnValueItem(object? Value, long? Count);

/// <summary>
/// Result of a column values query.
/// </summary>
/// <param name="Values">List of column values with counts.</param>
/// <param name="Truncated">True if results were truncated.</param>
/// <param name="ErrorMessage">Error message if the query failed.</param>
public record ColumnValuesResult(
    IReadOnlyList<ColumnValueItem> Values,
    bool Truncated,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Creates an error result.
    /// </summary>
    public static ColumnValuesResult Error(string message) =>
        new([], false, message);

    /// <summary>
    /// Returns true if there was an error.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
}
