using System.Data.Common;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Snowflake.Data.Client;

namespace AldaNo.Core.Connectors;

/// <summary>
/// Snowflake connector (Snowflake.Data), signed in with a user name and password. Server is the
/// account host, as in Snowflake.Databases("xy12345.eu-west-1.snowflakecomputing.com", ...);
/// its first label is the account.
/// </summary>
public class SnowflakeConnector : DbConnectorBase<SnowflakeDbConnection>
{
    public SnowflakeConnector(ILogger<SnowflakeConnector> logger)
        : base(logger)
    {
    }

    public override string ConnectorType => "Snowflake";
    public override string DisplayName => "Snowflake";
    public override string Icon => "AcUnit";

    public override IEnumerable<ConnectorProperty> GetProperties() =>
    [
        new("Server", "Server", ConnectorPropertyType.Text, Required: true,
            Placeholder: "Account host, e.g. xy12345.eu-west-1.snowflakecomputing.com"),
        new("Warehouse", "Warehouse", ConnectorPropertyType.Text, Required: true),
        new("Database", "Database", ConnectorPropertyType.Text, Required: true),
        new("Username", "Username", ConnectorPropertyType.Text, Required: true),
        new("Password", "Password", ConnectorPropertyType.Password, Required: true),
    ];

    protected override Task<SnowflakeDbConnection> CreateConnectionAsync(ConnectorConfig config)
    {
        var host = config.GetProperty("Server") ?? "";
        // The builder escapes each value, so a ';' in a password can't add a setting.
        var builder = new DbConnectionStringBuilder
        {
            ["account"] = host.Split('.')[0],
            ["host"] = host,
            ["warehouse"] = config.GetProperty("Warehouse") ?? "",
            ["db"] = config.GetProperty("Database") ?? "",
            ["user"] = config.GetProperty("Username") ?? "",
            ["password"] = config.GetProperty("Password") ?? "",
        };
        return Task.FromResult(new SnowflakeDbConnection(builder.ConnectionString));
    }

    protected override string QuoteName(string name) => SqlIdentifier.Quote(name);

    /// <summary>
    /// Snowflake takes no bind variable in LIMIT, so the query has none and the reader stops after
    /// <paramref name="rowLimit"/> rows.
    /// </summary>
    protected override DbCommand PreviewCommand(SnowflakeDbConnection connection, string source, int rowLimit)
    {
        var command = connection.CreateCommand();
        command.CommandText = $"SELECT * FROM {source}";
        return command;
    }
}
