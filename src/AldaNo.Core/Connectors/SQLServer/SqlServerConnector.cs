using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AldaNo.Core.Connectors;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Connectors.SQLServer;

/// <summary>
/// SQL Server connector: SQL Server, Azure SQL Database, Fabric SQL Database and Synapse pools,
/// signed in with Microsoft Entra ID (the default), a SQL login or Windows authentication.
/// </summary>
public class SqlServerConnector : SqlConnectorBase
{
    /// <summary>The Azure SQL resource, the audience of database tokens.</summary>
    private static readonly string[] SqlEntraScopes = ["https://database.windows.net/.default"];

    private readonly IAuthService _authService;

    public SqlServerConnector(ILogger<SqlServerConnector> logger, IAuthService authService)
        : base(logger)
    {
        _authService = authService;
    }

    public override string ConnectorType => "SqlServer";
    public override string DisplayName => "SQL Server";
    public override string Icon => "Storage";

    /// <summary>
    /// The AuthType values are the ones <see cref="AldaNo.Core.Helpers.ModelDataSourceFactory"/>
    /// turns into the deployed data source's credential.
    /// </summary>
    public override IEnumerable<ConnectorProperty> GetProperties() =>
    [
        new("Server", "Server", ConnectorPropertyType.Text, Required: true,
            Placeholder: "Server name, e.g. myserver.database.windows.net or sqlhost,1433"),
        new("Database", "Database", ConnectorPropertyType.Text, Required: true),
        new("AuthType", "Authentication", ConnectorPropertyType.Select, Required: true,
            DefaultValue: "Entra ID MFA",
            Options: ["Entra ID MFA", "SqlAuth", "WindowsAuth"]),
        new("Username", "Username", ConnectorPropertyType.Text, Required: true,
            ShowWhenProperty: "AuthType", ShowWhenValue: "SqlAuth"),
        new("Password", "Password", ConnectorPropertyType.Password, Required: true,
            ShowWhenProperty: "AuthType", ShowWhenValue: "SqlAuth"),
    ];

    protected override async Task<SqlConnection> CreateConnectionAsync(ConnectorConfig config)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = config.GetProperty("Server") ?? "",
            InitialCatalog = config.GetProperty("Database") ?? "",
        };

        switch (config.GetProperty("AuthType"))
        {
            case "SqlAuth":
                builder.UserID = config.GetProperty("Username") ?? "";
                builder.Password = config.GetProperty("Password") ?? "";
                return new SqlConnection(builder.ConnectionString);
            case "WindowsAuth":
                builder.IntegratedSecurity = true;
                return new SqlConnection(builder.ConnectionString);
        }

        // Entra ID, also when no AuthType is set: the token is the only credential.
        var auth = await _authService.GetTokenAsync(SqlEntraScopes);
        return new SqlConnection(builder.ConnectionString) { AccessToken = auth.AccessToken };
    }
}
