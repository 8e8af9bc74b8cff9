/*
 * Opens encrypted SQL connections to a Fabric Warehouse or Lakehouse SQL endpoint that the user
 * enters directly. GetProperties describes the form fields, and CreateConnectionAsync turns the
 * saved endpoint and database into a SqlConnection carrying an access token. The token comes from
 * the shared auth service with the Power BI API scope, so no password appears in the connection
 * string.
 */
using Microsoft.Data.SqlClient;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Connectors;

/// <summary>
/// Microsoft Fabric Warehouse connector using Microsoft Entra ID authentication.
/// </summary>
public class FabricWarehouseConnector : SqlConnectorBase
{
    private readonly IAuthService _authService;

    public FabricWarehouseConnector(
        Microsoft.Extensions.Logging.ILogger<FabricWarehouseConnector> logger,
        IAuthService authService)
        : base(logger)
    {
        _authService = authService;
    }

    public override string ConnectorType => "FabricWarehouse";
    public override string DisplayName => "Fabric Warehouse";
    public override string Icon => "Warehouse";

    public override IEnumerable<ConnectorProperty> GetProperties() =>
    [
        new("SqlEndpoint", "SQL Connection String", ConnectorPropertyType.Text, Required: true,
            Placeholder: "Warehouse/Lakehouse SQL endpoint, e.g. abc123-xyz789.datawarehouse.fabric.microsoft.com (copy from the Fabric portal)"),
        new("Database", "Database", ConnectorPropertyType.Text, Required: true,
            Placeholder: "Database name (the warehouse or lakehouse name)"),
        new("AuthType", "Authentication", ConnectorPropertyType.Select, Required: true,
            DefaultValue: "Entra ID MFA",
            Options: ["Entra ID MFA", "Service Principal", "Workspace Identity"]),
    ];

    protected override async Task<SqlConnection> CreateConnectionAsync(ConnectorConfig config)
    {
        // Missing properties become empty strings rather than null, so the builder below never
        // receives null.
        var sqlEndpoint = config.GetProperty("SqlEndpoint") ?? "";
        var database = config.GetProperty("Database") ?? "";

        // The same default scope as the OneLake connector is requested for the SQL endpoint.
        var auth = await _authService.GetTokenAsync(["https://analysis.windows.net/powerbi/api/.default"]);

        // Encryption is mandatory and the server certificate is validated, not trusted blindly.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = sqlEndpoint,
            InitialCatalog = database,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = false,
        };
        return new SqlConnection(builder.ConnectionString) { AccessToken = auth.AccessToken };
    }
}
