/*
 * Supplies PostgreSQL's part of the shared ADO.NET connector work: a new, unopened Npgsql
 * connection built from the four required properties, identifier quoting, and a LIMIT preview
 * query. DbConnectorBase opens the connection, reads INFORMATION_SCHEMA and runs the preview.
 */
using System.Data.Common;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace AldaNo.Core.Connectors;

/// <summary>
/// PostgreSQL connector (Npgsql), signed in with a user name and password. The server may carry
/// its port as host:port, as in PostgreSQL.Database("host:port", "db").
/// </summary>
public class PostgreSqlConnector : DbConnectorBase<NpgsqlConnection>
{
    public PostgreSqlConnector(ILogger<PostgreSqlConnector> logger)
        : base(logger)
    {
    }

    public override string ConnectorType => "PostgreSql";
    public override string DisplayName => "PostgreSQL";
    public override string Icon => "Storage";

    public override IEnumerable<ConnectorProperty> GetProperties() =>
    [
        new("Server", "Server", ConnectorPropertyType.Text, Required: true,
            Placeholder: "Host name, optionally with the port, e.g. pg.example.com:5432"),
        new("Database", "Database", ConnectorPropertyType.Text, Required: true),
        new("Username", "Username", ConnectorPropertyType.Text, Required: true),
        new("Password", "Password", ConnectorPropertyType.Password, Required: true),
    ];

    protected override Task<NpgsqlConnection> CreateConnectionAsync(ConnectorConfig config)
    {
        // Unset properties become empty strings. The builder escapes each value, so a password
        // containing ';' stays one setting. The Server text goes into Host whole.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = config.GetProperty("Server") ?? "",
            Database = config.GetProperty("Database") ?? "",
            Username = config.GetProperty("Username") ?? "",
            Password = config.GetProperty("Password") ?? "",
        };
        return Task.FromResult(new NpgsqlConnection(builder.ConnectionString));
    }

    /// <summary>
    /// The base applies this to the unqualified table name before PreviewCommand receives it.
    /// </summary>
    protected override string QuoteName(string name) => SqlIdentifier.Quote(name);

    protected override DbCommand PreviewCommand(NpgsqlConnection connection, string source, int rowLimit)
    {
        // Only the row count is bound as a parameter. The table name is spliced in, already
        // quoted, and the base also stops reading at rowLimit rows.
        var command = new NpgsqlCommand($"SELECT * FROM {source} LIMIT @RowLimit", connection);
        command.Parameters.AddWithValue("RowLimit", rowLimit);
        return command;
    }
}
