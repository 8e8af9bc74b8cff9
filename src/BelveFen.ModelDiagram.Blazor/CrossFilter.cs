using System.Text.Json.Serialization;

namespace BelveFen.ModelDiagram.Blazor;

/// <summary>
/// Which way a relationship filters.
/// </summary>
[JsonConverter(typeof(CamelCaseEnumConverter<CrossFilter>))]
public enum CrossFilter
{
    Single,
    Both
}
