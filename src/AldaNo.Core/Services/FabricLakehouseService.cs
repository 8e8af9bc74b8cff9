/*
 * Lists a Fabric workspace's lakehouses and a lakehouse's tables through paged REST reads, and
 * reads one table's columns from the lakehouse SQL endpoint. Both listings drop entries that lack
 * an id or name, fill other missing text with empty strings, and sort by name ignoring case. The
 * column read takes a FabricLakehouse and uses its SqlEndpoint as the server and its DisplayName
 * as the database, so that object must carry both. The SQL connection gets its token through a
 * callback scoped to the project's tenant.
 */
using System.Linq;
using AldaNo.Core.Helpers;
using Microsoft.Data.SqlClient;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services;

/// <summary>
/// Concrete <see cref="IFabricLakehouseService"/>: the Fabric REST API for lakehouse listing
/// (<c>GET /workspaces/{ws}/lakehouses</c>) and table enumeration
/// (<c>GET /workspaces/{ws}/lakehouses/{lh}/tables</c>), plus a
/// SQL call to the lakehouse SQL endpoint's <c>INFORMATION_SCHEMA.COLUMNS</c> for delta table columns.
///
/// <para>
/// HTTP calls go through <see cref="FabricRestClient"/>; the SQL call resolves its own
/// database token (<see cref="SqlEntraScopes"/>) for the project's tenant.
/// </para>
/// </summary>
public class FabricLakehouseService : IFabricLakehouseService
{
    /// <summary>Runtime scope for the Azure SQL/Fabric SQL-endpoint resource.</summary>
    private static readonly string[] SqlEntraScopes = new[] { "https://database.windows.net/.default" };

    private readonly FabricRestClient _rest;
    private readonly IAuthService _authService;
    private readonly DebugLogService _debugLog;
    /// <summary>
    /// Optional; when it is absent, a null tenant id is passed to AuthScope.ForTenant for SQL
    /// tokens.
    /// </summary>
    private readonly ProjectTenantContext? _tenantContext;

    public FabricLakehouseService(FabricRestClient rest, IAuthService authService, DebugLogService debugLog,
        ProjectTenantContext? tenantContext = null)
    {
        _rest = rest;
        _authService = authService;
        _debugLog = debugLog;
        _tenantContext = tenantContext;
    }

    /// <summary>One page of <c>GET /workspaces/{id}/lakehouses</c>.</summary>
    private record LakehousesPage(List<LakehouseDto> Value, string? ContinuationUri);

    /// <summary>
    /// Every field is nullable; ListLakehousesAsync drops entries with no Id and fills in the other
    /// gaps.
    /// </summary>
    private record LakehouseDto(Guid? Id, string? DisplayName, Guid? WorkspaceId, LakehousePropertiesDto? Properties);
    private record LakehousePropertiesDto(string? DefaultSchema, SqlEndpointDto? SqlEndpointProperties);
    private record SqlEndpointDto(string? ConnectionString);

