using Microsoft.AnalysisServices.Tabular;

namespace AldaNo.Core.Connectors;

/// <summary>
/// Maps the type names connectors report for source columns (SQL Server, PostgreSQL and
/// Snowflake catalog names, the JSON kinds of the web connector, SharePoint column kinds) to the
/// model's column data types.
/// </summary>
public static class ConnectorTypeMapper
{
    /// <summary>
    /// Matching ignores case and any length or precision, so "nvarchar(50)" reads as nvarchar.
    /// Names not listed (text, uniqueidentifier, JSON objects, lookups ...) become String, the
    /// type any value can be read as.
    /// </summary>
    public static DataType MapDataType(string? sourceType)
    {
        var name = (sourceType ?? "").Split('(')[0].Trim().ToLowerInvariant();
        return name switch
        {
            "bigint" or "int" or "integer" or "smallint" or "tinyint" or "byteint" or "int2" or "int4" or "int8" or "int64"
                or "serial" or "bigserial" or "smallserial" => DataType.Int64,
            "float" or "float4" or "float8" or "real" or "double" or "double precision" => DataType.Double,
            "decimal" or "numeric" or "number" or "money" or "smallmoney" => DataType.Decimal,
            "bit" or "boolean" or "bool" => DataType.Boolean,
            "binary" or "varbinary" or "image" or "bytea" or "rowversion" => DataType.Binary,
            _ when name.StartsWith("date") || name.StartsWith("time") || name == "smalldatetime" => DataType.DateTime,
            _ => DataType.String,
        };
    }

    /// <summary>
    /// True when a model column of <paramref name="modelType"/> can take the source's values: the
    /// same type, a text or untyped model column, or a decimal/double model column over any
    /// number. A whole-number model column over a fractional source is not compatible.
    /// </summary>
    public static bool IsCompatible(string? sourceType, DataType modelType)
    {
        var mapped = MapDataType(sourceType);
        return mapped == modelType
            || modelType is DataType.String or DataType.Automatic or DataType.Unknown or DataType.Variant
            || (mapped is DataType.Int64 or DataType.Double or DataType.Decimal
                && modelType is DataType.Double or DataType.Decimal);
    }
}
