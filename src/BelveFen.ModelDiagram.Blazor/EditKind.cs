using System.Text.Json.Serialization;

namespace BelveFen.ModelDiagram.Blazor;

/// <summary>
/// What a <see cref="ModelEdit"/> changes on its item: its name, or whether it is hidden.
/// </summary>
[JsonConverter(typeof(CamelCaseEnumConverter<EditKind>))]
public enum EditKind
{
    Rename,
    SetVisibility
}
