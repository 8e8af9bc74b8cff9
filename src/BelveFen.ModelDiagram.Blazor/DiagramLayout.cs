namespace BelveFen.ModelDiagram.Blazor;

/// <summary>
/// Diagram layout payload.
/// </summary>
public sealed class DiagramLayout
{
    /// <summary>
    /// Node positions keyed by string; a null Viewport leaves the view unspecified.
    /// </summary>
    public Dictionary<string, NodeLayout> Nodes { get; set; } = [];
    public Viewport? Viewport { get; set; }
}