    /// <inheritdoc/>
    public async Task<IReadOnlyList<FabricLakehouse>> ListLakehousesAsync(Guid workspaceId, CancellationToken ct = default)
    {
        // The two lambdas tell GetPagedAsync where each page keeps its items and its continuation
        // link; the middle string is the operation label.
        var dtos = await _rest.GetPagedAsync<LakehousesPage, LakehouseDto>(
            $"https://api.fabric.microsoft.com/v1/workspaces/{workspaceId}/lakehouses", "list lakehouses",
            p => p.Value, p => p.ContinuationUri, ct);
        // An entry with no WorkspaceId takes the requested workspaceId, and a missing DisplayName
        // becomes "", which sorts before any other name.
        return dtos.Where(l => l.Id != null)
            .Select(l => new FabricLakehouse(l.Id!.Value, l.DisplayName ?? "", l.WorkspaceId ?? workspaceId,
                l.Properties?.DefaultSchema, l.Properties?.SqlEndpointProperties?.ConnectionString))
            .OrderBy(l => l.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Table pages keep their items under Data, not Value as lakehouse pages do.
    /// </summary>
    private record TablesPage(List<TableDto> Data, string? ContinuationUri);

    private record TableDto(string? Name, string? Type, string? Format, string? Location);

    /// <inheritdoc/>
    public async Task<IReadOnlyList<FabricLakehouseTable>> ListTablesAsync(Guid workspaceId, Guid lakehouseId, CancellationToken ct = default)
    {
        var dtos = await _rest.GetPagedAsync<TablesPage, TableDto>(
            $"https://api.fabric.microsoft.com/v1/workspaces/{workspaceId}/lakehouses/{lakehouseId}/tables",
            "list lakehouse tables", p => p.Data, p => p.ContinuationUri, ct);
        // A table with a null or empty name is dropped, so the null-forgiving Name is safe to
        // read; Type, Format and Location fall back to "".
        return dtos.Where(t => !string.IsNullOrEmpty(t.Name))
            .Select(t => new FabricLakehouseTable(t.Name!, t.Type ?? "", t.Format ?? "", t.Location ?? ""))
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<FabricLakehouseColumn>> ListColumnsAsync(
        FabricLakehouse lakehouse, string schema, string table, CancellationToken ct = default)
    {
        // This check runs before the try block, so a missing endpoint throws without going through
        // the error log.
        if (string.IsNullOrEmpty(lakehouse.SqlEndpoint))
            throw new FabricRestException(
                $"Lakehouse '{lakehouse.DisplayName}' has no SQL analytics endpoint yet (it may still be provisioning).");

        // The lakehouse display name is used as the database name on the endpoint, and encryption
        // is mandatory.
        var cs = new SqlConnectionStringBuilder
        {
            DataSource = lakehouse.SqlEndpoint!,
            InitialCatalog = lakehouse.DisplayName,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            ConnectTimeout = 120, // cold lakehouse SQL endpoints can take a while to wake
        };
        try
        {
            using var connection = new SqlConnection(cs.ConnectionString);
            // SqlClient calls this when it needs a token and passes its own cancellation token,
            // which is handed on to the auth service.
            connection.AccessTokenCallback = async (_, token) =>
            {
                var result = await _authService.GetTokenAsync(SqlEntraScopes,
                    AuthScope.ForTenant(_tenantContext?.TenantId), token);
                return new SqlAuthenticationToken(result.AccessToken, result.ExpiresOn);
            };
            await connection.OpenAsync(ct);

            // With an empty schema, the query matches the table name in every schema, so
            // same-named tables in different schemas return their columns together.
            var hasSchema = !string.IsNullOrEmpty(schema);
            using var command = new SqlCommand(ColumnsSql(hasSchema), connection);
            command.Parameters.AddWithValue("@Table", table);
            if (hasSchema) command.Parameters.AddWithValue("@Schema", schema);

            var columns = new List<FabricLakehouseColumn>();
            using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                columns.Add(new FabricLakehouseColumn(reader.GetString(0), reader.GetString(1), reader.GetString(2) == "YES"));
            return columns;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The catch filter lets cancellation pass through unwrapped. Any other failure is
            // logged with its full exception text, then rethrown as a FabricRestException that
            // keeps the original as its inner exception.
            _debugLog.LogError("FabricLakehouse", $"Failed to read columns of '{table}' from {lakehouse.SqlEndpoint}: {ex.Message}", ex.ToString());
            throw new FabricRestException(
                $"Couldn't read the columns of '{table}' from the lakehouse SQL endpoint: {ex.Message}", ex);
        }
    }

    /// <summary>The INFORMATION_SCHEMA query for a delta table's columns (nullable flag included so NOT NULL declarations can be faithful).</summary>
    internal static string ColumnsSql(bool withSchema) =>
        withSchema
            ? "SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = @Schema AND TABLE_NAME = @Table ORDER BY ORDINAL_POSITION"
            : "SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @Table ORDER BY ORDINAL_POSITION";
}
