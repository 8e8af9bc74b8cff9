using BelveFen.ModelDiagram.Blazor;
using Blazor.Diagrams.Core.Geometry;
using Blazor.Diagrams.Core.Models;

namespace AldaNo.UI.Components.Diagram;

/// <summary>
/// One table card on the relationships diagram: the members the card lists, and a left and a right
/// <see cref="ColumnPortModel"/> per column for relationship links. The card sets its own size, so
/// the diagram does not measure it.
/// </summary>
public class TableNodeModel : NodeModel
{
    // The card's geometry; TableNodeWidget draws with the same numbers (250 wide, 36px header,
    // 23px rows).
    private const double DefaultWidth = 250, HeaderHeight = 36, RowHeight = 23, DividerHeight = 27, Padding = 4;

    public TableNodeModel(string tableName, Point position) : base(position)
    {
        TableName = tableName;
        ControlledSize = true;
    }

    public string TableName { get; }
    public bool IsHidden { get; set; }
    public List<ColumnInfo> Columns { get; private set; } = new();
    public List<MeasureInfo> Measures { get; private set; } = new();
    public List<HierarchyInfo> Hierarchies { get; private set; } = new();

    /// <summary>The size the user resized the card to; null keeps the default width or the estimated height.</summary>
    public double? CustomWidth { get; set; }
    public double? CustomHeight { get; set; }

    /// <summary>The height that shows every row: header, columns, then the measure and hierarchy sections.</summary>
    public double EstimatedHeight => Math.Max(100, HeaderHeight + Padding + Columns.Count * RowHeight
        + (Measures.Count > 0 ? DividerHeight + Measures.Count * RowHeight : 0)
        + (Hierarchies.Count > 0 ? DividerHeight + Hierarchies.Sum(h => 1 + h.LevelNames.Count) * RowHeight : 0));

    /// <summary>Takes the table's members from the diagram model and makes the column ports anew.</summary>
    public void Load(TableModel table)
    {
        IsHidden = table.IsHidden;
        Columns = [.. table.Columns.Select(c =>
            new ColumnInfo(c.Name, c.DataType.ToString(), c.IsKey, c.IsCalculated, c.IsHidden, c.SourceColumn))];
        Measures = [.. table.Measures.Select(m => new MeasureInfo(m.Name, m.DataType ?? "", m.IsHidden))];
        Hierarchies = [.. table.Hierarchies.Select(h => new HierarchyInfo(h.Name, [.. h.Levels],
            h.LevelSourceColumns is null ? null : new Dictionary<string, string>(h.LevelSourceColumns)))];
        foreach (var port in Ports.ToList()) RemovePort(port);
        foreach (var column in Columns)
        {
            AddPort(new ColumnPortModel(this, column.Name, PortAlignment.Left));
            AddPort(new ColumnPortModel(this, column.Name, PortAlignment.Right));
        }
        PlacePorts();
    }

    /// <summary>
    /// Sets the node's size from the card and puts each port on the card's left or right edge, at
    /// the middle of its column's row.
    /// </summary>
    public void PlacePorts()
    {
        var width = CustomWidth ?? DefaultWidth;
        Size = new Size(width, CustomHeight ?? EstimatedHeight);
        foreach (var port in Ports.OfType<ColumnPortModel>())
        {
            var row = Math.Max(0, Columns.FindIndex(c => c.Name == port.ColumnName));
            port.Position = new Point(port.Alignment == PortAlignment.Right ? Position.X + width : Position.X,
                Position.Y + HeaderHeight + row * RowHeight + RowHeight / 2);
            port.Initialized = true;
        }
    }

    /// <summary>The port of a column on one side of the card, or null for an unknown column.</summary>
    public ColumnPortModel? GetColumnPort(string columnName, PortAlignment side) =>
        Ports.OfType<ColumnPortModel>().FirstOrDefault(p => p.ColumnName == columnName && p.Alignment == side);
}
