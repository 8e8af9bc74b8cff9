using AldaNo.Core.Models;
using System.Collections.Concurrent;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Defines operations for semantic model management.
/// </summary>
public interface ISemanticModelService
{
    /// <summary>
    /// Opens a session to a semantic model and retrieves its information.
    /// </summary>
    /// <param name="sessionId">The session Id the model is tied to</param>
    /// <param name="connectionString">The connection string to the model.</param>
    /// <returns>Technical information about the semantic model.</returns>
    Task<SemanticModelInfo> OpenAsync(string sessionId, string connectionString);

    /// <summary>
    /// Disconnects from a semantic model and disposes resources for the specified session.
    /// </summary>
    /// <param name="sessionId">The session Id the model is tied to</param>
    void Close(string sessionId);

    /// <summary>
    /// Ends every open session at once. Unlike Close it takes no session id, so it cannot be
    /// limited to one caller's sessions.
    /// </summary>
    void CloseAll();

    /// <summary>
    /// Refreshes the in-memory semantic model information from the underlying model.
    /// </summary>
    Task RefreshModelInfoAsync();

    /// <summary>
    /// Read-only access to the underlying tabular model command operations.
    /// </summary>
    ITabularModelCommandOperations CommandOperations { get; }

    /// <summary>
    /// Gets the current semantic model information, or <c>null</c> if not connected.
    /// </summary>
    /// <returns>The semantic model information.</returns>
    SemanticModelInfo GetModelInfo();

    /// <summary>
    /// Gets table by object name
    /// </summary>
    /// <param name="tableName">The name of the table</param>
    /// <returns></returns>
    TableInfo GetTableByName(string tableName);

    /// <summary>
    /// Gets column by table and column names
    /// </summary>
    /// <param name="tableName">The name of the table</param>
    /// <param name="columnName">The name of the column</param>
    /// <returns></returns>
    ColumnInfo GetColumnByName(string tableName, string columnName);

    /// <summary>
    /// Gets column by column name
    /// </summary>
    /// <param name="columnName">The name of the column</param>
    /// <returns></returns>
    ColumnInfo? GetColumnByName(string columnName);

    /// <summary>
    /// Gets all tables found in the model.
    /// </summary>
    /// <returns>A collection of <see cref="TableInfo"/> objects.</returns>
    IEnumerable<TableInfo> GetTables();

    /// <summary>
    /// Gets a specific table by name.
    /// </summary>
    /// <param name="name">The name of the table.</param>
    /// <returns>The <see cref="TableInfo"/> object, or <c>null</c> if not found.</returns>
    TableInfo? GetTable(string name);

    /// <summary>
    /// Gets all columns for a specified table.
    /// </summary>
    /// <param name="tableName">The name of the table.</param>
    /// <returns>A collection of <see cref="ColumnInfo"/> objects.</returns>
    IEnumerable<ColumnInfo> GetColumns(string tableName);

    /// <summary>
    /// Gets all measures found in the model.
    /// </summary>
    /// <returns>A dictionary mapping measure names to their DAX expressions.</returns>
    Dictionary<string, string> GetMeasures();

    /// <summary>
    /// Gets detailed information about a specific measure by name.
    /// Performs case-insensitive lookup.
    /// </summary>
    /// <param name="measureName">The name of the measure to find.</param>
    /// <returns>MeasureInfo with all measure details.</returns>
    /// <exception cref="InvalidOperationException">Thrown when no model is connected.</exception>
    /// <exception cref="KeyNotFoundException">Thrown when the measure is not found.</exception>
    MeasureInfo? GetMeasure(string measureName);

    /// <summary>
    /// Gets a specific column by table and column name.
    /// </summary>
    /// <param name="tableName">The name of the table containing the column.</param>
    /// <param name="columnName">The name of the column.</param>
    /// <returns>The <see cref="ColumnInfo"/> object, or <c>null</c> if not found.</returns>
    ColumnInfo? GetColumn(string tableName, string columnName);

    /// <summary>
    /// Gets all relationships found in the model.
    /// </summary>
    /// <returns>A collection of <see cref="RelationshipInfo"/> objects.</returns>
    IEnumerable<RelationshipInfo> GetRelationships();

    /// <summary>
    /// sourceTableName may be left null, so callers need not name a host table when creating the
    /// measure.
    /// </summary>
    bool CreateMeasure(MeasureInfo measure, string? sourceTableName = null);

    /// <summary>
    /// The measure is addressed by the name passed here, which is a separate argument from any name
    /// inside measureInfo.
    /// </summary>
    bool UpdateMeasure(string measureName, MeasureInfo measureInfo);

