using System.Text.Json;
using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Helpers;

/// <summary>
/// Decides whether an existing table can be switched to DirectQuery. DirectQuery requires a relational database
/// data source (a native DirectQuery-capable connector) — unlike Direct Lake it does not involve Fabric, and
/// unlike the Direct Lake switch it does not rewrite the table's query.
///
/// Verdicts (see <see cref="DirectQuerySourceVerdict"/>):
///  - Supported: the source is a recognised DirectQuery-capable relational database (explicit allowlist), or a
///    named-expression reference.
///  - Unsupported: a calculated or Direct Lake table, a table without a source query, or a file/feed source
///    (Csv.Document, Json.Document, Excel, …) that cannot run queries.
///  - Unknown: none of the recognised source types — warn but allow.
/// </summary>
public static class DirectQueryHelper
{
    // Connector functions the engine can open for DirectQuery. ODBC-style sources (AdoDotNet.DataSource)
    // are deliberately excluded.
    private static readonly string[] DirectQueryCapableFunctions =
    {
        "Sql.Database", "Sql.Databases",
        "Snowflake.Databases",
        "PostgreSQL.Database",
        "Oracle.Database",
        "AmazonRedshift.Database",
        "Databricks.Catalogs", "Databricks.Query",
        "GoogleBigQuery.Database",
        "Teradata.Database",
        "MySQL.Database",
        // An externally-hosted Analysis Services model as the source.
        "AnalysisServices.Database"
    };

    // Import-only sources — file/feed connectors. The engine cannot push queries into them, so DirectQuery is rejected.
    private static readonly string[] ImportOnlyFunctions =
    {
        "Csv.Document", "Excel.Workbook", "Excel.CurrentWorkbook", "Json.Document", "Xml.Tables", "Xml.Document",
        "Web.Contents", "Web.BrowserContents", "Web.Page",
        "File.Contents", "Folder.Files", "Folder.Contents",
        "SharePoint.Files", "SharePoint.Contents", "SharePoint.Tables",
        "OData.Feed",
        "AzureStorage.Blobs", "AzureStorage.DataLake",
        "AdoDotNet.DataSource"
    };

    /// <summary>
    /// Classifies a table's source for DirectQuery. Also fills <paramref name="detail"/> with a human-readable reason
    /// for non-supported verdicts.
    /// </summary>
    public static DirectQuerySourceVerdict ClassifySource(Table table, out string? detail)
    {
        detail = null;
        // Only the first partition decides the verdict; a table with no partitions falls through
        // to the no-query case.
        var partition = table.Partitions.FirstOrDefault();

        if (partition?.Source is CalculatedPartitionSource)
        {
            detail = "Calculated tables are computed by the engine and cannot use DirectQuery.";
            return DirectQuerySourceVerdict.Unsupported;
        }
        if (partition?.Source is EntityPartitionSource)
        {
            detail = "This is a Direct Lake table — switch it via the Direct Lake conversion instead.";
            return DirectQuerySourceVerdict.Unsupported;
        }

        var expression = (partition?.Source as MPartitionSource)?.Expression;
        if (string.IsNullOrWhiteSpace(expression))
        {
            detail = "The table has no source query to run in DirectQuery mode.";
            return DirectQuerySourceVerdict.Unsupported;
        }

        // Blocklist import-only file/feed sources up front — clear, actionable reason.
        var importOnly = ImportOnlyFunctions.FirstOrDefault(f =>
            expression.Contains(f + "(", StringComparison.OrdinalIgnoreCase));
        // The blocklist is checked before the allowlist, so a query mixing Csv.Document with
        // Sql.Database is rejected.
        if (importOnly != null)
        {
            detail = $"The table reads from {importOnly}, a file/feed source that cannot run queries — "
                   + "DirectQuery requires a relational database source.";
            return DirectQuerySourceVerdict.Unsupported;
        }

        // Allow known-capable connectors through.
        if (DirectQueryCapableFunctions.Any(f => expression.Contains(f + "(", StringComparison.OrdinalIgnoreCase)))
            return DirectQuerySourceVerdict.Supported;

        // Reached only when no known connector call appears in the query itself; the referenced
        // expression's content is not inspected.
        if (DirectLakeBinding.ExtractConnectionExpression(expression) is { } conn
            && conn.TrimStart().StartsWith("#\"", StringComparison.Ordinal))
        {
            // Named shared expression — treated as a database source.
            return DirectQuerySourceVerdict.Supported;
        }

        // Anything else — a custom M function wrapper or a parameterized endpoint — is not blocked; warn instead.
        detail =
            "The table's data source couldn't be identified as DirectQuery-capable. The engine may reject queries "
            + "against it.";
        // Unknown carries a detail message yet still lets the caller proceed with a warning.
        return DirectQuerySourceVerdict.Unknown;
    }
}
