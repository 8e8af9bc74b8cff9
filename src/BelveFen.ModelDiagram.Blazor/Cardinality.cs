using System.Text.Json.Serialization;

namespace BelveFen.ModelDiagram.Blazor;

/// <summary>
/// One end of a relationship.
/// </summary>
[JsonConverter(typeof(CamelCaseEnumConverter<Cardinality>))]
public enum Cardinality
{
    One,
    Many
}
