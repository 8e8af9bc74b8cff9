namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Represents a column in a Fabric Lakehouse table.
/// </summary>
/// <param name="Name">The column name.</param>
/// <param name="DataType">The data type in Fabric/Delta format.</param>
/// <param name="IsNullable">Whether the column allows null values.</param>
public record FabricLakehouseColumn(
    string Name,
    string DataType,
    bool IsNullable);

/// <summary>
/// Represents a Fabric Lakehouse in a workspace.
/// </summary>
/// <param name="Id">The unique identifier of the lakehouse.</param>
/// <param name="DisplayName">The display name of the lakehouse.</param>
/// <param name="WorkspaceId">The workspace ID that contains this lakehouse.</param>
/// <param name="DefaultSchema">The default schema name (typically "dbo").</param>
/// <param name="SqlEndpoint">The SQL analytics endpoint connection string.</param>
public record FabricLakehouse(
    Guid Id,
    string DisplayName,
    Guid WorkspaceId,
    string DefaultSchema,
    string SqlEndpoint);
