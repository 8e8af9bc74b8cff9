// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
namespace Microsoft.AnalysisServices.Tabular;

/// <summary>A table with its columns, measures, hierarchies and partitions.</summary>
public class Table : NamedMetadataObject
{
    private CalculationGroup? calculationGroup;
    private DetailRowsDefinition? defaultDetailRowsDefinition;

    public Table()
    {
        Columns = new ColumnCollection(this);
        Measures = new MeasureCollection(this);
        Hierarchies = new HierarchyCollection(this);
        Partitions = new PartitionCollection(this);
    }

    public Model? Model => Parent as Model;
    public bool IsHidden { get; set; }
    public string? LineageTag { get; set; }
    public string? SourceLineageTag { get; set; }
    public string? DataCategory { get; set; }
    public CalculationGroup? CalculationGroup { get => calculationGroup; set => calculationGroup = Adopt(value); }
    public DetailRowsDefinition? DefaultDetailRowsDefinition { get => defaultDetailRowsDefinition; set => defaultDetailRowsDefinition = Adopt(value); }
    public ColumnCollection Columns { get; }
    public MeasureCollection Measures { get; }
    public HierarchyCollection Hierarchies { get; }
    public PartitionCollection Partitions { get; }

    /// <summary>Asks for the table to be refreshed with the model's next save (see <see cref="Model.RequestRefresh"/>).</summary>
    public void RequestRefresh(RefreshType type)
    {
        if (Model is null) throw new InvalidOperationException($"Table '{Name}' is not in a model.");
    }

    /// <summary>A copy of the table with its columns, measures, hierarchies and partitions, outside any model.</summary>
    public Table Clone()
    {
        var copy = new Table();
        TreeCopy.Copy(this, copy);
        return copy;
    }
}

public sealed class TableCollection : NamedMetadataObjectCollection<Table>
{
    internal TableCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>A column of a table; the kinds differ by where their values come from.</summary>
public abstract class Column : NamedMetadataObject
{
    public Table? Table => Parent as Table;
    public abstract ColumnType Type { get; }
    public DataType DataType { get; set; }
    public bool IsHidden { get; set; }
    public bool IsKey { get; set; }
    public bool IsUnique { get; set; }
    public bool IsNullable { get; set; } = true;
    public bool KeepUniqueRows { get; set; }
    public string? FormatString { get; set; }
    public string? DisplayFolder { get; set; }
    public string? DataCategory { get; set; }
    public string? LineageTag { get; set; }
    public string? SourceLineageTag { get; set; }
    public AggregateFunction SummarizeBy { get; set; } = AggregateFunction.Default;
    public EncodingHintType EncodingHint { get; set; }
    public Column? SortByColumn { get; set; }
}

/// <summary>A column read from the table's source.</summary>
public class DataColumn : Column
{
    public override ColumnType Type => ColumnType.Data;
    public string? SourceColumn { get; set; }
}

/// <summary>A column computed by a DAX expression per row.</summary>
public class CalculatedColumn : Column
{
    public override ColumnType Type => ColumnType.Calculated;
    public string? Expression { get; set; }
}

/// <summary>A column of a calculated table, named after a column of the table's expression.</summary>
public class CalculatedTableColumn : Column
{
    public override ColumnType Type => ColumnType.CalculatedTableColumn;
    public string? SourceColumn { get; set; }
}

/// <summary>The hidden row-number column every table has.</summary>
public class RowNumberColumn : Column
{
    public override ColumnType Type => ColumnType.RowNumber;
}

public sealed class ColumnCollection : NamedMetadataObjectCollection<Column>
{
    internal ColumnCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>A DAX measure of a table.</summary>
public class Measure : NamedMetadataObject
{
    private KPI? kpi;
    private FormatStringDefinition? formatStringDefinition;
    private DetailRowsDefinition? detailRowsDefinition;

    public Table? Table => Parent as Table;
    public string Expression { get; set; } = "";
    public DataType DataType { get; set; } = DataType.Unknown;
    public string? FormatString { get; set; }
    public string? DisplayFolder { get; set; }
    public string? DataCategory { get; set; }
    public bool IsHidden { get; set; }
    public string? LineageTag { get; set; }
    public string? SourceLineageTag { get; set; }
    public KPI? KPI { get => kpi; set => kpi = Adopt(value); }
    public FormatStringDefinition? FormatStringDefinition { get => formatStringDefinition; set => formatStringDefinition = Adopt(value); }
    public DetailRowsDefinition? DetailRowsDefinition { get => detailRowsDefinition; set => detailRowsDefinition = Adopt(value); }

    /// <summary>A copy of the measure, outside any table.</summary>
    public Measure Clone()
    {
        var copy = new Measure();
        TreeCopy.Copy(this, copy);
        return copy;
    }
}

/// <summary>The key performance indicator of a measure.</summary>
public class KPI : MetadataObject
{
    public string? TargetExpression { get; set; }
    public string? StatusExpression { get; set; }
    public string? TrendExpression { get; set; }
}

/// <summary>A DAX expression giving the format string of a measure or calculation item.</summary>
public class FormatStringDefinition : MetadataObject
{
    public string? Expression { get; set; }
}

/// <summary>A DAX expression giving the rows behind a value (drill-through).</summary>
public class DetailRowsDefinition : MetadataObject
{
    public string? Expression { get; set; }
}

public sealed class MeasureCollection : NamedMetadataObjectCollection<Measure>
{
    internal MeasureCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>A user hierarchy of a table.</summary>
public class Hierarchy : NamedMetadataObject
{
    public Hierarchy() => Levels = new LevelCollection(this);

    public Table? Table => Parent as Table;
    public bool IsHidden { get; set; }
    public string? DisplayFolder { get; set; }
    public string? LineageTag { get; set; }
    public string? SourceLineageTag { get; set; }
    public LevelCollection Levels { get; }
}

public sealed class HierarchyCollection : NamedMetadataObjectCollection<Hierarchy>
{
    internal HierarchyCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>A level of a hierarchy, over one column.</summary>
public class Level : NamedMetadataObject
{
    public int Ordinal { get; set; }
    public Column? Column { get; set; }
    public string? LineageTag { get; set; }
    public string? SourceLineageTag { get; set; }
}

public sealed class LevelCollection : NamedMetadataObjectCollection<Level>
{
    internal LevelCollection(MetadataObject owner) : base(owner) { }
}
