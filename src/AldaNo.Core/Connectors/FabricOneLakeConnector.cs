/*
 * Opens encrypted SQL connections to a Fabric Lakehouse or Warehouse whose server and database are
 * looked up from workspace and item GUIDs, not typed in. CreateConnectionAsync first calls
 * ResolveAsync, which checks both IDs and asks the OneLake item service for the endpoint. It then
 * gets a token and attaches it to the connection.
 */
using Microsoft.Data.SqlClient;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Connectors;

/// <summary>
/// OneLake connector: connects to the SQL analytics endpoint of a Fabric Lakehouse or
/// Warehouse, addressed by its workspace and item IDs.
/// </summary>
public class FabricOneLakeConnector : SqlConnectorBase
{
    private readonly IOneLakeItemService _items;
    private readonly IAuthService _authService;

    public FabricOneLakeConnector(
        Microsoft.Extensions.Logging.ILogger<FabricOneLakeConnector> logger,
        IOneLakeItemService items,
        IAuthService authService)
        : base(logger)
    {
        _items = items;
        _authService = authService;
    }

    public override string ConnectorType => "FabricOneLake";
    public override string DisplayName => "OneLake";
    public override string Icon => "Layers";
    protected override bool IncludeViews => false;

    public override IEnumerable<ConnectorProperty> GetProperties() =>
    [
        new("WorkspaceId", "Workspace", ConnectorPropertyType.Text, Required: true),
        new("ItemId", "Lakehouse or Warehouse", ConnectorPropertyType.Text, Required: true),
    ];

    protected override async Task<SqlConnection> CreateConnectionAsync(ConnectorConfig config)
    {
        // The address is resolved before any token is requested, so a missing or non-GUID ID fails
        // before any sign-in.
        var endpoint = await ResolveAsync(config);
        var auth = await _authService.GetTokenAsync(["https://analysis.windows.net/powerbi/api/.default"]);

        var builder = new SqlConnectionStringBuilder
        {
            DataSource = endpoint.Server,
            InitialCatalog = endpoint.Database,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = false,
        };

        // The token is set on the connection rather than put in the connection string.
        return new SqlConnection(builder.ConnectionString) { AccessToken = auth.AccessToken };
    }

    private Task<OneLakeSqlEndpoint> ResolveAsync(ConnectorConfig config)
    {
        var workspaceId = config.GetProperty("WorkspaceId");
        var itemId = config.GetProperty("ItemId");
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(workspaceId) || string.IsNullOrWhiteSpace(itemId))
        {
            throw new InvalidOperationException(
                "Choose a workspace and a Lakehouse or Warehouse first.");
        }

        // Both values must parse as GUIDs, so a name pair such as 'Sales/Orders' is rejected with
        // a message sending the user back to Environments.
        if (!Guid.TryParse(workspaceId, out var workspaceGuid) || !Guid.TryParse(itemId, out var itemGuid))
        {
            throw new InvalidOperationException(
                $"This OneLake address uses names ('{workspaceId}/{itemId}') instead of IDs, " +
                "which the app can't look up yet. Add the source again from Environments to pick " +
                "the workspace and item.");
        }

        // ItemType is optional and is passed through as is, possibly null.
        return _items.ResolveSqlEndpointAsync(workspaceGuid, itemGuid, config.GetProperty("ItemType"));
    }
}
