/*
 * Table with a required name, a hidden flag, and column, measure and hierarchy lists that start
 * empty.
 */
namespace BelveFen.ModelDiagram.Blazor;

public sealed class TableModel
{
    public required string Name { get; set; }
    public bool IsHidden { get; set; }
    public List<ColumnModel> Columns { get; set; } = [];
    public List<MeasureModel> Measures { get; set; } = [];
    public List<HierarchyModel> Hierarchies { get; set; } = [];
}
