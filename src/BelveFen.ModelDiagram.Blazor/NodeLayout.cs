/*
 * Node position X, Y, with optional Width and Height that default to null.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed class NodeLayout
{
    public double X { get; set; }
    public double Y { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
}
