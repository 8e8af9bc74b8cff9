using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AldaNo.Core.Connectors;

/// <summary>
/// Base of the connectors that speak to SQL Server over TDS: SQL Server and Azure SQL, Fabric
/// Warehouse and the SQL analytics endpoint of a Lakehouse. A subclass only builds the
/// connection; names are bracket-quoted and the preview row count is a parameter.
/// </summary>
public abstract class SqlConnectorBase : DbConnectorBase<SqlConnection>
{
    protected SqlConnectorBase(ILogger logger) : base(logger)
    {
    }

    protected override string QuoteName(string name) => SqlIdentifier.Bracket(name);

    protected override DbCommand PreviewCommand(SqlConnection connection, string source, int rowLimit)
    {
        var command = new SqlCommand($"SELECT TOP (@RowLimit) * FROM {source}", connection);
        command.Parameters.AddWithValue("@RowLimit", rowLimit);
        return command;
    }
}
