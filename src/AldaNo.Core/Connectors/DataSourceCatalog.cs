namespace AldaNo.Core.Connectors;

/// <summary>
/// The top-level grouping shown on the "Get data" screen:
/// Fabric, Azure, Database, SharePoint, Other Sources.
/// </summary>
public enum DataSourceCategory
{
    Fabric,
    Azure,
    Database,
    SharePoint,
    OtherSources,
}

/// <summary>
/// Availability of a data source. "Coming soon" sources are visible in the catalog but
/// cannot be connected to yet.
/// </summary>
public enum DataSourceStatus
{
    Available,
    Beta,
    ComingSoon,
}

/// <summary>
/// One tile in the Get-data catalog. Connectable sources point at a connector
/// (<see cref="ConnectorType"/>); "coming soon" sources may have no connector yet.
/// </summary>
/// <param name="MatchesJdbcDriver">True when the source is a relational database.</param>
/// <param name="ConnectorProperties">Extra key/value properties this tile contributes to its connections.</param>
public record DataSourceCatalogEntry(
    string Id,
    string Label,
    DataSourceCategory Category,
    DataSourceStatus Status,
    string Icon,
    string? ConnectorType,
    bool MatchesJdbcDriver,
    IReadOnlyDictionary<string, string>? ConnectorProperties);

/// <summary>
/// The data-source catalog as one flat list — <see cref="CategoryLabel"/> gives the
/// human-facing label for each category ("OtherSources" becomes "Other Sources").
/// </summary>
public static class DataSourceCatalog
{
    /// <summary>
    /// Falls back to the enum name so a category added later still gets a label instead of
    /// throwing.
    /// </summary>
    public static string CategoryLabel(DataSourceCategory category) => category switch
    {
        DataSourceCategory.Fabric => "Fabric",
        DataSourceCategory.Azure => "Azure",
        DataSourceCategory.Database => "Database",
        DataSourceCategory.SharePoint => "SharePoint",
        DataSourceCategory.OtherSources => "Other Sources",
        _ => category.ToString(),
    };

    /// <summary>
    /// Display order of category groups on the Get-data screen; keep it in step with
    /// DataSourceCategory so that no group is left out.
    /// </summary>
    public static readonly IReadOnlyList<DataSourceCategory> CategoryOrder = new[]
    {
        DataSourceCategory.Fabric,
        DataSourceCategory.Azure,
        DataSourceCategory.Database,
        DataSourceCategory.SharePoint,
        DataSourceCategory.OtherSources,
    };

    /// <summary>
    /// Ids must stay unique. The ConnectorType value must equal some connector's ConnectorType
    /// property, such as "FabricWarehouse" or "FabricOneLake", or the tile can't find its
    /// connector. Within each category, entries appear in the order listed here.
    /// </summary>
    public static readonly IReadOnlyList<DataSourceCatalogEntry> Entries = new[]
    {
        new DataSourceCatalogEntry("FabricWarehouse", "Fabric Warehouse", DataSourceCategory.Fabric, DataSourceStatus.Available, "Warehouse", "FabricWarehouse", false, null),
        new DataSourceCatalogEntry("FabricLakehouse", "Fabric Lakehouse", DataSourceCategory.Fabric, DataSourceStatus.Available, "Cloud", "FabricWarehouse", false, null),
        new DataSourceCatalogEntry("FabricSqlDatabase", "Fabric SQL Database", DataSourceCategory.Fabric, DataSourceStatus.Available, "Database", "SqlServer", false, null),
        new DataSourceCatalogEntry("FabricOneLake", "OneLake", DataSourceCategory.Fabric, DataSourceStatus.Available, "Layers", "FabricOneLake", false, null),

        new DataSourceCatalogEntry("AzureSqlDatabase", "Azure SQL Database", DataSourceCategory.Azure, DataSourceStatus.Available, "Database", "SqlServer", false, null),
        new DataSourceCatalogEntry("SynapseDedicated", "Azure Synapse — Dedicated Pool", DataSourceCategory.Azure, DataSourceStatus.Beta, "Hub", "SqlServer", false, null),
        new DataSourceCatalogEntry("SynapseServerless", "Azure Synapse — Serverless SQL", DataSourceCategory.Azure, DataSourceStatus.Beta, "Hub", "SqlServer", false, null),
        new DataSourceCatalogEntry("Adls", "Azure Data Lake Storage (Gen2)", DataSourceCategory.Azure, DataSourceStatus.ComingSoon, "CloudQueue", "Adls", false, null),
        new DataSourceCatalogEntry("AzurePostgreSql", "Azure Database for PostgreSQL", DataSourceCategory.Azure, DataSourceStatus.ComingSoon, "Storage", null, false, null),
        new DataSourceCatalogEntry("AzureMySql", "Azure Database for MySQL", DataSourceCategory.Azure, DataSourceStatus.ComingSoon, "Storage", null, false, null),

        new DataSourceCatalogEntry("SqlServer", "SQL Server", DataSourceCategory.Database, DataSourceStatus.Available, "Storage", "SqlServer", true, null),
        new DataSourceCatalogEntry("PostgreSql", "PostgreSQL", DataSourceCategory.Database, DataSourceStatus.Beta, "Storage", "PostgreSql", true, null),
        new DataSourceCatalogEntry("MySql", "MySQL", DataSourceCategory.Database, DataSourceStatus.ComingSoon, "Storage", null, true, null),
        new DataSourceCatalogEntry("Ssas", "SQL Server Analysis Services", DataSourceCategory.Database, DataSourceStatus.ComingSoon, "Storage", null, true, null),
        new DataSourceCatalogEntry("Oracle", "Oracle Database", DataSourceCategory.Database, DataSourceStatus.ComingSoon, "Storage", null, true, null),

        new DataSourceCatalogEntry("SharePointLists", "SharePoint Lists", DataSourceCategory.SharePoint, DataSourceStatus.ComingSoon, "Share", "SharePoint", false, null),
        new DataSourceCatalogEntry("ExcelInSharePoint", "Excel in SharePoint", DataSourceCategory.SharePoint, DataSourceStatus.ComingSoon, "TableChart", null, false, null),
        new DataSourceCatalogEntry("CsvInSharePoint", "CSV in SharePoint", DataSourceCategory.SharePoint, DataSourceStatus.ComingSoon, "Description", null, false, null),

        new DataSourceCatalogEntry("Snowflake", "Snowflake", DataSourceCategory.OtherSources, DataSourceStatus.Beta, "AcUnit", "Snowflake", false, null),
        new DataSourceCatalogEntry("OData", "OData", DataSourceCategory.OtherSources, DataSourceStatus.ComingSoon, "Api", "OData", false, null),
        new DataSourceCatalogEntry("RestApi", "Web API (JSON)", DataSourceCategory.OtherSources, DataSourceStatus.Beta, "Http", "RestApi", false, null),
    };
}
