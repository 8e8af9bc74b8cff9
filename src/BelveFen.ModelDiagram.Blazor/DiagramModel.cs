/*
 * Root diagram content: table and relationship lists, both starting empty rather than null.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed class DiagramModel
{
    public List<TableModel> Tables { get; set; } = [];
    public List<RelationshipModel> Relationships { get; set; } = [];
}
