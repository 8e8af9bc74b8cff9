using AldaNo.Core.Connectors;

namespace AldaNo.Core.Services.Interfaces;

/// <summary>
/// Enumerates Lakehouses inside a Fabric workspace and explores their
/// tables and columns.
/// </summary>
public interface IFabricLakehouseService
{
    /// <summary>
    /// Lists every Lakehouse item in a workspace.
    /// </summary>
    Task<IReadOnlyList<FabricLakehouse>> ListLakehousesAsync(Guid workspaceId, CancellationToken ct = default);

    /// <summary>Lists the tables in a Lakehouse.</summary>
    Task<IReadOnlyList<FabricLakehouseTable>> ListTablesAsync(Guid workspaceId, Guid lakehouseId, CancellationToken ct = default);

    /// <summary>
    /// Lists the columns for one table.
    /// </summary>
    Task<IReadOnlyList<FabricLakehouseColumn>> ListColumnsAsync(FabricLakehouse lakehouse, string schema, string table, CancellationToken ct = default);
}
