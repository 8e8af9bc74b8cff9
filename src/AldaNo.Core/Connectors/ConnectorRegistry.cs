using Microsoft.Extensions.Logging;
using AldaNo.Connectors.SQLServer;
using AldaNo.Core.Services;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Connectors;

/// <summary>
/// The connectors the app can connect with, looked up by the connector type a connection or a
/// catalog tile names (<see cref="DataSourceCatalogEntry.ConnectorType"/>). The connectors are
/// built here from the app's services; the web and SharePoint connectors each get their own
/// HttpClient.
/// </summary>
public class ConnectorRegistry
{
    private readonly Dictionary<string, IConnector> _connectors = new();

    public ConnectorRegistry(
        ILoggerFactory loggerFactory,
        IHttpClientFactory httpClientFactory,
        IAuthService authService,
        IOneLakeItemService oneLakeItems,
        DebugLogService debugLog)
    {
        IConnector[] connectors =
        [
            new FabricWarehouseConnector(loggerFactory.CreateLogger<FabricWarehouseConnector>(), authService),
            new FabricOneLakeConnector(loggerFactory.CreateLogger<FabricOneLakeConnector>(), oneLakeItems, authService),
            new SqlServerConnector(loggerFactory.CreateLogger<SqlServerConnector>(), authService),
            new PostgreSqlConnector(loggerFactory.CreateLogger<PostgreSqlConnector>()),
            new SnowflakeConnector(loggerFactory.CreateLogger<SnowflakeConnector>()),
            new SharePointConnector(loggerFactory.CreateLogger<SharePointConnector>(),
                httpClientFactory.CreateClient(nameof(SharePointConnector)), authService),
            new RestApiConnector(debugLog, httpClientFactory.CreateClient(nameof(RestApiConnector))),
        ];
        foreach (var connector in connectors)
            _connectors[connector.ConnectorType] = connector;
    }

    /// <summary>
    /// The connector for a type, or null when none is registered (a "coming soon" source such as
    /// OData, or a type read from an older model).
    /// </summary>
    public IConnector? Get(string connectorType) =>
        _connectors.GetValueOrDefault(connectorType);
}
