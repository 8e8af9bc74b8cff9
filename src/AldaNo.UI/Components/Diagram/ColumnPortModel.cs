/*
 * Describes table columns, measures and hierarchies for a diagram, and adds a port that ties a
 * diagram connection point to one named column of a table node. The port reads its table name from
 * its parent node on each access.
 */
using Blazor.Diagrams.Core.Models;

namespace AldaNo.UI.Components.Diagram;

// Column information record
public record ColumnInfo(string Name, string DataType, bool IsKey, bool IsCalculated, bool IsHidden = false, string? SourceColumn = null);

// Measure information record
public record MeasureInfo(string Name, string DataType, bool IsHidden = false);

// Hierarchy information class - holds ordered level column names
public class HierarchyInfo
{
    public string Name { get; set; }
    public List<string> LevelNames { get; set; }
    public Dictionary<string, string> LevelSourceColumns { get; set; } = new();

    public HierarchyInfo(string name, List<string> levelNames, Dictionary<string, string>? levelSourceColumns = null)
    {
        Name = name;
        LevelNames = levelNames;
        // A null argument becomes an empty dictionary, so this property is never left null by the
        // constructor.
        LevelSourceColumns = levelSourceColumns ?? new();
    }
}

// Custom port model for table columns
public class ColumnPortModel : PortModel
{
    public string ColumnName { get; }

    public ColumnPortModel(TableNodeModel parent, string columnName, PortAlignment alignment)
        : base(parent, alignment) => ColumnName = columnName;

    /// <summary>
    /// Yields an empty string when the parent is null or not a TableNodeModel.
    /// </summary>
    public string TableName => (Parent as TableNodeModel)?.TableName ?? "";
}
