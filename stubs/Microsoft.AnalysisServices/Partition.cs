// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices), which is not served here: only the members AldaNo calls.
namespace Microsoft.AnalysisServices.Tabular;

/// <summary>A partition of a table and the source of its rows.</summary>
public class Partition : NamedMetadataObject
{
    private PartitionSource? source;

    public ModeType Mode { get; set; } = ModeType.Default;
    public PartitionSource? Source { get => source; set => source = Adopt(value); }
}

public sealed class PartitionCollection : NamedMetadataObjectCollection<Partition>
{
    internal PartitionCollection(MetadataObject owner) : base(owner) { }
}

/// <summary>Where a partition's rows come from.</summary>
public abstract class PartitionSource : MetadataObject { }

/// <summary>A Power Query (M) expression.</summary>
public class MPartitionSource : PartitionSource
{
    public string? Expression { get; set; }
}

/// <summary>A native query against a data source.</summary>
public class QueryPartitionSource : PartitionSource
{
    public string? Query { get; set; }
    public DataSource? DataSource { get; set; }
}

/// <summary>A DAX table expression.</summary>
public class CalculatedPartitionSource : PartitionSource
{
    public string? Expression { get; set; }
}

/// <summary>An entity (table) of a source expression, as used by Direct Lake.</summary>
public class EntityPartitionSource : PartitionSource
{
    public string? EntityName { get; set; }
    public string? SchemaName { get; set; }
    public NamedExpression? ExpressionSource { get; set; }
}

/// <summary>The source of the single partition of a calculation-group table.</summary>
public class CalculationGroupSource : PartitionSource { }
