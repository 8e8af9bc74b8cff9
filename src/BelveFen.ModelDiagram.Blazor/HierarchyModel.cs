/*
 * A named hierarchy with a Levels list that starts empty and a LevelSourceColumns map that
 * defaults to null.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed class HierarchyModel
{
    public required string Name { get; set; }
    public List<string> Levels { get; set; } = [];
    public Dictionary<string, string>? LevelSourceColumns { get; set; }
}
