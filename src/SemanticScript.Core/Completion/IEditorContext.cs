/*
 * Defines the model metadata that completion queries: tables, columns, measures, in-scope
 * variables and M query names. Implementers must supply those five members, while the type and
 * description lookups have default bodies returning null or Unknown. NullEditorContext returns
 * empty lists and no variables, and serves as the shared fallback when no context is given.
 */
using System.Collections.Generic;

namespace SemanticScript.Core.Completion;

public interface IEditorContext
{
    IReadOnlyList<string> GetTableNames();
    IReadOnlyList<string> GetColumnNames(string tableName);
    IReadOnlyList<string> GetMeasureNames(string? tableName = null);
    /// <summary>
    /// Null means no variable information is available, and the engine then skips variable
    /// suggestions.
    /// </summary>
    IReadOnlyList<string>? GetVariablesInScope(string documentText, int caretPosition);
    IReadOnlyList<string> GetMQueryNames();

    string? GetActiveTableName() => null;
    DaxDataType GetColumnType(string tableName, string columnName) => DaxDataType.Unknown;
    DaxDataType GetMeasureType(string measureName) => DaxDataType.Unknown;
    string? GetTableDescription(string tableName) => null;
    string? GetColumnDescription(string tableName, string columnName) => null;
    string? GetMeasureDescription(string measureName) => null;
}

public sealed class NullEditorContext : IEditorContext
{
    public static readonly NullEditorContext Instance = new();
    public IReadOnlyList<string> GetTableNames() => [];
    public IReadOnlyList<string> GetColumnNames(string tableName) => [];
    public IReadOnlyList<string> GetMeasureNames(string? tableName = null) => [];
    public IReadOnlyList<string>? GetVariablesInScope(string documentText, int caretPosition) => null;
    public IReadOnlyList<string> GetMQueryNames() => [];
}
