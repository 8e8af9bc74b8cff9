/*
 * One table column: only Name is required, DataType defaults to Other, the three flags to false,
 * and both optional strings to null.
 */
using System.Text.Json.Serialization;

namespace BelveFen.ModelDiagram.Blazor;

public sealed class ColumnModel
{
    public required string Name { get; set; }
    public ColumnDataType DataType { get; set; } = ColumnDataType.Other;
    public bool IsHidden { get; set; }
    public bool IsCalculated { get; set; }
    public bool IsKey { get; set; }
    public string? SourceColumn { get; set; }
    public string? DataCategory { get; set; }
}
