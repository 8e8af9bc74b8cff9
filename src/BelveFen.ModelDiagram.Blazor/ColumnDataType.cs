using System.Text.Json.Serialization;

namespace BelveFen.ModelDiagram.Blazor;

/// <summary>
/// A column's data type as the diagram shows it; types it has no icon for are Other.
/// </summary>
[JsonConverter(typeof(CamelCaseEnumConverter<ColumnDataType>))]
public enum ColumnDataType
{
    Other,
    String,
    Int64,
    Double,
    Decimal,
    Boolean,
    DateTime
}
