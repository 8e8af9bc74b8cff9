/*
 * Measure with a required name and a hidden flag; unlike ColumnModel, it holds its data type as a
 * nullable string.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed class MeasureModel
{
    public required string Name { get; set; }
    public bool IsHidden { get; set; }
    public string? DataType { get; set; }
}