    bool DeleteMeasure(string measureName);

    /// <summary>
    /// Like the other create, update and delete members, this declares only a bool result and no
    /// error detail.
    /// </summary>
    bool CreateTable(TableInfo tableInfo);

    bool UpdateTable(string tableName, TableInfo tableInfo);

    bool DeleteTable(string tableName);

    /// <summary>
    /// Column writes always take the table name, since a column name is only required to be unique
    /// within its table.
    /// </summary>
    bool CreateColumn(string tableName, ColumnInfo columnInfo);

    bool UpdateColumn(string tableName, string columnName, ColumnInfo columnInfo);

    bool DeleteColumn(string tableName, string columnName);

    bool CreateRelationship(RelationshipInfo relationship);

    /// <summary>
    /// Relationships are passed whole rather than by name, so the record given must identify which
    /// relationship to update or delete.
    /// </summary>
    bool UpdateRelationship(RelationshipInfo relationship);

    bool DeleteRelationship(RelationshipInfo relationship);

    /// <summary>
    /// With no argument, GetMeasures() binds to the parameterless overload above, not to this one.
    /// Pass the map, even as null, to reach this overload. The same holds for GetTables,
    /// GetTable(name), GetColumns and GetRelationships.
    /// </summary>
    Dictionary<string, string> GetMeasures(ConcurrentDictionary<string, string> perspectiveMap = null);

    /// <summary>
    /// Unlike the one-argument GetMeasure, this overload declares a non-nullable MeasureInfo
    /// result.
    /// </summary>
    MeasureInfo GetMeasure(string measureName, ConcurrentDictionary<string, string> perspectiveMap = null);

    IEnumerable<TableInfo> GetTables(ConcurrentDictionary<string, string> perspectiveMap = null);

    TableInfo GetTable(string tableName, ConcurrentDictionary<string, string> perspectiveMap = null);

    /// <summary>
    /// Finds a table from a set of column names instead of a table name. The result is nullable, so
    /// callers must handle no match.
    /// </summary>
    TableInfo? GetTable(HashSet<string> columns, ConcurrentDictionary<string, string> perspectiveMap = null);

    IEnumerable<ColumnInfo> GetColumns(string tableName, ConcurrentDictionary<string, string> perspectiveMap = null);

    /// <summary>
    /// This overload declares a non-nullable ColumnInfo, while the two-argument GetColumn above
    /// returns ColumnInfo?. A call with only table and column binds to that nullable one.
    /// </summary>
    ColumnInfo GetColumn(string tableName, string columnName, ConcurrentDictionary<string, string> perspectiveMap = null);

    IEnumerable<RelationshipInfo> GetRelationships(ConcurrentDictionary<string, string> perspectiveMap = null);

    IEnumerable<PerspectiveInfo> GetPerspectives(ConcurrentDictionary<string, string> perspectiveMap = null);

    PerspectiveInfo GetPerspective(string perspectiveName, ConcurrentDictionary<string, string> perspectiveMap = null);

    bool CreatePerspective(PerspectiveInfo perspectiveInfo);

    bool DeletePerspective(string perspectiveName);

    IEnumerable<RoleInfo> GetRoles(ConcurrentDictionary<string, string> perspectiveMap = null);

    RoleInfo GetRole(string roleName, ConcurrentDictionary<string, string> perspectiveMap = null);

    bool CreateRole(RoleInfo roleInfo);

    bool DeleteRole(string roleName);

    IEnumerable<CalculationItemInfo> GetCalculationItems(ConcurrentDictionary<string, string> perspectiveMap = null);

    CalculationItemInfo GetCalculationItem(string tableName, string columnName, ConcurrentDictionary<string, string> perspectiveMap = null);

    bool CreateCalculationItem(CalculationItemInfo info);

    /// <summary>
    /// Calculation items are addressed by table and column name, the same pair that
    /// GetCalculationItem and DeleteCalculationItem take.
    /// </summary>
    bool UpdateCalculationItem(string tableName, string columnName, CalculationItemInfo info);

    bool DeleteCalculationItem(string tableName, string columnName);

    NamedExpressionInfo GetNamedExpression(string expressionName, ConcurrentDictionary<string, string> perspectiveMap = null);

    IEnumerable<NamedExpressionInfo> GetNamedExpressions(ConcurrentDictionary<string, string> perspectiveMap = null);

    bool CreateNamedExpression(NamedExpressionInfo namedExpressionInfo);

    bool DeleteNamedExpression(string expressionName);
}
