using System.Data.Common;
using Microsoft.Extensions.Logging;

namespace AldaNo.Core.Connectors;

/// <summary>
/// The relational connectors' shared work over ADO.NET: the connection test, the tables and
/// columns from INFORMATION_SCHEMA (which SQL Server, PostgreSQL and Snowflake all have) and a
/// preview of a table's first rows. Each database brings its connection, its identifier quoting
/// and its preview query; <see cref="SqlConnectorBase"/> is the SQL Server family.
/// </summary>
public abstract class DbConnectorBase<TConnection> : IConnector where TConnection : DbConnection
{
    private readonly ILogger _logger;

    protected DbConnectorBase(ILogger logger)
    {
        _logger = logger;
    }

    public abstract string ConnectorType { get; }
    public abstract string DisplayName { get; }
    public abstract string Icon { get; }
    public abstract IEnumerable<ConnectorProperty> GetProperties();

    /// <summary>A new connection for the config, not yet opened.</summary>
    protected abstract Task<TConnection> CreateConnectionAsync(ConnectorConfig config);

    /// <summary>Whether views are listed beside base tables.</summary>
    protected virtual bool IncludeViews => true;

    /// <summary>Quotes a schema or table name in this database's syntax.</summary>
    protected abstract string QuoteName(string name);

    /// <summary>The command reading at most <paramref name="rowLimit"/> rows of <paramref name="source"/> (an already quoted name).</summary>
    protected abstract DbCommand PreviewCommand(TConnection connection, string source, int rowLimit);

    public async Task<ConnectorTestResult> TestConnectionAsync(ConnectorConfig config)
    {
        try
        {
            // Opening the connection proves the address, the database and the sign-in.
            await using var connection = await OpenAsync(config);
            return new ConnectorTestResult(true, "Connection successful");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{ConnectorType} connection test failed", ConnectorType);
            return new ConnectorTestResult(false, ex.Message, ex);
        }
    }

    /// <summary>
    /// Every table (and view, where <see cref="IncludeViews"/>) outside the system schemas, with
    /// its columns in their declared order and the type names the database reports.
    /// </summary>
    public async Task<IEnumerable<TableSchema>> GetTablesAsync(ConnectorConfig config)
    {
        await using var connection = await OpenAsync(config);
        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT c.TABLE_SCHEMA, c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.IS_NULLABLE " +
            "FROM INFORMATION_SCHEMA.COLUMNS c JOIN INFORMATION_SCHEMA.TABLES t " +
            "ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME " +
            (IncludeViews ? "WHERE t.TABLE_TYPE IN ('BASE TABLE', 'VIEW') " : "WHERE t.TABLE_TYPE = 'BASE TABLE' ") +
            "AND UPPER(c.TABLE_SCHEMA) NOT IN ('INFORMATION_SCHEMA', 'SYS', 'PG_CATALOG') " +
            "ORDER BY c.TABLE_SCHEMA, c.TABLE_NAME, c.ORDINAL_POSITION";

        var tables = new List<TableSchema>();
        var columns = new List<ColumnSchema>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var schema = reader.GetString(0);
            var table = reader.GetString(1);
            // Rows come ordered by table, so a new schema/table pair starts the next table.
            if (tables.Count == 0 || tables[^1].Name != table || tables[^1].SchemaName != schema)
                tables.Add(new TableSchema(table, schema, columns = new List<ColumnSchema>()));
            columns.Add(new ColumnSchema(reader.GetString(2), reader.GetString(3), reader.GetString(4) == "YES"));
        }
        return tables;
    }

    /// <summary>
    /// The first rows of the table, read by its unqualified name, so the database's default
    /// schema decides where it is looked up.
    /// </summary>
    public async Task<DataPreviewResult> PreviewTableAsync(ConnectorConfig config, string tableName, int rowLimit)
    {
        try
        {
            await using var connection = await OpenAsync(config);
            await using var command = PreviewCommand(connection, QuoteName(tableName), rowLimit);
            await using var reader = await command.ExecuteReaderAsync();

            var columns = Enumerable.Range(0, reader.FieldCount)
                .Select(i => new ColumnSchema(reader.GetName(i), reader.GetDataTypeName(i)))
                .ToList();
            var rows = new List<IEnumerable<object?>>();
            while (rows.Count < rowLimit && await reader.ReadAsync())
                rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToList());
            return new DataPreviewResult(columns, rows);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to preview {TableName} through {ConnectorType}", tableName, ConnectorType);
            return DataPreviewResult.Error(ex.Message);
        }
    }

    private async Task<TConnection> OpenAsync(ConnectorConfig config)
    {
        var connection = await CreateConnectionAsync(config);
        try
        {
            await connection.OpenAsync();
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }
}
