using System.Text.Json.Serialization;

namespace BelveFen.ModelDiagram.Blazor;

/// <summary>
/// The kind of diagram item an <see cref="ItemRef"/> points at.
/// </summary>
[JsonConverter(typeof(CamelCaseEnumConverter<ItemKind>))]
public enum ItemKind
{
    Table,
    Column,
    Measure,
    Hierarchy,
    Level,
    Relationship
}
