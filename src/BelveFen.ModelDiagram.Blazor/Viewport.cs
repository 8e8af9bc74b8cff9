/*
 * View offset X, Y and a zoom factor that defaults to 1.0.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed class Viewport
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Zoom { get; set; } = 1.0;
}
